/*
 * Full-screen overlay for no-LED mode. It is shown at start and stays invisible and out of the
 * way: transparent, topmost, never activated, and clicks pass through it to the windows below.
 * FlashThreeTimes fades a translucent red in and out three times, then it is invisible again.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace SelfCTRL
{
    public partial class OverlayWindow : Window
    {
        private const int GwlExStyle = -20;
        private const int WsExTransparent = 0x20;
        private const double FlashOpacity = 0.5;
        private static readonly TimeSpan FlashFade = TimeSpan.FromMilliseconds(150);

        public OverlayWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WPF's own hit-test settings still let a visible flash catch clicks; the extended style
        /// makes Windows send them to the window below.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GwlExStyle, GetWindowLong(hwnd, GwlExStyle) | WsExTransparent);
        }

        public void FlashThreeTimes()
        {
            // BeginAnimation replaces a running flash, so a new crossing restarts it; FillBehavior
            // Stop returns the opacity to 0 at the end.
            var flash = new DoubleAnimation(0, FlashOpacity, FlashFade)
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(3),
                FillBehavior = FillBehavior.Stop
            };
            FlashLayer.BeginAnimation(OpacityProperty, flash);
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    }
}
