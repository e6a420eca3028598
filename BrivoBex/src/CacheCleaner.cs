using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace BrivoBex
{
    /// <summary>
    /// Recorded at scan time. Clean deletes a file only if both values still match.
    /// </summary>
    internal sealed class FileIdentity
    {
        public long Length;
        public DateTime WriteUtc;
    }

    internal sealed class Candidate
    {
        public string Path;
        public FileIdentity Identity;
        /// <summary>
        /// This is the size at scan time, and the freed total is summed from it.
        /// </summary>
        public long Bytes => Identity.Length;
    }

    internal sealed class CategoryScan
    {
        public CacheCategory Category;
        public List<Candidate> Files = new List<Candidate>();
        public string Note;
        /// <summary>
        /// Recomputed by summing the list on each read.
        /// </summary>
        public long Bytes => Files.Sum(x => x.Bytes);
    }

    internal sealed class ScanReport
    {
        public List<CategoryScan> Categories = new List<CategoryScan>();
        public bool Limited, Canceled;
        public DateTime CreatedUtc;
        public long Bytes => Categories.Sum(x => x.Bytes);
        public int Count => Categories.Sum(x => x.Files.Count);
    }

    internal sealed class CleanResult
    {
        public bool Canceled;
        public string Summary;
    }

    internal sealed class CacheCleaner
    {
        /// <summary>
        /// One limit for the whole scan, not per category, since the count is shared across all
        /// walks.
        /// </summary>
        private const int Limit = 100000;
        private readonly List<CacheCategory> categories;
        private readonly Func<string, bool> processRunning;

        public CacheCleaner(List<CacheCategory> categories, Func<string, bool> processRunning)
        {
            this.categories = categories;
            this.processRunning = processRunning;
        }

        /// <summary>
        /// Takes the image name without ".exe". The returned Process objects are disposed to
        /// release their handles.
        /// </summary>
        public static bool ProcessRunning(string name)
        {
            var found = Process.GetProcessesByName(name);
            foreach (var process in found) process.Dispose();
            return found.Length > 0;
        }

        /// <summary>
        /// Each category visited gets an entry, even when skipped. Categories after a cancel or the
        /// limit are not added at all.
        /// </summary>
        public ScanReport Scan(CancellationToken token, Action<string> progress)
        {
            // The age is counted from the start, since the first files were read then.
            var report = new ScanReport { CreatedUtc = DateTime.UtcNow };
            int count = 0;
            foreach (var category in categories)
            {
                var scan = new CategoryScan { Category = category };
                report.Categories.Add(scan);
                progress("Analisando " + category.Title + "…");
                // An open program may be writing its cache, so the category is left out whole.
                if (category.Process != null && processRunning(category.Process))
                {
                    scan.Note = "Programa aberto: feche-o e analise novamente para incluir esta categoria.";
                    continue;
                }
                foreach (var folder in category.Folders)
                    if (!report.Canceled && !report.Limited) Walk(folder, scan, report, token, ref count);
                scan.Note = report.Limited ? "Análise parcial: limite de 100 mil arquivos atingido."
                    : scan.Files.Count == 0 ? "Nada para limpar agora."
                    : scan.Files.Count.ToString("N0") + " arquivos elegíveis.";
                if (report.Canceled || report.Limited) break;
            }
            return report;
        }

        private static void Walk(string folder, CategoryScan scan, ScanReport report, CancellationToken token,
            ref int count)
        {
            // An explicit stack is used instead of recursion, so deep trees do not grow the call
            // stack.
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(folder));
            while (pending.Count > 0)
            {
                // Cancellation is checked once per folder, not per file.
                if (token.IsCancellationRequested) { report.Canceled = true; return; }
                FileSystemInfo[] entries;
                // A folder that is missing or refuses listing is simply left out.
                try { entries = pending.Pop().GetFileSystemInfos(); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                foreach (var entry in entries)
                {
                    // Links and junctions are never followed, so the walk stays inside the folder.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (entry is DirectoryInfo directory) { pending.Push(directory); continue; }
                    // Checked before adding, so at most 100,000 files are kept. Limited is set
                    // only when a 100,001st file is found.
                    if (count == Limit) { report.Limited = true; return; }
                    var file = (FileInfo)entry;
                    scan.Files.Add(new Candidate { Path = file.FullName,
                        Identity = new FileIdentity { Length = file.Length, WriteUtc = file.LastWriteTimeUtc } });
                    count++;
                }
            }
        }

        public CleanResult Clean(ScanReport report, List<string> categoryIds, CancellationToken token,
            Action<int, int> progress)
        {
            // Only the chosen categories are cleaned. An empty Id list removes nothing.
            var files = report.Categories.Where(x => categoryIds.Contains(x.Category.Id))
                .SelectMany(x => x.Files).ToList();
            var result = new CleanResult();
            int done = 0, removed = 0;
            long freed = 0;
            foreach (var file in files)
            {
                // On cancel the loop stops, but Summary still reports the files handled so far.
                if (token.IsCancellationRequested) { result.Canceled = true; break; }
                try
                {
                    var info = new FileInfo(file.Path);
                    // A file replaced, changed or turned into a link since the scan is kept.
                    if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0
                        && info.Length == file.Identity.Length && info.LastWriteTimeUtc == file.Identity.WriteUtc)
                    {
                        info.Delete();
                        removed++;
                        freed += file.Bytes;
                    }
                }
                // In use, read-only or protected: kept.
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                done++;
                // Progress is reported every 100 files and on the last one. For example, 250 files
                // report at 100, 200 and 250.
                if (done % 100 == 0 || done == files.Count) progress(done, files.Count);
            }
            // Files kept = handled minus removed. For example, 120 handled and 100 removed adds "·
            // 20 preservados".
            result.Summary = removed.ToString("N0") + " arquivos removidos (" + Format.Bytes(freed) + " liberados)"
                + (done > removed ? " · " + (done - removed).ToString("N0") + " preservados" : "");
            return result;
        }
    }
}
