/*
 * Runs the Game On polling tick, loads game icons off the UI thread, shuts Game On down with an
 * optional user confirmation, runs diagnostics one at a time, and starts or stops benchmark
 * recording. Game On ticks are serialized by gameOnGate. The engine's Tick runs on a worker
 * thread, and its report is then written into named text controls. Shutdown relies on
 * gameOnStopping being set before the last tick, so that tick treats the library as disabled.
 * Diagnostics and icon painting check optionsClosed after their background work and drop results
 * once the options window is closed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using DrawingColor = System.Drawing.Color;
using DrawingIcon = System.Drawing.Icon;
using DrawingSize = System.Drawing.Size;
using DrawingSystemIcons = System.Drawing.SystemIcons;

namespace BrivoBex
{
    internal sealed partial class AppController
    {
        private async Task TickGameOn()
        {
            // The gate makes a tick from StopGameOn wait for any timer tick already running, so
            // Tick never runs twice at once against the shared engine and report.
            await gameOnGate.WaitAsync();
            try
            {
                UpdatePowerButtons();
                try
                {
                    // While stopping, the library counts as disabled, so this final tick reports
                    // as if Game On were turned off.
                    var gameLibraryEnabled = gameLibrary.Enabled && !gameOnStopping;
                    // The worker-thread Tick receives each game's Copy() result rather than the
                    // library's own objects.
                    var configuredGames = gameLibrary.Games.Select(x => x.Copy()).ToList();
                    if (gameOnEngine == null)
                    {
                        // The engine is created on the first tick and reused after that.
                        gameOnEngine = GameOnFactory();
                    }
                    // The previous plan text is kept so RefreshPower runs only when the reported
                    // Power changes.
                    var lastPower = gameOnReport.Power;
                    gameOnReport = await Task.Run(() => gameOnEngine.Tick(gameLibraryEnabled, configuredGames));
                    if (lastPower != gameOnReport.Power)
                    {
                        RefreshPower();
                    }

                    var currentCount = gameOnReport.RunningIds.Count;
                    // The reason for ended sessions is picked in order: shutdown first, then a
                    // disabled library, otherwise the game closed or was removed.
                    ObserveLibrarySessions(
                        gameOnReport.RunningIds,
                        gameOnStopping ? "Acompanhamento encerrado junto com o DORRIREX." :
                        !gameLibraryEnabled ? "Game On desativado." : "Jogo encerrado ou removido do acompanhamento.");
                    // A pending restore outranks every other state. For example, two running ids
                    // with the library enabled and nothing pending shows "Game On acompanhando 2
                    // jogos".
                    SetText("GameOnState", gameOnReport.Pending ? "Restauração precisa de atenção" :
                        !gameLibraryEnabled ? "Game On desativado" :
                        currentCount == 0 ? "Game On pronto para jogar" :
                        "Game On acompanhando " + currentCount + (currentCount == 1 ? " jogo" : " jogos"));
                    SetText("GameOnDetail", gameOnReport.Note);
                    SetText("GameOnPlan", gameOnReport.Power);
                    SetText("GameOnPriority", gameOnReport.Raised == 0 ? "Prioridade: aguardando ou já adequada" :
                        "Prioridade acima do normal em " + gameOnReport.Raised + (gameOnReport.Raised == 1 ? " processo" : " processos"));
                    Control<Button>("RetryGameOnButton").Visibility = gameOnReport.Pending ? Visibility.Visible : Visibility.Collapsed;

                    // Logging happens only when the count crosses zero. Going from 0 to 1 logs a
                    // detection, while going from 1 to 2 logs nothing.
                    if (currentCount > 0 && lastGameOnCount == 0)
                    {
                        Log("Game On", "Sessão detectada. " + gameOnReport.Power + ".");
                    }
                    else if (currentCount == 0 && lastGameOnCount > 0)
                    {
                        Log("Game On", gameOnReport.Pending ? "Sessão encerrada; restauração pendente." : "Sessão encerrada. " + gameOnReport.Power + ".");
                    }
                    lastGameOnCount = currentCount;

                    SetText("FocusBadge", activePage == "GameOn" || currentCount > 0 ? "●  Foco: desempenho" : "●  Foco: equilíbrio");
                    UpdateGameCards();
                }
                catch
                {
                    // Any exception from Tick or the UI updates is swallowed here, and only the
                    // detail text changes.
                    SetText("GameOnDetail", "O Game On não conseguiu concluir esta verificação. Ele tentará novamente.");
                }
            }
            finally
            {
                // Releasing in finally means a failed tick cannot leave later ticks blocked on the
                // gate.
                gameOnGate.Release();
                SyncGameOn();
                UpdatePowerButtons();
            }
        }

        private async void LoadGameIcon(LibraryGame game, Image picture, UIElement initial)
        {
            ImageSource source = null;
            try
            {
                // With ConfigureAwait(false), the rest of the method may run off the UI thread, so
                // painting is sent through the image's dispatcher below.
                source = await Task.Run(() => GameIcons.For(game)).ConfigureAwait(false);
            }
            catch
            {
                // On failure or a null icon, the initial element is left as it is.
                return;
            }
            if (source == null)
            {
                return;
            }
            var dispatcher = picture.Dispatcher;
            // The empty catch below also ignores an InvalidOperationException raised while
            // scheduling the paint.
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }
            try
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    // optionsClosed is read when the queued action runs, because the window may
                    // close between scheduling and execution.
                    if (!optionsClosed)
                    {
                        PaintGameIcon(source, picture, initial);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        private async Task<bool> StopGameOn()
        {
            // Set before the final tick so it reports "encerrado junto com o DORRIREX" and treats the
            // library as disabled.
            gameOnStopping = true;
            // The timer is stopped before the final tick so no further timer tick follows it.
            gameOnTimer.Stop();
            await TickGameOn();
            // If restoration is pending and the user declines, the stopping flag and timer are
            // reverted, Game On keeps running, and false tells the caller not to close.
            if (gameOnReport.Pending && !confirm(
                "O Game On ainda não conseguiu restaurar todos os ajustes. Fechar mesmo assim?\n\n" +
                "O registro de recuperação ficará salvo e será consultado na próxima abertura do DORRIREX.",
                "Restauração do Game On"))
            {
                gameOnStopping = false;
                gameOnTimer.Start();
                return false;
            }
            // This is set only when nothing is pending or the user accepted closing anyway.
            gameOnStopped = true;
            return true;
        }

        private async void OpenDiagnostics()
        {
            Navigate("Diag");
            // Diagnostics run automatically only on the first visit. Later visits show the cached
            // report until a refresh.
            if (diagnosticReport == null)
            {
                await RunDiagnostics();
            }
        }

        private async void RefreshDiagnostics()
        {
            await RunDiagnostics();
        }

        private async Task RunDiagnostics()
        {
            // The call returns silently while a run is in progress or renderingUi is set. The
            // refresh button is also disabled during a run.
            if (diagnosing || renderingUi)
            {
                return;
            }
            diagnosing = true;
            Control<Button>("DiagRefreshButton").IsEnabled = false;
            SetText("DiagState", "Consultando o Windows, a tela, a memória e o disco…");
            try
            {
                try
                {
                    if (diagnostics == null)
                    {
                        diagnostics = DiagnosticsFactory();
                    }
                    var report = await Task.Run<DiagnosticReport>(CollectDiagnostics);
                    // If the options window closed during collection, the report is discarded and
                    // diagnosticReport keeps its previous value.
                    if (optionsClosed)
                    {
                        return;
                    }
                    diagnosticReport = report;
                    RenderDiagnostics(report);
                }
                catch (Exception ex)
                {
                    SetText("DiagState", "Não foi possível concluir o diagnóstico: " + ex.Message);
                }
            }
            finally
            {
                diagnosing = false;
                Control<Button>("DiagRefreshButton").IsEnabled = true;
            }
        }

        private async void ToggleBenchmark()
        {
            // While recording, the same button ends the session instead of starting a new one.
            if (Recording)
            {
                FinishBenchmark("Sessão encerrada por você.");
                return;
            }
            await StartBenchmark();
        }

        private async Task StartBenchmark()
        {
            // Previous samples and target data are cleared before the recorder starts, so the
            // result covers only this session.
            benchmarkCpu.Clear();
            benchmarkGpu.Clear();
            benchmarkTemperature.Clear();
            benchmarkTarget = null;
            benchmarkGpuName = null;
            benchmarkStarted = DateTime.Now;
            benchmarkRecorder.Start();
            Control<Border>("BenchmarkCard").Visibility = Visibility.Collapsed;
            Control<Button>("BenchmarkButton").Content = "Encerrar e ver resultado";
            SetText("BenchmarkState", "Gravando… jogue normalmente. O resultado aparece quando você encerrar.");
            // gamesPaused is reset before StartGames is awaited.
            gamesPaused = false;
            await StartGames();
        }

        private async void OpenCleanup()
        {
            Navigate("Clean");
            await Scan();
        }
    }
}
