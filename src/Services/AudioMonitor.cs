using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SelfCTRL.Services
{
    /// <summary>
    /// Captures one microphone in shared mode and reports each block's peak level in dBFS.
    /// </summary>
    public sealed class AudioMonitor : IDisposable
    {
        private readonly WasapiCapture _capture;

        /// <summary>
        /// Raised on the capture thread; MainWindow passes it to the UI thread.
        /// </summary>
        public event EventHandler<double>? LevelChanged;

        public AudioMonitor(MMDevice device)
        {
            _capture = new WasapiCapture(device);
            _capture.DataAvailable += (_, e) =>
                LevelChanged?.Invoke(this, PeakDbfs(e.Buffer, e.BytesRecorded, _capture.WaveFormat));
        }

        public void Start() => _capture.StartRecording();

        public void Stop() => _capture.StopRecording();

        public void Dispose() => _capture.Dispose();

        /// <summary>
        /// 20·log10 of the largest absolute sample, full scale being 1.0: a half-scale peak gives
        /// about -6.02, and digital silence negative infinity.
        /// </summary>
        public static double PeakDbfs(byte[] buffer, int bytesRecorded, WaveFormat format)
        {
            double peak = 0;
            // The shared-mode mix format is 32-bit float but usually reported as Extensible, so
            // the bit depth, not the encoding, tells float from 16-bit PCM.
            if (format.BitsPerSample == 32)
            {
                for (int i = 0; i + 4 <= bytesRecorded; i += 4)
                    peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(buffer, i)));
            }
            else
            {
                for (int i = 0; i + 2 <= bytesRecorded; i += 2)
                    peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(buffer, i) / 32768.0));
            }
            return 20 * Math.Log10(peak);
        }
    }
}
