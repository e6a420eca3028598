/*
 * Renders a benchmark result as a grid of metric cells and can save it as a CSV report. It also
 * manages an optional notification-area icon whose menu mirrors two window checkboxes, and it
 * drives the window's decorative motion: button hover and press scaling, page slide-in, staggered
 * list entry and meter transitions. Every animation path checks MotionEnabled. Each helper first
 * clears any running animation and sets the final value, and only then may play a
 * FillBehavior.Stop animation from the old value. The property therefore rests at its target
 * whether motion plays or not, which is also what lets StopDecorativeMotion return everything to
 * rest at once.
 */
using System;

namespace BrivoBex {
  internal sealed partial class AppController {
    private void RenderBenchmark(BenchmarkResult result) {
      Control<System.Windows.Controls.Border>("BenchmarkCard").Visibility = System.Windows.Visibility.Visible;
      // Duration formats the elapsed time for the headline next to the game name.
      SetText("BenchmarkHeadline", result.Game + " · " + Duration(result.Duration));
      SetText("BenchmarkSummary", result.Summary);
      SetText("BenchmarkVerdict", result.Verdict);
      // The button is enabled under the same HasAverage condition that ExportBenchmark checks
      // before writing, so the button and the export agree.
      Control<System.Windows.Controls.Button>("BenchmarkExportButton").IsEnabled = result.Frames.HasAverage;
      System.Windows.Controls.Primitives.UniformGrid grid = Control<System.Windows.Controls.Primitives.UniformGrid>("BenchmarkGrid");
      // The grid is cleared first so that rendering a second result replaces the eight cells
      // instead of appending another eight.
      grid.Children.Clear();
      AddBenchmarkCell(grid, "FPS MÉDIO", BenchmarkResult.Text(result.Frames.Average), "#B489FF");
      AddBenchmarkCell(grid, "1% LOW", BenchmarkResult.Text(result.Frames.OnePercentLow), "#5CD8F5");
      AddBenchmarkCell(grid, "0,1% LOW", BenchmarkResult.Text(result.Frames.TenthPercentLow), "#5CD8F5");
      AddBenchmarkCell(grid, "FRAMETIME MÉDIO", BenchmarkResult.Precise(result.Frames.AverageFrameTime) + " ms", "#B489FF");
      AddBenchmarkCell(grid, "PIOR QUADRO", BenchmarkResult.Precise(result.Frames.WorstFrameTime) + " ms", "#FFC46B");
      AddBenchmarkCell(grid, "ESTABILIDADE", BenchmarkResult.Text(result.Frames.Stability) + "%", "#B489FF");
      AddBenchmarkCell(grid, "CPU MÉDIA · PICO", BenchmarkResult.Text(result.CpuAverage) + "% · " + BenchmarkResult.Text(result.CpuPeak) + "%", "#5CD8F5");
      AddBenchmarkCell(grid, "GPU MÉDIA · TEMP. MÁX.", BenchmarkResult.Text(result.GpuAverage) + "% · " + BenchmarkResult.Text(result.GpuPeakTemperature) + " °C", "#FFC46B");
      // The entry stagger runs after all cells exist, because EnterList only animates children
      // present at call time; with motion off it just resets them to rest.
      EnterList(grid);
    }
    /// <summary>
    /// Builds one cell with the small coloured caption above the large value; the right and bottom
    /// margins space the cells inside the uniform grid.
    /// </summary>
    private void AddBenchmarkCell(System.Windows.Controls.Primitives.UniformGrid host, string caption, string value, string color) {
      System.Windows.Controls.StackPanel cell = new System.Windows.Controls.StackPanel();
      cell.Margin = new System.Windows.Thickness(0, 0, 14, 16);
      System.Windows.Controls.TextBlock head = Eyebrow(caption, color);
      head.FontSize = 9;
      cell.Children.Add(head);
      System.Windows.Controls.TextBlock number = Metric(value, 20, "#F4F0FD");
      number.Margin = new System.Windows.Thickness(0, 6, 0, 0);
      cell.Children.Add(number);
      host.Children.Add(cell);
    }

