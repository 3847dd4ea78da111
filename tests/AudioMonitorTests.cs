/*
 * Feeds AudioMonitor.PeakDbfs hand-made blocks in each sample layout it reads and checks the dBFS
 * it returns, to two decimal places.
 */
using System;
using NAudio.Wave;
using SelfCTRL.Services;
using Xunit;

namespace SelfCTRL.Tests
{
    public class AudioMonitorTests
    {
        [Fact]
        public void PeakDbfsReadsFloatAndPcmBlocks()
        {
            // The shared-mode mix format: float samples reported as Extensible.
            var mix = new WaveFormatExtensible(48000, 32, 2);
            var floats = new byte[16];
            BitConverter.GetBytes(0.1f).CopyTo(floats, 0);
            BitConverter.GetBytes(-0.5f).CopyTo(floats, 4);
            // The trailing eight zero bytes are silent samples; the peak is |-0.5| = 0.5, and
            // 20·log10(0.5) ≈ -6.02.
            Assert.Equal(-6.02, AudioMonitor.PeakDbfs(floats, floats.Length, mix), 2);

            var pcm = new byte[4];
            BitConverter.GetBytes((short)-16384).CopyTo(pcm, 2);
            // Bytes 0 and 1 stay a zero sample; -16384 / 32768.0 gives 0.5, so the result is again
            // -6.02.
            Assert.Equal(-6.02, AudioMonitor.PeakDbfs(pcm, pcm.Length, new WaveFormat(48000, 16, 1)), 2);

            // All zeros leave the peak at 0, and Math.Log10(0) is negative infinity.
            Assert.Equal(double.NegativeInfinity, AudioMonitor.PeakDbfs(new byte[16], 16, mix));
        }
    }
}
