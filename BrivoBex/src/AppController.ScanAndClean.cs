/*
 * Runs the cache screen's two long operations on a worker thread. Scan asks cleaner.Scan for a
 * ScanReport and keeps it in the shared report field. Clean passes that stored report and the
 * selected category ids to cleaner.Clean. Both methods share the busy flag and the cancellation
 * field: each creates the token source before its work and disposes and clears it in finally, so a
 * cancel request reaches only the operation in flight. Clean needs a finished scan first, and it
 * drops the report once it starts work, so every clean needs a fresh scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BrivoBex {
    internal sealed partial class AppController {
        private async Task Scan() {
            // Returning while busy stops a second operation from replacing the cancellation source
            // that the running one is using.
            if (busy) return;
            // Clearing the report and re-rendering first keeps the category list from offering the
            // old preview while the new one is built.
            report = null;
            RenderCategories();
            cancellation = new CancellationTokenSource();
            SetBusy(true);
            SetText("ScanHeadline", "Conferindo os caches do seu PC…");
            SetText("ScanDescription", "Nenhum arquivo é apagado durante a análise.");
            Status("Iniciando a análise…");
            // Progress<T> is created here on the UI thread, so Status runs on that thread even
            // though Report is called from the worker.
            IProgress<string> progress = new Progress<string>(message => Status(message));
            try {
                // The scan runs on the thread pool with the token and the progress callback, and
                // the await resumes on the UI thread for the text updates below.
                ScanReport result = await Task.Run(() => cleaner.Scan(cancellation.Token, progress.Report));
                // A canceled scan keeps no report, so Clean returns early until a complete scan
                // exists.
                report = result.Canceled ? null : result;
                if (result.Canceled) {
                    SetText("ScanHeadline", "Análise interrompida.");
                    SetText("ScanDescription", "Nenhum arquivo foi apagado. Inicie uma nova análise quando quiser.");
                    Status("Análise interrompida. Nenhuma alteração nos caches.");
                } else {
                    SetText("ScanHeadline", Format.Bytes(result.Bytes) + " em arquivos elegíveis");
                    // The 30 minutes shown here matches the expiry check in Clean.
                    SetText("ScanDescription", (result.Limited ? "Prévia parcial: limite de 100 mil arquivos atingido. " : "") + "Selecione as categorias e confira os arquivos. Prévia válida por 30 minutos.");
                    SetText("CacheValue", Format.Bytes(result.Bytes));
                    SetText("CacheCaption", "Análise de " + DateTime.Now.ToString("HH:mm"));
                    Status(result.Count == 0 ? "Análise concluída. Confira as observações de cada categoria." : "Análise concluída. Você pode revisar os arquivos antes de limpar.");
                    Log("Análise de caches", Format.Bytes(result.Bytes) + " · " + result.Count.ToString("N0") + " arquivos elegíveis" + (result.Limited ? " · análise parcial" : ""));
                }
            } catch (Exception ex) {
                // Any exception drops the report, so a partial result can never be passed to
                // Clean.
                report = null;
                SetText("ScanHeadline", "A análise não foi concluída.");
                SetText("ScanDescription", "Tente novamente. Nenhum arquivo foi apagado.");
                Error("Não foi possível concluir a análise", ex);
            } finally {
                // Re-renders with whatever report ended up set (the result or null), then releases
                // the token source and clears busy.
                RenderCategories();
                cancellation.Dispose();
                cancellation = null;
                SetBusy(false);
            }
        }

        private async Task Clean() {
            // report is non-null only after a complete scan that was not canceled.
            if (busy || report == null) return;
            // Age is measured in UTC against report.CreatedUtc. A report created 31 minutes ago
            // gives 31 > 30, so it is refused and the user must scan again.
            if (DateTime.UtcNow - report.CreatedUtc > TimeSpan.FromMinutes(30)) {
                System.Windows.MessageBox.Show(Window, "A prévia expirou. Analise os caches novamente antes de limpar.", "Nova análise necessária");
                return;
            }
            System.Collections.Generic.List<Candidate> selected = SelectedFiles();
            // An empty selection shows no dialog and starts no work.
            if (selected.Count == 0) return;
            string warning = "Apagar permanentemente " + selected.Count.ToString("N0") + " arquivos (" + Format.Bytes(selected.Sum(f => f.Bytes)) + ") das categorias selecionadas?\n\nOs arquivos não vão para a Lixeira. A limpeza não pode ser desfeita. Arquivos em uso ou alterados desde a análise serão preservados.\n\nFeche jogos e instaladores antes de continuar.";
            if (!confirm(warning, "Confirmar limpeza")) return;
            // current keeps this exact report for the worker lambda, because the field is cleared
            // in finally.
            ScanReport current = report;
            List<string> ids = SelectedIds();
            cancellation = new CancellationTokenSource();
            SetBusy(true);
            Status("Limpando os arquivos selecionados…");
            // Each (done, total) pair from the worker becomes one status line, posted to the UI
            // thread by Progress.
            IProgress<Tuple<int, int>> progress = new Progress<Tuple<int, int>>(p => Status("Removendo arquivos elegíveis… " + p.Item1.ToString("N0") + " de " + p.Item2.ToString("N0") + " concluídos."));
            try {
                CleanResult result = await Task.Run(() => cleaner.Clean(current, ids, cancellation.Token, (done, total) => progress.Report(Tuple.Create(done, total))));
                SetText("ScanHeadline", result.Canceled ? "Limpeza interrompida." : "Limpeza concluída.");
                SetText("ScanDescription", result.Summary + ". Faça outra análise para atualizar a prévia.");
                Status(result.Summary + ". O espaço livre real aparece no painel.");
                Log(result.Canceled ? "Limpeza interrompida" : "Limpeza de caches", result.Summary);
            } catch (Exception ex) {
                SetText("ScanHeadline", "A limpeza não foi concluída.");
                SetText("ScanDescription", "Faça uma nova análise para conferir o estado atual dos caches.");
                Error("A limpeza parou antes de terminar", ex);
            } finally {
                // Whether the clean finished, was canceled or threw, the report is discarded and
                // the cache card is reset, so another clean needs a new scan.
                report = null;
                SetText("CacheValue", "—");
                SetText("CacheCaption", "Analise para atualizar");
                RenderCategories();
                RefreshMetrics();
                cancellation.Dispose();
                cancellation = null;
                SetBusy(false);
            }
        }
    }
}
