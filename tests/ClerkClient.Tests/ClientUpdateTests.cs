/*
 * The client update check. A build that ClickOnce did not install (every build here: the stand-in
 * in stubs/ reports not network-deployed) must answer "not supported" from both the check and the
 * upgrade, without reaching the deployment; the version comparison behind the upgrade notice is
 * numeric per component.
 */
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class ClientUpdateTests
{
    [Fact]
    public async Task LocalBuild_CheckAndUpgradeAnswerNotSupported()
    {
        var check = await ClientUpdateService.CheckForUpdateAsync();
        Assert.False(check.Supported);
        Assert.False(check.HasUpdate);
        Assert.False(string.IsNullOrEmpty(check.Error));
        Assert.Equal(typeof(ClientUpdateService).Assembly.GetName().Version!.ToString(), check.CurrentVersion);

        var statuses = new List<string>();
        string? failure = await ClientUpdateService.BeginUpgradeAsync(statuses.Add);
        Assert.Equal(check.Error, failure);
        Assert.Empty(statuses);
    }

    [Fact]
    public void IsNewer_ComparesComponentsNumerically()
    {
        Assert.True(ClientUpdateService.IsNewer("1.10.0", "1.9.5"));
        Assert.False(ClientUpdateService.IsNewer("1.9.5", "1.10.0"));
        Assert.False(ClientUpdateService.IsNewer("1.2.0", "1.2.0"));
        Assert.False(ClientUpdateService.IsNewer("latest", "1.0.0"));
        Assert.False(ClientUpdateService.IsNewer("1.0.0", null));
    }
}
