namespace BrivoBex
{
    /// <summary>
    /// Holds a target for as long as its process lives. A target that stops being foreground,
    /// or whose frames stop arriving for a while, must not be replaced by whatever the user
    /// switched to; only the process quitting, or a different process staying in front for a
    /// moment, may replace it.
    /// </summary>
    internal sealed class TargetTracker
    {
        internal static bool Same(GameProcess a, GameProcess b)
        {
            // Process ids are reused by Windows, so identity also needs the start time; two nulls
            // count as the same.
            return a != null ? b != null && a.Id == b.Id && a.StartedUtcTicks == b.StartedUtcTicks : b == null;
        }

        public GameProcess Current { get; private set; }

        private GameProcess pending;
        private double pendingSince;

        /// <summary>Folds one observation in and returns the target that should be reported.</summary>
        public GameProcess Observe(GameProcess candidate, bool currentAlive, double now)
        {
            // A dead target is dropped first so any candidate can take its place at once.
            if (!currentAlive) Current = null;

            // No candidate, or seeing the current target again, keeps the target and cancels any
            // pending switch.
            if (candidate == null || Same(candidate, Current))
            {
                if (candidate != null) Current = candidate;
                pending = null;
                return Current;
            }
            if (Current == null) { Current = candidate; pending = null; return Current; }

            // A different process has to be seen as the same candidate for at least 1.0 s before
            // it replaces a live target; any other candidate restarts that timer.
            if (!Same(candidate, pending)) { pending = candidate; pendingSince = now; }
            else if (now - pendingSince >= 1.0) { Current = candidate; pending = null; }
            return Current;
        }
    }
}
