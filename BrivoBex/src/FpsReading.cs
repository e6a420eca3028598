/*
 * Plain mutable holder: a nullable Fps value, a note, two flags and a FrameStats.
 */
using System.Drawing.Imaging;

namespace BrivoBex {
    internal sealed class FpsReading {
        public double? Fps;
        public string Note;
        public bool Finished;
        public bool RequiresPermission;
        /// <summary>
        /// Created with each reading, so Stats is non-null unless reassigned.
        /// </summary>
        public FrameStats Stats = new FrameStats();
    }
}