    /// <summary>
    /// Returns silently when there is no result with an average frame rate, or when no destination
    /// comes back from the picker.
    /// </summary>
    private void ExportBenchmark() {
      if (benchmarkResult == null || !benchmarkResult.Frames.HasAverage) return;
      string destination;
      // An exception from the file picker is treated the same as the user cancelling: destination
      // becomes null and the method returns at the next check.
      try { destination = PickBenchmarkFile(); } catch { destination = null; }
      if (string.IsNullOrEmpty(destination)) return;
      try {
        // Passing true to UTF8Encoding writes a byte order mark at the start of the CSV; write
        // failures go to Error instead of propagating.
        System.IO.File.WriteAllText(destination, benchmarkResult.ToCsv(benchmarkIntervals), new System.Text.UTF8Encoding(true));
        SetText("BenchmarkState", "Relatório salvo em " + destination);
        Log("Benchmark exportado", System.IO.Path.GetFileName(destination));
      } catch (Exception failure) {
        Error("Não foi possível salvar o relatório", failure);
      }
    }
    /// <summary>
    /// Skipped while the UI is being rendered or after the options are closed; SyncTrayMenu is a
    /// no-op when CloseTray has just removed the icon.
    /// </summary>
    private void ApplyTray() {
      if (renderingUi || optionsClosed) return;
      if (preferences.Tray) OpenTray(); else CloseTray();
      SyncTrayMenu();
    }

    /// <summary>
    /// Returns early if an icon already exists, so repeated calls never create a second icon.
    /// </summary>
    private void OpenTray() {
      if (trayIcon != null) return;
      try {
        System.Windows.Forms.MenuItem open = new System.Windows.Forms.MenuItem("Abrir o DORRIREX Boost", delegate { RestoreFromTray(); });
        open.DefaultItem = true;
        // Both toggle items set the window checkbox to the opposite of the current state instead
        // of editing preferences, then resync the menu checks immediately.
        trayOverlayItem = new System.Windows.Forms.MenuItem("Contador de FPS", delegate { Control<System.Windows.Controls.CheckBox>("OverlayOption").IsChecked = !preferences.Overlay; SyncTrayMenu(); });
        trayGameOnItem = new System.Windows.Forms.MenuItem("Game On", delegate { Control<System.Windows.Controls.CheckBox>("GameOnEnabled").IsChecked = !(gameLibrary != null && gameLibrary.Enabled); SyncTrayMenu(); });
        System.Windows.Forms.MenuItem close = new System.Windows.Forms.MenuItem("Sair", delegate {
          // closingForReal is set before the window is restored and closed, so CloseTray can tell
          // an exit apart from the user just turning the tray option off.
          closingForReal = true;
          RestoreFromTray();
          Window.Close();
        });
        trayIcon = new System.Windows.Forms.NotifyIcon();
        trayIcon.Text = "DORRIREX Boost";
        trayIcon.Icon = TrayImage();
        trayIcon.Visible = true;
        trayIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new[] {
          open, new System.Windows.Forms.MenuItem("-"),
          trayOverlayItem, trayGameOnItem, new System.Windows.Forms.MenuItem("-"), close
        });
        trayIcon.DoubleClick += delegate { RestoreFromTray(); };
        // The StateChanged handler is attached only once, because CloseTray never detaches it;
        // TrayStateChanged checks trayIcon, so the handler does nothing while no icon exists.
        if (!trayStateHooked) { Window.StateChanged += TrayStateChanged; trayStateHooked = true; }
      } catch {
        // On any failure the partly built icon is torn down and the preference is switched off, so
        // the window stays reachable from the taskbar.
        CloseTray();
        preferences.Tray = false;
        SetText("OptionsSaveState", "Não foi possível criar o ícone na bandeja. O DORRIREX continua na barra de tarefas.");
      }
    }

