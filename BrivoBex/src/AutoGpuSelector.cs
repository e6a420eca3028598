using System.Collections.Generic;
using System.Linq;

namespace BrivoBex
{
    /// <summary>
    /// Features the GPU that is actually working, but never flickers between tiles because a
    /// brief load spike makes another GPU the busier of the two on a hybrid laptop.
    /// </summary>
    internal sealed class AutoGpuSelector
    {
        private string currentId;
        private string pendingId;
        private int pendingCount;

        /// <param name="devices">Every reading on screen, in display order.</param>
        /// <returns>The reading to feature, or null when no GPU has been read yet.</returns>
        public GpuReading Choose(List<GpuReading> devices)
        {
            // Unread usage sorts last as -1; ties go to a GPU that has a temperature, then to the
            // lower id, so the order is deterministic.
            GpuReading busiest = devices
                .OrderByDescending(x => x.Usage ?? -1)
                .ThenByDescending(x => x.Temperature.HasValue)
                .ThenBy(x => x.Id, System.StringComparer.Ordinal)
                .FirstOrDefault();
            if (busiest == null)
            {
                currentId = pendingId = null;
                pendingCount = 0;
                return null;
            }

            GpuReading current = devices.FirstOrDefault(x => x.Id == currentId);
            // With no current GPU, or a current one without usage while another has usage, the
            // switch happens immediately.
            if (current == null || (current.Usage == null && busiest.Usage != null))
            {
                currentId = busiest.Id;
                pendingId = null;
                pendingCount = 0;
                return busiest;
            }
            // A challenger must beat the current GPU by at least 10 points, for example 55 against
            // 44, or any pending switch is dropped.
            if (busiest.Id == currentId || busiest.Usage == null || busiest.Usage < (current.Usage ?? 0) + 10)
            {
                pendingId = null;
                pendingCount = 0;
                return current;
            }

            if (pendingId != busiest.Id) { pendingId = busiest.Id; pendingCount = 1; }
            else pendingCount++;
            // The same challenger must win three calls in a row before it is featured.
            if (pendingCount < 3) return current;

            currentId = busiest.Id;
            pendingId = null;
            pendingCount = 0;
            return busiest;
        }
    }
}
