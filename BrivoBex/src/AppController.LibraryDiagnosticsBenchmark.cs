/*
 * Wires three pages of the main window into the controller: the Game On game library, the system
 * diagnostics list and the session benchmark. The library is loaded from a store in the data
 * folder at startup. Its rows are rebuilt from scratch after each edit, and each edit is saved
 * straight away. A two-second background timer calls GameOnTimerTick from window load until the
 * window closes. Diagnostics come from one SystemDiagnostics created on first use and are drawn as
 * one card per check. The benchmark gathers CPU and GPU samples from each monitor reading while
 * recording, then builds, renders and stores a BenchmarkResult when the session ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BrivoBex {
    internal sealed partial class AppController {
        /// <summary>
        /// Must run before the library page is shown, because SyncGameOn and RenderGameLibrary
        /// below read gameLibrary, which is only loaded here. The engine is made through
        /// GameOnFactory, so each call builds a fresh engine that shares the power backend and the
        /// journal stored in the data folder.
        /// </summary>
        private void InitializeGameOn(string data, IPowerBackend powerBackend) {
            gameLibraryStore = new GameLibraryStore(data);
            gameLibrary = gameLibraryStore.Load();
            InitializeLibraryHub(data);
            GameOnFactory = () => new GameOnEngine(powerBackend, new WindowsGameOnProcesses(), new GameOnJournal(data));
            // Returns the chosen .exe path, or null when the dialog is cancelled or closed, so
            // callers must treat null as "nothing picked".
            PickGameFile = () => {
                var dialog = new OpenFileDialog {
                    Title = "Escolha o executável do jogo",
                    Filter = "Executável do jogo (*.exe)|*.exe",
                    CheckFileExists = true,
                    Multiselect = false
                };
                // ShowDialog returns a nullable bool, so comparing with true treats both false and
                // null as a cancel.
                return dialog.ShowDialog(Window) == true ? dialog.FileName : null;
            };
            // The list is rendered before the awaited tick, so the page shows the saved library at
            // once and then the tick's results.
            Bind("NavGameOn", async () => { Navigate("GameOn"); RenderGameLibrary(); await TickGameOn(); });
            Bind("FindGamesButton", async () => await FindGameLibrary());
            Bind("AddGameButton", AddManualGame);
            Bind("RetryGameOnButton", async () => {
                SetText("GameOnHint", "Tentando novamente com privilégio mínimo…");
                await TickGameOn();
            });
            RoutedEventHandler autoChanged = async (_, __) => {
                if (syncingGameOn) return;
                gameLibrary.Enabled = Control<CheckBox>("GameOnEnabled").IsChecked == true;
                if (!gameLibrary.Enabled) {
                    // When automatic mode is turned off, the library stays enabled only if StopGameOn
                    // does not succeed, and the checkbox is then switched back by SyncGameOn below.
                    // This stop does not close the app, so monitoring goes on afterwards.
                    gameLibrary.Enabled = !await StopGameOn();
                    gameOnStopping = gameOnStopped = false;
                    gameOnTimer.Start();
                }
                SaveGameLibrary();
                SyncGameOn();
                await TickGameOn();
            };
            Control<CheckBox>("GameOnEnabled").Checked += (_, __) => ToggleGameOn();
            Control<CheckBox>("GameOnEnabled").Unchecked += (_, __) => ToggleGameOn();
            SyncGameOn();
            RenderGameLibrary();
            // A note from the store, when it has one, replaces the default hint, so load messages
            // from the store reach the user.
            SetText("GameLibraryHint", gameLibraryStore.Note ?? "Busque jogos da Steam e Epic ou adicione o .exe de outro jogo. Abra seus jogos normalmente pela loja ou atalho.");
            // Background priority keeps the two-second tick behind input and rendering work on the
            // UI thread.
            gameOnTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
            gameOnTimer.Tick += (_, __) => GameOnTimerTick();
            // Monitoring only starts once the window has loaded, and it is halted on Closed so no
            // tick runs against a closed window.
            Window.Loaded += (_, __) => StartGameOn();
            Window.Closed += (_, __) => gameOnTimer.Stop();
        }

        /// <summary>
        /// The flag is true only around the programmatic IsChecked assignment, marking that change
        /// as coming from the code and not from the user.
        /// </summary>
        private void SyncGameOn() {
            syncingGameOn = true;
            Control<CheckBox>("GameOnEnabled").IsChecked = gameLibrary.Enabled;
            syncingGameOn = false;
            Control<TextBlock>("GameOnPowerHint").Visibility = GameOnControlsPower ? Visibility.Visible : Visibility.Collapsed;
            SyncTrayMenu();
        }

        /// <summary>
        /// Any exception from the store is swallowed and turned into a hint, and the false result
        /// lets callers tell that the library on disk is stale.
        /// </summary>
        private bool SaveGameLibrary() {
            try { gameLibraryStore.Save(gameLibrary); return true; }
            catch { SetText("GameLibraryHint", "Não foi possível salvar a biblioteca. Confira o acesso à pasta do DORRIREX em AppData."); return false; }
        }

        /// <summary>
        /// Rebuilds every row from the current library, so any edit (favourite, remove) simply
        /// calls this again rather than patching rows.
        /// </summary>
        private void RenderGameLibrary() {
            var list = Control<StackPanel>("GameLibraryList");
            list.Children.Clear();
            // Labels are cleared together with the rows, so UpdateGameCards only writes to labels
            // of rows that are on screen now.
            gameStatusLabels.Clear();
            RefreshLibrarySources();
            var visible = VisibleLibrary();
            Control<TextBlock>("GameLibraryEmpty").Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Two cases share one label: an empty library asks the user to add games, while a
            // non-empty library with no visible rows points at the search or filters.
            SetText("GameLibraryEmpty", gameLibrary.Games.Count == 0 ? "Busque jogos instalados ou adicione um .exe para começar." : "Nenhum jogo corresponde à busca ou aos filtros.");
            // The count is of the whole library, not of the visible rows. For example, 1 gives "1
            // jogo na biblioteca" and 3 gives "3 jogos na biblioteca".
            SetText("GameLibraryCount", gameLibrary.Games.Count + (gameLibrary.Games.Count == 1 ? " jogo na biblioteca" : " jogos na biblioteca"));
            foreach (var current in visible) {
                LibraryGame game = current;
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(GameBadge(game));
                var meta = new StackPanel { Margin = new Thickness(0,0,18,0) };
                var check = new CheckBox { Content = game.Name, FontFamily = Face("Display"), FontSize = 15, FontWeight = FontWeights.Bold, IsChecked = game.Enabled };
                // The checkbox writes straight into the game object and saves at once, with no
                // re-render, since the row already shows the new state.
                RoutedEventHandler changed = (_, __) => { game.Enabled = check.IsChecked == true; SaveGameLibrary(); };
                check.Checked += changed; check.Unchecked += changed;
                meta.Children.Add(check);
                var status = new TextBlock { Foreground = Brush("#B489FF"), FontSize = 11, Margin = new Thickness(28,7,0,0) };
                // Keyed by game Id, so a later row with the same Id would replace the earlier
                // label.
                gameStatusLabels[game.Id] = status;
                meta.Children.Add(status);
                meta.Children.Add(new TextBlock { Text = game.Location, ToolTip = game.Location, FontSize = 10, Foreground = Brush("#AA9BCA"), TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(28,5,0,0) });
                Grid.SetColumn(meta, 1);
                row.Children.Add(meta);
                var remove = new Button { Content = "Remover", ToolTip = "Remover apenas da biblioteca do DORRIREX", Padding = new Thickness(12,7,12,7), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
                // The label and the game are both dropped before saving and re-rendering, and
                // RememberRemovedLibraryGame receives the game while it is still in the list.
                remove.Click += (_, __) => { RememberRemovedLibraryGame(game); gameStatusLabels.Remove(game.Id); gameLibrary.Games.Remove(game); SaveGameLibrary(); RenderGameLibrary(); };
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The target is read once while rendering, so the Play button opens whatever
                // target the game had when the row was built; with no target the button is left
                // out.
                var launch = game.LaunchTarget();
                if (launch != null) {
                    var play = new Button { Content = "Jogar", ToolTip = "Abrir pela loja ou pelo executável cadastrado", Padding = new Thickness(14,7,14,7), FontSize = 11, Margin = new Thickness(0,0,8,0), Background = Brush("#2C1B63"), Foreground = Brush("#B489FF") };
                    play.Click += (_, __) => LaunchGame(game.Name, launch);
                    actions.Children.Add(play);
                }
                var detail = new Button { Content = "Detalhes", FontSize = 11, Padding = new Thickness(10,7,10,7), Margin = new Thickness(0,0,6,0) };
                detail.Click += (_, __) => OpenGameDetail(game);
                actions.Children.Add(detail);
                var favorite = new Button { Content = game.Favorite ? "★" : "☆", ToolTip = game.Favorite ? "Remover favorito" : "Favoritar jogo", FontSize = 16, Padding = new Thickness(8,3,8,3), Margin = new Thickness(0,0,6,0) };
                // Re-rendering is needed here, unlike the Enabled checkbox, because the star glyph
                // and tooltip are fixed when the button is built.
                favorite.Click += (_, __) => { game.Favorite = !game.Favorite; SaveGameLibrary(); RenderGameLibrary(); };
                actions.Children.Add(favorite);
                actions.Children.Add(remove);
                Grid.SetColumn(actions, 2);
                row.Children.Add(actions);
                list.Children.Add(new Border { Child = row, Background = Brush("#1B1233"), BorderBrush = Brush("#312254"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(18), Margin = new Thickness(0,0,0,10) });
            }
            EnterList(list);
            UpdateGameCards();
        }

        private Border GameBadge(LibraryGame game) {
            var fallback = new Grid { Width = 34, Height = 34 };
            // A blank or whitespace name shows "?". Otherwise the first letter after trimming is
            // shown, so " zelda" gives "Z".
            var initial = new TextBlock { Text = string.IsNullOrWhiteSpace(game.Name) ? "?" : game.Name.Trim().Substring(0, 1).ToUpperInvariant(), FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brush("#BFACF0"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The icon starts collapsed and the initial stays visible until PaintGameIcon receives
            // a non-null image and swaps the two.
            var icon = new Image { Width = 28, Height = 28, Stretch = System.Windows.Media.Stretch.Uniform, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            fallback.Children.Add(initial);
            fallback.Children.Add(icon);
            ShowGameIcon(game, icon, initial);
            return new Border { Child = fallback, Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Background = Brush("#2B1D4E"), Margin = new Thickness(0,0,15,0), VerticalAlignment = VerticalAlignment.Center };
        }

        private void ShowGameIcon(LibraryGame game, Image picture, UIElement initial) {
            // While renderingUi is set, the icon is looked up and painted synchronously. Otherwise
            // the work is handed to LoadGameIcon.
            if (renderingUi) { PaintGameIcon(GameIcons.For(game.Copy()), picture, initial); return; }
            LoadGameIcon(game.Copy(), picture, initial);
        }

        private static void PaintGameIcon(ImageSource source, Image picture, UIElement initial) {
            // A null source leaves the initial letter in place, so a game with no icon still has a
            // badge.
            if (source == null) return;
            picture.Source = source;
            picture.Visibility = Visibility.Visible;
            initial.Visibility = Visibility.Collapsed;
        }

        private void LaunchGame(string name, string target) {
            try {
                // Shell execute lets the target be either an executable path or a link that the
                // shell resolves, such as a store launch URI.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                SetText("GameLibraryHint", "Abrindo " + name + "… o Game On aplica os ajustes assim que o jogo aparecer.");
            } catch (Exception e) { SetText("GameLibraryHint", "Não foi possível abrir " + name + ": " + e.Message); }
        }

        /// <summary>
        /// Only games with a rendered label are updated, so games hidden by the filters are
        /// skipped.
        /// </summary>
        private void UpdateGameCards() {
            foreach (var game in gameLibrary.Games) {
                TextBlock status;
                if (gameStatusLabels.TryGetValue(game.Id, out status)) {
                    // Folder entries are checked with Directory.Exists and the rest with
                    // File.Exists, so a folder game is not wrongly reported as missing.
                    bool available = game.Folder ? Directory.Exists(game.Location) : File.Exists(game.Location);
                    // The first matching state wins: running beats a disabled game, which beats a
                    // missing install. For example, a running game whose file was moved still
                    // shows "Em execução".
                    status.Text = game.Source + " · " + (gameOnReport.RunningIds.Contains(game.Id) ? "Em execução" : !game.Enabled ? "Automático desmarcado" : !available ? "Instalação não encontrada" : "Detectado ao abrir");
                }
            }
        }

        private void InitializeDiagnostics(IPowerBackend powerBackend) {
            DiagnosticsFactory = () => new SystemDiagnostics(powerBackend);
            Bind("NavDiag", async () => { Navigate("Diag"); RenderDiagnosticsNow(); await RunDiagnostics(); });
            Bind("DiagRefreshButton", async () => await RunDiagnostics());
        }

        /// <summary>
        /// The SystemDiagnostics instance is created on the first call and reused afterwards. Any
        /// failure while creating, reading or drawing is shown in DiagState, and the page is not
        /// torn down.
        /// </summary>
        internal void RenderDiagnosticsNow() {
            try {
                if (diagnostics == null) diagnostics = DiagnosticsFactory();
                diagnosticReport = diagnostics.Read();
                RenderDiagnostics(diagnosticReport);
            } catch (Exception e) { SetText("DiagState", "Não foi possível concluir o diagnóstico: " + e.Message); }
        }

        private void RenderDiagnostics(DiagnosticReport report) {
            SetText("DiagHeadline", report.Headline);
            // With 5 good, 2 attention and 0 unavailable checks read at 14:30, this gives "5 em
            // ordem · 2 pedindo atenção · leitura de 14:30". The "não informados" part appears
            // only when some checks are unavailable.
            SetText("DiagState", report.Good + " em ordem · " + report.Attention + " pedindo atenção" + (report.Unavailable > 0 ? " · " + report.Unavailable + " não informados por este PC" : "") + " · leitura de " + report.WhenLocal.ToString("HH:mm"));
            var list = Control<StackPanel>("DiagList");
            list.Children.Clear();
            foreach (DiagnosticCheck check in report.Checks) {
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel { Margin = new Thickness(0,0,16,0) };
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                head.Children.Add(new TextBlock { Text = Mark(check.Level), Foreground = Brush(LevelColor(check.Level)), FontSize = 13, Margin = new Thickness(0,0,9,0) });
                head.Children.Add(new TextBlock { Text = check.Title, FontFamily = Face("Display"), FontSize = 15, FontWeight = FontWeights.Bold });
                left.Children.Add(head);
                left.Children.Add(new TextBlock { Text = check.Detail ?? "", Foreground = Brush("#B3A5D2"), FontSize = 11, Margin = new Thickness(23,7,0,0), TextWrapping = TextWrapping.Wrap, LineHeight = 18 });
                row.Children.Add(left);
                var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
                // A check with no value shows a dash, coloured by its level like the mark.
                var value = Metric(check.Value ?? "—", 17, LevelColor(check.Level));
                value.HorizontalAlignment = HorizontalAlignment.Right;
                right.Children.Add(value);
                // The settings button needs both a label and a URI; the URI is copied to a local
                // so each button's handler keeps its own value.
                if (!string.IsNullOrEmpty(check.ActionLabel) && !string.IsNullOrEmpty(check.ActionUri)) {
                    string uri = check.ActionUri;
                    var link = new Button { Content = check.ActionLabel + "  ↗", Padding = new Thickness(12,7,12,7), FontSize = 10, Margin = new Thickness(0,10,0,0), HorizontalAlignment = HorizontalAlignment.Right };
                    link.Click += (_, __) => OpenSettings(uri);
                    right.Children.Add(link);
                }
                Grid.SetColumn(right, 1);
                row.Children.Add(right);
                list.Children.Add(new Border { Child = row, Background = Brush("#1B1233"), BorderBrush = Brush("#312254"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(18), Margin = new Thickness(0,0,0,10) });
            }
            EnterList(list);
        }

        /// <summary>
        /// Levels without a case fall to the bullet, matching the cyan default in LevelColor.
        /// </summary>
        private static string Mark(CheckLevel level) {
            switch (level) {
                case CheckLevel.Unavailable: return "?";
                case CheckLevel.Attention: return "!";
                case CheckLevel.Good: return "✓";
                default: return "•";
            }
        }

        private static string LevelColor(CheckLevel level) {
            switch (level) {
                case CheckLevel.Unavailable: return "#AA9BCA";
                case CheckLevel.Attention: return "#FFC46B";
                case CheckLevel.Good: return "#B489FF";
                default: return "#5CD8F5";
            }
        }

        /// <summary>
        /// Reads the recorder directly, so it turns false as soon as the recorder stops itself, for
        /// example at its sample limit.
        /// </summary>
        private bool Recording { get { return benchmarkRecorder.Recording; } }

        private void InitializeBenchmark() {
            // Returns null on cancel. The suggested name carries the current date and minute, so
            // sessions saved on different minutes do not collide by default.
            PickBenchmarkFile = () => {
                var dialog = new SaveFileDialog {
                    Title = "Salvar o relatório da sessão",
                    Filter = "Planilha CSV (*.csv)|*.csv",
                    AddExtension = true,
                    DefaultExt = "csv",
                    FileName = "dorrirex-benchmark-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".csv"
                };
                return dialog.ShowDialog(Window) == true ? dialog.FileName : null;
            };
            Bind("BenchmarkButton", ToggleBenchmark);
            Bind("BenchmarkExportButton", () => ExportBenchmark());
            ShowBenchmarkIdle();
        }

        /// <summary>
        /// Also runs once after the recorder has stopped because it was truncated, so that reading
        /// closes the session with the sample-limit message below.
        /// </summary>
        private void ObserveBenchmark(MonitorReading reading) {
            if (!Recording && !benchmarkRecorder.Truncated) return;
            // The first reading with a target fixes the session's app. Readings without a target
            // neither set it nor end the session.
            if (benchmarkTarget == null && reading.Target != null) { benchmarkTarget = reading.Target; }
            else if (benchmarkTarget != null && reading.Target != null && !TargetTracker.Same(benchmarkTarget, reading.Target)) {
                FinishBenchmark("Encerrada porque o aplicativo em primeiro plano mudou."); return;
            }
            if (reading.Hardware != null) {
                // Samples are kept only when the sensor gave a value, so a missing reading does
                // not pull the averages towards zero.
                if (reading.Hardware.CpuUsage.HasValue) benchmarkCpu.Add(reading.Hardware.CpuUsage.Value);
            }
            if (reading.Gpu != null) {
                if (reading.Gpu.Usage.HasValue) benchmarkGpu.Add(reading.Gpu.Usage.Value);
                if (reading.Gpu.Temperature.HasValue) benchmarkTemperature.Add(reading.Gpu.Temperature.Value);
                // The GPU name is overwritten on each reading, so the result names the GPU from
                // the last reading.
                benchmarkGpuName = reading.Gpu.Name;
            }
            TimeSpan elapsed = DateTime.Now - benchmarkStarted;
            // Below 100 frames the text adds that the 1% low needs at least 100 frames to appear.
            SetText("BenchmarkState", "Gravando há " + Duration(elapsed) + " · " + benchmarkRecorder.Count.ToString("N0") + " quadros capturados" + (benchmarkRecorder.Count < 100 ? " · o 1% low aparece a partir de 100 quadros" : ""));
            if (!benchmarkRecorder.Recording) FinishBenchmark("Encerrada no limite de amostras da gravação.");
        }

        private static string Duration(TimeSpan value) {
            // 3725 seconds gives "1 h 2 min", 125 seconds gives "2 min 5 s" and 45 seconds gives
            // "45 s"; smaller units are dropped once a larger one is shown.
            return value.TotalHours >= 1 ? (int)value.TotalHours + " h " + value.Minutes + " min" : value.TotalMinutes >= 1 ? value.Minutes + " min " + value.Seconds + " s" : value.Seconds + " s";
        }

        /// <summary>
        /// Stops the recorder before reading its intervals, so the intervals and the frame stats
        /// come from the same finished run.
        /// </summary>
        private void FinishBenchmark(string reason) {
            FrameStats frames = benchmarkRecorder.Stop();
            benchmarkIntervals = benchmarkRecorder.Intervals();
            var result = new BenchmarkResult {
                Game = benchmarkTarget == null ? "Aplicativo não identificado" : benchmarkTarget.Name,
                StartedLocal = benchmarkStarted,
                FinishedLocal = DateTime.Now,
                Frames = frames,
                CpuAverage = Average(benchmarkCpu),
                CpuPeak = Peak(benchmarkCpu),
                GpuAverage = Average(benchmarkGpu),
                GpuPeak = Peak(benchmarkGpu),
                GpuPeakTemperature = Peak(benchmarkTemperature),
                GpuName = benchmarkGpuName
            };
            // The verdict uses the CPU and GPU averages, which may be null when no samples were
            // taken.
            result.Verdict = frames.Verdict(result.CpuAverage, result.GpuAverage);
            benchmarkResult = result;
            Control<Button>("BenchmarkButton").Content = "Gravar uma sessão";
            SetText("BenchmarkState", reason + (frames.Truncated ? " A amostra atingiu o limite e foi truncada." : ""));
            RenderBenchmark(result);
            RememberLibraryBenchmark(result);
            // Only sessions with a frame average are logged.
            if (frames.HasAverage) Log("Benchmark", result.Game + " · " + result.Summary);
        }

        /// <summary>
        /// An empty list gives null, because Enumerable.Average throws on an empty sequence.
        /// </summary>
        private static double? Average(List<double> values) { return values.Count == 0 ? (double?)null : values.Average(); }

        /// <summary>
        /// As with Average, an empty list gives null and not the exception Max would throw.
        /// </summary>
        private static double? Peak(List<double> values) { return values.Count == 0 ? (double?)null : values.Max(); }

        /// <summary>
        /// The result card is hidden until a session finishes and RenderBenchmark fills it.
        /// </summary>
        private void ShowBenchmarkIdle() {
            Control<Border>("BenchmarkCard").Visibility = Visibility.Collapsed;
            SetText("BenchmarkState", "Grave uma partida inteira para ver média, 1% low, 0,1% low e picos de temperatura.");
        }
    }
}
