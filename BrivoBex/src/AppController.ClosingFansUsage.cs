/*
 * Shuts down game capture and Game On when the window closes, samples fan readings in the
 * background, and refreshes the process usage page, as parts of AppController that share its
 * cancellation sources, busy flags, generation counter and active page. On close, capture is
 * cancelled and given a bounded wait, then Game On is stopped before the window is closed again.
 * Fan readings are taken once per second on a pool thread and posted back to the UI through
 * Progress. Usage refreshes skip overlapping runs and drop results that a generation change has
 * made stale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BrivoBex
{
    internal sealed partial class AppController
    {
        async Task StopGames()
        {
            if (gamesCancellation == null) return;
            Control<Button>("PauseGamesButton").IsEnabled = false;
            SetText("GameMonitorState", "○  Encerrando a captura…");
            gamesCancellation.Cancel();
            // Waits at most six seconds for the capture task; if it is still running, shutdown
            // carries on rather than hanging the window.
            if (gamesTask != null) await Task.WhenAny(gamesTask, Task.Delay(TimeSpan.FromSeconds(6)));
        }

        async void WindowClosing(object sender, CancelEventArgs e)
        {
            // Let the close proceed when another operation is busy, something else already
            // cancelled it, or an earlier pass already stopped game capture and Game On.
            if (busy || e.Cancel || gameOnStopped) return;
            // The close is cancelled up front because the handler awaits; once Game On stops, the
            // window is closed again explicitly.
            e.Cancel = true;
            // A repeated close while the stop sequence is running is also cancelled but starts
            // nothing new.
            if (gamesClosing) return;
            gamesClosing = true;
            await StopGames();
            // Closing again re-enters this handler, which now returns early because gameOnStopped
            // is set, even when the capture task outlived StopGames' wait; if StopGameOn fails,
            // the flag is reset so the user can try again.
            if (await StopGameOn()) Window.Close();
            else gamesClosing = false;
        }

        async void OpenFans(object sender, RoutedEventArgs e)
        {
            Navigate("Fans");
            await StartFans();
        }

        async Task RunFans(CancellationToken token)
        {
            string message = "Leitura pausada. Volte à aba para retomar.";
            // Progress created here posts each reading back to this context; the check drops
            // readings that arrive after cancellation or after fansCancellation was cleared.
            var progress = new Progress<GpuReading>(delegate(GpuReading reading)
            {
                if (!token.IsCancellationRequested && fansCancellation != null) ShowFans(reading);
            });
            try
            {
                await Task.Run(async delegate
                {
                    var selector = new AutoGpuSelector();
                    IGameHardware hardware = HardwareFactory();
                    try
                    {
                        while (!token.IsCancellationRequested)
                        {
                            GpuReading reading = null;
                            // A failed hardware read reports null instead of ending the loop.
                            try { reading = selector.Choose(hardware.Read().Gpus); }
                            catch { }
                            ((IProgress<GpuReading>)progress).Report(reading);
                            // Passing the token makes cancellation end the loop at once through
                            // OperationCanceledException, which the outer catch treats as a normal
                            // pause.
                            await Task.Delay(1000, token).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        if (hardware != null) hardware.Dispose();
                    }
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { message = "Leitura encerrada: " + ex.Message; }
            finally
            {
                // Disposes and clears the shared source on every exit path; the status shows the
                // pause text unless an exception replaced it.
                if (fansCancellation != null) { fansCancellation.Dispose(); fansCancellation = null; }
                SetText("FanState", "○  " + message);
            }
        }

        async void OpenUsage(object sender, RoutedEventArgs e)
        {
            Navigate("Usage");
            await RefreshUsage();
        }

        async void UsageTick(object sender, EventArgs e)
        {
            await RefreshUsage();
        }

        async Task RefreshUsage()
        {
            // Skips overlapping refreshes and any refresh while another page is shown, rendering
            // is in progress, or options are closed.
            if (usageBusy || activePage != "Usage" || renderingUi || optionsClosed) return;
            usageBusy = true;
            // If the generation changes during the await, the results are discarded and the source
            // that produced them is disposed in finally.
            int generation = usageGeneration;
            try
            {
                if (usageSource == null) usageSource = UsageFactory();
                // The source is created lazily and reused across ticks; the read itself runs on
                // the thread pool.
                List<UsageProcess> items = await Task.Run(() => usageSource.Read());
                if (generation != usageGeneration || activePage != "Usage" || optionsClosed) return;
                usageRows = items;
                RenderUsage();
                SetText("UsageState", "● " + items.Count + " processos consultados · " + DateTime.Now.ToString("HH:mm:ss") + " · atualiza a cada 2 s");
            }
            catch
            {
                if (!optionsClosed) SetText("UsageState", "Alguns processos não puderam ser consultados. Tentando novamente…");
            }
            finally
            {
                usageBusy = false;
                if (generation != usageGeneration && usageSource != null) { usageSource.Dispose(); usageSource = null; }
                // The timer is restarted only while the Usage page is still active and options are
                // not closed.
                if (activePage == "Usage" && !optionsClosed) usageTimer.Start();
            }
        }

        async Task CloseUsageApplication(UsageProcess item)
        {
            if (!item.CanClose || !confirm("Solicitar o fechamento de " + item.Name + "?\n\nSalve seus documentos e partidas antes. O programa pode pedir confirmação ou continuar aberto; trabalhos não salvos podem ser perdidos.", "Fechar aplicativo")) return;
            try
            {
                bool sent;
                // A separate source is created for each request and disposed by using once
                // RequestClose finishes, leaving the shared usageSource untouched.
                using (IUsageSource source = UsageFactory())
                    sent = await Task.Run(() => source.RequestClose(item));
                SetText("UsageState", sent ? "Fechamento solicitado. Confira se o aplicativo pediu para salvar seu trabalho." : "A solicitação não foi enviada: o processo mudou, fechou ou não aceita essa ação.");
            }
            catch { SetText("UsageState", "O Windows não permitiu solicitar o fechamento desse aplicativo."); }
        }

        async void CheckUpdateClick(object sender, RoutedEventArgs e)
        {
            await CheckUpdate();
        }
    }
}
