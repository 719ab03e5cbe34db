/*
 * Each alert sound is synthesized as a playable WAV: a RIFF header that matches its PCM data.
 */
using System.Text;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class SoundServiceTests
{
    [Fact]
    public void EachKindIsAValidWav()
    {
        foreach (var kind in Enum.GetValues<SoundKind>())
        {
            var wav = SoundService.GetWav(kind);
            string Tag(int at) => Encoding.ASCII.GetString(wav, at, 4);

            Assert.Equal(("RIFF", "WAVE", "fmt ", "data"), (Tag(0), Tag(8), Tag(12), Tag(36)));
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            Assert.Equal((1, 1, 44100, 88200, 2, 16),
                (BitConverter.ToInt16(wav, 20), BitConverter.ToInt16(wav, 22), BitConverter.ToInt32(wav, 24),
                 BitConverter.ToInt32(wav, 28), BitConverter.ToInt16(wav, 32), BitConverter.ToInt16(wav, 34)));
            var dataLen = BitConverter.ToInt32(wav, 40);
            Assert.Equal(wav.Length - 44, dataLen);
            // At least a tenth of a second of sound, and not silence.
            Assert.True(dataLen > 8820, kind + " too short");
            Assert.Contains(wav.Skip(44), b => b != 0);
        }
    }
}
