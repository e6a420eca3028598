/*
 * Drives the games and fans screens. It picks a frame-capture source (PresentMon directly when the
 * app is elevated, otherwise an elevated helper process) and runs a background loop that takes a
 * GameMonitor reading roughly once a second and pushes it to the UI, where it is added to
 * 60-second charts. gamesCancellation doubles as the "running" flag: StartGames creates it, the
 * loop's finally block clears it on the UI thread, and both the pause button and the closing
 * handler branch on it. Fan readings use a similar start/cancel pattern and feed their own trimmed
 * point list and chart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace BrivoBex
{
    // Liga a tela ao mecanismo. Tudo aqui roda na interface, com exceção da
    // varredura — que percorre muitos arquivos e roda em segundo plano.
    internal sealed partial class AppController
    {
        // ---- Jogos ---------------------------------------------------------
        // Captura de quadros + monitoramento. A captura precisa ser elevada (o
        // PresentMon só funciona como administrador), então o app já relançado
        // como administrador captura direto; senão fala com o auxiliar elevado.
        internal Func<IFrameCapture> CaptureFactory;
        /// <summary>
        /// Created lazily by DefaultCapture and shared by every capture it returns afterwards;
        /// disposed and cleared when the window closes.
        /// </summary>
        private ElevatedCaptureHost captureHost;
        /// <summary>
        /// Non-null while a run is active or still shutting down; cleared only in RunGames' finally
        /// block on the UI thread.
        /// </summary>
        private CancellationTokenSource gamesCancellation;
        /// <summary>
        /// Task of the current loop, handed back to callers that ask to start while a run is
        /// already active.
        /// </summary>
        private Task gamesTask;
        /// <summary>
        /// Set by the closing handler so that the loop's finally block closes the window instead of
        /// showing the paused state.
        /// </summary>
        private bool gamesClosing;
        private bool gamesPaused;                  // pausado de propósito
        private bool samplingFocus;                // sondando o app em foco
        /// <summary>
        /// Latest reading shown on screen, read back when the diagnostics are copied.
        /// </summary>
        private MonitorReading lastReading;
        /// <summary>
        /// Set only when a run obtains a capture; while null, the diagnostics report the capture as
        /// not started.
        /// </summary>
        private Func<string> captureDiagnostics;   // estado da captura, p/ diagnóstico
        private DispatcherTimer focusTimer;

        /// <summary>
        /// Called through CaptureFactory at the start of each run, so repeated non-elevated runs
        /// wrap the same helper host instance.
        /// </summary>
        private IFrameCapture DefaultCapture()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string presentMon = Path.Combine(folder, @"tools\PresentMon.exe");
            if (Elevation.IsAdministrator) return new PresentMonCapture(presentMon);

            // Only the first non-elevated call creates the host; later calls reuse it until
            // Window.Closed disposes it.
            if (captureHost == null)
                captureHost = new ElevatedCaptureHost(
                    Path.Combine(folder, @"tools\DORRIREXFps.exe"), null);
            return new ElevatedFrameCapture(captureHost);
        }

        private void InitializeGames()
        {
            // Default factory; the field is internal, so it can be replaced before a run starts.
            CaptureFactory = DefaultCapture;
            // Opening the games screen always asks to start; StartGames returns the existing task
            // if a run is active.
            Bind("NavGames", async () => { Navigate("Games"); await StartGames(); });
            Bind("PauseGamesButton", async () =>
            {
                // Stopping while a run exists marks the pause as deliberate, so the diagnostics
                // report "paused by you" instead of "stopped".
                if (gamesCancellation != null) { gamesPaused = true; await StopGames(); }
                else { gamesPaused = false; await StartGames(); }
            });
            // Chart coordinates come from ActualWidth/ActualHeight, so any resize needs a full
            // redraw.
            this.Control<Canvas>("GameChart").SizeChanged += (sender, args) => DrawGameChart();
            this.Control<Canvas>("GameFrameChart").SizeChanged += (sender, args) => DrawFrameChart();
            InitializeBenchmark();
            Bind("CopyDiagnosticsButton", () => CopyFpsDiagnostics());

            // sondagem por janela em primeiro plano: baratíssima (um handle),
            // e mantida mesmo minimizado — é ela que rastreia o jogo enquanto
            // o aparelho fica parado à frente da tela
            focusTimer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromSeconds(1) };
            focusTimer.Tick += async (sender, args) => await ApplyFocus();

            // The timer only starts once the window is loaded and is stopped again on Closed.
            Window.Loaded += (sender, args) => focusTimer.Start();
            Window.Closed += (sender, args) =>
            {
                focusTimer.Stop();
                // Clearing the field means a later DefaultCapture call would build a new host
                // rather than reuse a disposed one.
                if (captureHost != null) { captureHost.Dispose(); captureHost = null; }
            };
            Window.Closing += WindowClosing;
        }

        private Task StartGames()
        {
            // Re-entrant: while a run is active it returns that run's task, or an already
            // completed task if none was recorded, instead of starting a second loop.
            if (gamesCancellation != null) return gamesTask ?? Task.FromResult(0);

            // Clears the chart buffer and the displayed values so points from the previous session
            // don't join the new one.
            gamePoints.Clear();
            ClearGameValues();
            DrawGameChart();
            // The source has to exist before RunGames starts, because its presence is what marks
            // the run as active.
            gamesCancellation = new CancellationTokenSource();
            GameButtons(true);
            SetText("GameMonitorState", "●  Iniciando monitoramento automático…");
            SetText("GameTargetName", "Identificando o aplicativo em uso…");
            SetText("GameMonitorHint", "O monitoramento acompanha seu uso, sem seleção manual.");
            // RunGames runs synchronously up to its first await, so the capture and the
            // diagnostics delegate are set up before this returns.
            gamesTask = RunGames(gamesCancellation.Token);
            return gamesTask;
        }

        private async Task RunGames(CancellationToken token)
        {
            // With no factory, or a factory that returns null, the monitor runs without frame
            // capture and captureDiagnostics is left unchanged.
            var capture = CaptureFactory == null ? null : CaptureFactory();
            if (capture != null)
            {
                // syncState is captured by the diagnostics closure and is never reassigned, so the
                // "Auxiliar elevado" line reports the value it holds when Copy is pressed.
                string syncState = "";
                captureDiagnostics = () =>
                    string.Concat(capture.Diagnostics,
                        Environment.NewLine, "Auxiliar elevado: ", syncState);
            }
            var monitor = new GameMonitor(TargetSource, VerifyTarget, benchmarkRecorder);
            monitor.Capture = capture;
            // nunca propaga a execução para o app em jogo: roda em segundo plano
            monitor.Hardware = new HardwareSensors(runContinuations: false, HardwareFactory);

            // Called with fan readings on each GPU sample. It forwards them to the helper host
            // when that host implements ISensorPipeline, then refreshes the sensor display.
            async Task sync(IEnumerable<FanReading> fans)
            {
                if (capture == null) return;
                // Only a helper host implementing ISensorPipeline accepts the fan data; otherwise
                // the callback does nothing.
                var host = captureHost as ISensorPipeline;
                if (host == null) return;
                try
                {
                    await host.SyncAsync(fans, token);
                    SetSensors(host);
                }
                catch (Exception)
                {
                    // Errors after cancellation are ignored. Otherwise the sensor display is
                    // refreshed on the UI thread so it reflects the failed sync.
                    if (!token.IsCancellationRequested)
                        RunOnUi(() => SetSensors(host));
                }
            }
            // The callback attaches to the helper host when one exists and to the in-process
            // sensors otherwise, so only one of the two drives it.
            if (captureHost != null) captureHost.OnGpuSample = sync;
            else monitor.Hardware.OnGpuSample = sync;

            // Keeps the newest reading outside the loop so the finally block can save it to
            // history.
            MonitorReading last = null;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    last = await monitor.TakeAsync();
                    // Checks again after the await so that a reading taken while a stop was in
                    // progress is never shown.
                    if (token.IsCancellationRequested) break;
                    RunOnUi(() => ShowGameReading(last));
                    // The delay uses the token, so a stop during the wait throws
                    // OperationCanceledException, which the first catch treats as a normal end.
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception failure)
            {
                // Other failures are shown only if the run wasn't being stopped. The loop then
                // ends and the finally block relabels the button, so it acts as a retry.
                if (!token.IsCancellationRequested)
                    RunOnUi(() =>
                    {
                        Help(this.Control<Button>("PauseGamesButton"), "Tentar novamente.");
                        SetSensors(capture == null ? null : captureHost);
                        SetGameError("Não foi possível ler o desempenho desta sessão", failure);
                    });
            }
            finally
            {
                // Runs on every exit path: closes the monitor and saves the last reading, even for
                // a short or failed session.
                monitor.Close();
                if (last != null) SaveGameHistory(last);
                RunOnUi(() =>
                {
                    // Clearing this lets StartGames begin a new run, and lets the closing
                    // handler's second pass through.
                    gamesCancellation = null;
                    // When a close was requested, the window closes now instead of showing the
                    // paused texts.
                    if (gamesClosing)
                        Window.Close();
                    else
                    {
                        SetSensors(capture == null ? null : captureHost);
                        GameButtons(false);
                        SetText("GameMonitorState", "●  Monitoramento pausado");
                        SetText("GameTargetName", "Aguardando o retorno ao DORRIREX Boost");
                        SetText("GameTargetHint", "Seu aplicativo continua em execução. O monitoramento voltará sozinho na próxima abertura.");
                        SetText("GameMonitorHint", "Com o game-on automático ativo, ele volta sozinho quando você souber os aplicativos.");
                    }
                });
            }
        }

        private void GameButtons(bool running)
        {
            // Labels the single toggle for the state it switches away from; the button is always
            // re-enabled.
            this.Control<Button>("PauseGamesButton").Content = running ? "Pausar" : "Retomar";
            this.Control<Button>("PauseGamesButton").IsEnabled = true;
        }

        /// <summary>
        /// Returns every value that a reading fills to its empty form: overlay, alerts, the eight
        /// text values, both meters and the frame chart.
        /// </summary>
        private void ClearGameValues()
        {
            ClearOverlayReading();
            alertRules.Reset();
            if (alertDisplay != null) alertDisplay.Hide();
            foreach (string id in new[] { "GameFpsValue", "GameGpuTempValue", "GameGpuValue", "GameCpuValue",
                "GameLowValue", "GameLow01Value", "GameFrameTimeValue", "GameStabilityValue" })
                SetText(id, "—");
            UpdateMeter("GameCpuBar", 0);
            UpdateMeter("GameGpuBar", 0);
            DrawFrameChart();
        }

        /// <summary>
        /// Applies one reading on the UI thread. It updates alerts and overlay, then the text
        /// values and meters, then appends a chart point, redraws both charts and passes the
        /// reading to the benchmark.
        /// </summary>
        private void ShowGameReading(MonitorReading reading)
        {
            lastReading = reading;
            ObserveAlerts(reading);
            UpdateOverlay(reading);
            var gpu = reading.Gpu;
            SetText("GameTargetName", reading.Target == null
                ? "Aguardando seu jogo ou aplicativo"
                : reading.Target.Name);
            // A TargetNote from the reading takes precedence over both default hints.
            SetText("GameTargetHint", reading.TargetNote
                ?? (reading.Target != null
                    ? "Detectado automaticamente · mantido quando você volta ao DORRIREX Boost"
                    : "Use seu jogo normalmente. A identificação acontece quando ele fica em primeiro plano, cadastrado no Game On ou não."));

            SetText("GameFpsValue", Metric(reading.Frames.Fps, ""));
            SetText("GameCpuValue", Metric(reading.Hardware.CpuUsage, "%"));
            SetText("GameGpuValue", Metric(gpu == null ? (double?)null : gpu.Usage, "%"));
            SetText("GameGpuTempValue", Metric(gpu == null ? (double?)null : gpu.Temperature, " °C"));
            // Stats may be null; an empty FrameStats lets the lines below show dashes instead of
            // failing.
            var stats = reading.Frames.Stats ?? new FrameStats();
            SetText("GameLowValue", Metric(stats.OnePercentLow, ""));
            SetText("GameLow01Value", Metric(stats.TenthPercentLow, ""));
            SetText("GameFrameTimeValue", stats.AverageFrameTime.HasValue
                ? stats.AverageFrameTime.Value.ToString("N1") + " ms" : "—");
            SetText("GameStabilityValue", Metric(stats.Stability, "%"));
            // Below 100 frames the count is replaced by an explanation of the thresholds: 100
            // frames for the 1% low and 1000 for the 0.1% low.
            SetText("GameLowHint", stats.Frames < 100
                ? "Os lows aparecem depois de " + 100
                    + " quadros; o 0,1% low pede "
                    + 1000 + "."
                : stats.Frames.ToString("N0")
                    + " quadros na janela de 60 s · quanto mais perto da média, mais regular a entrega.");
            SetText("GameFpsHint", reading.Frames.Note);
            SetText("GameGpuName", gpu == null ? "GPU indisponível neste momento" : gpu.Name);
            SetText("GameMonitorState", "●  Automático ativo · " + reading.When.ToLocalTime().ToString("HH:mm:ss"));
            SetText("GameMonitorHint", reading.Hardware.Note
                ?? "CPU: computador inteiro. GPU: placa mais ativa detectada; inclui outros aplicativos.");
            SetText("GameGpuSensorHint", gpu == null
                ? "A identificação será refeita na próxima leitura."
                : "Detecção automática · Uso: " + (gpu.UsageSource ?? "indisponível")
                  + " · Temperatura: " + (gpu.TemperatureSource ?? "indisponível"));
            // Missing CPU or GPU usage empties the meters to 0 rather than keeping the old value.
            UpdateMeter("GameCpuBar", reading.Hardware.CpuUsage ?? 0);
            UpdateMeter("GameGpuBar", gpu != null && gpu.Usage.HasValue ? gpu.Usage.Value : 0);

            // FrameTime is derived from fps: 60 fps gives 1000/60 ≈ 16.7 ms. Zero or missing fps
            // gives null, so the frame chart skips that point.
            gamePoints.Add(new MonitorPoint
            {
                When = reading.When,
                Fps = reading.Frames.Fps,
                Cpu = reading.Hardware.CpuUsage,
                Gpu = gpu == null ? (double?)null : gpu.Usage,
                Temperature = gpu == null ? (double?)null : gpu.Temperature,
                GpuId = gpu == null ? null : gpu.Id,
                FrameTime = !reading.Frames.Fps.HasValue || reading.Frames.Fps.Value <= 0
                    ? (double?)null
                    : 1000 / reading.Frames.Fps.Value
            });
            // Keeps only the last 60 s relative to the newest reading, then caps the list at 120
            // points. At about one reading per second, the time limit normally trims first.
            gamePoints.RemoveAll(x => x.When < reading.When.AddSeconds(-60));
            if (gamePoints.Count > 120) gamePoints.RemoveRange(0, gamePoints.Count - 120);
            DrawGameChart();
            DrawFrameChart();
            ObserveBenchmark(reading);
        }

        private static string Metric(double? value, string suffix)
        {
            // N0 rounds to a whole number, so 59.6 with "%" shows as "60%"; a null value shows an
            // em dash.
            return value.HasValue ? value.Value.ToString("N0") + suffix : "—";
        }

        /// <summary>
        /// Plots CPU (series 0) and GPU (series 1) usage as 0–100% polylines over the 60 s window.
        /// Each series is split into separate segments wherever the data breaks.
        /// </summary>
        private void DrawGameChart()
        {
            var canvas = this.Control<Canvas>("GameChart");
            canvas.Children.Clear();
            // The placeholder text stays visible until some point has a CPU or GPU value.
            this.Control<TextBlock>("GameChartEmpty").Visibility =
                gamePoints.Any(x => x.Cpu.HasValue || x.Gpu.HasValue) ? Visibility.Collapsed : Visibility.Visible;
            double width = canvas.ActualWidth, height = canvas.ActualHeight;
            // Before layout the canvas has no size, so nothing is drawn; the SizeChanged handler
            // redraws once it does.
            if (width <= 0 || height <= 0) return;
            // Five grid lines, at 100, 75, 50, 25 and 0%.
            for (int i = 0; i <= 4; i++)
                canvas.Children.Add(new Line { X1 = 0, X2 = width, Y1 = height * i / 4, Y2 = height * i / 4,
                    Stroke = Brush("#342559"), StrokeThickness = 1 });
            if (gamePoints.Count == 0) return;
            // The time axis is anchored to the newest point, not the clock, so a stalled feed
            // doesn't scroll away.
            DateTime end = gamePoints[gamePoints.Count - 1].When;
            for (int series = 0; series < 2; series++)
            {
                Polyline line = null;
                DateTime last = DateTime.MinValue;
                string previousGpu = null;
                foreach (var point in gamePoints)
                {
                    double? value = series == 0 ? point.Cpu : point.Gpu;
                    // A missing value ends the current segment; the next point with a value starts
                    // a new one.
                    if (!value.HasValue) { line = null; continue; }
                    // quebra ao desaparecer amostra, passar muito tempo, ou quando o
                    // cálculo sai de uma GPU para outra — misturar as duas numa linha
                    // contínua dita um uso que ninguém demonstrou
                    if (line == null || (point.When - last).TotalSeconds > 3
                        || (series == 1 && previousGpu != point.GpuId))
                    {
                        line = new Polyline { Stroke = Brush(series == 0 ? "#5CD8F5" : "#A97BFF"),
                            StrokeThickness = 2.4, StrokeLineJoin = PenLineJoin.Round };
                        canvas.Children.Add(line);
                    }
                    // Example: width 600, point 15 s older than the newest → 600 × (1 − 15/60) =
                    // 450. Anything older than 60 s clamps to x = 0.
                    double x = width * (1 - Math.Min(60, Math.Max(0, (end - point.When).TotalSeconds)) / 60);
                    // Example: height 200, usage 75 → 200 × (1 − 0.75) = 50. Values above 100
                    // clamp to the top edge.
                    double y = height * (1 - Math.Min(1, Math.Max(0, value.Value / 100)));
                    line.Points.Add(new Point(x, y));
                    last = point.When;
                    previousGpu = point.GpuId;
                }
            }
        }

        private void DrawFrameChart()
        {
            var canvas = this.Control<Canvas>("GameFrameChart");
            canvas.Children.Clear();
            // Only points with a frame time are plotted, so points with missing fps simply drop
            // out.
            var samples = gamePoints.Where(x => x.FrameTime.HasValue).ToList();
            this.Control<TextBlock>("GameFrameChartEmpty").Visibility =
                samples.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            double width = canvas.ActualWidth, height = canvas.ActualHeight;
            if (width <= 0 || height <= 0) return;
            // referência dos 60 FPS e teto dinâmico: o pico sobe e devolve à média,
            // mas a altura mínima (33,4 ms) impede um sussurro de virar um vale imenso
            double ceiling = 33.4;
            foreach (var point in samples)
                ceiling = Math.Max(ceiling, point.FrameTime.Value * 1.15);
            ceiling = Math.Min(ceiling, 200);
            SetText("GameFrameTop", ceiling.ToString("N0") + " ms");
            for (int i = 0; i <= 2; i++)
                canvas.Children.Add(new Line { X1 = 0, X2 = width, Y1 = height * i / 2, Y2 = height * i / 2,
                    Stroke = Brush("#342559"), StrokeThickness = 1 });
            // Dashed 16.7 ms line: with a ceiling of 46 and a height of 200 it sits at 200 × (1 −
            // 16.7/46) ≈ 127.4.
            double target = height * (1 - Math.Min(1, 16.7 / ceiling));
            canvas.Children.Add(new Line { X1 = 0, X2 = width, Y1 = target, Y2 = target, Stroke = Brush("#B489FF"),
                StrokeThickness = 1, StrokeDashArray = new DoubleCollection(new double[] { 3, 4 }), Opacity = 0.55 });
            if (samples.Count == 0) return;
            // The end time comes from gamePoints, not samples, so both charts share the same time
            // axis.
            DateTime end = gamePoints[gamePoints.Count - 1].When;
            Polyline line = null; DateTime last = DateTime.MinValue;
            foreach (var point in samples)
            {
                // Unlike the usage chart, only a gap of more than 3 s splits the line here; a GPU
                // switch does not.
                if (line == null || (point.When - last).TotalSeconds > 3)
                {
                    line = new Polyline { Stroke = Brush("#FFC46B"), StrokeThickness = 2.2,
                        StrokeLineJoin = PenLineJoin.Round };
                    canvas.Children.Add(line);
                }
                double x = width * (1 - Math.Min(60, Math.Max(0, (end - point.When).TotalSeconds)) / 60);
                // Only frame times above a ceiling capped at 200 can exceed 1, and those clamp to
                // the top edge.
                double y = height * (1 - Math.Min(1, Math.Max(0, point.FrameTime.Value / ceiling)));
                line.Points.Add(new Point(x, y));
                last = point.When;
            }
        }

        /// <summary>
        /// Returns the handle of the current foreground window, or zero when there is none.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Builds a plain-text report of the environment, the monitor state and the live capture
        /// state, and puts it on the clipboard.
        /// </summary>
        private void CopyFpsDiagnostics()
        {
            var text = new StringBuilder();
            text.AppendLine("DORRIREX Boost 0.8.1 · diagnóstico da captura de FPS");
            text.AppendLine("gerado em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            text.AppendLine();
            text.AppendLine("Windows ............ compilação " + WindowsInfo.Build()
                + (Environment.Is64BitOperatingSystem ? " · 64 bits" : " · 32 BITS (a captura exige 64)"));
            text.AppendLine("App elevado ........ " + (Elevation.IsAdministrator
                ? "sim (fala direto com o PresentMon)"
                : "não (usa o auxiliar elevado)"));
            string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"tools\DORRIREXFps.exe");
            string presentMon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"tools\PresentMon.exe");
            text.AppendLine("Auxiliar ........... " + (File.Exists(helper) ? "encontrado" : "AUSENTE") + " em tools\\DORRIREXFps.exe");
            text.AppendLine("PresentMon ......... " + (File.Exists(presentMon) ? "encontrado" : "AUSENTE") + " em tools\\PresentMon.exe");
            // Separates three states: an active run, a pause set through the button (gamesPaused),
            // and a stop for any other reason.
            text.AppendLine("Monitoramento ...... " + (gamesCancellation != null ? "ativo" : (gamesPaused ? "pausado por você" : "parado")));
            // Reads the field once so the lines below all describe the same reading.
            var reading = lastReading;
            text.AppendLine("Alvo ............... " + (reading != null && reading.Target != null
                ? reading.Target.Name + " (pid " + reading.Target.Id + ")"
                : "nenhum · " + (reading != null ? (reading.TargetNote ?? "aguardando primeiro plano") : "sem leitura ainda")));
            if (reading != null)
            {
                text.AppendLine("FPS ................ " + (reading.Frames.Fps.HasValue ? reading.Frames.Fps.Value.ToString("N0") : "indisponível"));
                text.AppendLine("Quadros na janela .. " + (reading.Frames.Stats == null ? 0 : reading.Frames.Stats.Frames));
                text.AppendLine("Mensagem ........... " + reading.Frames.Note);
                text.AppendLine("CPU / GPU .......... " + (reading.Hardware == null || !reading.Hardware.CpuUsage.HasValue ? "—" : reading.Hardware.CpuUsage.Value.ToString("N0") + "%")
                    + " / " + (reading.Gpu == null || !reading.Gpu.Usage.HasValue ? "—" : reading.Gpu.Usage.Value.ToString("N0") + "%"));
            }
            // o estado da captura e do auxiliar elevado no exato momento em que
            // o botão foi usado — sem esses dois um relato de "FPS que não
            // aparece" é impossível de diagnosticar à distância
            Func<string> probe = captureDiagnostics;
            // Safe turns any exception from the probe into a text line, so the rest of the report
            // is still copied.
            text.AppendLine("Captura ............ " + (probe == null
                ? "não iniciada nesta sessão"
                : Safe(probe)));
            // Clipboard.SetText can throw when another process holds the clipboard; that case is
            // reported instead of thrown.
            try { Clipboard.SetText(text.ToString()); SetText("GameMonitorHint", "Diagnóstico copiado. Cole onde quiser: ele descreve o estado da captura, sem nenhum dado pessoal."); }
            catch (Exception failure) { Error("Não foi possível copiar o diagnóstico", failure); }
        }

        private static string Safe(Func<string> probe)
        {
            try { return probe(); } catch (Exception failure) { return "indisponível: " + failure.Message; }
        }

        /// <summary>
        /// Two-pass close. While a run exists, the close is cancelled, the run is stopped and Close
        /// is called again. On that pass gamesCancellation is null and the close proceeds.
        /// </summary>
        private async void GamesClosing(object sender, CancelEventArgs e)
        {
            // segunda passagem: a execução já terminou e só resta fechar o processo
            if (gamesCancellation == null) return;
            // gamesClosing makes RunGames' finally block close the window too, instead of showing
            // the paused texts.
            e.Cancel = true; gamesClosing = true;
            SetText("GameMonitorHint", "Encerrando o monitoramento antes de fechar…");
            await StopGames();
            Window.Close();
        }

        // ---- Ventoinhas ----------------------------------------------------
        // Leitura em segundo plano dos sensores de ventoinha da placa de vídeo.
        private CancellationTokenSource fansCancellation;
        private Task fansTask;
        /// <summary>
        /// Number of fans the current cards were built for, compared with each new reading.
        /// </summary>
        private int fanCount;

        private void InitializeFans()
        {
            Control<Button>("NavFans").Click += OpenFans;
            this.Control<Canvas>("FanChart").SizeChanged += (sender, args) => DrawFanChart();
            // Closing the window only signals the fan loop to stop.
            Window.Closed += (sender, args) => StopFans();
            // Starts with an empty card set until the first reading arrives.
            RenderFanCards(new List<FanReading>());
        }

        private Task StartFans()
        {
            // Re-entrant like StartGames, and it also declines to start while renderingUi is set.
            if (renderingUi || fansCancellation != null) return fansTask ?? Task.FromResult(0);
            fanPoints.Clear();
            fansCancellation = new CancellationTokenSource();
            SetText("FanState", "●  Consultando os sensores da placa de vídeo…");
            fansTask = RunFans(fansCancellation.Token);
            return fansTask;
        }

        private void StopFans()
        {
            // Only signals the token; it neither waits for the loop nor clears the source.
            if (fansCancellation != null) fansCancellation.Cancel();
        }

        private void ShowFans(GpuReading gpu)
        {
            // A missing GPU is treated as a GPU with no fans, so the cards and chart still update.
            var fans = gpu == null ? new List<FanReading>() : gpu.Fans;
            SetText("FanGpuName", gpu == null ? "Placa de vídeo indisponível no momento" : gpu.Name);
            // Cards are rebuilt only when the fan count differs from fanCount; otherwise the
            // existing text blocks are updated in place.
            if (fans.Count != fanCount) RenderFanCards(fans);

            for (int i = 0; i < fanValues.Count; i++)
            {
                // Card slots beyond the fans in this reading show "sem leitura".
                var fan = i < fans.Count ? fans[i] : null;
                fanValues[i].Text = fan == null || !fan.Rpm.HasValue ? "—" : fan.Rpm.Value.ToString("N0");
                // An idle fan takes precedence over any reported percentage.
                fanDuties[i].Text = fan == null ? "sem leitura" :
                    fan.Idle ? "parada · modo zero-fan" :
                    fan.Percent.HasValue ? fan.Percent.Value.ToString("N0") + "% da rotação máxima" : "porcentagem não informada";
            }

            bool readable = fans.Any(x => x.Rpm.HasValue);
            // Example: one idle fan at 0 rpm plus one fan without rpm → readable (one rpm exists)
            // and allStopped (neither is spinning).
            bool allStopped = readable && fans.All(x => !x.Rpm.HasValue || x.Idle);
            SetText("FanState", !readable ? "●  A placa não informou rotação. Isso depende do modelo e do driver."
                : allStopped ? "●  Ventoinhas paradas · a placa desliga as ventoinhas quando está fria"
                : "●  Leitura ativa · atualiza a cada segundo");

            var point = new FanPoint { When = DateTime.UtcNow };
            // Adds one entry per fan, nulls included, so each chart series stays aligned by fan
            // index.
            foreach (var fan in fans) point.Rpm.Add(fan.Rpm);
            fanPoints.Add(point);
            // Same trimming as the game points: a 60 s window from the newest point, then at most
            // 120 points.
            fanPoints.RemoveAll(x => x.When < point.When.AddSeconds(-60));
            if (fanPoints.Count > 120) fanPoints.RemoveRange(0, fanPoints.Count - 120);
            DrawFanChart();
        }
    }
}
