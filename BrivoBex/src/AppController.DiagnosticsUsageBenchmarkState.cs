using System;
using System.Collections.Generic;

namespace BrivoBex
{
    internal sealed partial class AppController
    {
        internal Func<SystemDiagnostics> DiagnosticsFactory;
        /// <summary>
        /// Returns the export path the user chose. ExportBenchmark treats a null or empty result,
        /// or a throw, as a cancel.
        /// </summary>
        internal Func<string> PickBenchmarkFile;
        private SystemDiagnostics diagnostics;
        private DiagnosticReport diagnosticReport;
        private bool diagnosing, usageBusy, usageByRam;
        private IUsageSource usageSource;
        private int usageGeneration;
        private GameProcess benchmarkTarget;
        private DateTime benchmarkStarted;
        private BenchmarkResult benchmarkResult;
        private string benchmarkGpuName;
        private List<double> benchmarkIntervals;

        private DiagnosticReport CollectDiagnostics() { return diagnostics.Read(); }
    }
}
