/*
 * Connects the main window's controls to the saved preferences and applies them to the window, in
 * these areas: the process usage list, update checks, colour theme, fullscreen mode, tray and the
 * FPS overlay. Loaded settings live in one shared preferences object. Each control handler changes
 * that object, applies the change, redraws the option controls with SyncOptions and then persists
 * with SaveOptions. The updatingOptions flag is raised while SyncOptions writes to the controls,
 * so the change events that fire during that sync are ignored. The optionsClosed flag set on
 * window close makes late callbacks, queued system notifications and overlay requests do nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace BrivoBex
{
    internal sealed partial class AppController
    {
        /// <summary>
        /// Rebuilds the usage list from scratch from usageRows on each call. At most 40 rows are
        /// shown, sorted by RAM or CPU according to usageByRam.
        /// </summary>
        private void RenderUsage()
        {
            StackPanel list = Control<StackPanel>("UsageList");
            list.Children.Clear();
            // The sort button for the active mode gets the highlight colour and the other gets the
            // base colour, so exactly one of the two looks selected.
            Control<Button>("UsageCpuSort").Background = Brush(!usageByRam ? "#2C1B63" : "#2B1D4E");
            Control<Button>("UsageRamSort").Background = Brush(usageByRam ? "#2C1B63" : "#2B1D4E");
            // In CPU mode a process with no CPU reading is ranked as -1. It therefore falls below
            // any real value, including 0%, and ties are broken by memory. For example, readings
            // of 2.0, null and 0.0 order as 2.0, 0.0, then null.
            IEnumerable<UsageProcess> ordered = usageByRam
                ? usageRows.OrderByDescending(p => p.Memory)
                : usageRows.OrderByDescending(p => p.Cpu ?? -1).ThenByDescending(p => p.Memory);
            foreach (UsageProcess item in ordered.Take(40))
            {
                Grid row = new Grid();
                // The first column has no width and so takes all remaining space. The three fixed
                // columns (90, 110 and 105) hold CPU, RAM and the close button.
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });

                StackPanel name = new StackPanel();
                name.Children.Add(new TextBlock { Text = item.Name, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, FontSize = 14, FontWeight = FontWeights.SemiBold });
                name.Children.Add(new TextBlock { Text = "PID " + item.Id, FontSize = 10, Foreground = Brush("#AA9BCA"), Margin = new Thickness(0, 4, 0, 0) });
                row.Children.Add(name);

                // A missing CPU reading is shown as a dash instead of a number. A value of 3.456
                // is formatted with one decimal as "3.5%", using the current culture's separator.
                TextBlock cpu = Metric(item.Cpu.HasValue ? item.Cpu.Value.ToString("N1") + "%" : "—", 15, "#5CD8F5");
                Grid.SetColumn(cpu, 1); row.Children.Add(cpu);
                TextBlock ram = Metric(Format.Bytes(item.Memory), 15, "#B489FF");
                Grid.SetColumn(ram, 2); row.Children.Add(ram);
                // The button is disabled, and its tooltip says why, when the row reports it cannot
                // be closed. Its click awaits CloseUsageApplication for that row's process.
                Button close = new Button
                {
                    Content = "Fechar",
                    IsEnabled = item.CanClose,
                    Padding = new Thickness(12, 7, 12, 7),
                    FontSize = 11,
                    ToolTip = item.CanClose ? "Solicita o fechamento normal da janela" : "Fechamento indisponível para este processo"
                };
                close.Click += async (_, __) => await CloseUsageApplication(item);
                Grid.SetColumn(close, 3); row.Children.Add(close);
                list.Children.Add(new Border { Style = (Style)Window.Resources["Card"], Child = row, Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 8) });
            }
            // The waiting message appears only when there are no rows at all. It is not shown for
            // a list that is merely short.
            if (!usageRows.Any()) list.Children.Add(new TextBlock { Text = "Aguardando a primeira leitura…", Foreground = Brush("#AA9BCA") });
        }
        /// <summary>
        /// Wires the update section: a manual check button, a download button and the
        /// automatic-check checkbox.
        /// </summary>
        private void InitializeUpdates()
        {
            Bind("CheckUpdateButton", async () => await CheckUpdate());
            Bind("DownloadUpdateButton", () =>
            {
                // Nothing happens until a check has found a release, and nothing happens after the
                // window has closed.
                if (availableRelease == null || optionsClosed) return;
                try
                {
                    // Any failure to open the download link is caught and shown as a retry message
                    // instead of propagating.
                    OpenRelease(availableRelease.Download);
                    SetText("UpdateState", "Download aberto no navegador. Quando terminar, saia do DORRIREX e abra o novo instalador. Suas preferências e biblioteca serão mantidas.");
                }
                catch
                {
                    SetText("UpdateState", "Não foi possível abrir o navegador. Tente novamente.");
                }
            });
            RoutedEventHandler save = (_, __) =>
            {
                // Ignored while SyncOptions or a direct sync is writing the checkbox, so a
                // programmatic change does not trigger a save.
                if (updatingOptions) return;
                preferences.CheckUpdates = Control<CheckBox>("AutoUpdatesOption").IsChecked == true;
                SaveOptions();
            };
            Control<CheckBox>("AutoUpdatesOption").Checked += save;
            Control<CheckBox>("AutoUpdatesOption").Unchecked += save;
            // Runs after the handlers are attached and sets the checkbox state from the loaded
            // preferences.
            SyncUpdates();
            // The automatic check on Loaded obeys CheckUpdates. Closing the window cancels a check
            // that is still running.
            Window.Loaded += (_, __) => CheckUpdateOnce();
            Window.Closed += delegate { updateCancellation.Cancel(); };
        }
        /// <summary>
        /// Shows the saved auto-check choice. The checkbox is disabled when no update address can
        /// be obtained.
        /// </summary>
        private void SyncUpdates()
        {
            Control<CheckBox>("AutoUpdatesOption").IsChecked = preferences.CheckUpdates;
            Uri address = null;
            // An exception from UpdateAddress is treated the same as having no address.
            try { address = UpdateAddress(); } catch { }
            Control<CheckBox>("AutoUpdatesOption").IsEnabled = address != null;
            if (address == null) SetText("UpdateState", "Edição de teste: o canal de atualizações ainda não foi publicado. Você poderá instalar a próxima versão por cima desta.");
        }
        /// <summary>
        /// True when the light palette is active. Brush reads it to resolve colours that are not
        /// defined as resources.
        /// </summary>
        internal bool IsLightTheme { get; private set; }
        /// <summary>
        /// Light mode is chosen either explicitly or through "System" when Windows reports a light
        /// theme. Any other Theme value gives the dark palette.
        /// </summary>
        private void ApplyTheme()
        {
            IsLightTheme = preferences.Theme == "Light" || (preferences.Theme == "System" && ThemeColors.WindowsIsLight());
            // Every string resource named "Color_" plus a hex code is rewritten from its own
            // suffix. For example, "Color_AA9BCA" becomes Resolve("#AA9BCA", light). The keys are
            // copied to a list before the resources are written.
            foreach (string key in Window.Resources.Keys.OfType<string>().Where(x => x.StartsWith("Color_", StringComparison.Ordinal)).ToList())
                Window.Resources[key] = ThemeColors.Resolve("#" + key.Substring(6), IsLightTheme);
        }
        /// <summary>
        /// Returns a font family stored as a window resource. The key must exist and must hold a
        /// FontFamily, or the cast fails.
        /// </summary>
        private FontFamily Face(string key)
        {
            return (FontFamily)Window.Resources[key];
        }
        /// <summary>
        /// Builds a bold text element in the "Data" font, used for numeric readings such as the CPU
        /// and RAM cells.
        /// </summary>
        private TextBlock Metric(string text, double size, string color)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = Face("Data"),
                FontWeight = FontWeights.Bold,
                FontSize = size,
                Foreground = Brush(color)
            };
        }
        /// <summary>
        /// Builds a small semibold label in the "Display" font.
        /// </summary>
        private TextBlock Eyebrow(string text, string color)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = Face("Display"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 10,
                Foreground = Brush(color)
            };
        }
        /// <summary>
        /// Looks up a shared brush by normalised hex. "#aa9bca" maps to the key "Brush_AA9BCA".
        /// When no such resource exists, a new brush is built from the colour resolved for the
        /// current IsLightTheme. That brush keeps the theme that was active when it was created.
        /// </summary>
        private SolidColorBrush Brush(string color)
        {
            string key = "Brush_" + color.TrimStart('#').ToUpperInvariant();
            return Window.Resources.Contains(key) ? (SolidColorBrush)Window.Resources[key] : new SolidColorBrush(ThemeColors.Resolve(color, IsLightTheme));
        }
        /// <summary>
        /// Loads preferences from the settings store in the given data location, then binds every
        /// options control. The preferences must be loaded first, because every handler reads or
        /// writes them.
        /// </summary>
        private void InitializeOptions(string data)
        {
            settingsStore = new SettingsStore(data);
            preferences = settingsStore.Load();
            Bind("NavOptions", () => Navigate("Options"));
            Bind("ThemeDarkButton", () => ChangeTheme("Dark"));
            Bind("ThemeLightButton", () => ChangeTheme("Light"));
            Bind("ThemeSystemButton", () => ChangeTheme("System"));
            Bind("ExitFullscreenButton", () => ChangeFullscreen(false));
            Bind("ChromeMinimize", () => Window.WindowState = WindowState.Minimized);
            Bind("ChromeClose", () => Window.Close());
            Bind("ResetOptionsButton", () =>
            {
                // Reset stops here when ResetExtraOptions declines. Otherwise every setting
                // returns to the AppSettings defaults and theme, fullscreen, overlay, tray,
                // animations and storage are brought in line with them.
                if (!ResetExtraOptions()) return;
                preferences = new AppSettings();
                SyncOptions();
                ApplyTheme();
                ApplyFullscreen(false);
                CloseOverlay();
                ApplyTray();
                SaveOptions();
                StopDecorativeMotion();
                SetText("OverlayStatus", "Ative para acompanhar o FPS mesmo com o DORRIREX minimizado.");
            });
            string[] cornerKeys = { "OverlayCornerTL", "OverlayCornerTR", "OverlayCornerBR", "OverlayCornerBL" };
            for (int i = 0; i < cornerKeys.Length; i++)
            {
                // The index is copied so each corner handler keeps its own value (0 top-left, 1
                // top-right, 2 bottom-right, 3 bottom-left) instead of the loop's final value.
                int corner = i;
                Bind(cornerKeys[i], delegate
                {
                    preferences.OverlayCorner = corner;
                    ConfigureOverlay();
                    SyncOptions();
                    SaveOptions();
                });
            }
            Control<ComboBox>("OverlayScaleChoice").SelectionChanged += delegate
            {
                if (updatingOptions) return;
                ComboBoxItem item = Control<ComboBox>("OverlayScaleChoice").SelectedItem as ComboBoxItem;
                int scale;
                // An empty selection, or an item whose Tag is not an integer, leaves the scale
                // unchanged.
                if (item == null || !int.TryParse(Convert.ToString(item.Tag), out scale)) return;
                preferences.OverlayScale = scale;
                ConfigureOverlay();
                SyncOptions();
                SaveOptions();
            };
            foreach (KeyValuePair<string, Action<bool>> option in OverlayMetricOptions())
            {
                // The pair is copied so that each checkbox handler calls its own setter and reads
                // its own checkbox.
                KeyValuePair<string, Action<bool>> captured = option;
                RoutedEventHandler handler = delegate
                {
                    if (updatingOptions) return;
                    captured.Value(Control<CheckBox>(captured.Key).IsChecked == true);
                    ConfigureOverlay();
                    SaveOptions();
                };
                Control<CheckBox>(option.Key).Checked += handler;
                Control<CheckBox>(option.Key).Unchecked += handler;
            }
            RoutedEventHandler trayChanged = delegate
            {
                if (updatingOptions) return;
                preferences.Tray = Control<CheckBox>("TrayOption").IsChecked == true;
                ApplyTray();
                SaveOptions();
            };
            Control<CheckBox>("TrayOption").Checked += trayChanged;
            Control<CheckBox>("TrayOption").Unchecked += trayChanged;
            RoutedEventHandler fullscreen = delegate
            {
                // The fullscreen and overlay checkboxes go through ChangeFullscreen and
                // ChangeOverlay, which apply the change as well as store it.
                if (!updatingOptions) ChangeFullscreen(Control<CheckBox>("FullscreenOption").IsChecked == true);
            };
            Control<CheckBox>("FullscreenOption").Checked += fullscreen;
            Control<CheckBox>("FullscreenOption").Unchecked += fullscreen;
            RoutedEventHandler animationsChanged = delegate
            {
                if (updatingOptions) return;
                preferences.Animations = Control<CheckBox>("AnimationsOption").IsChecked == true;
                // Turning animations off also stops decorative motion that is already running.
                // Turning them on starts nothing here.
                if (!preferences.Animations) StopDecorativeMotion();
                SaveOptions();
            };
            Control<CheckBox>("AnimationsOption").Checked += animationsChanged;
            Control<CheckBox>("AnimationsOption").Unchecked += animationsChanged;
            RoutedEventHandler overlay = delegate
            {
                if (!updatingOptions) ChangeOverlay(Control<CheckBox>("OverlayOption").IsChecked == true);
            };
            Control<CheckBox>("OverlayOption").Checked += overlay;
            Control<CheckBox>("OverlayOption").Unchecked += overlay;
            // Preview handling catches the keys before the focused control does. Auto-repeat
            // events are skipped, so holding F11 toggles only once. Escape is consumed only while
            // the window is fullscreen.
            Window.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.IsRepeat) return;
                if (e.Key == Key.F11)
                {
                    ChangeFullscreen(!inFullscreen);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape && inFullscreen)
                {
                    ChangeFullscreen(false);
                    e.Handled = true;
                }
            };
            SyncOptions();
            ApplyTheme();
            // A note from the store about how loading went replaces the default message when one
            // is present.
            SetText("OptionsSaveState", settingsStore.LoadNote ?? "Suas preferências são salvas automaticamente neste PC.");
            Window.Loaded += delegate
            {
                // Skipped while renderingUi is set. When it runs, it restores the saved window,
                // tray and overlay state.
                if (renderingUi) return;
                ApplyFullscreen(preferences.Fullscreen);
                ApplyTray();
                if (preferences.Overlay) EnableOverlay();
                // The subscriptions are made only on the first pass through this handler, so a
                // later Loaded event does not add duplicate handlers.
                if (!optionsEventsSubscribed)
                {
                    Window.StateChanged += FullscreenStateChanged;
                    SystemEvents.UserPreferenceChanged += WindowsPreferencesChanged;
                    SystemEvents.DisplaySettingsChanged += DisplaysChanged;
                    optionsEventsSubscribed = true;
                }
            };
            Window.Closed += delegate
            {
                // The flag is set before anything else so that callbacks already queued on the
                // dispatcher find it and do nothing. The static SystemEvents handlers are removed.
                optionsClosed = true;
                SystemEvents.UserPreferenceChanged -= WindowsPreferencesChanged;
                SystemEvents.DisplaySettingsChanged -= DisplaysChanged;
                CloseOverlay();
                CloseTray();
            };
        }
        /// <summary>
        /// System notifications are marshalled onto the window's dispatcher. The closed flag is
        /// checked again inside the queued action because the window may close in between. Only the
        /// "System" theme follows Windows changes.
        /// </summary>
        private void WindowsPreferencesChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            if (optionsClosed || Window.Dispatcher.HasShutdownStarted) return;
            Window.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (!optionsClosed && preferences.Theme == "System") ApplyTheme();
            }));
        }
        /// <summary>
        /// When a display changes while the window is fullscreen, ApplyFullscreen(true) only refits
        /// the window to its monitor, because the window state was saved on entry.
        /// </summary>
        private void DisplaysChanged(object sender, EventArgs e)
        {
            if (optionsClosed || Window.Dispatcher.HasShutdownStarted) return;
            Window.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (!optionsClosed && inFullscreen) ApplyFullscreen(true);
            }));
        }
        /// <summary>
        /// Pairs each overlay metric checkbox name with the setter for its preference. The binding
        /// loop and SyncOptions must use the same four names.
        /// </summary>
        private List<KeyValuePair<string, Action<bool>>> OverlayMetricOptions()
        {
            return new List<KeyValuePair<string, Action<bool>>>
            {
                new KeyValuePair<string, Action<bool>>("OverlayLowsOption", delegate(bool v) { preferences.OverlayLows = v; }),
                new KeyValuePair<string, Action<bool>>("OverlayCpuOption", delegate(bool v) { preferences.OverlayCpu = v; }),
                new KeyValuePair<string, Action<bool>>("OverlayGpuOption", delegate(bool v) { preferences.OverlayGpu = v; }),
                new KeyValuePair<string, Action<bool>>("OverlayTempOption", delegate(bool v) { preferences.OverlayTemperature = v; })
            };
        }
        /// <summary>
        /// Does nothing while no overlay window exists. The overlay is configured from preferences
        /// when it is created.
        /// </summary>
        private void ConfigureOverlay()
        {
            if (fpsOverlay != null) fpsOverlay.Configure(preferences);
        }
        /// <summary>
        /// Copies preferences onto every option control. updatingOptions stays set for the whole
        /// copy and is cleared in finally, even if a step throws, so that later user clicks are not
        /// ignored.
        /// </summary>
        private void SyncOptions()
        {
            updatingOptions = true;
            try
            {
                SyncExtraOptions();
                SyncUpdates();
                Control<CheckBox>("FullscreenOption").IsChecked = preferences.Fullscreen;
                Control<CheckBox>("AnimationsOption").IsChecked = preferences.Animations;
                Control<CheckBox>("OverlayOption").IsChecked = preferences.Overlay;
                Control<CheckBox>("OverlayLowsOption").IsChecked = preferences.OverlayLows;
                Control<CheckBox>("OverlayCpuOption").IsChecked = preferences.OverlayCpu;
                Control<CheckBox>("OverlayGpuOption").IsChecked = preferences.OverlayGpu;
                Control<CheckBox>("OverlayTempOption").IsChecked = preferences.OverlayTemperature;
                Control<CheckBox>("TrayOption").IsChecked = preferences.Tray;
                string[] cornerKeys = { "OverlayCornerTL", "OverlayCornerTR", "OverlayCornerBR", "OverlayCornerBL" };
                for (int i = 0; i < cornerKeys.Length; i++)
                {
                    Button b = Control<Button>(cornerKeys[i]);
                    bool current = preferences.OverlayCorner == i;
                    b.Background = Brush(current ? "#2C1B63" : "#2B1D4E");
                    b.Foreground = Brush(current ? "#B489FF" : "#F4F0FD");
                }
                ComboBox scale = Control<ComboBox>("OverlayScaleChoice");
                // The scale item is matched by comparing its Tag text with the invariant-culture
                // scale, so 100 matches the Tag "100". When no item matches, the current selection
                // stays.
                foreach (ComboBoxItem item in scale.Items)
                    if (Convert.ToString(item.Tag) == preferences.OverlayScale.ToString(CultureInfo.InvariantCulture)) scale.SelectedItem = item;
                foreach (string theme in new[] { "Dark", "Light", "System" })
                {
                    Button t = Control<Button>("Theme" + theme + "Button");
                    bool current = preferences.Theme == theme;
                    t.Background = Brush(current ? "#2C1B63" : "#2B1D4E");
                    t.Foreground = Brush(current ? "#B489FF" : "#F4F0FD");
                    // The selected theme's label is prefixed with a check mark. All three labels
                    // are rewritten each time.
                    t.Content = (current ? "✓  " : "") + (theme == "Dark" ? "Escuro" : theme == "Light" ? "Claro" : "Seguir Windows");
                }
            }
            finally { updatingOptions = false; }
            // Runs after the flag is cleared and outside the try block.
            SyncTrayMenu();
        }
        private void ChangeTheme(string theme)
        {
            preferences.Theme = theme;
            // The theme is applied before SyncOptions so that the brushes SyncOptions creates are
            // resolved against the new IsLightTheme.
            ApplyTheme();
            SyncOptions();
            SaveOptions();
        }
        /// <summary>
        /// A failed save only reports the failure. The in-memory preferences keep the change for
        /// the rest of the session.
        /// </summary>
        private void SaveOptions()
        {
            try
            {
                settingsStore.Save(preferences);
                SetText("OptionsSaveState", "✓  Preferências salvas neste PC.");
            }
            catch
            {
                SetText("OptionsSaveState", "A mudança vale nesta sessão, mas não foi possível salvar as preferências. Confira o acesso à pasta do DORRIREX em AppData.");
            }
        }
        private void ChangeFullscreen(bool value)
        {
            preferences.Fullscreen = value;
            ApplyFullscreen(value);
            SyncOptions();
            SaveOptions();
        }
        private void ApplyFullscreen(bool value)
        {
            // The window's style, resize mode, state, bounds and minimum size are captured only on
            // the transition into fullscreen. Repeated calls just refit the window to its monitor.
            if (value)
            {
                if (!inFullscreen)
                {
                    savedStyle = Window.WindowStyle;
                    savedResize = Window.ResizeMode;
                    savedState = Window.WindowState;
                    // A maximised or minimised window reports RestoreBounds, so leaving fullscreen
                    // returns it to its normal-size rectangle, not its maximised one.
                    savedBounds = Window.WindowState == WindowState.Normal
                        ? new Rect(Window.Left, Window.Top, Window.Width, Window.Height)
                        : Window.RestoreBounds;
                    savedMinWidth = Window.MinWidth;
                    savedMinHeight = Window.MinHeight;
                    // The window is set to Normal before the border is removed and the minimum
                    // size is set to zero, so it can be sized exactly to a monitor smaller than
                    // its usual minimum.
                    Window.WindowState = WindowState.Normal;
                    Window.WindowStyle = WindowStyle.None;
                    Window.ResizeMode = ResizeMode.NoResize;
                    Window.MinWidth = 0;
                    Window.MinHeight = 0;
                    inFullscreen = true;
                }
                FillMonitor();
            }
            else if (inFullscreen)
            {
                Window.WindowStyle = savedStyle;
                Window.ResizeMode = savedResize;
                Window.MinWidth = savedMinWidth;
                Window.MinHeight = savedMinHeight;
                // Saved bounds are applied only when they are not empty and only for coordinates
                // that are numbers. The saved window state is restored last.
                if (!savedBounds.IsEmpty)
                {
                    if (!double.IsNaN(savedBounds.Left)) Window.Left = savedBounds.Left;
                    if (!double.IsNaN(savedBounds.Top)) Window.Top = savedBounds.Top;
                    Window.Width = savedBounds.Width;
                    Window.Height = savedBounds.Height;
                }
                Window.WindowState = savedState;
                inFullscreen = false;
            }
            // Runs in every case. A false call while the window is not fullscreen only hides this
            // panel.
            Control<StackPanel>("WindowChrome").Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Sizes the native window to the rectangle DesktopWindows.Screen returns for its handle.
        /// For example, bounds from 1920 to 3840 by 0 to 1080 give a width of 1920 and a height of
        /// 1080. With no handle yet, it does nothing.
        /// </summary>
        private void FillMonitor()
        {
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(Window).Handle;
            DesktopWindows.Rect bounds;
            if (handle != IntPtr.Zero && DesktopWindows.Screen(handle, out bounds))
                DesktopWindows.SetWindowPos(handle, IntPtr.Zero, bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, 0x0034);
        }
        /// <summary>
        /// Keeps a fullscreen window from being maximised: any state other than Normal is forced
        /// back to Normal and refitted. Minimising is left alone.
        /// </summary>
        private void FullscreenStateChanged(object sender, EventArgs e)
        {
            if (!inFullscreen || optionsClosed || Window.WindowState == WindowState.Minimized) return;
            if (Window.WindowState != WindowState.Normal) Window.WindowState = WindowState.Normal;
            FillMonitor();
        }
        private bool GameOnControlsPower
        {
            // True when a game library exists and is enabled, has a report pending, or its gate
            // has no count left.
            get { return gameLibrary != null && (gameLibrary.Enabled || gameOnReport.Pending || gameOnGate.CurrentCount == 0); }
        }
        private void ChangeOverlay(bool enabled)
        {
            preferences.Overlay = enabled;
            if (enabled)
            {
                // On failure EnableOverlay has already turned the option off, synced and saved, so
                // this method returns here.
                if (!EnableOverlay()) return;
            }
            else
            {
                CloseOverlay();
                SetText("OverlayStatus", "Contador oculto. As leituras podem ser pausadas na aba Jogos.");
            }
            SyncOptions();
            SaveOptions();
        }
        /// <summary>
        /// Creates the overlay only if none exists, configures it from preferences and seeds it
        /// with the last sample before showing it. It then clears gamesPaused and starts monitoring
        /// without waiting for it.
        /// </summary>
        private bool EnableOverlay()
        {
            if (optionsClosed) return false;
            try
            {
                if (fpsOverlay == null)
                {
                    fpsOverlay = OverlayFactory();
                    fpsOverlay.Configure(preferences);
                    fpsOverlay.Update(lastOverlaySample);
                    fpsOverlay.Show();
                }
                SetText("OverlayStatus", "Contador ativo no canto superior esquerdo. Aguardando a próxima leitura de FPS…");
                gamesPaused = false;
                BeginOverlayMonitoring();
                return true;
            }
            catch
            {
                CloseOverlay();
                preferences.Overlay = false;
                SyncOptions();
                SaveOptions();
                SetText("OverlayStatus", "Não foi possível abrir o contador. Você pode continuar acompanhando pela aba Jogos.");
                return false;
            }
        }
        /// <summary>
        /// Starts the games monitoring so that EnableOverlay can return at once.
        /// </summary>
        private async void BeginOverlayMonitoring()
        {
            await StartGames();
        }
        /// <summary>
        /// The field is cleared in finally, so an exception from Dispose still leaves no overlay
        /// reference behind.
        /// </summary>
        private void CloseOverlay()
        {
            if (fpsOverlay == null) return;
            try { fpsOverlay.Dispose(); }
            finally { fpsOverlay = null; }
        }
        private void UpdateOverlay(MonitorReading reading)
        {
            // The sample is stored even when no overlay is open, so a later EnableOverlay starts
            // from the latest reading. Parts of the reading that are missing become nulls, or a
            // zero handle for the target.
            lastOverlaySample = new OverlaySample
            {
                Fps = reading.Frames.Fps,
                OnePercentLow = reading.Frames.Stats == null ? (double?)null : reading.Frames.Stats.OnePercentLow,
                Cpu = reading.Hardware == null ? (double?)null : reading.Hardware.CpuUsage,
                Gpu = reading.Gpu == null ? (double?)null : reading.Gpu.Usage,
                Temperature = reading.Gpu == null ? (double?)null : reading.Gpu.Temperature,
                Target = reading.Target == null ? IntPtr.Zero : reading.Target.WindowHandle
            };
            if (fpsOverlay == null) return;
            fpsOverlay.Update(lastOverlaySample);
            // With an FPS value the status shows the count and the target's name. Without one it
            // shows the note that came with the frame reading.
            SetText("OverlayStatus", reading.Frames.Fps.HasValue
                ? "Contador ativo · " + Metric(reading.Frames.Fps, " FPS") + " · " + (reading.Target == null ? "" : reading.Target.Name)
                : reading.Frames.Note);
        }
        private void ClearOverlayReading()
        {
            // Every reading is discarded except the target window handle.
            lastOverlaySample = new OverlaySample { Target = lastOverlaySample.Target };
            if (fpsOverlay != null)
            {
                fpsOverlay.Update(lastOverlaySample);
                SetText("OverlayStatus", "Sem leitura de FPS. Retome o monitoramento em Jogos ou aguarde a identificação do aplicativo.");
            }
        }
    }
}
