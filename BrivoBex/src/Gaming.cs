/*
 * Supports in-game alerts and a process view. GameAlertRules turns each sample of temperature and
 * FPS into at most one alert per cooldown. GameAlertDisplay shows that alert in a topmost,
 * non-activating window that hides itself after six seconds. WindowsUsageSource lists processes,
 * and UsageCalculator turns the CPU time each one has used so far into a percentage for each
 * interval. UsageProcess.Key, built from id and start time, links samples of one process across
 * reads, and RequestClose checks it again so that a reused id is not closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
namespace BrivoBex {
class FanPoint { public DateTime When; public readonly List<double?> Rpm = new List<double?>(); }
class GameAlert { public string Title; public string Detail; public IntPtr Target; }
class GameAlertRules {
 /// <summary>
 /// target is the identity being watched and last is the time of the previous sample. hotSince and
 /// slowSince hold when each condition began, with MinValue meaning not active. nextNotice is the
 /// earliest time another alert may fire.
 /// </summary>
 string target; DateTime last, hotSince, slowSince, nextNotice;
 public void Reset() { target = null; last = hotSince = slowSince = nextNotice = DateTime.MinValue; }
 public GameAlert Observe(AppSettings settings, string identity, bool foreground, DateTime now, double? temperature, double? fps) {
  // When alerts are off, the window is in the background or there is no identity, tracking stops.
  // nextNotice is kept, so the cooldown outlasts switching away.
  if (!settings.Alerts || !foreground || string.IsNullOrEmpty(identity)) { target = null; hotSince = slowSince = DateTime.MinValue; return null; }
  // A different game, a clock that runs backwards, or a gap of more than 3 seconds restarts both
  // timers, so a condition counts only while samples stay continuous.
  if (identity != target || now < last || (now - last).TotalSeconds > 3) hotSince = slowSince = DateTime.MinValue;
  target = identity; last = now;
  // Valid rejects null, NaN, infinity and negative values, so a missing reading counts as not hot
  // or slow and resets that timer.
  bool hot = Valid(temperature) && temperature.Value >= settings.AlertTemperature;
  bool slow = Valid(fps) && fps.Value < settings.AlertFps;
  // With AlertSeconds 10 and samples every second from 12:00:00 above the limit, hotSince stays at
  // 12:00:00 and the alert fires on the 12:00:10 sample.
  hotSince = hot ? (hotSince == DateTime.MinValue ? now : hotSince) : DateTime.MinValue;
  slowSince = slow ? (slowSince == DateTime.MinValue ? now : slowSince) : DateTime.MinValue;
  // The cooldown check comes after the timers are updated, so conditions keep accumulating while
  // notices are suppressed.
  if (now < nextNotice) return null;
  GameAlert alert = null;
  // Temperature takes precedence; an FPS alert fires only when no temperature alert fires on the
  // same sample.
  if (hot && (now - hotSince).TotalSeconds >= settings.AlertSeconds) alert = new GameAlert { Title = "Temperatura da GPU", Detail = temperature.Value.ToString("N0") + " °C · acima do limite de " + settings.AlertTemperature + " °C que você definiu." };
  else if (slow && (now - slowSince).TotalSeconds >= settings.AlertSeconds) alert = new GameAlert { Title = "FPS abaixo do seu limite", Detail = fps.Value.ToString("N0") + " FPS · abaixo de " + settings.AlertFps + " por pelo menos " + settings.AlertSeconds + " segundos." };
  // The cooldown starts only when an alert is actually produced.
  if (alert != null) nextNotice = now.AddSeconds(settings.AlertCooldown);
  return alert;
 }
 static bool Valid(double? x) { return x.HasValue && !double.IsNaN(x.Value) && !double.IsInfinity(x.Value) && x.Value >= 0; }
}

sealed class GameAlertDisplay : IGameAlertDisplay {
 internal readonly System.Windows.Window Window; readonly TextBlock title, detail; readonly DispatcherTimer timer; IntPtr handle;
 public GameAlertDisplay() {
  title = new TextBlock { Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
  detail = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(211, 193, 240)), FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
  var panel = new StackPanel(); panel.Children.Add(title); panel.Children.Add(detail);
  // The window is built entirely in code. It is transparent, never activated, not hit-testable and
  // has no taskbar entry, and the rounded Border is its only visible shape.
  Window = new System.Windows.Window { Title = "DORRIREX · Alerta", Width = 330, Height = 108, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true, Background = Brushes.Transparent, Topmost = true, ShowActivated = false, ShowInTaskbar = false, Focusable = false, IsHitTestVisible = false };
  Window.Content = new Border { Child = panel, Padding = new Thickness(16), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Background = new SolidColorBrush(Color.FromArgb(240, 27, 18, 51)), BorderBrush = new SolidColorBrush(Color.FromRgb(169, 123, 255)) };
  // The native handle exists only after SourceInitialized. Show calls Window.Show before using
  // handle, so on the first call this handler has already set it.
  Window.SourceInitialized += delegate { handle = new WindowInteropHelper(Window).Handle; DesktopWindows.MakeOverlay(handle); HwndSource.FromHwnd(handle).AddHook(FpsOverlay.Messages); };
  timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) }; timer.Tick += delegate { Hide(); };
 }
 public void Show(GameAlert alert) {
  title.Text = alert.Title; detail.Text = alert.Detail; Window.Show(); DesktopWindows.Rect r;
  if (DesktopWindows.Screen(alert.Target, out r)) {
   // SetWindowPos takes device pixels while WPF uses DIPs, so the offsets are scaled. At 150%
   // scaling the factor is 1.5, which puts the window 525 px left of the screen's right edge and
   // 150 px below its top. HWND -1 keeps it topmost.
   var source = HwndSource.FromHwnd(handle); double factor = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformToDevice.M11 : 1;
   DesktopWindows.SetWindowPos(handle, new IntPtr(-1), r.Right - (int)(350 * factor), r.Top + (int)(100 * factor), 0, 0, FpsOverlay.SwpNoSize | FpsOverlay.SwpNoActivate);
  }
  // Stopping before starting restarts the six-second countdown, so each new alert gets its full
  // time on screen.
  timer.Stop(); timer.Start();
 }
 public void Hide() { timer.Stop(); Window.Hide(); }
 public void Dispose() { timer.Stop(); Window.Close(); }
}
sealed class UsageProcess { public int Id; public long Started, Memory; public string Name, Path; public double CpuTime; public double? Cpu; public bool CanClose; public string Key { get { return Id + ":" + Started; } } }
class UsageCalculator {
 /// <summary>
 /// previous maps each Key to its CPU seconds at the last sample, and last holds the clock reading
 /// of that sample.
 /// </summary>
 Dictionary<string, double> previous = new Dictionary<string, double>(); double last; bool sampled;
 public List<UsageProcess> Sample(IEnumerable<UsageProcess> processes, double seconds, int cores) {
  var rows = processes.ToList(); double elapsed = seconds - last;
  // If CpuTime is 12.0 now and 10.0 before, elapsed is 2 s and there are 4 cores, the result is
  // 2/2/4*100 = 25. The first sample, a new key, or CpuTime going down all give null, and results
  // are clamped to 0–100.
  foreach (var process in rows) { double before; process.Cpu = sampled && elapsed > 0 && previous.TryGetValue(process.Key, out before) && process.CpuTime >= before ? (double?)Math.Max(0, Math.Min(100, (process.CpuTime - before) / elapsed / Math.Max(1, cores) * 100)) : null; }
  // The map is rebuilt from this sample only, so exited processes drop out. For a duplicate key
  // the first row wins.
  previous = rows.GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.First().CpuTime); last = seconds; sampled = true; return rows;
 }
}
sealed class WindowsUsageSource : IUsageSource {
 /// <summary>
 /// The Stopwatch gives monotonic seconds, so elapsed time is not affected by wall-clock changes.
 /// </summary>
 readonly UsageCalculator calculator = new UsageCalculator(); readonly Stopwatch clock = Stopwatch.StartNew();
 readonly int ownId = Process.GetCurrentProcess().Id, session = Process.GetCurrentProcess().SessionId;
 /// <summary>
 /// The trailing backslash makes the prefix test match only paths inside the Windows folder, not a
 /// sibling folder whose name starts the same way.
 /// </summary>
 readonly string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
 public List<UsageProcess> Read() {
  var rows = new List<UsageProcess>();
  foreach (int id in ProcessList.Ids()) {
   // Processes that exit or refuse access between listing and opening are skipped by the catches
   // below, as are ids that ProcessList.Identify cannot resolve.
   try { using (Process p = Process.GetProcessById(id)) { long started; string path; if (!ProcessList.Identify(id, out started, out path)) continue; rows.Add(new UsageProcess { Id = id, Started = started, Name = Path.GetFileNameWithoutExtension(path), Path = path, CpuTime = p.TotalProcessorTime.TotalSeconds, Memory = p.WorkingSet64, CanClose = Closable(p, path) }); } }
   catch (ArgumentException) { continue; } catch (InvalidOperationException) { continue; } catch (System.ComponentModel.Win32Exception) { continue; } catch (NotSupportedException) { continue; }
  }
  return calculator.Sample(rows, clock.Elapsed.TotalSeconds, Environment.ProcessorCount);
 }
 /// <summary>
 /// Closable only for a process with a main window, in this process's interactive session, outside
 /// the Windows folder, and not this process itself.
 /// </summary>
 bool Closable(Process p, string path) { return p.Id != ownId && p.SessionId == session && session != 0 && !path.StartsWith(windows, StringComparison.OrdinalIgnoreCase) && p.MainWindowHandle != IntPtr.Zero && !p.HasExited; }
 public bool RequestClose(UsageProcess row) {
  if (!row.CanClose) return false; long started; string path;
  // Start time and path must still match the row, so a process whose id was reused after exit is
  // not touched. Started is compared as UTC ticks, and CloseMainWindow only sends a close message
  // to the window.
  if (!ProcessList.Identify(row.Id, out started, out path) || started != row.Started || !string.Equals(path, row.Path, StringComparison.OrdinalIgnoreCase)) return false;
  using (Process p = Process.GetProcessById(row.Id)) return Closable(p, path) && p.StartTime.ToUniversalTime().Ticks == row.Started && p.CloseMainWindow();
 }
 public void Dispose() { }
}

class LibraryRecord { public string GameId, Kind, Detail; public DateTime Started, Ended; public bool Open; }
}
