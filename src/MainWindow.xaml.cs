/*
 * Drives the main window. After an activation check passes, it loads saved settings into fields
 * and sliders, lists active capture devices, creates the lamp controller and overlay, and only
 * then sets _loaded so control handlers start acting. Start builds an AudioMonitor for the
 * selected microphone; its LevelChanged readings are passed to the UI thread, drawn on a
 * 24-segment meter and compared with the threshold. Colours go to the lamps only when the
 * over/under state flips, which is tracked in _lastStateOverThreshold. In no-LED mode the lamps
 * are set to black and a rising crossing flashes the overlay instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelfCTRL.Services;

namespace SelfCTRL
{
    public partial class MainWindow : Window
    {
        private const int VuSegmentCount = 24;
        /// <summary>
        /// Null until Start, or a microphone switch while running, builds one; wherever it is torn
        /// down, Stop comes before Dispose.
        /// </summary>
        private AudioMonitor? _audioMonitor;
        private LampArrayController? _lampController;
        private bool _running;
        private bool _loaded;
        /// <summary>
        /// True or false is the last state the lamps or overlay were driven for; null means
        /// unknown, and because null never equals a bool, the next level reading always applies a
        /// colour.
        /// </summary>
        private bool? _lastStateOverThreshold;
        private double _thresholdDb = -30;
        private readonly Border[] _vuSegments = new Border[VuSegmentCount];
        private Brush _vuOffBrush = null!;
        private SolidColorBrush _vuOnUnderBrush = new SolidColorBrush(System.Windows.Media.Colors.Lime);
        private SolidColorBrush _vuOnOverBrush = new SolidColorBrush(System.Windows.Media.Colors.Red);
        /// <summary>
        /// Channels are 0–255 and the L fields are 0–100 percentages; until settings load, the
        /// defaults are full-brightness green under the threshold and red over it.
        /// </summary>
        private byte _underR;
        private byte _underG = 255;
        private byte _underB;
        private int _underL = 100;
        private byte _overR = 255;
        private byte _overG;
        private byte _overB;
        private int _overL = 100;
        private EffectMode _effectMode;
        private bool _noLedMode;
        private OverlayWindow? _overlay;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// _loaded stays false until the end, so the ValueChanged and SelectionChanged handlers
        /// fired by the assignments below return early instead of reading half-set sliders.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var check = Activation.CheckActivation();
            // On failure the window closes before any monitor, controller or overlay exists, which
            // is why OnClosed uses null-conditional calls throughout.
            if (check != Activation.CheckResult.Valid)
            {
                MessageBox.Show(Activation.GetUserMessage(check), "SelfCTRL — Activation", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }

            _vuOffBrush = (Brush)FindResource("NeonGreenDim");
            BuildVuMeter();

            var s = SettingsStore.Load();
            _thresholdDb = s.ThresholdDb;
            // Brightness is clamped to match the 0–100 range of the L sliders; the colour channels
            // are already bytes.
            _underR = s.UnderR; _underG = s.UnderG; _underB = s.UnderB; _underL = Math.Clamp(s.UnderBrightness, 0, 100);
            _overR = s.OverR; _overG = s.OverG; _overB = s.OverB; _overL = Math.Clamp(s.OverBrightness, 0, 100);
            _effectMode = s.EffectMode;
            _noLedMode = s.NoLedMode;

            // This is why the _loaded guard matters: setting UnderRSlider fires
            // UnderColor_Changed, which would otherwise read UnderGSlider while it is still 0 and
            // overwrite a saved green of 255.
            ThresholdSlider.Value = _thresholdDb;
            ThresholdValue.Text = $"{_thresholdDb:F0} dBFS";
            UnderRSlider.Value = _underR;
            UnderGSlider.Value = _underG;
            UnderBSlider.Value = _underB;
            UnderLSlider.Value = _underL;
            OverRSlider.Value = _overR;
            OverGSlider.Value = _overG;
            OverBSlider.Value = _overB;
            OverLSlider.Value = _overL;
            EffectCombo.SelectedIndex = _effectMode == EffectMode.Wave ? 1 : 0;
            NoLedModeCheck.IsChecked = _noLedMode;
            // Previews and labels are refreshed here because the change handlers skip them before
            // load.
            UpdateUnderPreviewAndLabels();
            UpdateOverPreviewAndLabels();

            try
            {
                var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                var devices = enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active);
                // savedIdx starts at 0, so when the saved MicId is null or no longer listed, the
                // first device is selected.
                int savedIdx = 0, i = 0;
                foreach (var d in devices)
                {
                    MicCombo.Items.Add(d);
                    if (s.MicId != null && d.ID == s.MicId) savedIdx = i;
                    i++;
                }
                // Selecting here fires MicCombo_SelectionChanged, which ignores it because nothing
                // is running yet.
                if (MicCombo.Items.Count > 0) MicCombo.SelectedIndex = savedIdx;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Impossible d'énumérer les micros : " + ex.Message);
            }

            _lampController = new LampArrayController();
            _lampController.DeviceChanged += OnDeviceChanged;
            _lampController.ConnectedChanged += OnConnectedChanged;
            // The mode is sent after initialisation because the EffectCombo handler ignored the
            // assignment above.
            await _lampController.InitializeAsync();
            _lampController.SetMode(_effectMode);

            _overlay = new OverlayWindow();
            _overlay.Show();
            _loaded = true;
        }

        /// <summary>
        /// Segments fill the one-row UniformGrid and are also kept in _vuSegments, so
        /// OnLevelChanged can recolour them by index.
        /// </summary>
        private void BuildVuMeter()
        {
            VuMeter.Children.Clear();
            for (int i = 0; i < VuSegmentCount; i++)
            {
                var seg = new Border
                {
                    Margin = new Thickness(1, 0, 1, 0),
                    Background = _vuOffBrush
                };
                _vuSegments[i] = seg;
                VuMeter.Children.Add(seg);
            }
        }

        private void OnDeviceChanged(object? sender, string? deviceName)
        {
            // Invoke runs the update on the UI thread, so the event can be raised from any thread.
            Dispatcher.Invoke(() =>
            {
                DeviceNameText.Text = deviceName ?? "(no device detected)";
                // Status text is cleared only when the device is gone; a named device keeps
                // whatever connection text was last set.
                if (deviceName == null) ControlStatusText.Text = "";
            });
        }

        private void OnConnectedChanged(object? sender, bool connected)
        {
            Dispatcher.Invoke(() =>
            {
                ControlStatusText.Text = connected ? "✓ device connected" : "⚠ device disconnected";
                ControlStatusText.Foreground = connected
                    ? (Brush)FindResource("NeonGreen")
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 188, 4));
            });
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            _audioMonitor?.Stop();
            _audioMonitor?.Dispose();
            _lampController?.Dispose();
            // Exceptions from closing the overlay are swallowed so shutdown continues.
            try { _overlay?.Close(); } catch { }
        }

        /// <summary>
        /// While running, the lamps update at once: black for overlay mode, otherwise the colour
        /// for the last known state, with null treated as under.
        /// </summary>
        private void NoLedMode_Changed(object sender, RoutedEventArgs e)
        {
            if (!_loaded) return;
            _noLedMode = NoLedModeCheck.IsChecked == true;
            if (_running)
            {
                if (_noLedMode)
                {
                    _lampController?.SetCurrentColor(0, 0, 0);
                }
                else
                {
                    if (_lastStateOverThreshold == true)
                    {
                        var (r, g, b) = EffectiveOverColor();
                        _lampController?.SetCurrentColor(r, g, b);
                    }
                    else
                    {
                        var (r, g, b) = EffectiveUnderColor();
                        _lampController?.SetCurrentColor(r, g, b);
                    }
                }
            }
        }

        private void SettingsToggle_Click(object sender, RoutedEventArgs e)
        {
            if (SettingsPanel.Visibility == Visibility.Collapsed)
            {
                SettingsPanel.Visibility = Visibility.Visible;
                SettingsToggle.Content = "▲ SETTINGS";
            }
            else
            {
                SettingsPanel.Visibility = Visibility.Collapsed;
                SettingsToggle.Content = "▼ SETTINGS";
            }
        }

        private void ThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _thresholdDb = e.NewValue;
            // The null check lets this run if the slider fires before the label exists.
            if (ThresholdValue != null) ThresholdValue.Text = $"{_thresholdDb:F0} dBFS";
            // Forgetting the state makes the next reading reapply a colour, because moving the
            // threshold can put the level on the other side without a crossing being seen.
            _lastStateOverThreshold = null;
        }

        /// <summary>
        /// This only acts while running; when stopped, the newly selected device is picked up by
        /// the next Start.
        /// </summary>
        private void MicCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loaded || !_running) return;
            // The old monitor is stopped and disposed before the new one is built, so only one
            // capture feeds OnLevelChanged.
            _audioMonitor?.Stop();
            _audioMonitor?.Dispose();
            _audioMonitor = null;
            if (MicCombo.SelectedItem is NAudio.CoreAudioApi.MMDevice dev)
            {
                try
                {
                    _audioMonitor = new AudioMonitor(dev);
                    _audioMonitor.LevelChanged += OnLevelChanged;
                    _audioMonitor.Start();
                }
                catch (Exception ex)
                {
                    // Stopping as the STOP button does disposes the failed monitor, so the window
                    // does not stay running with no capture.
                    StartStopButton_Click(sender, e);
                    MessageBox.Show("Switch micro impossible : " + ex.Message);
                }
            }
        }

        private void EffectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loaded) return;
            _effectMode = EffectCombo.SelectedIndex == 1 ? EffectMode.Wave : EffectMode.Fixed;
            _lampController?.SetMode(_effectMode);
        }

        /// <summary>
        /// Each channel is scaled by brightness/100 and truncated: (255, 128, 0) at 50 gives (127,
        /// 64, 0).
        /// </summary>
        private static (byte, byte, byte) Apply(byte r, byte g, byte b, int brightness100)
        {
            double f = Math.Clamp(brightness100, 0, 100) / 100.0;
            return ((byte)(r * f), (byte)(g * f), (byte)(b * f));
        }

        private (byte, byte, byte) EffectiveUnderColor() => Apply(_underR, _underG, _underB, _underL);
        private (byte, byte, byte) EffectiveOverColor() => Apply(_overR, _overG, _overB, _overL);

        private void UnderColor_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_loaded) return;
            // One handler serves R, G, B and L, so all four sliders are read, not just the one
            // that moved.
            _underR = (byte)UnderRSlider.Value;
            _underG = (byte)UnderGSlider.Value;
            _underB = (byte)UnderBSlider.Value;
            _underL = (int)UnderLSlider.Value;
            UpdateUnderPreviewAndLabels();
            // The lamps change only when the under colour is the one currently shown; no-LED mode
            // keeps them black.
            if (_running && _lastStateOverThreshold == false && !_noLedMode)
            {
                var (r, g, b) = EffectiveUnderColor();
                _lampController?.SetCurrentColor(r, g, b);
            }
        }

        private void UpdateUnderPreviewAndLabels()
        {
            if (UnderPreview == null) return;
            var (r, g, b) = EffectiveUnderColor();
            var color = System.Windows.Media.Color.FromRgb(r, g, b);
            UnderPreview.Background = new SolidColorBrush(color);
            // The meter brush is replaced as well, so segments lit below the threshold show the
            // brightness-scaled colour while the labels show raw values.
            _vuOnUnderBrush = new SolidColorBrush(color);
            if (UnderRVal != null) UnderRVal.Text = _underR.ToString();
            if (UnderGVal != null) UnderGVal.Text = _underG.ToString();
            if (UnderBVal != null) UnderBVal.Text = _underB.ToString();
            if (UnderLVal != null) UnderLVal.Text = _underL.ToString();
        }

        private void OverColor_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_loaded) return;
            _overR = (byte)OverRSlider.Value;
            _overG = (byte)OverGSlider.Value;
            _overB = (byte)OverBSlider.Value;
            _overL = (int)OverLSlider.Value;
            UpdateOverPreviewAndLabels();
            // The lamps change only when the last state is over and no-LED mode is off.
            if (_running && _lastStateOverThreshold == true && !_noLedMode)
            {
                var (r, g, b) = EffectiveOverColor();
                _lampController?.SetCurrentColor(r, g, b);
            }
        }

        private void UpdateOverPreviewAndLabels()
        {
            if (OverPreview == null) return;
            var (r, g, b) = EffectiveOverColor();
            var color = System.Windows.Media.Color.FromRgb(r, g, b);
            OverPreview.Background = new SolidColorBrush(color);
            _vuOnOverBrush = new SolidColorBrush(color);
            if (OverRVal != null) OverRVal.Text = _overR.ToString();
            if (OverGVal != null) OverGVal.Text = _overG.ToString();
            if (OverBVal != null) OverBVal.Text = _overB.ToString();
            if (OverLVal != null) OverLVal.Text = _overL.ToString();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The effect is saved as the string "Wave" or "Fixed", and MicId is null when no
            // device is selected.
            var settings = new AppSettings
            {
                Effect = _effectMode == EffectMode.Wave ? "Wave" : "Fixed",
                UnderR = _underR, UnderG = _underG, UnderB = _underB, UnderBrightness = _underL,
                OverR = _overR, OverG = _overG, OverB = _overB, OverBrightness = _overL,
                ThresholdDb = _thresholdDb,
                MicId = (MicCombo.SelectedItem as NAudio.CoreAudioApi.MMDevice)?.ID,
                NoLedMode = _noLedMode
            };
            if (!SettingsStore.Save(settings, out var error))
            {
                MessageBox.Show("Échec sauvegarde :\n" + error, "SelfCTRL", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A click while the marker shows leaves the pending restore to put the label back;
            // capturing the marker would make it stay.
            if (SaveButton.Content is "✓ SAVED") return;
            // The label is captured before it changes and restored 1200 ms later by a dispatcher
            // continuation, without blocking the UI.
            var orig = SaveButton.Content;
            SaveButton.Content = "✓ SAVED";
            Dispatcher.InvokeAsync(async () =>
            {
                await System.Threading.Tasks.Task.Delay(1200);
                SaveButton.Content = orig;
            });
        }

        private void StartStopButton_Click(object sender, RoutedEventArgs e)
        {
            if (_running)
            {
                _audioMonitor?.Stop();
                _audioMonitor?.Dispose();
                _audioMonitor = null;
                // Stopping sets the lamps inactive, clears the meter and forgets the state, so the
                // next Start begins from unknown.
                _running = false;
                StartStopButton.Content = "▶ START";
                ResetVuMeter();
                _lampController?.SetActive(false);
                _lastStateOverThreshold = null;
                return;
            }
            if (MicCombo.SelectedItem is not NAudio.CoreAudioApi.MMDevice dev)
            {
                MessageBox.Show("Sélectionne d'abord un micro.");
                return;
            }
            try
            {
                _audioMonitor = new AudioMonitor(dev);
                _audioMonitor.LevelChanged += OnLevelChanged;
                _audioMonitor.Start();
                // _running is set only after Start returns, so an exception from the constructor
                // or Start leaves the window stopped.
                _running = true;
                StartStopButton.Content = "■ STOP";
                _lampController?.SetActive(true);
                // The lamps start in the under colour; the state is still null, so the first
                // reading reapplies a colour anyway.
                if (!_noLedMode)
                {
                    var (r, g, b) = EffectiveUnderColor();
                    _lampController?.SetCurrentColor(r, g, b);
                }
                else
                {
                    _lampController?.SetCurrentColor(0, 0, 0);
                }
            }
            catch (Exception ex)
            {
                // The failed monitor is released here, or the next Start would overwrite it.
                _audioMonitor?.Stop();
                _audioMonitor?.Dispose();
                _audioMonitor = null;
                MessageBox.Show("Démarrage micro impossible : " + ex.Message);
            }
        }

        private void ResetVuMeter()
        {
            // _vuOffBrush is null until OnLoaded assigns it, so an earlier call does nothing.
            if (_vuOffBrush == null) return;
            for (int i = 0; i < VuSegmentCount; i++) _vuSegments[i].Background = _vuOffBrush;
            CurrentDbText.Text = "—";
        }

        private void OnLevelChanged(object? sender, double dbLevel)
        {
            // BeginInvoke queues the update without waiting, so the thread raising LevelChanged is
            // not held up by drawing.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A reading queued before Stop or a microphone switch comes from a monitor that is
                // gone; drawing it would relight the cleared meter and record a stale state.
                if (sender != _audioMonitor) return;
                CurrentDbText.Text = double.IsNegativeInfinity(dbLevel) ? "—" : $"{dbLevel:F1} dBFS";
                double clamped = Math.Max(-60, Math.Min(0, dbLevel));
                // For example, -30 dBFS lights round(30/60*24) = 12 segments; negative infinity
                // clamps to -60 and lights none, and anything at or above 0 lights all 24.
                int litCount = (int)Math.Round((clamped + 60) / 60.0 * VuSegmentCount);
                // The comparison is strict, so a level exactly at the threshold counts as under.
                bool overNow = dbLevel > _thresholdDb;
                var brush = overNow ? _vuOnOverBrush : _vuOnUnderBrush;
                for (int i = 0; i < VuSegmentCount; i++)
                    _vuSegments[i].Background = i < litCount ? brush : _vuOffBrush;
                // The lamps and overlay act only on a change of state, so a steady level sends no
                // repeated colours.
                if (_lastStateOverThreshold != overNow)
                {
                    if (overNow)
                    {
                        if (_noLedMode)
                        {
                            // The overlay flashes only on a rising crossing; falling back under in
                            // no-LED mode just records the new state.
                            _overlay?.FlashThreeTimes();
                        }
                        else
                        {
                            var (r, g, b) = EffectiveOverColor();
                            _lampController?.SetCurrentColor(r, g, b);
                        }
                    }
                    else
                    {
                        if (!_noLedMode)
                        {
                            var (r, g, b) = EffectiveUnderColor();
                            _lampController?.SetCurrentColor(r, g, b);
                        }
                    }
                    _lastStateOverThreshold = overNow;
                }
            }));
        }
    }
}
