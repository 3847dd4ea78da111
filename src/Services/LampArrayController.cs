/*
 * Drives a Windows Dynamic Lighting device (a LampArray: keyboard, light strip) for the main
 * window. A DeviceWatcher finds the device and reports its name and whether Windows lets this app
 * drive it. While active the lamps show the current colour, all at once (Fixed) or as a wave of
 * brightness redrawn on a timer (Wave); inactive they are black. Colour and mode are kept while
 * inactive for the next START, and a device that arrives is given the current state at once.
 * Watcher, device and timer callbacks come on other threads, so the state is kept under _sync and
 * the events are raised from those threads.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Lights;
using Windows.UI;

namespace SelfCTRL.Services
{
    public sealed class LampArrayController : IDisposable
    {
        private const int WaveIntervalMs = 50;
        /// <summary>
        /// Fraction of the lamp array the wave moves on each tick.
        /// </summary>
        private const double WaveStep = 0.05;
        private readonly object _sync = new();
        private DeviceWatcher? _watcher;
        private LampArray? _lampArray;
        private Timer? _waveTimer;
        private EffectMode _mode;
        private bool _active;
        private byte _r, _g, _b;
        private double _wavePhase;

        /// <summary>
        /// The device's name, or null once it is removed.
        /// </summary>
        public event EventHandler<string?>? DeviceChanged;
        /// <summary>
        /// Whether Windows lets this app drive the lamps (LampArray.IsAvailable).
        /// </summary>
        public event EventHandler<bool>? ConnectedChanged;

        public Task InitializeAsync()
        {
            _watcher = DeviceInformation.CreateWatcher(LampArray.GetDeviceSelector());
            _watcher.Added += OnDeviceAdded;
            _watcher.Removed += OnDeviceRemoved;
            // Nothing to do on an update, but a watcher reports devices that come after its first
            // enumeration only when all three events have handlers.
            _watcher.Updated += (_, _) => { };
            _watcher.Start();
            return Task.CompletedTask;
        }

        public void SetMode(EffectMode mode)
        {
            lock (_sync) { _mode = mode; Refresh(); }
        }

        public void SetCurrentColor(byte r, byte g, byte b)
        {
            lock (_sync) { (_r, _g, _b) = (r, g, b); Refresh(); }
        }

        public void SetActive(bool active)
        {
            lock (_sync) { _active = active; Refresh(); }
        }

        private async void OnDeviceAdded(DeviceWatcher sender, DeviceInformation info)
        {
            var lampArray = await LampArray.FromIdAsync(info.Id);
            // Null when the device went away before it could be opened.
            if (lampArray == null) return;
            lampArray.AvailabilityChanged += (device, _) => ConnectedChanged?.Invoke(this, device.IsAvailable);
            lock (_sync) { _lampArray = lampArray; Refresh(); }
            DeviceChanged?.Invoke(this, info.Name);
            ConnectedChanged?.Invoke(this, lampArray.IsAvailable);
        }

        private void OnDeviceRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            lock (_sync)
            {
                if (_lampArray?.DeviceId != update.Id) return;
                _lampArray = null;
                Refresh();
            }
            DeviceChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Called under _sync after every change: the wave timer runs only while there is a wave
        /// to move, and the lamps are redrawn at once.
        /// </summary>
        private void Refresh()
        {
            bool wave = _active && _mode == EffectMode.Wave && _lampArray != null;
            if (wave && _waveTimer == null)
            {
                _waveTimer = new Timer(_ => Tick(), null, WaveIntervalMs, WaveIntervalMs);
            }
            else if (!wave && _waveTimer != null)
            {
                _waveTimer.Dispose();
                _waveTimer = null;
            }
            Draw();
        }

        private void Tick()
        {
            lock (_sync)
            {
                // A tick already queued when the timer was stopped finds it gone.
                if (_waveTimer == null) return;
                _wavePhase = (_wavePhase + WaveStep) % 1.0;
                Draw();
            }
        }

        private void Draw()
        {
            if (_lampArray == null) return;
            if (!_active)
            {
                _lampArray.SetColor(Scaled(0));
                return;
            }
            if (_mode == EffectMode.Fixed)
            {
                _lampArray.SetColor(Scaled(1));
                return;
            }
            int count = _lampArray.LampCount;
            var colors = new Color[count];
            var indices = new int[count];
            for (int i = 0; i < count; i++)
            {
                // One period of a sine spans the lamps; the phase moves it along them.
                colors[i] = Scaled(0.5 + 0.5 * Math.Sin(2 * Math.PI * ((double)i / count - _wavePhase)));
                indices[i] = i;
            }
            _lampArray.SetColorsForIndices(colors, indices);
        }

        /// <summary>
        /// The current colour at a brightness from 0 (black) to 1.
        /// </summary>
        private Color Scaled(double brightness) => new Color
        {
            A = 255,
            R = (byte)(_r * brightness),
            G = (byte)(_g * brightness),
            B = (byte)(_b * brightness)
        };

        public void Dispose()
        {
            _watcher?.Stop();
            SetActive(false);
        }
    }
}
