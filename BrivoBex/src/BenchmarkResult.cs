using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrivoBex
{
    /// <summary>
    /// One benchmark session. Null measurements print as "—" in text and as an empty cell in the
    /// CSV.
    /// </summary>
    internal sealed class BenchmarkResult
    {
        public string Game, GpuName, Verdict;
        public DateTime StartedLocal, FinishedLocal;
        public FrameStats Frames;
        public double? CpuAverage, CpuPeak, GpuAverage, GpuPeak, GpuPeakTemperature;

        public TimeSpan Duration { get { return FinishedLocal - StartedLocal; } }

        public string Summary
        {
            get
            {
                // The frame figures appear only when an average exists. Otherwise a fixed sentence
                // replaces them.
                return Frames.HasAverage
                    ? Text(Frames.Average) + " FPS médio · 1% low " + Text(Frames.OnePercentLow) + " · 0,1% low " + Text(Frames.TenthPercentLow) + " · " + Frames.Frames.ToString("N0") + " quadros"
                    : "Nenhum quadro foi medido nesta sessão.";
            }
        }

        /// <summary>
        /// Rounds to a whole number with group separators, e.g. 59.6 gives "60".
        /// </summary>
        public static string Text(double? value) { return value.HasValue ? value.Value.ToString("N0") : "—"; }

        public static string Precise(double? value) { return value.HasValue ? value.Value.ToString("N1") : "—"; }

        // The separator and the decimal mark follow the user's culture (";" and "," in Portuguese),
        // as the spreadsheet that opens the file expects.
        public string ToCsv(IEnumerable<double> intervals)
        {
            string s = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            var csv = new StringBuilder();
            // Non-string values are unboxed as double?, so callers must pass a double or a
            // double?. A boxed int would throw, which is why the frame count is cast first.
            Action<string, object> line = (name, value) => csv.Append(Cell(name)).Append(s).Append(value is string ? Cell((string)value) : Number((double?)value)).AppendLine();
            line("Jogo", Game);
            line("GPU", GpuName ?? "");
            line("Início", StartedLocal.ToString("dd/MM/yyyy HH:mm:ss"));
            line("Fim", FinishedLocal.ToString("dd/MM/yyyy HH:mm:ss"));
            line("Duração (s)", Math.Round(Duration.TotalSeconds));
            line("Quadros", (double)Frames.Frames);
            line("FPS médio", Frames.Average);
            line("1% low", Frames.OnePercentLow);
            line("0,1% low", Frames.TenthPercentLow);
            line("Frametime médio (ms)", Frames.AverageFrameTime);
            line("Pior quadro (ms)", Frames.WorstFrameTime);
            line("Estabilidade (%)", Frames.Stability);
            line("CPU média (%)", CpuAverage);
            line("CPU pico (%)", CpuPeak);
            line("GPU média (%)", GpuAverage);
            line("GPU pico (%)", GpuPeak);
            line("GPU temperatura máxima (°C)", GpuPeakTemperature);
            line("Resumo", Summary);
            line("Diagnóstico", Verdict ?? "");
            // A blank line separates the summary block from the per-frame table.
            csv.AppendLine().Append(Cell("Quadro")).Append(s).Append(Cell("Frametime (ms)")).AppendLine();
            int frame = 0;
            // Frames are numbered from 1. Null intervals leave only the table header.
            foreach (double interval in intervals ?? new double[0]) csv.Append(++frame).Append(s).Append(Number(interval)).AppendLine();
            return csv.ToString();
        }

        /// <summary>
        /// Inner quotes are doubled, e.g. 12" becomes "12""". A separator inside the text stays
        /// within one cell.
        /// </summary>
        private static string Cell(string text) { return "\"" + text.Replace("\"", "\"\"") + "\""; }

        /// <summary>
        /// Up to three decimals with no group separator, e.g. 16.6667 gives "16,667" in Portuguese.
        /// </summary>
        private static string Number(double? value) { return value.HasValue ? value.Value.ToString("0.###") : ""; }
    }
}
