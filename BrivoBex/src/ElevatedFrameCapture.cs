/*
 * Implements a frame capture by subscribing Receive to the shared host and starting the helper for
 * a process id. D lines are added to a FrameAccumulator, timed by this object's stopwatch. E lines
 * are checked for a denial and kept (at most 12) for Diagnostics. An X line marks the run as
 * finished with its exit code. Read returns the ended reading once finished and otherwise the live
 * rate. Start resets the per-run state, and Dispose unsubscribes while leaving the host running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace BrivoBex
{
    /// <summary>
    /// FPS capture delegated to an elevated helper. The helper streams frame lines over a named
    /// pipe; this process accumulates them into the readings shown on screen.
    /// </summary>
    internal sealed class ElevatedFrameCapture : IFrameCapture
    {
        private readonly ElevatedCaptureHost host;
        /// <summary>
        /// Started once at construction, so every line timestamp and every Read use the same time
        /// base.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly object gate = new object();
        private readonly List<string> complaints = new List<string>();
        private FrameAccumulator accumulator;
        private FrameRecorder recorder;
        private Action<char, string> handler;
        private bool accessDenied;
        private bool finished;
        private int exitCode;
        private int frames;

        public string Diagnostics
        {
            get
            {
                string state;
                lock (gate)
                {
                    // Checked in this order: not started, ended by the helper, receiving lines,
                    // then connected but silent.
                    state = handler == null ? "não iniciada"
                        : finished ? "encerrada pelo auxiliar, código " + exitCode.ToString(CultureInfo.InvariantCulture)
                        : frames > 0 ? "recebendo quadros (" + frames.ToString(CultureInfo.InvariantCulture) + " linhas)"
                        : "conectada, mas nenhuma linha de quadro chegou";
                    string relay = host.PermissionDenied ? "permissão recusada"
                        : host.GaveUp ? "ponte desistiu após falhas"
                        : host.Fault != null ? "falha no canal: " + host.Fault : "ponte ativa";
                    return "auxiliar elevado · " + relay + " · " + state +
                        (complaints.Count == 0 ? "" : Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", complaints.ToArray()));
                }
            }
        }

        public ElevatedCaptureHost Host { get { return host; } }

        public ElevatedFrameCapture(ElevatedCaptureHost captureHost) { host = captureHost; }

        public FrameRecorder Recorder
        {
            get { return recorder; }
            // Also updates an accumulator that is already running, so the recorder can change
            // mid-run.
            set { recorder = value; FrameAccumulator current = accumulator; if (current != null) current.Recorder = value; }
        }

        public void Start(int processId)
        {
            // A non-null handler means a run is in progress; Dispose clears it.
            if (handler != null) throw new InvalidOperationException("A captura já está em andamento.");
            if (processId <= 0) throw new ArgumentException("Escolha um jogo aberto.");
            if (!Environment.Is64BitOperatingSystem)
                throw new PlatformNotSupportedException("A captura de FPS requer Windows de 64 bits.");

            accumulator = new FrameAccumulator(processId) { Recorder = recorder };
            // The same capture is started again for each target, so the end of the run before is cleared.
            lock (gate)
            {
                complaints.Clear();
                accessDenied = finished = false;
                exitCode = frames = 0;
            }
            // Cleared again on failure, so Start can be called again and Read reports waiting
            // rather than reading an unstarted run.
            handler = Receive;
            try { host.Start(handler, processId); }
            catch { handler = null; throw; }
        }

        private void Receive(char kind, string body)
        {
            // Frame lines take the gate only to bump the counter; the accumulator call stays
            // outside it.
            if (kind == 'D') { accumulator.AddLine(body, clock.Elapsed.TotalSeconds); lock (gate) frames++; return; }
            lock (gate)
            {
                if (kind == 'E')
                {
                    accessDenied |= PresentMonCapture.Denied(body);
                    // The cap of 12 keeps the Diagnostics text bounded.
                    if (complaints.Count < 12) complaints.Add(body.Trim());
                }
                else if (kind == 'X') { finished = true; int.TryParse(body, NumberStyles.Integer, CultureInfo.InvariantCulture, out exitCode); }
            }
        }

        public FpsReading Read()
        {
            if (handler == null) return new FpsReading { Note = "Aguardando a identificação automática do aplicativo." };

            bool ended;
            bool denied;
            int code;
            // Snapshot under the gate so all three values come from the same moment.
            lock (gate) { ended = finished; denied = accessDenied; code = exitCode; }
            if (ended) return PresentMonCapture.Ended(code, denied);
            return Live(accumulator, clock.Elapsed.TotalSeconds);
        }

        /// <summary>The reading of a capture still running, from its frames up to now.</summary>
        internal static FpsReading Live(FrameAccumulator accumulator, double now)
        {
            // With no frames yet, fps is null, which selects the waiting note.
            double? fps = accumulator.Read(now);
            return new FpsReading
            {
                Fps = fps,
                Stats = accumulator.Stats(now),
                Note = fps.HasValue ? "FPS apresentados pelo aplicativo · média móvel de 2 s · lows sobre os últimos 60 s"
                    : "Aguardando quadros do jogo. Abra uma partida; jogos minimizados podem parar de apresentar quadros."
            };
        }

        public void Dispose()
        {
            Action<char, string> subscribed = handler;
            if (subscribed == null) return;
            // Clears the handler before Stop, so a second Dispose does nothing; the host and its
            // helper stay up for the next Start.
            handler = null;
            host.Stop(subscribed);
        }
    }
}
