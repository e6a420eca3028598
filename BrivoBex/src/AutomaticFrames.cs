/*
 * Keeps one frame capture running for the target that the caller passes to Read on each poll. When
 * the target changes (compared by process id and start time), the old capture is disposed, and a
 * new one is verified, created by the factory and started. A failure is stored in lastFailure and
 * returned in place of a new read until the target changes again. A permission failure sets
 * blocked, which no shown path clears, so no later target starts a capture.
 */
using System;

namespace BrivoBex
{
    /// <summary>
    /// Keeps the frame capture aligned with the detected target: opens it when a target appears,
    /// restarts it when the target changes, and closes it when the target disappears.
    /// </summary>
    internal sealed class AutomaticFrames : IDisposable
    {
        private readonly Func<IFrameCapture> create;
        private readonly Action<GameProcess> verify;
        private readonly FrameRecorder recorder;
        private GameProcess current;
        private IFrameCapture capture;
        private FpsReading lastFailure;
        private bool blocked;

        public AutomaticFrames(Func<IFrameCapture> factory, Action<GameProcess> validate, FrameRecorder record = null)
        {
            create = factory;
            verify = validate;
            recorder = record;
        }

        public FpsReading Read(GameProcess target)
        {
            if (!TargetTracker.Same(target, current))
            {
                Release();
                current = target;
                // A new target drops the failure of the old one, but while blocked the permission
                // reason is kept.
                if (!blocked) lastFailure = null;
                if (target != null && !blocked)
                {
                    try
                    {
                        verify(target);
                        capture = create();
                        capture.Recorder = recorder;
                        capture.Start(target.Id);
                    }
                    catch (Exception ex)
                    {
                        Release();
                        // Only an UnauthorizedAccessException blocks the session; any other start
                        // failure is tried again at the next target change.
                        blocked = ex is UnauthorizedAccessException;
                        lastFailure = new FpsReading { Finished = true, RequiresPermission = blocked, Note = "FPS indisponível: " + ex.Message };
                    }
                }
            }

            // The order of these checks matters: a block is reported even with no target, and a
            // failed start returns its stored reading before the null capture could be read.
            if (blocked) return lastFailure;
            if (target == null)
                return new FpsReading { Note = "Abra seu jogo normalmente. O DORRIREX Boost o identifica quando ele entra em primeiro plano, esteja ele no Game On ou não." };
            if (lastFailure != null) return lastFailure;

            try
            {
                FpsReading reading = capture.Read();
                // A finished reading is stored as lastFailure and the capture is released, so
                // later Reads for the same target return it from the check above.
                if (reading.Finished)
                {
                    blocked = reading.RequiresPermission;
                    lastFailure = reading;
                    Release();
                }
                return reading;
            }
            catch
            {
                Release();
                return lastFailure = new FpsReading { Finished = true, Note = "Captura encerrada. A identificação continua acompanhando os aplicativos em uso." };
            }
        }

        public string Diagnostics
        {
            get
            {
                // Copied to a local so the null check and the call both see the same capture.
                IFrameCapture active = capture;
                if (blocked) return "captura bloqueada nesta sessão · " + (lastFailure == null ? "" : lastFailure.Note);
                if (active == null) return lastFailure != null ? "sem captura · " + lastFailure.Note : "nenhuma captura ativa";
                try { return active.Diagnostics; }
                catch (Exception ex) { return "diagnóstico indisponível: " + ex.Message; }
            }
        }

        private void Release()
        {
            // The finally clears the field even if Dispose throws, so a later Release never
            // disposes the same capture a second time.
            if (capture != null) { try { capture.Dispose(); } finally { capture = null; } }
        }

        public void Dispose() { Release(); }
    }
}