    /// <summary>
    /// Loads the embedded icon at 16 by 16 and falls back to the standard application icon when the
    /// resource stream is missing.
    /// </summary>
    private static System.Drawing.Icon TrayImage() {
      using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BrivoBex.ico")) {
        return stream == null ? System.Drawing.SystemIcons.Application : new System.Drawing.Icon(stream, 16, 16);
      }
    }

    private void TrayStateChanged(object sender, EventArgs e) {
      // Minimizing only hides the window while an icon exists to bring it back; without an icon it
      // minimizes to the taskbar as usual.
      if (trayIcon == null || optionsClosed || Window.WindowState != System.Windows.WindowState.Minimized) return;
      Window.Hide();
    }

    private void RestoreFromTray() {
      // Does nothing after the options are closed or once dispatcher shutdown has begun.
      if (optionsClosed || Window.Dispatcher.HasShutdownStarted) return;
      try {
        if (!Window.IsVisible) Window.Show();
        if (Window.WindowState == System.Windows.WindowState.Minimized)
          Window.WindowState = System.Windows.WindowState.Normal;
        Window.Activate();
      } catch (System.InvalidOperationException) { }
    }

    /// <summary>
    /// The menu checks and the tooltip are derived from preferences and the game library each call;
    /// a null library counts as disabled.
    /// </summary>
    internal void SyncTrayMenu() {
      if (trayIcon == null) return;
      trayOverlayItem.Checked = preferences.Overlay;
      trayGameOnItem.Checked = gameLibrary != null && gameLibrary.Enabled;
      trayIcon.Text = (gameLibrary != null && gameLibrary.Enabled) ? "DORRIREX Boost · Game On ativo" : "DORRIREX Boost";
    }

    private void CloseTray() {
      if (trayIcon == null) return;
      try {
        // Errors from hiding or disposing the icon are ignored; the finally block still clears all
        // three fields, so a later OpenTray builds a fresh icon and menu.
        try { trayIcon.Visible = false; trayIcon.Dispose(); } catch { }
      } finally {
        trayIcon = null;
        trayOverlayItem = null;
        trayGameOnItem = null;
      }
      // If the window was hidden in the tray, it is shown again so the app is not left with
      // neither an icon nor a window, unless the app is exiting.
      if (!optionsClosed && !closingForReal && !Window.IsVisible) RestoreFromTray();
    }

    /// <summary>
    /// When set, this replaces the automatic visibility and system checks, but the user's
    /// Animations preference still turns motion off.
    /// </summary>
    internal bool? MotionOverride { get; set; }
    private bool MotionEnabled {
      get {
        // The user's own switch wins over Windows: it is a preference, not a guess
        if (preferences != null && !preferences.Animations) return false;
        bool? forced = MotionOverride;
        // Example: with no override, while rendering or with the window hidden, the result is
        // false even if system client-area animation is on.
        return forced.HasValue ? forced.Value : !renderingUi && Window.IsVisible && System.Windows.SystemParameters.ClientAreaAnimation;
      }
    }

    /// <summary>
    /// Forces every page, meter, list, grid and button to its rest state, removing running
    /// animations and leftover scales or offsets.
    /// </summary>
    private void StopDecorativeMotion() {
      foreach (string name in new[] { "Home", "Clean", "Power", "Usage", "Diag", "Games", "Fans", "GameOn", "History", "Options", "About" })
        ResetPageMotion(Control<System.Windows.Controls.StackPanel>(name + "Panel"));
      foreach (string name in new[] { "DiskBar", "RamBar", "GameCpuBar", "GameGpuBar" })
        Control<System.Windows.Controls.ProgressBar>(name).BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
      foreach (string name in new[] { "CategoryList", "DiagList", "GameLibraryList", "HistoryList" })
        ResetListMotion(Control<System.Windows.Controls.StackPanel>(name));
      ResetListMotion(Control<System.Windows.Controls.Primitives.UniformGrid>("BenchmarkGrid"));
      ResetListMotion(Control<System.Windows.Controls.Primitives.UniformGrid>("FanList"));
      ResetButtonMotion(Window.Content as System.Windows.DependencyObject);
    }

    // The hover handler scales buttons on mouse movement alone, so a
    // pointer resting on one leaves it scaled with nothing to animate back
    private static void ResetButtonMotion(System.Windows.DependencyObject node) {
      // Walks the whole visual tree below the window content; only buttons that already carry a
      // ScaleTransform are reset.
      if (node == null) return;
      if (node is System.Windows.Controls.Button) {
        System.Windows.Media.ScaleTransform scale = ((System.Windows.Controls.Button)node).RenderTransform as System.Windows.Media.ScaleTransform;
        if (scale != null) {
          scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
          scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
          scale.ScaleX = scale.ScaleY = 1;
        }
      }
      // Children of a button are walked as well, so nested buttons are reset too.
      int children = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
      for (int i = 0; i < children; i++) ResetButtonMotion(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
    }

    /// <summary>
    /// Tracks a single hoveredButton: moving onto a new button returns the old one to 1 and grows
    /// the new one. Mouse press shrinks the button under the pointer, and release returns the
    /// hovered button to hover size. Space or Return does the same for the focused button.
    /// </summary>
    private void InitializeMotion() {
      Window.PreviewMouseMove += delegate(object sender, System.Windows.Input.MouseEventArgs e) {
        System.Windows.Controls.Button target = FindButton(e.OriginalSource as System.Windows.DependencyObject);
        // Staying on the same button returns early, so the hover animation is not restarted on
        // every mouse move.
        if (target == hoveredButton) return;
        AnimateButton(hoveredButton, false, false);
        hoveredButton = target;
        AnimateButton(target, true, false);
      };
      // When the pointer leaves the window, the hovered button is shrunk back and forgotten.
      Window.MouseLeave += delegate { AnimateButton(hoveredButton, false, false); hoveredButton = null; };
      Window.PreviewMouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        AnimateButton(FindButton(e.OriginalSource as System.Windows.DependencyObject), true, true);
      };
      Window.PreviewMouseLeftButtonUp += delegate { AnimateButton(hoveredButton, true, false); };
      Window.PreviewKeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs e) {
        if (e.Key == System.Windows.Input.Key.Space || e.Key == System.Windows.Input.Key.Return)
          AnimateButton(System.Windows.Input.Keyboard.FocusedElement as System.Windows.Controls.Button, true, true);
      };
      Window.PreviewKeyUp += delegate(object sender, System.Windows.Input.KeyEventArgs e) {
        if (e.Key == System.Windows.Input.Key.Space || e.Key == System.Windows.Input.Key.Return)
          AnimateButton(System.Windows.Input.Keyboard.FocusedElement as System.Windows.Controls.Button, false, false);
      };
    }

    /// <summary>
    /// Climbs visual parents until it finds a button; a non-Visual source such as text content ends
    /// the search with null instead of being passed to VisualTreeHelper.GetParent.
    /// </summary>
    private static System.Windows.Controls.Button FindButton(System.Windows.DependencyObject item) {
      while (item != null) {
        System.Windows.Controls.Button button = item as System.Windows.Controls.Button;
        if (button != null) return button;
        if (!(item is System.Windows.Media.Visual)) break;
        item = System.Windows.Media.VisualTreeHelper.GetParent(item);
      }
      return null;
    }

    private void AnimateButton(System.Windows.Controls.Button button, bool hover, bool pressed) {
      if (button == null) return;
      System.Windows.Media.ScaleTransform transform = button.RenderTransform as System.Windows.Media.ScaleTransform;
      // The first animation on a button installs a centred ScaleTransform, so it scales around its
      // middle; this is the transform that ResetButtonMotion later finds.
      if (transform == null) {
        transform = new System.Windows.Media.ScaleTransform(1, 1);
        button.RenderTransform = transform;
        button.RenderTransformOrigin = new System.Windows.Point(.5, .5);
      }
      // Target scale 1.0 covers both the accessibility case and the end of any
      // hover move, which removes a stale scale when it is animation-suppressed.
      double target = MotionEnabled && button.IsEnabled ? (pressed ? .97 : (hover ? 1.015 : 1)) : 1;
      // Reading ScaleX while an animation runs returns its current animated value, so a new
      // animation starts from where the button visibly is instead of jumping.
      AnimateValue(transform, System.Windows.Media.ScaleTransform.ScaleXProperty, transform.ScaleX, target, 110);
      AnimateValue(transform, System.Windows.Media.ScaleTransform.ScaleYProperty, transform.ScaleY, target, 110);
    }

    private void AnimateValue(System.Windows.Media.Animation.Animatable target, System.Windows.DependencyProperty property, double from, double to, int milliseconds) {
      // Clearing the running animation first makes the base value set on the next line visible at
      // once; with motion off, that base value is the whole effect.
      target.BeginAnimation(property, null);
      target.SetValue(property, to);
      // Example: 1 to 1.015 differs by 0.015, which is at least 0.001, so it animates for 110 ms;
      // a near-zero change just keeps the value already set.
      if (!MotionEnabled || Math.Abs(from - to) < .001) return;
      System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation(from, to, System.TimeSpan.FromMilliseconds(milliseconds));
      animation.EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
      // FillBehavior.Stop drops the animation when it ends, leaving the base value, which already
      // equals the target.
      animation.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
      target.BeginAnimation(property, animation, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Restores full opacity and a zero horizontal offset; a page whose RenderTransform is not a
    /// TranslateTransform only has its opacity reset.
    /// </summary>
    private void ResetPageMotion(System.Windows.FrameworkElement page) {
      page.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
      page.Opacity = 1;
      System.Windows.Media.TranslateTransform transform = page.RenderTransform as System.Windows.Media.TranslateTransform;
      if (transform != null) { transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null); transform.X = 0; }
    }

    /// <summary>
    /// Each entry installs a fresh TranslateTransform, slides it from 14 to 0 over 220 ms and fades
    /// opacity from 0.35 to 1 over 200 ms; both end at the rest values ResetPageMotion set.
    /// </summary>
    private void EnterPage(System.Windows.FrameworkElement page) {
      ResetPageMotion(page);
      if (!MotionEnabled) return;
      System.Windows.Media.TranslateTransform slide = new System.Windows.Media.TranslateTransform();
      page.RenderTransform = slide;
      AnimateValue(slide, System.Windows.Media.TranslateTransform.XProperty, 14, 0, 220);
      System.Windows.Media.Animation.DoubleAnimation fade = new System.Windows.Media.Animation.DoubleAnimation(.35, 1, System.TimeSpan.FromMilliseconds(200));
      fade.EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
      fade.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
      page.BeginAnimation(System.Windows.UIElement.OpacityProperty, fade, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    // Cap at the tenth row to keep stagger time from growing with list size
    private void EnterList(System.Windows.Controls.Panel host) {
      ResetListMotion(host);
      // renderingUi is checked here as well because a true MotionOverride would otherwise skip
      // that check in MotionEnabled; an empty panel has nothing to animate.
      if (renderingUi || !MotionEnabled || host.Children.Count == 0) return;
      for (int i = 0; i < host.Children.Count; i++) {
        System.Windows.UIElement row = host.Children[i];
        // Example: row 0 starts at once, row 3 waits 96 ms, and rows 10 and above all wait 320 ms,
        // so even a long list finishes within 560 ms.
        double delay = Math.Min(i, 10) * 32;
        double span = 240;
        System.Windows.Media.TranslateTransform move = new System.Windows.Media.TranslateTransform();
        row.RenderTransform = move;
        move.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, Stagger(10, 0, delay, span));
        row.BeginAnimation(System.Windows.UIElement.OpacityProperty, Stagger(0, 1, delay, span));
      }
    }

    /// <summary>
    /// Holds from until the delay and then eases to `to` by delay plus span. Fill stop lets the row
    /// fall back to its base values, which are opacity 1 after ResetListMotion and Y 0 on a new
    /// transform.
    /// </summary>
    private static System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames Stagger(double from, double to, double delay, double span) {
      System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames animation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
      animation.Duration = System.TimeSpan.FromMilliseconds(delay + span);
      animation.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
      animation.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(from, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.Zero)));
      // A zero delay must not add a second zero-time keyframe; equal key times
      // are rejected and would repeatedly fault the animation engine
      if (delay > 0) animation.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(from, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(delay))));
      // The last keyframe is placed at delay plus span, which matches the Duration set above, so
      // the easing ends exactly when the animation does.
      System.Windows.Media.Animation.EasingDoubleKeyFrame frame = new System.Windows.Media.Animation.EasingDoubleKeyFrame(to, System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromMilliseconds(delay + span)));
      frame.EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
      animation.KeyFrames.Add(frame);
      return animation;
    }

    /// <summary>
    /// Removes the opacity and vertical offset animations from each child; rows without a
    /// TranslateTransform only get their opacity reset.
    /// </summary>
    private static void ResetListMotion(System.Windows.Controls.Panel host) {
      foreach (System.Windows.UIElement row in host.Children) {
        row.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
        row.Opacity = 1;
        System.Windows.Media.TranslateTransform move = row.RenderTransform as System.Windows.Media.TranslateTransform;
        if (move != null) { move.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null); move.Y = 0; }
      }
    }

    private void UpdateMeter(string name, double value) {
      System.Windows.Controls.ProgressBar bar = Control<System.Windows.Controls.ProgressBar>(name);
      // Value is read before the animation is cleared, so it includes any animation still running.
      // Example: a bar shown at 55 on its way to 80 that receives 30 animates from 55 to 30 over
      // 300 ms.
      double was = bar.Value;
      bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
      bar.Value = value;
      if (!MotionEnabled) return;
      System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation(was, value, System.TimeSpan.FromMilliseconds(300));
      animation.EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
      animation.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
      bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, animation, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Delegates to the four-parameter constructor, passing null for every argument.
    /// </summary>
    public AppController() : this(null, null, null, null) {
    }
  }
}
