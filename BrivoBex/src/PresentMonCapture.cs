using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace BrivoBex
{
    /// <summary>
    /// FPS capture run by this process itself, when it is elevated: PresentMon is started as the
    /// helper starts it, and its lines go straight to the accumulator.
    /// </summary>
    internal sealed class PresentMonCapture : IFrameCapture
    {
        private readonly string presentMon;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly object gate = new object();
        private readonly List<string> complaints = new List<string>();
        private FrameAccumulator accumulator;
        private FrameRecorder recorder;
        private Process process;
        private string session;
        private bool accessDenied;
        private bool finished;
        private int exitCode;
        private int frames;

        public PresentMonCapture(string presentMonPath) { presentMon = presentMonPath; }

        public FrameRecorder Recorder
        {
            get { return recorder; }
            // Also hands the recorder to the running accumulator, so a recorder attached
            // mid-capture starts receiving frames.
            set { recorder = value; FrameAccumulator current = accumulator; if (current != null) current.Recorder = value; }
        }

        public string Diagnostics
        {
            get
            {
                lock (gate)
                    return "PresentMon direto · " + (process == null ? "não iniciado"
                        : finished ? "encerrado, código " + exitCode.ToString(CultureInfo.InvariantCulture)
                        : frames > 0 ? "recebendo quadros (" + frames.ToString(CultureInfo.InvariantCulture) + " linhas)"
                        : "em execução, mas nenhuma linha de quadro chegou") +
                        (complaints.Count == 0 ? "" : Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", complaints.ToArray()));
            }
        }

        public void Start(int processId)
        {
            // One run per instance. Dispose clears process, which allows the next Start.
            if (process != null) throw new InvalidOperationException("A captura já está em andamento.");
            if (!File.Exists(presentMon))
                throw new FileNotFoundException("O PresentMon não foi encontrado. Extraia o ZIP inteiro, " +
                    "mantendo a pasta tools ao lado do BrivoBex.exe.");

            var target = new FrameAccumulator(processId) { Recorder = recorder };
            // A unique session name lets Dispose stop exactly this run's trace session.
            session = "BrivoBex-" + Guid.NewGuid().ToString("N");
            var started = new Process
            {
                StartInfo = new ProcessStartInfo(presentMon, "--process_id " + processId.ToString(CultureInfo.InvariantCulture) + " --session_name " + session + " --output_stdout --no_console_stats --v1_metrics --no_track_gpu --no_track_input --no_track_display --terminate_on_proc_exit")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                    RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(presentMon)
                }
            };
            // State is reset and the new run published before it starts, so Read and Diagnostics
            // never mix counters from two runs.
            lock (gate)
            {
                complaints.Clear();
                accessDenied = finished = false;
                exitCode = frames = 0;
                accumulator = target;
                process = started;
            }
            try { started.Start(); }
            catch
            {
                // Clearing process after a failed start lets Start be called again.
                lock (gate) process = null;
                started.Dispose();
                throw;
            }
            // The errors and exit of a run already disposed are dropped; its lines only reach its own
            // accumulator.
            Thread errors = Pump(() =>
            {
                string line;
                // Standard error is drained on its own thread so a full error pipe cannot stall
                // PresentMon while standard output is being read.
                while ((line = started.StandardError.ReadLine()) != null)
                    if (line.Trim().Length > 0)
                        lock (gate)
                        {
                            if (process != started) return;
                            accessDenied |= Denied(line);
                            // At most 12 lines are kept for Diagnostics.
                            if (complaints.Count < 12) complaints.Add(line.Trim());
                        }
            });
            Pump(() =>
            {
                string line;
                while ((line = started.StandardOutput.ReadLine()) != null)
                {
                    target.AddLine(line, clock.Elapsed.TotalSeconds);
                    lock (gate) frames++;
                }
                // ExitCode is read only after the process has exited and the error pump has
                // finished, so accessDenied is final once finished is set.
                started.WaitForExit();
                errors.Join();
                lock (gate) if (process == started) { finished = true; exitCode = started.ExitCode; }
            });
        }

        private static Thread Pump(ThreadStart work)
        {
            // Own threads rather than the pool's, where reads that block for the whole capture
            // starve the monitor's tasks (Mono adds no thread for them). A run disposed meanwhile
            // ends its pump with an exception, which is dropped.
            var thread = new Thread(() => { try { work(); } catch { } }) { IsBackground = true, Name = "PresentMon" };
            thread.Start();
            return thread;
        }

        public FpsReading Read()
        {
            if (process == null) return new FpsReading { Note = "Aguardando a identificação automática do aplicativo." };

            bool ended;
            bool denied;
            int code;
            // A single snapshot under the lock, so ended, denied and code agree with each other.
            lock (gate) { ended = finished; denied = accessDenied; code = exitCode; }
            if (ended) return Ended(code, denied);
            return ElevatedFrameCapture.Live(accumulator, clock.Elapsed.TotalSeconds);
        }

        public void Dispose()
        {
            Process running;
            // Clearing process first stops this run's error lines and exit from being recorded,
            // and frees the instance for a new Start.
            lock (gate) { running = process; process = null; }
            if (running == null) return;
            string name = session;
            // Ending the session waits on PresentMon, so it runs on the pool and never holds up
            // the caller: a second run ends it, then the capture gets 3 s before it is killed.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    if (!running.HasExited)
                    {
                        using (Process stop = Process.Start(new ProcessStartInfo(presentMon, "--session_name " + name + " --terminate_existing_session --no_console_stats") { UseShellExecute = false, CreateNoWindow = true }))
                            if (!stop.WaitForExit(3000)) stop.Kill();
                        if (!running.WaitForExit(3000)) running.Kill();
                    }
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { try { running.Kill(); } catch { } }
                finally { running.Dispose(); }
            });
        }

        /// <summary>Whether a PresentMon error line says access was refused or elevation is needed.</summary>
        internal static bool Denied(string errorLine)
        {
            // Lower-casing makes the match case-insensitive. "elevat" covers elevate, elevated and
            // elevation.
            string text = errorLine.ToLowerInvariant();
            return text.Contains("access denied") || text.Contains("access is denied")
                || text.Contains("elevat") || text.Contains("administrator");
        }

        internal static FpsReading Ended(int exitCode, bool denied)
        {
            // Refused access outranks the exit code. Code 0 is read as the application having
            // closed.
            return new FpsReading
            {
                Finished = true,
                RequiresPermission = denied,
                Note = denied ? "O PresentMon não recebeu permissão para ler os eventos do Windows. CPU, GPU e temperatura continuam disponíveis."
                    : exitCode == 0 ? "Captura encerrada: o aplicativo foi fechado. A identificação continua acompanhando os aplicativos em uso."
                    : "O PresentMon parou (código " + exitCode.ToString(CultureInfo.InvariantCulture) + "). CPU, GPU e temperatura continuam disponíveis; a captura recomeça quando o aplicativo mudar."
            };
        }
    }
}
