/*
 * Remote-desktop wire format: a message split into fragments comes back whole.
 */
using Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop;
using Xunit;

namespace ClerkClient.Tests;

public class RdProtocolTests
{
    [Fact]
    public void FragmentedMessageIsReassembled()
    {
        var payload = new byte[150_000];
        new Random(7).NextBytes(payload);
        var frames = RdProtocol.Fragment(RdKind.Full, RdFlags.KeyFrame, payload);
        Assert.Equal(3, frames.Count);

        var reassembler = new RdReassembler();
        RdMessage? whole = null;
        foreach (var f in frames) whole = reassembler.Feed(f) ?? whole;

        Assert.NotNull(whole);
        Assert.Equal(RdKind.Full, whole!.Type);
        Assert.Equal(RdFlags.KeyFrame, whole.Flags);
        Assert.Equal(payload, whole.Payload);
    }
}
