/*
 * Builds and refreshes parts of a WPF window: fan cards with a rolling RPM chart, a game library
 * with a per-game detail page backed by a session and benchmark journal, handlers for the startup
 * and alert options, and shutdown of a usage sampler. RenderFanCards refills fanValues and
 * fanDuties in card order, and DrawFanChart reads fanPoints. Two flags, syncingLibrary and
 * updatingOptions, mute change handlers while the code itself rewrites controls, so those rewrites
 * don't re-run filtering or option logic. ObserveLibrarySessions compares the running game ids
 * with the open sessions, then closes or opens journal records; the window's Closed handler passes
 * an empty list to close them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BrivoBex
{
    internal sealed partial class AppController
    {
        /// <summary>
        /// Rebuilds the fan grid from scratch. fanValues and fanDuties are cleared and refilled in
        /// the same order as fans, so index i in both lists belongs to fans[i] for later updates.
        /// fanCount records how many cards exist.
        /// </summary>
        private void RenderFanCards(List<FanReading> fans)
        {
            var panel = this.Control<UniformGrid>("FanList");
            panel.Children.Clear();
            fanValues.Clear();
            fanDuties.Clear();
            fanCount = fans.Count;
            // Columns are capped at three: 2 fans give 2 columns, 5 fans give 3 columns over two
            // rows. Zero fans still get one column to hold the empty message.
            panel.Columns = Math.Max(1, Math.Min(3, fans.Count == 0 ? 1 : fans.Count));
            if(fans.Count == 0)
            {
                var empty = new TextBlock
                {
                    Text = "Nenhuma ventoinha reportada pela placa de vídeo.",
                    Foreground = Brush("#A192C4"), FontSize = 12
                };
                panel.Children.Add(empty);
                return;
            }
            for(var i = 0; i < fans.Count; i++)
            {
                // Colors cycle when there are more fans than FanColors entries. DrawFanChart uses
                // the same modulo, so a card and its chart line share a color.
                var color = FanColors[i % FanColors.Length];
                var content = new StackPanel();
                content.Children.Add(Eyebrow(fans[i].Name.ToUpperInvariant(), color));
                // A dash placeholder stays until a reading arrives.
                var value = Metric("—", 32, "#F4F0FD"); value.Margin = new Thickness(0, 10, 0, 0);
                content.Children.Add(value); fanValues.Add(value);
                content.Children.Add(new TextBlock { Text = "RPM", Foreground = Brush("#7A6BA0"), FontSize = 10, Margin = new Thickness(0, 2, 0, 8) });
                var duty = new TextBlock { Text = "sem leitura", Foreground = Brush("#AA9BCA"), FontSize = 10, TextWrapping = TextWrapping.Wrap };
                content.Children.Add(duty); fanDuties.Add(duty);
                // The first card has no left margin and the last has no right margin, so the 5+5
                // gap appears only between cards.
                panel.Children.Add(new Border
                {
                    Child = content, Background = Brush("#1B1233"), BorderBrush = Brush("#312254"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(18),
                    Margin = new Thickness(i == 0 ? 0 : 5, 0, i == fans.Count - 1 ? 0 : 5, 0)
                });
            }
            EnterList(panel);
        }

        /// <summary>
        /// Redraws the last 60 seconds of fanPoints as one series per fan index, with each point's
        /// age measured from the newest sample's time.
        /// </summary>
        private void DrawFanChart()
        {
            var canvas = this.Control<Canvas>("FanChart"); canvas.Children.Clear();
            // The empty-state label is set before the size check, so it updates even before the
            // canvas has been laid out.
            bool hasHistory = fanPoints.Any(p => p.Rpm.Any(r => r.HasValue)); this.Control<TextBlock>("FanChartEmpty").Visibility = hasHistory ? Visibility.Collapsed : Visibility.Visible;
            var width = canvas.ActualWidth; var height = canvas.ActualHeight; if(width <= 0 || height <= 0) return;
            // The scale starts at 2000 RPM and grows to 115% of the highest reading, which keeps
            // the peak below the top edge. A 3000 RPM peak gives a 3450 scale.
            var maximum = 2000.0; foreach(var point in fanPoints) foreach(var rpm in point.Rpm) if(rpm.HasValue) maximum = Math.Max(maximum, rpm.Value * 1.15);
            SetText("FanChartTop", maximum.ToString("N0") + " RPM");
            // Four gridlines sit at 0, 1/3, 2/3 and full height. They are drawn even when there is
            // no history.
            for(var step = 0; step <= 3; step++) canvas.Children.Add(new Line { X1 = 0, X2 = width, Y1 = height * step / 3, Y2 = height * step / 3, Stroke = Brush("#342559"), StrokeThickness = 1 });
            if(!hasHistory) return;
            var end = fanPoints[fanPoints.Count - 1].When;
            // Runs up to the largest fan count seen in any sample, so a fan that appears only in
            // some samples still gets a series.
            for(var index = 0; index < fanPoints.Max(p => p.Rpm.Count); index++)
            {
                Polyline line = null; DateTime previousTime = DateTime.MinValue;
                foreach(var point in fanPoints)
                {
                    double? value = index < point.Rpm.Count ? point.Rpm[index] : (double?)null;
                    // A missing reading breaks the line. The next valid value starts a new
                    // polyline.
                    if(!value.HasValue) { line = null; continue; }
                    // A new segment also starts when more than 3 seconds have passed since the
                    // previous plotted point, so sampling gaps show as breaks instead of straight
                    // bridges.
                    if(line == null || (point.When - previousTime).TotalSeconds > 3)
                    {
                        line = new Polyline { Stroke = Brush(FanColors[index % FanColors.Length]), StrokeThickness = 2.2, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round };
                        canvas.Children.Add(line);
                    }
                    // Age 0 maps to the right edge and 60 s to the left; older points clamp to x =
                    // 0. With width 600, a point 15 s old lands at 600 × 0.75 = 450.
                    var x = width * (1 - Math.Min(60, Math.Max(0, (end - point.When).TotalSeconds)) / 60);
                    // A 6-pixel inset is kept top and bottom, and the ratio is clamped to [0, 1].
                    // With height 112, a value at half the maximum gives 6 + 100 × 0.5 = 56.
                    var y = 6 + (height - 12) * (1 - Math.Min(1, Math.Max(0, value.Value / maximum)));
                    line.Points.Add(new Point(x, y)); previousTime = point.When;
                }
            }
        }

        /// <summary>
        /// Reads the hardware once, picks a GPU with AutoGpuSelector and shows its fans. The using
        /// block disposes the hardware even when reading fails, and any exception goes to FanState
        /// instead of propagating.
        /// </summary>
        internal void RenderFansNow()
        {
            try{using(var hardware = HardwareFactory()) ShowFans(new AutoGpuSelector().Choose(hardware.Read().Gpus));}
            catch(Exception ex){SetText("FanState", "○  Sensores indisponíveis: " + ex.Message);}
        }

        /// <summary>
        /// Creates the journal in the given directory and wires the filters. Search and store
        /// changes are ignored while syncingLibrary is set, so RefreshLibrarySources can replace
        /// the store list without a render per change. The favorites checkbox has no such guard.
        /// </summary>
        private void InitializeLibraryHub(string directory)
        {
            libraryJournal = new LibraryJournal(directory);
            this.Control<TextBox>("LibrarySearch").TextChanged += delegate{if(!syncingLibrary)RenderGameLibrary();};
            this.Control<ComboBox>("LibrarySource").SelectionChanged += delegate{if(!syncingLibrary)RenderGameLibrary();};
            RoutedEventHandler filter = delegate{RenderGameLibrary();};
            this.Control<CheckBox>("LibraryFavorites").Checked += filter; this.Control<CheckBox>("LibraryFavorites").Unchecked += filter;
            Bind("LibraryBack", delegate{ShowLibrary();});
            // An empty running list makes ObserveLibrarySessions close every open session with
            // this closing note.
            Window.Closed += delegate{ObserveLibrarySessions(new List<string>(), "Acompanhamento encerrado junto com o DORRIREX.");};
        }

        /// <summary>
        /// Filters the current games by search text, selected store, and favorites only when that
        /// box is checked. The store is null when nothing is selected.
        /// </summary>
        private List<LibraryGame> VisibleLibrary()
        {
            var source = this.Control<ComboBox>("LibrarySource").SelectedItem as string;
            return LibraryJournal.Filter(gameLibrary.Games, this.Control<TextBox>("LibrarySearch").Text, source, this.Control<CheckBox>("LibraryFavorites").IsChecked == true).ToList();
        }

        /// <summary>
        /// Rebuilds the store list as a fixed "all stores" entry followed by the distinct sources
        /// in sorted order. The previous selection is kept if it still exists; otherwise the
        /// all-stores entry is chosen. The flag is cleared in finally, so an exception can't leave
        /// the filters muted.
        /// </summary>
        private void RefreshLibrarySources()
        {
            syncingLibrary = true;
            try{var box = this.Control<ComboBox>("LibrarySource"); var selected = box.SelectedItem as string; var sources = new[]{"Todas as lojas"}.Concat(gameLibrary.Games.Select(g => g.Source).Distinct().OrderBy(x => x)).ToList(); box.ItemsSource = sources; box.SelectedItem = sources.Contains(selected) ? selected : "Todas as lojas";}finally{syncingLibrary = false;}
        }

        private void ShowLibrary()
        {
            // Clearing detailGameId stops ToggleFavorite and ObserveLibrarySessions from redrawing
            // a detail page that is no longer shown.
            detailGameId = null; this.Control<ScrollViewer>("MainScroll").ScrollToTop();
            this.Control<StackPanel>("GameLibraryView").Visibility = Visibility.Visible; this.Control<StackPanel>("GameDetailView").Visibility = Visibility.Collapsed;
        }

        private void ToggleFavorite(LibraryGame game)
        {
            // If SaveGameLibrary reports failure, the flag is flipped back so memory matches what
            // was saved.
            game.Favorite = !game.Favorite; if(!SaveGameLibrary())game.Favorite = !game.Favorite;
            RenderGameLibrary();
            // Redraws the detail page only when one is open. The id is unchanged, so
            // OpenGameDetail does not scroll.
            if(detailGameId != null) OpenGameDetail(game);
        }

        private void OpenGameDetail(LibraryGame game)
        {
            // Scrolls to the top only when a different game is opened, so refreshes of the same
            // game keep the reader's place.
            var picked = detailGameId != game.Id; detailGameId = game.Id; if(picked) this.Control<ScrollViewer>("MainScroll").ScrollToTop();
            this.Control<StackPanel>("GameLibraryView").Visibility = Visibility.Collapsed; var content = this.Control<StackPanel>("GameDetailContent"); content.Children.Clear(); this.Control<StackPanel>("GameDetailView").Visibility = Visibility.Visible;
            var title = new TextBlock { Text = game.Name, FontFamily = Face("Display"), FontSize = 28, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 10) };
            content.Children.Add(title);
            content.Children.Add(new TextBlock { Text = game.Source + " · " + (game.Favorite ? "Favorito" : "Na sua biblioteca"), Foreground = Brush("#B489FF"), Margin = new Thickness(0, 0, 0, 18) });
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
            var launch = game.LaunchTarget();
            // The play button appears only when LaunchTarget returns a target.
            if(launch != null){var play = new Button { Content = "Jogar", Margin = new Thickness(0, 0, 8, 0) }; play.Click += delegate{LaunchGame(game.Name, launch);}; actions.Children.Add(play);}
            var favorite = new Button { Content = game.Favorite ? "★  Remover favorito" : "☆  Favoritar" }; favorite.Click += delegate{ToggleFavorite(game);}; actions.Children.Add(favorite);
            content.Children.Add(actions);
            // The text depends on both the per-game Enabled flag and the library-wide Enabled
            // flag.
            DetailCard(content, "PERFIL DO GAME ON", game.Enabled ? "Alto desempenho, quando disponível · prioridade acima do normal, quando permitida.\n" + (gameLibrary.Enabled ? "Game On ativado." : "Game On desativado no momento.") + " Os ajustes são restaurados ao terminar." : "Este jogo está desmarcado para ajustes automáticos.");
            DetailCard(content, "LOCAL DA INSTALAÇÃO", game.Location);
            content.Children.Add(new TextBlock { Text = "Histórico e benchmarks", FontFamily = Face("Display"), FontWeight = FontWeights.Bold, FontSize = 21, Margin = new Thickness(0, 12, 0, 8) });
            content.Children.Add(new TextBlock { Text = "Sessões acompanhadas com Game On ativo e benchmarks gravados em Jogos. Até 300 registros locais no total.", Foreground = Brush("#AA9BCA"), FontSize = 11, Margin = new Thickness(0, 0, 0, 16) });
            // Shows at most 40 of this game's records, in journal order.
            var records = libraryJournal.Records.Where(r => r.GameId == game.Id).ToList();
            // When the journal has a Note, it replaces the default first-record hint.
            if(records.Count == 0)DetailCard(content, "SUA PRÓXIMA PARTIDA COMEÇA AQUI", libraryJournal.Note ?? "Abra o jogo com Game On ativo ou grave um benchmark na aba Jogos para criar o primeiro registro.");
            // Open sessions show an in-progress line instead of their Detail. Start times are
            // stored in UTC and shown in local time.
            foreach(var record in records.Take(40))DetailCard(content, record.Kind.ToUpperInvariant() + " · " + record.Started.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), record.Open ? "Acompanhamento em andamento." : record.Detail);
            EnterList(content);
        }

        private void DetailCard(StackPanel host, string caption, string body)
        {
            // A null body is shown as a dash.
            var content = new StackPanel(); content.Children.Add(Eyebrow(caption, "#B489FF")); content.Children.Add(new TextBlock { Text = body ?? "—", FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#BFACF0"), Margin = new Thickness(0, 10, 0, 0), LineHeight = 21 });
            host.Children.Add(new Border { Style = (Style)Window.Resources["Card"], Child = content, Margin = new Thickness(0, 0, 0, 12) });
        }

        /// <summary>
        /// Compares librarySessions with the game ids currently running. Ids that stopped get their
        /// record closed with a duration and endNote, and new ids get an open record at the front
        /// of the journal. The same record objects sit in both the dictionary and the journal, so
        /// closing a session edits the journal entry directly.
        /// </summary>
        private void ObserveLibrarySessions(List<string> running, string endNote)
        {
            if(libraryJournal == null || renderingUi)return; var now = DateTime.UtcNow; var changed = false;
            // ToList snapshots the ids because the loop removes entries from the dictionary.
            foreach(var id in librarySessions.Keys.Where(id => !running.Contains(id)).ToList())
            {
                var session = librarySessions[id]; session.Open = false; session.Ended = now;
                session.Detail = Duration(now - session.Started) + " de acompanhamento. " + endNote; librarySessions.Remove(id); changed = true;
            }
            foreach(var id in running.Where(id => !librarySessions.ContainsKey(id)))
            {
                // Ended equals Started until the session is closed.
                var session = new LibraryRecord { GameId = id, Kind = "Partida", Started = now, Ended = now, Open = true };
                librarySessions[id] = session; libraryJournal.Records.Insert(0, session); changed = true;
            }
            // Nothing is saved or redrawn when no session changed.
            if(!changed)return;
            // Keeps only the first 300 records, the newest inserts, before saving. A save failure
            // only shows a hint, and the records stay in memory.
            try{if(libraryJournal.Records.Count > 300)libraryJournal.Records.RemoveRange(300, libraryJournal.Records.Count - 300); libraryJournal.Save();}
            catch{SetText("GameLibraryHint", "Não foi possível salvar este histórico da biblioteca.");}
            // Redraws the open detail page so its history shows the change.
            if(detailGameId != null)
            {
                var game = gameLibrary.Games.FirstOrDefault(g => g.Id == detailGameId); if(game != null)OpenGameDetail(game);
            }
        }

        private void RememberLibraryBenchmark(BenchmarkResult result)
        {
            // Does nothing without a journal, a benchmark target or average frame data.
            if(libraryJournal == null || benchmarkTarget == null || !result.Frames.HasAverage)return;
            var path = benchmarkTarget.ImagePath; if(string.IsNullOrEmpty(path))return;
            // Folder games match when the path lies inside their location; other games need a
            // case-insensitive exact path match. The first match wins.
            var game = gameLibrary.Games.FirstOrDefault(g => g.Folder ? GameFiles.Within(path, g.Location) : string.Equals(path, g.Location, StringComparison.OrdinalIgnoreCase));
            if(game == null)return;
            try{
                libraryJournal.Add(new LibraryRecord
                {
                    GameId = game.Id, Kind = "Benchmark", Started = result.StartedLocal.ToUniversalTime(),
                    Ended = result.FinishedLocal.ToUniversalTime(),
                    Detail = result.Summary + "\nGPU máxima: " + BenchmarkResult.Text(result.GpuPeakTemperature) + " °C · CPU média: " + BenchmarkResult.Text(result.CpuAverage) + "%\n" + result.Verdict
                });
            }catch{SetText("BenchmarkState", "Resultado disponível nesta sessão; não foi possível salvar no histórico da biblioteca.");}
        }

        /// <summary>
        /// Wires the startup, alert toggle and alert limit handlers, then loads the saved options
        /// into the controls. updatingOptions is set during that load so the Checked and Unchecked
        /// handlers ignore the programmatic changes.
        /// </summary>
        private void InitializeExtras()
        {
            RoutedEventHandler apply = delegate{
                if(updatingOptions)return;
                bool enable = this.Control<CheckBox>("StartupOption").IsChecked == true;
                // Turning startup on also forces the tray on and saves the options.
                try{Startup.SetEnabled(enable); if(enable){preferences.Tray=true; ApplyTray(); SaveOptions();} SetText("StartupState", enable ? "Ativado. Mantenha o DORRIREX nesta pasta. O Windows também permite desativar em Aplicativos de inicialização." : "Inicialização automática desativada.");}
                catch(Exception ex){SetText("StartupState", "Não foi possível alterar: " + ex.Message);}
                // Re-reads both checkboxes from the actual state, so a failed startup change puts
                // the checkbox back.
                SyncOptions(); SyncStartup();
            };
            this.Control<CheckBox>("StartupOption").Checked += apply; this.Control<CheckBox>("StartupOption").Unchecked += apply;
            // Any toggle resets the alert rules. Turning alerts on clears gamesPaused and starts
            // overlay monitoring; turning them off hides a visible alert.
            RoutedEventHandler alert = delegate{if(updatingOptions)return;preferences.Alerts=this.Control<CheckBox>("AlertsOption").IsChecked==true;alertRules.Reset();if(preferences.Alerts){gamesPaused=false;BeginOverlayMonitoring();}else if(alertDisplay!=null)alertDisplay.Hide();SaveOptions();};
            this.Control<CheckBox>("AlertsOption").Checked += alert; this.Control<CheckBox>("AlertsOption").Unchecked += alert;
            Bind("SaveAlertLimits", delegate{
                int temperature, fps, seconds, cooldown;
                // All four fields must parse and fall within range, or nothing is saved. For
                // example, a cooldown of 20 fails the 30–900 check and the whole save stops.
                if(!Limit("AlertTemperatureInput", 50, 110, out temperature) || !Limit("AlertFpsInput", 10, 240, out fps) || !Limit("AlertSecondsInput", 3, 60, out seconds) || !Limit("AlertCooldownInput", 30, 900, out cooldown)) { SetText("AlertSettingsState", "Use temperatura de 50–110 °C, FPS de 10–240, duração de 3–60 s e intervalo de 30–900 s."); return; }
                preferences.AlertTemperature=temperature; preferences.AlertFps=fps; preferences.AlertSeconds=seconds; preferences.AlertCooldown=cooldown; alertRules.Reset(); SaveOptions(); SetText("AlertSettingsState", "✓ Limites salvos. Avisos visuais de 6 segundos, sem som e sem capturar cliques.");
            });
            // SyncStartup sets and clears updatingOptions on its own.
            updatingOptions=true; SyncExtraOptions(); updatingOptions=false; SyncStartup();
            // On load, monitoring starts when alerts are on and not paused. With StartInTray, the
            // window is hidden only if a tray icon exists; otherwise it stays visible.
            Window.Loaded += delegate{if(renderingUi)return;if(preferences.Alerts && !gamesPaused)BeginOverlayMonitoring(); if(StartInTray){preferences.Tray=true;ApplyTray();SyncOptions();if(trayIcon != null){Window.WindowState=WindowState.Minimized;Window.Hide();}}};
            Window.Closed += delegate{if(alertDisplay!=null){alertDisplay.Dispose();alertDisplay=null;}};
        }

        private bool Limit(string name, int min, int max, out int number)
        {
            // Bounds are inclusive. Non-numeric text fails, and number is then 0.
            return int.TryParse(this.Control<TextBox>(name).Text, out number) && number >= min && number <= max;
        }

        private void SyncStartup()
        {
            updatingOptions=true;
            // If the startup state can't be read, the box shows unchecked with a message.
            try{this.Control<CheckBox>("StartupOption").IsChecked=Startup.Enabled;}catch{this.Control<CheckBox>("StartupOption").IsChecked=false;SetText("StartupState","Não foi possível consultar o atalho de inicialização.");}
            finally{updatingOptions=false;}
        }

        private void SyncExtraOptions()
        {
            this.Control<CheckBox>("AlertsOption").IsChecked=preferences.Alerts;
            this.Control<TextBox>("AlertTemperatureInput").Text=preferences.AlertTemperature.ToString();
            this.Control<TextBox>("AlertFpsInput").Text=preferences.AlertFps.ToString();
            this.Control<TextBox>("AlertSecondsInput").Text=preferences.AlertSeconds.ToString();
            this.Control<TextBox>("AlertCooldownInput").Text=preferences.AlertCooldown.ToString();
        }

        private bool ResetExtraOptions()
        {
            // Returns false and stops early when disabling startup throws.
            try{Startup.SetEnabled(false);}catch(Exception ex){SetText("OptionsSaveState", "Os padrões não foram restaurados: " + ex.Message); return false;}
            if(alertDisplay!=null)alertDisplay.Hide(); alertRules.Reset();
            SyncStartup(); return true;
        }

        private void ObserveAlerts(MonitorReading reading)
        {
            // Alerts are checked only when the target's window is in focus. Losing focus hides the
            // current alert.
            if(renderingUi || optionsClosed)return;
            var focused=AlertForeground(reading.Target);
            if(!focused && alertDisplay!=null)alertDisplay.Hide();
            // The rule key joins the target id with its start ticks, so a restarted game counts as
            // a new target. Missing GPU or frame data is passed as null.
            var alert=alertRules.Observe(preferences, reading.Target==null ? null : reading.Target.Id + ":" + reading.Target.StartedUtcTicks, focused, reading.When,
                reading.Gpu==null ? (double?)null : reading.Gpu.Temperature,
                reading.Frames==null ? (double?)null : reading.Frames.Fps);
            if(alert==null)return; alert.Target=reading.Target.WindowHandle;
            // The alert display is created on the first alert and reused afterwards.
            try{if(alertDisplay==null)alertDisplay=AlertDisplayFactory(); alertDisplay.Show(alert);}
            catch{SetText("AlertSettingsState","Não foi possível exibir o alerta sobre o jogo.");}
        }

        /// <summary>
        /// Wires navigation, CPU or RAM sorting and the sampling timer. Closing the window stops
        /// sampling.
        /// </summary>
        private void InitializeUsage()
        {
            Control<Button>("NavUsage").Click+=OpenUsage;
            Bind("UsageCpuSort", delegate{usageByRam=false;RenderUsage();});
            Bind("UsageRamSort", delegate{usageByRam=true;RenderUsage();});
            usageTimer.Tick += UsageTick;
            Window.Closed += delegate{StopUsage();};
        }

        private void StopUsage()
        {
            usageTimer.Stop();
            // Stops the timer and advances usageGeneration. The source is disposed and cleared
            // only when no sample is busy; otherwise it is left in place here.
            usageGeneration++;
            if(!usageBusy && usageSource!=null)
            {
                usageSource.Dispose();
                usageSource=null;
            }
        }

    }
}
