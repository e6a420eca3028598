using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrivoBex
{
    internal interface IFrameCapture : IDisposable
    {
        FrameRecorder Recorder { get; set; }
        string Diagnostics { get; }
        void Start(int processId);
        FpsReading Read();
    }

    internal sealed class FrameStats
    {
        public int Frames;
        public double? Average, OnePercentLow, TenthPercentLow, AverageFrameTime, WorstFrameTime, Stability;
        public bool Truncated;
        public bool HasAverage { get { return Average.HasValue; } }

        public FrameStats() { }

        /// <param name="intervals">Frame times in ms, each above zero.</param>
        public FrameStats(List<double> intervals, bool truncated)
        {
            Truncated = truncated;
            Frames = intervals.Count;
            if (Frames == 0) return;
            double mean = intervals.Average();
            AverageFrameTime = mean;
            Average = 1000 / mean;
            WorstFrameTime = intervals.Max();
            // 100 minus the frame times' coefficient of variation: 100 when every frame takes as
            // long as the average.
            double spread = Math.Sqrt(intervals.Sum(x => (x - mean) * (x - mean)) / Frames);
            Stability = Math.Max(0, 100 - 100 * spread / mean);
            var slowest = intervals.OrderByDescending(x => x).ToList();
            OnePercentLow = Low(slowest, 100);
            TenthPercentLow = Low(slowest, 1000);
        }

        // The FPS of the slowest 1/share of the frames; none until that share holds a frame.
        private static double? Low(List<double> slowest, int share)
        {
            int count = slowest.Count / share;
            return count == 0 ? (double?)null : 1000 / slowest.Take(count).Average();
        }

        public string Verdict(double? cpuAverage, double? gpuAverage)
        {
            if (!HasAverage) return "Nenhum quadro medido: não há o que avaliar.";
            if (gpuAverage >= 90)
                return "A GPU trabalhou no limite (" + gpuAverage.Value.ToString("N0") + "% em média): ela definiu o FPS.";
            if (cpuAverage >= 80)
                return "A CPU trabalhou no limite (" + cpuAverage.Value.ToString("N0") + "% em média) com folga na GPU: o processador segurou o FPS.";
            if (!cpuAverage.HasValue && !gpuAverage.HasValue)
                return "Sem leitura de CPU e GPU: não foi possível apontar o que limitou o FPS.";
            return "Nem CPU nem GPU chegaram ao limite: o FPS veio de um limite do jogo (V-Sync, trava de FPS) ou de um único núcleo ocupado.";
        }
    }

    internal sealed class FrameRecorder
    {
        // About an hour at 240 FPS; reaching it ends the recording by itself.
        internal const int Limit = 1000000;
        private readonly object gate = new object();
        private readonly List<double> intervals = new List<double>();
        private bool truncated;

        public bool Recording { get; private set; }
        // Set when the limit ended the recording, until Stop closes the session.
        public bool Truncated { get { lock (gate) return truncated; } }
        public int Count { get { lock (gate) return intervals.Count; } }

        public void Start()
        {
            lock (gate) { intervals.Clear(); truncated = false; Recording = true; }
        }

        public FrameStats Stop()
        {
            lock (gate)
            {
                Recording = false;
                var stats = new FrameStats(intervals, truncated);
                truncated = false;
                return stats;
            }
        }

        public List<double> Intervals()
        {
            lock (gate) return new List<double>(intervals);
        }

        internal void Add(double milliseconds)
        {
            lock (gate)
            {
                if (!Recording) return;
                intervals.Add(milliseconds);
                if (intervals.Count >= Limit) { Recording = false; truncated = true; }
            }
        }
    }

    /// <summary>
    /// Folds PresentMon's CSV (--output_stdout --v1_metrics) for one process into the FPS of the
    /// last 2 s and the stats of the last 60 s. Lines arrive on the pipe's thread, reads come from
    /// the monitoring loop.
    /// </summary>
    internal sealed class FrameAccumulator
    {
        private readonly int processId;
        private readonly object gate = new object();
        // Arrival time in s and frame time in ms, oldest first.
        private readonly Queue<KeyValuePair<double, double>> frames = new Queue<KeyValuePair<double, double>>();
        private int processColumn = -1, intervalColumn = -1;

        public FrameRecorder Recorder { get; set; }

        public FrameAccumulator(int processId) { this.processId = processId; }

        public void AddLine(string line, double now)
        {
            string[] cells = line.Split(',');
            int process = Column(cells, "ProcessID"), interval = Column(cells, "msBetweenPresents");
            if (process >= 0 && interval >= 0) { processColumn = process; intervalColumn = interval; return; }

            int id;
            double milliseconds;
            if (intervalColumn < 0 || cells.Length <= Math.Max(processColumn, intervalColumn)
                || !int.TryParse(cells[processColumn], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id != processId
                || !double.TryParse(cells[intervalColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out milliseconds)
                || !(milliseconds > 0 && milliseconds < double.PositiveInfinity)) return;
            FrameRecorder recorder = Recorder;
            if (recorder != null) recorder.Add(milliseconds);
            lock (gate)
            {
                frames.Enqueue(new KeyValuePair<double, double>(now, milliseconds));
                Trim(now);
            }
        }

        private static int Column(string[] cells, string name)
        {
            return Array.FindIndex(cells, x => string.Equals(x.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        private void Trim(double now)
        {
            while (frames.Count > 0 && frames.Peek().Key < now - 60) frames.Dequeue();
        }

        public double? Read(double now)
        {
            lock (gate)
            {
                Trim(now);
                var recent = frames.Where(x => x.Key >= now - 2).ToList();
                return recent.Count == 0 ? (double?)null : 1000 / recent.Average(x => x.Value);
            }
        }

        public FrameStats Stats(double now)
        {
            lock (gate)
            {
                Trim(now);
                return new FrameStats(frames.Select(x => x.Value).ToList(), false);
            }
        }
    }
}
