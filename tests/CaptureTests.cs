using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BrivoBex.Tests
{
    public class CaptureTests
    {
        private static readonly string Tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
        private const string Header = "Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,Dropped,TimeInSeconds,msInPresentAPI,msBetweenPresents";

        private static string Row(int process, double milliseconds)
        {
            return "game.exe," + process + ",0x0,DXGI,1,0,0,1.0,0.0," + milliseconds.ToString(CultureInfo.InvariantCulture);
        }

        private static void End(Process process)
        {
            try { process.Kill(); } catch { }
        }

        private static bool Wait(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > 15) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        private static FpsReading Poll(IFrameCapture capture, Func<FpsReading, bool> done)
        {
            FpsReading reading = null;
            Assert.True(Wait(() => done(reading = capture.Read())), reading.Note + " · " + capture.Diagnostics);
            return reading;
        }

        private static bool PresentMonRunning(int target)
        {
            return Directory.GetDirectories("/proc").Any(folder =>
            {
                try
                {
                    string line = File.ReadAllText(Path.Combine(folder, "cmdline"));
                    return line.Contains("PresentMon.exe") && line.Contains("--process_id\0" + target + "\0");
                }
                catch { return false; }
            });
        }

        private static int RunHelper(string arguments)
        {
            using (Process helper = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Tools, "DORRIREXFps.exe") + "\"" + arguments) { UseShellExecute = false }))
            {
                bool ended = helper.WaitForExit(20000);
                if (!ended) End(helper);
                Assert.True(ended, "the helper did not refuse the pipe name");
                return helper.ExitCode;
            }
        }

        [Fact]
        public void HelperRelaysFramesOfTheTargetStopsOnDisposeAndRelaysItsExit()
        {
            Process game = Process.Start("sleep", "30"), next = null, last = null;
            // The launcher stands in for the elevated (runas) start of AppController.DefaultCapture's host.
            var host = new ElevatedCaptureHost(Path.Combine(Tools, "DORRIREXFps.exe"),
                (path, arguments) => Process.Start(new ProcessStartInfo("mono", "\"" + path + "\" " + arguments) { UseShellExecute = false }));
            try
            {
                var recorder = new FrameRecorder();
                recorder.Start();
                // As in RunGames, one capture serves every target: AutomaticFrames disposes it and starts it again.
                var capture = new ElevatedFrameCapture(host) { Recorder = recorder };
                capture.Start(game.Id);
                FpsReading reading = Poll(capture, r => r.Fps.HasValue && r.Stats.Frames >= 10);
                Assert.False(reading.Finished);
                Assert.InRange(reading.Fps.Value, 5, 250);
                Assert.InRange(reading.Stats.Average.Value, 5, 250);
                Assert.True(reading.Stats.WorstFrameTime >= reading.Stats.AverageFrameTime);
                Assert.True(recorder.Count > 0);
                Assert.True(PresentMonRunning(game.Id));

                // A change of target: the capture is disposed and started at once on the next target on the
                // same helper; the end of the stopped run must not end the new one.
                next = Process.Start("sleep", "30");
                capture.Dispose();
                Assert.False(capture.Read().Fps.HasValue);
                capture.Start(next.Id);
                Assert.True(Wait(() => !PresentMonRunning(game.Id)), "PresentMon kept running");
                Poll(capture, r => r.Fps.HasValue && r.Stats.Frames >= 20 || r.Finished);
                Assert.False(capture.Read().Finished, capture.Diagnostics);

                // Disposing alone stops the run; the helper then serves the next start and relays its end.
                capture.Dispose();
                Assert.True(Wait(() => !PresentMonRunning(next.Id)), "PresentMon kept running");
                capture.Start(next.Id);
                Poll(capture, r => r.Fps.HasValue);
                End(next);
                reading = Poll(capture, r => r.Finished);
                Assert.False(reading.RequiresPermission);
                Assert.Null(reading.Fps);

                // After its target ended, the same capture gives FPS for the next one.
                capture.Dispose();
                last = Process.Start("sleep", "30");
                capture.Start(last.Id);
                Poll(capture, r => r.Fps.HasValue);
                capture.Dispose();
            }
            finally
            {
                host.Dispose();
                End(game);
                if (next != null) End(next);
                if (last != null) End(last);
            }
        }

        [Fact]
        public void HelperRefusesAMissingOrMalformedPipeName()
        {
            Assert.Equal(2, RunHelper(" --pipe bad"));
            Assert.Equal(2, RunHelper(""));
        }

        [Fact]
        public void BenchmarkRecordsOnlyWhileRecordingAndItsCsvHoldsTheStats()
        {
            var recorder = new FrameRecorder();
            recorder.Add(500);
            recorder.Start();
            for (int i = 0; i < 198; i++) recorder.Add(10);
            recorder.Add(50);
            recorder.Add(50);
            FrameStats stats = recorder.Stop();
            recorder.Add(500);
            Assert.Equal(200, stats.Frames);
            Assert.Equal(1000 / 10.4, stats.Average.Value, 6);
            Assert.Equal(20, stats.OnePercentLow.Value, 6);
            Assert.Null(stats.TenthPercentLow);
            Assert.Equal(50, stats.WorstFrameTime.Value, 6);
            Assert.False(stats.Truncated);
            Assert.Equal(200, recorder.Intervals().Count);

            var result = new BenchmarkResult
            {
                Game = "Jogo \"X\"", StartedLocal = new DateTime(2024, 1, 2, 3, 4, 5), FinishedLocal = new DateTime(2024, 1, 2, 3, 5, 5),
                Frames = stats, CpuAverage = 40, GpuAverage = 95, GpuPeakTemperature = 71.5
            };
            result.Verdict = stats.Verdict(result.CpuAverage, result.GpuAverage);
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                string[] lines = result.ToCsv(recorder.Intervals()).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                Assert.Contains("\"Jogo\",\"Jogo \"\"X\"\"\"", lines);
                Assert.Contains("\"Duração (s)\",60", lines);
                Assert.Contains("\"Quadros\",200", lines);
                Assert.Contains("\"FPS médio\",96.154", lines);
                Assert.Contains("\"1% low\",20", lines);
                Assert.Contains("\"0,1% low\",", lines);
                Assert.Contains("\"Pior quadro (ms)\",50", lines);
                Assert.Contains("\"GPU temperatura máxima (°C)\",71.5", lines);
                Assert.Contains(lines, x => x.StartsWith("\"Diagnóstico\",\"A GPU trabalhou no limite"));
                Assert.Contains("1,10", lines);
                Assert.Contains("200,50", lines);
                Assert.DoesNotContain("201,500", lines);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }

            // Reaching the limit ends the recording by itself and marks the stats truncated.
            var full = new FrameRecorder();
            full.Start();
            for (int i = 0; i < FrameRecorder.Limit + 5; i++) full.Add(16);
            Assert.False(full.Recording);
            stats = full.Stop();
            Assert.True(stats.Truncated);
            Assert.Equal(FrameRecorder.Limit, stats.Frames);
        }

        private static readonly DateTime Zero = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        private static AppSettings Limits()
        {
            return new AppSettings { Alerts = true, AlertTemperature = 85, AlertFps = 30, AlertSeconds = 10, AlertCooldown = 120 };
        }

        // Feeds one sample per listed second; returns the seconds at which an alert came, with its title.
        private static string Alerts(GameAlertRules rules, double? temperature, double? fps, params int[] seconds)
        {
            return string.Join(" ", seconds.Select(s => new { s, a = rules.Observe(Limits(), "7:1", true, Zero.AddSeconds(s), temperature, fps) })
                .Where(x => x.a != null).Select(x => x.s + (x.a.Title.StartsWith("FPS") ? "f" : "t")));
        }

        [Fact]
        public void AlertComesAfterTheStreak()
        {
            Assert.Equal("10f", Alerts(new GameAlertRules(), 60, 20, Enumerable.Range(0, 12).ToArray()));
        }

        [Fact]
        public void AlertRulesWantTheGameInFrontKeepTheCooldownRestartOnGapsAndPutHeatFirst()
        {
            Assert.Equal("10t 130t", Alerts(new GameAlertRules(), 90, 60, Enumerable.Range(0, 131).ToArray()));
            // More than 3 s between samples restarts the streak; exactly 3 s does not.
            Assert.Equal("22f", Alerts(new GameAlertRules(), null, 20, 0, 2, 4, 6, 8, 12, 14, 16, 18, 20, 22));
            Assert.Equal("12f", Alerts(new GameAlertRules(), null, 20, 0, 3, 6, 9, 12));
            Assert.Equal("10t", Alerts(new GameAlertRules(), 90, 20, Enumerable.Range(0, 11).ToArray()));
            // A good sample breaks the streak.
            var rules = new GameAlertRules();
            Assert.Equal("", Alerts(rules, null, 20, 0, 1, 2, 3, 4, 5, 6, 7, 8) + Alerts(rules, null, 60, 9));
            Assert.Equal("20f", Alerts(rules, null, 20, Enumerable.Range(10, 11).ToArray()));
            // Only with alerts on and the game in front.
            AppSettings instant = Limits();
            instant.AlertSeconds = 0;
            Assert.Null(new GameAlertRules().Observe(new AppSettings { AlertSeconds = 0 }, "7:1", true, Zero, 90, 20));
            Assert.Null(new GameAlertRules().Observe(instant, "7:1", false, Zero, 90, 20));
            Assert.NotNull(new GameAlertRules().Observe(instant, "7:1", true, Zero, 90, 20));
        }

        private static GameProcess Game(int id, long started = 1)
        {
            return new GameProcess { Id = id, StartedUtcTicks = started, Name = "g" + id };
        }

        [Fact]
        public void TrackerSwitchesAfterOneSecondAndDropsADeadTarget()
        {
            var tracker = new TargetTracker();
            GameProcess a = Game(1), b = Game(2), c = Game(3);
            Assert.Same(a, tracker.Observe(a, true, 0));
            Assert.Same(a, tracker.Observe(null, true, 0.125));
            Assert.Same(a, tracker.Observe(b, true, 0.25));
            Assert.Same(a, tracker.Observe(b, true, 1.125));
            Assert.Same(a, tracker.Observe(c, true, 1.25));
            Assert.Same(a, tracker.Observe(b, true, 1.5));
            Assert.Same(a, tracker.Observe(a, true, 2));
            Assert.Same(a, tracker.Observe(b, true, 2.25));
            Assert.Same(a, tracker.Observe(b, true, 3.125));
            Assert.Same(b, tracker.Observe(b, true, 3.25));
            // The same id with another start time is another process.
            Assert.Same(b, tracker.Observe(Game(2, 9), true, 3.5));
            Assert.Same(c, tracker.Observe(c, false, 3.75));
            Assert.Null(tracker.Observe(null, false, 4));
        }

        private sealed class FakeCapture : IFrameCapture
        {
            public Exception Failure;
            public bool Disposed;
            public int Started;
            public FrameRecorder Recorder { get; set; }
            public string Diagnostics { get { return ""; } }
            public void Start(int processId)
            {
                if (Failure != null) throw Failure;
                Started = processId;
            }
            public FpsReading Read() { return new FpsReading { Fps = 60 }; }
            public void Dispose() { Disposed = true; }
        }

        [Fact]
        public void AutomaticFramesBlocksOnRefusedPermissionAndRetriesOtherFailuresOnANewTarget()
        {
            int made = 0;
            var refused = new AutomaticFrames(() => { made++; return new FakeCapture { Failure = new UnauthorizedAccessException("negada") }; }, p => { });
            FpsReading reading = refused.Read(Game(1));
            Assert.True(reading.Finished && reading.RequiresPermission);
            Assert.Contains("negada", reading.Note);
            Assert.True(refused.Read(Game(2)).RequiresPermission);
            Assert.True(refused.Read(null).RequiresPermission);
            Assert.True(refused.Read(Game(3)).RequiresPermission);
            Assert.Equal(1, made);

            var captures = new[] { new FakeCapture { Failure = new IOException("sem resposta") }, new FakeCapture(), new FakeCapture() };
            made = 0;
            var recorder = new FrameRecorder();
            var frames = new AutomaticFrames(() => captures[made++], p => { }, recorder);
            reading = frames.Read(Game(1));
            Assert.True(reading.Finished);
            Assert.False(reading.RequiresPermission);
            Assert.Contains("sem resposta", reading.Note);
            Assert.True(captures[0].Disposed);
            Assert.True(frames.Read(Game(1)).Finished);
            Assert.Equal(1, made);
            Assert.False(frames.Read(Game(2)).Finished);
            Assert.Equal(2, captures[1].Started);
            Assert.Same(recorder, captures[1].Recorder);
            frames.Read(Game(3));
            Assert.True(captures[1].Disposed);
            Assert.Equal(3, captures[2].Started);
            Assert.Equal(3, made);
        }

        [Fact]
        public void AccumulatorKeepsTwoSecondsOfTheTargetsValidFrames()
        {
            var frames = new FrameAccumulator(100);
            frames.AddLine(Row(100, 5), 0);
            frames.AddLine(Header, 0);
            frames.AddLine(Row(100, 10), 0);
            frames.AddLine(Row(200, 1), 0.5);
            frames.AddLine(Row(100, 0), 0.5);
            frames.AddLine("game.exe,100,0x0", 0.5);
            frames.AddLine(Row(100, 40), 1);
            Assert.Equal(40, frames.Read(1).Value, 6);
            Assert.Equal(25, frames.Read(2.5).Value, 6);
            Assert.Null(frames.Read(3.1));
            Assert.Equal(2, frames.Stats(3.1).Frames);
            Assert.Equal(1, frames.Stats(60.5).Frames);
        }

        [Fact]
        public void LowsNeedOneHundredAndOneThousandFrames()
        {
            var frames = new FrameAccumulator(100);
            frames.AddLine(Header, 0);
            frames.AddLine(Row(100, 50), 0);
            for (int i = 1; i < 99; i++) frames.AddLine(Row(100, 10), 0);
            Assert.Null(frames.Stats(0).OnePercentLow);
            frames.AddLine(Row(100, 10), 0);
            FrameStats stats = frames.Stats(0);
            Assert.Equal(20, stats.OnePercentLow.Value, 6);
            Assert.Null(stats.TenthPercentLow);
            for (int i = 100; i < 999; i++) frames.AddLine(Row(100, 10), 0);
            Assert.Null(frames.Stats(0).TenthPercentLow);
            frames.AddLine(Row(100, 10), 0);
            stats = frames.Stats(0);
            Assert.Equal(20, stats.TenthPercentLow.Value, 6);
            Assert.Equal(1000 / 14.0, stats.OnePercentLow.Value, 6);
        }
    }
}
