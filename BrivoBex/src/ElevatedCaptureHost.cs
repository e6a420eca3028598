/*
 * Launches a helper process and talks to it over two named pipes with a per-launch name: an
 * inbound data pipe and an outbound "-cmd" pipe. Once both pipes connect, a background thread
 * reads data lines and passes the first character and the rest of each line to the current sink.
 * Commands are written to the control pipe. Start reuses a live helper or connects a new one,
 * installs the sink and sends S with the process id. Stop removes only the matching sink and sends
 * P. A refused elevation sets PermissionDenied for good, and two failed connects in a row make
 * GaveUp true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace BrivoBex
{
    /// <summary>
    /// Hosts the elevated helper that runs the frame capture, connected through two named pipes.
    /// Line protocol: D<frame line>, E<message>, X<exitCode>, P (stop), S<processId>.
    /// </summary>
    internal class ElevatedCaptureHost : IDisposable
    {
        /// <summary>
        /// Each pipe gets its own deadline of this many seconds, so a connect can wait up to about
        /// twice this long.
        /// </summary>
        internal const int ConnectSeconds = 12;
        internal const int MaxAttempts = 2;
        internal const string DeniedMessage =
            "A permissão de administrador foi recusada. CPU, GPU e temperatura continuam disponíveis; " +
            "o FPS precisa dessa permissão para ler os eventos do Windows.";
        internal const string GaveUpMessage =
            "O componente de FPS não respondeu nas tentativas desta sessão. CPU, GPU e temperatura " +
            "continuam disponíveis. Feche e abra o DORRIREX Boost para tentar de novo.";

        // ShellExecute with runas returns ERROR_CANCELLED when the UAC dialog is refused.
        private const int ErrorCancelled = 1223;

        private readonly string helperPath;
        private readonly Func<string, string, Process> launch;

        /// <summary>
        /// Guards sink and the two pipe fields, which the pump thread and Dispose touch from other
        /// threads.
        /// </summary>
        private readonly object gate = new object();
        private Process helper;
        private NamedPipeServerStream data;
        private NamedPipeServerStream control;
        private StreamWriter commands;
        private Thread pump;
        private Action<char, string> sink;
        private volatile bool disposed;
        /// <summary>
        /// Counts connect failures since the last successful connect; GaveUp turns true at
        /// MaxAttempts, for example after two timeouts in a row.
        /// </summary>
        private int failures;
        public string Fault { get; private set; }
        public bool PermissionDenied { get; private set; }
        public Func<System.Collections.Generic.IEnumerable<FanReading>, System.Threading.Tasks.Task> OnGpuSample { get; set; }
        public bool GaveUp { get { return failures >= MaxAttempts; } }

        public ElevatedCaptureHost(string path, Func<string, string, Process> launcher = null)
        {
            helperPath = path;
            // The default launcher elevates through the shell; a launcher passed in takes its
            // place.
            launch = launcher ?? Elevate;
        }

        private static Process Elevate(string path, string arguments)
        {
            // The runas verb needs UseShellExecute, which is why elevation goes through the shell
            // here.
            return Process.Start(new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(path)
            });
        }

        public void Start(Action<char, string> handler, int processId)
        {
            // These checks run before Connect, so after a refused prompt or after giving up, no
            // new helper is launched.
            if (disposed) throw new ObjectDisposedException("ElevatedCaptureHost");
            if (PermissionDenied) throw new UnauthorizedAccessException(DeniedMessage);
            if (GaveUp) throw new IOException(GaveUpMessage);

            Connect();
            lock (gate)
            {
                // Dispose may run during Connect's pipe waits, so disposed is checked again under
                // the gate before the sink is installed.
                if (disposed) throw new ObjectDisposedException("ElevatedCaptureHost");
                sink = handler;
            }
            Write("S" + processId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void Stop(Action<char, string> handler)
        {
            lock (gate)
            {
                // A handler that has already been replaced cannot clear the sink of the capture
                // that followed it.
                if (sink != handler) return;
                sink = null;
            }
            if (disposed) return;
            Write("P");
        }

        private void Connect()
        {
            // A live helper keeps its pipes and pump thread, so a new target only needs a new S
            // command.
            if (helper != null && !helper.HasExited) return;
            // Clears what an exited helper left behind before a new launch.
            Release();
            if (!File.Exists(helperPath))
                throw new FileNotFoundException("O componente de FPS não foi encontrado. Extraia o ZIP inteiro, " +
                    "mantendo a pasta tools ao lado do BrivoBex.exe.");

            // The "N" format gives 32 hex digits with no dashes, so each launch has a distinct
            // pipe name.
            string name = "BrivoBex-" + Guid.NewGuid().ToString("N");
            var data = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
            var control = new NamedPipeServerStream(name + "-cmd", PipeDirection.Out, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
            // Set under the gate because Release and Dispose close these fields under the same
            // lock.
            lock (gate)
            {
                this.data = data;
                this.control = control;
            }

            try
            {
                helper = launch(helperPath, "--pipe " + name);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Release();
                // A refused prompt is not counted as a failure; PermissionDenied makes every later
                // Start throw at once.
                if (ex.NativeErrorCode == ErrorCancelled) { PermissionDenied = true; throw new UnauthorizedAccessException(DeniedMessage, ex); }
                failures++;
                throw;
            }
            catch
            {
                failures++;
                Release();
                throw;
            }
            // A shell launch can return no Process object, which is treated as a failed attempt.
            if (helper == null)
            {
                failures++;
                Release();
                throw new IOException("O componente de FPS não pôde ser iniciado.");
            }

            // The data pipe is awaited first; if it fails, the control pipe is not awaited.
            if (!Await(data) || !Await(control))
            {
                failures++;
                Release();
                throw new IOException(disposed
                    ? "A captura foi encerrada junto com o aplicativo."
                    : "O componente de FPS não respondeu a tempo. CPU, GPU e temperatura continuam disponíveis.");
            }
            // Reached only when both pipes are connected, which clears earlier failures and the
            // fault of the channel before.
            failures = 0;
            Fault = null;

            // UTF-8 without a byte order mark, and AutoFlush sends each command line as soon as it
            // is written.
            this.commands = new StreamWriter(control, new UTF8Encoding(false)) { AutoFlush = true };
            // A background thread does not keep the application alive at exit.
            pump = new Thread(Pump) { IsBackground = true, Name = "DORRIREXFps" };
            pump.Start();
        }

        private bool Await(NamedPipeServerStream pipe)
        {
            // The wait is polled every 150 ms so that disposal, the deadline and an exited helper
            // are noticed without waiting the full 12 seconds.
            IAsyncResult pending = pipe.BeginWaitForConnection(null, null);
            DateTime deadline = DateTime.UtcNow.AddSeconds(ConnectSeconds);
            while (!pending.AsyncWaitHandle.WaitOne(150))
            {
                if (disposed || DateTime.UtcNow > deadline) return false;
                // If helper has been nulled or cannot be queried, the exception counts as a failed
                // connect.
                try { if (helper.HasExited) return false; } catch { return false; }
            }

            try
            {
                pipe.EndWaitForConnection(pending);
            }
            catch (IOException) { return false; }
            catch (ObjectDisposedException) { return false; }
            return true;
        }

        private void Write(string line)
        {
            // Read into a local because Release can null commands from another thread; with no
            // writer, the line is dropped.
            StreamWriter writer = commands;
            if (writer == null) return;
            try { writer.WriteLine(line); }
            catch (IOException ex) { Fault = ex.Message; }
            catch (ObjectDisposedException) { }
        }

        private void Pump()
        {
            // Bound to the pipe that existed at start; closing that pipe ends ReadLine with null
            // or an IOException, which ends the thread.
            NamedPipeServerStream pipe = data;
            if (pipe == null) return;
            try
            {
                using (var reader = new StreamReader(pipe, new UTF8Encoding(false)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0) continue;
                        Action<char, string> target;
                        lock (gate) target = sink;
                        // The sink is read under the gate but called outside it, so a handler that
                        // calls Stop takes the gate without deadlock. A line "D42" arrives as
                        // ('D', "42").
                        if (target != null) target(line[0], line.Substring(1));
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex) { Fault = ex.Message; }
        }

        private static void Close(ref NamedPipeServerStream pipe)
        {
            // The field is nulled before disposal, so a second Close on the same field does
            // nothing.
            NamedPipeServerStream closing = pipe;
            pipe = null;
            if (closing == null) return;
            try { closing.Dispose(); } catch { }
        }

        private void Reap(Process leaving)
        {
            if (leaving == null) return;
            // Waits on the thread pool so the caller does not block: the helper gets 3 s to exit
            // after its pipes close, then it is killed, and the Process is always disposed.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    try { if (!leaving.WaitForExit(3000)) leaving.Kill(); }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
                }
                finally { leaving.Dispose(); }
            });
        }

        private void Release()
        {
            // Neither sink nor failures is reset here, so a sink installed before survives a
            // reconnect and failures keep counting.
            commands = null;
            lock (gate)
            {
                Close(ref data);
                Close(ref control);
            }
            Process leaving = helper;
            helper = null;
            Reap(leaving);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lock (gate)
            {
                // Clearing the sink stops any callback from lines still buffered in the pump.
                sink = null;
                Close(ref data);
                Close(ref control);
            }
            commands = null;
            Process leaving = helper;
            helper = null;
            Reap(leaving);
        }
    }
}
