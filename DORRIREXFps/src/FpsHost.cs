/*
 * Runs as a child helper that joins two named pipes made by a parent, reads one-letter commands
 * from the "-cmd" pipe and starts or stops a PresentMon capture of a chosen process. Lines from
 * PresentMon go back over the output pipe, each prefixed with a kind letter: D for standard
 * output, E for error text, X for an exit code. The command loop and the process callbacks share
 * the current process and session name under one lock. When the loop ends for any reason, the
 * finally block stops any running capture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

namespace BrivoBex
{
    static class FpsHost
    {
        /// <summary>
        /// Pipe and session names must be "BrivoBex-" plus 32 lowercase hex digits, the Guid "N"
        /// format, so neither can carry extra text into a pipe path or a PresentMon argument.
        /// </summary>
        private static readonly Regex SafeName = new Regex("^BrivoBex-[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Guards capture and session, which the command loop and the Exited callbacks on other
        /// threads both read and change.
        /// </summary>
        private static readonly object gate = new object();
        private static Process capture;
        private static string session;
        private static string presentMon;
        private static StreamWriter output;

        public static int Main(string[] args)
        {
            string pipe = Argument(args, "--pipe");
            // Exit codes: 2 for a bad pipe name, 3 for a missing PresentMon, 4 for a connect
            // timeout, 5 for other errors and 0 once the parent closes the pipe.
            if (pipe == null || !SafeName.IsMatch(pipe)) return 2;
            presentMon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PresentMon.exe");
            if (!File.Exists(presentMon)) return 3;
            try
            {
                using (NamedPipeClientStream outWrite = new NamedPipeClientStream(".", pipe, PipeDirection.Out))
                using (NamedPipeClientStream cmdRead = new NamedPipeClientStream(".", pipe + "-cmd", PipeDirection.In))
                {
                    // The output pipe connects before the command pipe, and each waits up to 30
                    // seconds, so the parent must serve both.
                    outWrite.Connect(30000);
                    cmdRead.Connect(30000);
                    // AutoFlush sends each line to the parent at once.
                    output = new StreamWriter(outWrite, new UTF8Encoding(false)) { AutoFlush = true };
                    StreamReader input = new StreamReader(cmdRead, new UTF8Encoding(false));
                    string line;
                    while ((line = input.ReadLine()) != null) Command(line);
                }
            }
            catch (TimeoutException) { return 4; }
            catch (IOException) { /* Parent closed the named pipe. */ }
            catch (Exception) { return 5; }
            finally { StopCapture(); }
            return 0;
        }

        private static string Argument(string[] args, string name)
        {
            // Only name/value pairs count, so a name given as the last argument has no value and
            // yields null.
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == name) return args[i + 1];
            return null;
        }

        private static void Command(string line)
        {
            if (line.Length == 0) return;
            // "P" stops the capture. "S 1234" restarts it on process 1234. Any other line is
            // ignored.
            if (line[0] == 'P') { StopCapture(); return; }
            if (line[0] != 'S') return;
            int pid;
            // Trim allows spaces around the number, but NumberStyles.None rejects signs, so "S-5"
            // fails the parse and "S0" fails the pid check.
            if (!int.TryParse(line.Substring(1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out pid) || pid <= 0) return;
            // Stopping first means at most one capture and session exists at any time.
            StopCapture();
            StartCapture(pid);
        }

        private static void StartCapture(int processId)
        {
            lock (gate)
            {
                // A new name for each start lets StopCapture end only this run's session, and it
                // matches the SafeName format.
                session = "BrivoBex-" + Guid.NewGuid().ToString("N");
                ProcessStartInfo start = new ProcessStartInfo(presentMon, "--process_id " + processId.ToString(CultureInfo.InvariantCulture) + " --session_name " + session + " --output_stdout --no_console_stats --v1_metrics --no_track_gpu --no_track_input --no_track_display --terminate_on_proc_exit") {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                    RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(presentMon)
                };
                Process started = new Process { StartInfo = start, EnableRaisingEvents = true };
                started.OutputDataReceived += (sender, e) => { if (e.Data != null) Send('D', e.Data); };
                started.ErrorDataReceived += (sender, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Send('E', e.Data); };
                started.Exited += delegate
                {
                    // A run that StopCapture took away was stopped on purpose: its exit must not
                    // end the capture that replaced it.
                    lock (gate) if (capture != started) return;
                    int code;
                    // An unreadable exit code is reported as -1, the same value a failed start
                    // sends.
                    try { code = started.ExitCode; } catch { code = -1; }
                    Send('X', code.ToString(CultureInfo.InvariantCulture));
                };
                try
                {
                    started.Start();
                    started.BeginOutputReadLine();
                    started.BeginErrorReadLine();
                    // Capture is set only after Start succeeds, so a failed start leaves it null
                    // and reports its own E and X lines.
                    capture = started;
                }
                catch (Exception ex)
                {
                    started.Dispose();
                    Send('E', ex.Message);
                    Send('X', "-1");
                }
            }
        }

        private static void StopCapture()
        {
            Process current; string currentSession;
            // Clearing the fields under the lock makes the old run's Exited handler stay silent.
            // The slow waits below run outside the lock.
            lock (gate) { current = capture; currentSession = session; capture = null; session = null; }
            if (current == null) return;
            try
            {
                if (!current.HasExited)
                {
                // A second PresentMon run ends the named session. It gets 3 seconds, then is
                // killed.
                using (Process stop = Process.Start(new ProcessStartInfo(presentMon, "--session_name " + currentSession + " --terminate_existing_session --no_console_stats") { UseShellExecute = false, CreateNoWindow = true }))
                if (!stop.WaitForExit(3000)) { stop.Kill(); stop.WaitForExit(1000); }
                // The capture process then gets 3 seconds to exit before being killed.
                if (!current.WaitForExit(3000)) { current.Kill(); current.WaitForExit(1000); }
                }
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception)
            {
                // If the stopping process cannot be started, the capture is killed directly.
                try { if (!current.HasExited) current.Kill(); } catch { }
            }
            finally { current.Dispose(); }
        }

        private static void Send(char kind, string text)
        {
            // A local copy keeps the null check and the write on the same writer.
            StreamWriter writer = output;
            if (writer == null) return;
            // Carriage returns and line feeds become spaces, so "a\r\nb" is sent as "a  b" and
            // each message stays one line for the parent.
            try { lock (writer) writer.WriteLine(kind + (text ?? "").Replace('\r', ' ').Replace('\n', ' ')); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
