/*
 * Shows a small borderless, always-on-top, click-through window with a row of readouts (FPS, and
 * optionally 1% low, CPU, GPU and temperature) anchored to a corner of a screen. Build creates one
 * Slot per enabled metric from the current settings and sizes the window to match. Update stores
 * each incoming sample, feeds each slot's reader into its OverlayValue, and repaints. A 500 ms
 * timer started by Show repaints the text between samples. Position places the window on the
 * screen of the sample's target window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrivoBex
{
    internal sealed class FpsOverlay : IFpsOverlay, IDisposable
    {
        /// <summary>
        /// Unscaled size, in device-independent units, of a window holding only the FPS slot; each
        /// extra slot adds ColumnWidth.
        /// </summary>
        internal const double BaseWidth = 96.0;
        internal const double BaseHeight = 32.0;
        internal const double ColumnWidth = 58.0;
        /// <summary>
        /// Win32 message and return codes used by Messages (WM_NCHITTEST, HTTRANSPARENT,
        /// WM_MOUSEACTIVATE, MA_NOACTIVATE), followed by the SetWindowPos flags used by Position.
        /// </summary>
        private const int WmNcHitTest = 0x84;
        private const int HtTransparent = -1;
        private const int WmMouseActivate = 0x21;
        private const int MouseActivateNoActivate = 3;
        internal const uint SwpNoSize = 0x1;
        internal const uint SwpNoActivate = 0x10;
        private static readonly Color Accent = Color.FromRgb(103, 232, 197);
        private static readonly Color Warm = Color.FromRgb(255, 210, 154);
        private static readonly Color Cool = Color.FromRgb(174, 162, 255);
        /// <summary>
        /// Monotonic time source; its elapsed seconds since overlay creation are passed to every
        /// OverlayValue call.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly List<Slot> slots = new List<Slot>();
        private readonly StackPanel row;
        private readonly DispatcherTimer timer;
        /// <summary>
        /// Last sample received, kept so Configure can refill freshly built slots without waiting
        /// for the next Update.
        /// </summary>
        private OverlaySample latest = new OverlaySample();
        private AppSettings layout = new AppSettings();
        private IntPtr handle;
        /// <summary>
        /// Window whose screen the overlay follows; zero means the overlay uses its own screen.
        /// </summary>
        private IntPtr target;
        private bool disposed;

        internal readonly Window Window;

        /// <summary>
        /// One readout: the text block to write, the accumulated value, and the selector that pulls
        /// its metric out of a sample.
        /// </summary>
        private sealed class Slot
        {
            public string Id;
            public TextBlock Number;
            public OverlayValue Value = new OverlayValue();
            public Func<OverlaySample, double?> Read;
        }

        public FpsOverlay()
        {
            // Transparent, non-activating, topmost window placed at 12,12; WPF hit testing is off
            // here, and Messages extends that to the native window.
            Window = new Window { Title = "DORRIREX FPS", Width = BaseWidth, Height = BaseHeight, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false, Topmost = true, Focusable = false, IsHitTestVisible = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = 12, Top = 12 };
            row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Window.Content = new Border { Child = row, CornerRadius = new CornerRadius(7), Background = new SolidColorBrush(Color.FromArgb(210, 11, 16, 32)), BorderBrush = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)), BorderThickness = new Thickness(1) };
            Build();
            // The native handle exists only after SourceInitialized, so overlay styling, the
            // message hook and the first placement wait for it; until then Position returns early.
            Window.SourceInitialized += delegate
            {
                handle = new WindowInteropHelper(Window).Handle;
                DesktopWindows.MakeOverlay(handle);
                HwndSource.FromHwnd(handle).AddHook(Messages);
                Position();
            };
            // Background priority keeps repaints behind input and layout work; ticks only begin
            // once Show starts the timer.
            timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += delegate { Paint(); };
        }

        /// <summary>
        /// Answering every hit test with HTTRANSPARENT passes mouse input to the window underneath,
        /// and MA_NOACTIVATE stops a click from taking focus from the game; all other messages stay
        /// unhandled.
        /// </summary>
        internal static IntPtr Messages(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // The whole overlay must stay click-through in every state, including hover.
            if (message == WmNcHitTest) { handled = true; return new IntPtr(HtTransparent); }
            if (message == WmMouseActivate) { handled = true; return new IntPtr(MouseActivateNoActivate); }
            return IntPtr.Zero;
        }

        public void Configure(AppSettings settings)
        {
            // Ignored after Dispose; a null settings object keeps the current layout.
            if (disposed || settings == null) return;
            layout = settings;
            // Build replaces every Slot with a fresh OverlayValue showing a dash, so Apply(latest)
            // refills them and Position re-anchors to the new size.
            Build();
            Apply(latest);
            Position();
        }

        private void Build()
        {
            // Clearing both collections keeps row children and slots in the same order; FPS is
            // always the first slot.
            row.Children.Clear();
            slots.Clear();
            AddSlot("fps", "FPS", Accent, x => x.Fps);
            if (layout.OverlayLows) AddSlot("low", "1% LOW", Cool, x => x.OnePercentLow);
            if (layout.OverlayCpu) AddSlot("cpu", "CPU%", Cool, x => x.Cpu);
            if (layout.OverlayGpu) AddSlot("gpu", "GPU%", Accent, x => x.Gpu);
            if (layout.OverlayTemperature) AddSlot("temp", "°C", Warm, x => x.Temperature);
            // OverlayScale is a percentage clamped to 0.5–3: 200 gives 2, 400 gives 3, 20 gives
            // 0.5.
            var scale = Math.Max(.5, Math.Min(3, layout.OverlayScale / 100));
            var border = (Border)Window.Content;
            border.LayoutTransform = new ScaleTransform(scale, scale);
            // Example: FPS plus two extra slots at scale 2 gives (96 + 58 × 2) × 2 = 424 wide and
            // 64 high.
            Window.Width = (BaseWidth + ColumnWidth * (slots.Count - 1)) * scale;
            Window.Height = BaseHeight * scale;
        }

        private void AddSlot(string id, string caption, Color color, Func<OverlaySample, double?> read)
        {
            var slot = new Slot { Id = id, Read = read };
            // Only cells after the first get a 13-unit left gap, so the row has no leading margin.
            var cell = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(slots.Count == 0 ? 0 : 13, 0, 0, 0) };
            slot.Number = new TextBlock { Text = "—", FontFamily = new FontFamily("Consolas"), FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            cell.Children.Add(slot.Number);
            cell.Children.Add(new TextBlock { Text = caption, Foreground = new SolidColorBrush(color), FontFamily = new FontFamily("Segoe UI"), FontSize = 9, FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(cell);
            slots.Add(slot);
        }

        public void Show()
        {
            if (disposed) return;
            // Position runs after Show because the native handle may only just have been created.
            Window.Show(); Position(); timer.Start();
        }

        public void Update(OverlaySample sample)
        {
            if (disposed) return;
            // A null sample is treated as an empty one, which clears the target so the overlay
            // falls back to its own screen.
            latest = sample ?? new OverlaySample();
            target = latest.Target;
            Apply(latest);
            Position();
        }

        private void Apply(OverlaySample sample)
        {
            var now = clock.Elapsed.TotalSeconds;
            // Each slot reads its own metric, and the reader's result, null included, goes to
            // OverlayValue.Update with the current time.
            foreach (var slot in slots) slot.Value.Update(slot.Read(sample), now);
            Paint();
        }

        private void Paint()
        {
            var now = clock.Elapsed.TotalSeconds;
            // Text receives the current time, so a timer tick can change what is shown even when
            // no new sample has arrived.
            foreach (var slot in slots) slot.Number.Text = slot.Value.Text(now);
        }

        private void Position()
        {
            if (handle == IntPtr.Zero) return;
            // Without a screen rectangle for the target, or for the overlay when there is no
            // target, the window stays where it is.
            DesktopWindows.Rect r; if (!DesktopWindows.Screen(target == IntPtr.Zero ? handle : target, out r)) return;
            var source = HwndSource.FromHwnd(handle);
            // TransformToDevice.M11 is the horizontal DPI factor; WPF sizes and the 12-unit margin
            // are converted to device pixels, e.g. 212 units at 1.5 become 318 pixels.
            var dpi = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformToDevice.M11 : 1;
            var margin = (int)Math.Round(12 * dpi);
            var width = (int)Math.Round(Window.Width * dpi);
            var height = (int)Math.Round(Window.Height * dpi);
            // Corner 0 is top-left, 1 top-right, 2 bottom-right and 3 bottom-left; out-of-range
            // settings clamp to 0 or 3.
            var corner = Math.Max(0, Math.Min(3, layout.OverlayCorner));
            var left = corner == 1 || corner == 2 ? r.Right - margin - width : r.Left + margin;
            var top = corner == 2 || corner == 3 ? r.Bottom - margin - height : r.Top + margin;
            // HWND_TOPMOST (-1) reasserts topmost order on every move; SWP_NOSIZE keeps the
            // WPF-set size and SWP_NOACTIVATE leaves focus alone.
            DesktopWindows.SetWindowPos(handle, new IntPtr(-1), left, top, 0, 0, SwpNoSize | SwpNoActivate);
        }

        public void Dispose()
        {
            // Repeated calls return here; once the flag is set, Show, Update and Configure do
            // nothing.
            if (disposed) return;
            disposed = true;
            timer.Stop();
            Window.Close();
        }
    }
}
