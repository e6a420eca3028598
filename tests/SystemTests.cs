using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrivoBex.Tests
{
    public sealed class SystemTests : IDisposable
    {
        const string Saver = "a1841308-3541-4fab-bc81-f71556f20b4a";
        readonly string root = Path.Combine(Path.GetTempPath(), "brivo-system-" + Guid.NewGuid().ToString("N"));

        public SystemTests() { Directory.CreateDirectory(root); }

        public void Dispose() { Directory.Delete(root, true); }

        string Put(string path, string text)
        {
            string full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        sealed class FakePower : IPowerBackend
        {
            public string Active;
            public bool Broken;
            public List<PowerPlan> Plans() => new List<PowerPlan> { new PowerPlan { Id = Saver, Name = "Economia" },
                new PowerPlan { Id = PowerService.Balanced, Name = "Equilibrado" } };
            public string ActiveId() => Broken ? throw new InvalidOperationException() : Active;
            public void SetActive(string id) { Active = id; }
        }

        static CacheCategory Category(string id, string process, params string[] folders) =>
            new CacheCategory { Id = id, Title = id, Process = process, Folders = folders };

        [Fact]
        public void CleanerRemovesOnlyTickedUnchangedFiles()
        {
            string[] a = { Put("a/1.tmp", "one"), Put("a/deep/2.tmp", "two"), Put("a/3.tmp", "three"), Put("a/4.tmp", "four") };
            string b = Put("b/5.tmp", "five"), open = Put("c/6.tmp", "six");
            var categories = new List<CacheCategory>
            {
                Category("a", "absent" + Guid.NewGuid().ToString("N"), Path.Combine(root, "a")),
                Category("b", null, Path.Combine(root, "b"), Path.Combine(root, "missing")),
                Category("open", Process.GetCurrentProcess().ProcessName, Path.Combine(root, "c"))
            };
            var cleaner = new CacheCleaner(categories, CacheCleaner.ProcessRunning);
            var messages = new List<string>();
            ScanReport report = cleaner.Scan(CancellationToken.None, messages.Add);

            Assert.False(report.Canceled || report.Limited);
            Assert.Equal(3, messages.Count);
            Assert.Equal(new[] { 4, 1, 0 }, report.Categories.Select(x => x.Files.Count));
            Assert.Equal(a.Select(Path.GetFullPath).OrderBy(x => x), report.Categories[0].Files.Select(x => x.Path).OrderBy(x => x));
            Assert.StartsWith("Programa aberto", report.Categories[2].Note);
            Assert.Equal(a.Concat(new[] { b }).Sum(x => new FileInfo(x).Length), report.Bytes);

            // Changed after the scan: one grows, one keeps its size but gets a new time.
            File.AppendAllText(a[2], "!");
            File.SetLastWriteTimeUtc(a[3], File.GetLastWriteTimeUtc(a[3]).AddMinutes(5));
            var steps = new List<int>();
            CleanResult result = cleaner.Clean(report, new List<string> { "a" }, CancellationToken.None, (done, total) => steps.Add(done * 10 + total));

            Assert.False(result.Canceled);
            Assert.Equal(new[] { false, false, true, true }, a.Select(File.Exists));
            Assert.True(File.Exists(b) && File.Exists(open));
            Assert.Equal(new[] { 44 }, steps);
            Assert.StartsWith("2 arquivos removidos (6 B liberados) · 2 preservados", result.Summary);

            Assert.True(cleaner.Scan(new CancellationToken(true), _ => { }).Canceled);
            report = cleaner.Scan(CancellationToken.None, _ => { });
            Assert.True(cleaner.Clean(report, new List<string> { "a", "b" }, new CancellationToken(true), (x, y) => { }).Canceled);
            Assert.True(File.Exists(b) && File.Exists(a[2]));
        }

        [Fact]
        public void PowerRestoresThePlanBeforeTheFirstChange()
        {
            var backend = new FakePower { Active = "user" };
            var service = new PowerService(backend, root);
            Assert.False(service.CanRestore);
            service.Apply(Saver);
            Assert.Equal(Saver, backend.Active);
            Assert.True(service.CanRestore);
            service.Apply(PowerService.Balanced);
            Assert.Equal(PowerService.Balanced, service.Active());

            var reopened = new PowerService(backend, root);
            Assert.True(reopened.CanRestore);
            Assert.Equal("user", reopened.Restore());
            Assert.Equal("user", backend.Active);
            Assert.False(reopened.CanRestore || service.CanRestore);
            Assert.ThrowsAny<IOException>(() => reopened.Restore());
        }

        [Fact]
        public void UsageListsThisProcessWithMemoryThenCpu()
        {
            int me = Process.GetCurrentProcess().Id;
            // Short-lived processes exit while the list is read; each must be skipped, not fail the read.
            var stop = new CancellationTokenSource();
            Task churn = Task.Run(() =>
            {
                while (!stop.IsCancellationRequested)
                    using (var child = Process.Start(new ProcessStartInfo("sleep", "0.05") { UseShellExecute = false })) child.WaitForExit();
            });
            try
            {
                using (IUsageSource source = new WindowsUsageSource())
                {
                    UsageProcess first = source.Read().Single(x => x.Id == me);
                    Assert.True(first.Memory > 0);
                    Assert.Null(first.Cpu);
                    Assert.False(first.CanClose);
                    Assert.False(source.RequestClose(first));
                    var clock = Stopwatch.StartNew();
                    while (clock.ElapsedMilliseconds < 400) { }
                    UsageProcess second = source.Read().Single(x => x.Id == me);
                    Assert.Equal(first.Key, second.Key);
                    Assert.InRange(second.Cpu.Value, 0.1, 100);
                }
            }
            finally
            {
                stop.Cancel();
                churn.Wait();
            }
        }

        [Fact]
        public void UsageCalculatorScalesByCoresAndSkipsUnknownSamples()
        {
            var calculator = new UsageCalculator();
            Func<long, double, UsageProcess> row = (started, cpu) => new UsageProcess { Id = 7, Started = started, CpuTime = cpu };
            Assert.Null(calculator.Sample(new[] { row(1, 10) }, 1, 4)[0].Cpu);
            Assert.Equal(50, calculator.Sample(new[] { row(1, 12) }, 2, 4)[0].Cpu);
            // A reused id (other start) and a CPU time that went back are both unknown.
            Assert.Equal(new double?[] { null, null }, calculator.Sample(new[] { row(2, 20), row(1, 11) }, 3, 4).Select(x => x.Cpu));
            Assert.Equal(100, calculator.Sample(new[] { row(1, 14) }, 4, 1)[0].Cpu);
            Assert.Null(calculator.Sample(new[] { row(1, 15) }, 4, 1)[0].Cpu);
        }

        [Fact]
        public void DiagnosticsCountsMatchChecks()
        {
            var backend = new FakePower { Active = Saver };
            var diagnostics = new SystemDiagnostics(backend);
            DiagnosticReport saver = diagnostics.Read();
            Action<DiagnosticReport> counts = report =>
            {
                Assert.Equal(5, report.Checks.Count);
                Assert.Equal(report.Checks.Count(x => x.Level == CheckLevel.Good), report.Good);
                Assert.Equal(report.Checks.Count(x => x.Level == CheckLevel.Attention), report.Attention);
                Assert.Equal(report.Checks.Count(x => x.Level == CheckLevel.Unavailable), report.Unavailable);
                Assert.All(report.Checks, x => Assert.False(string.IsNullOrEmpty(x.Detail)));
            };
            counts(saver);
            DiagnosticCheck plan = saver.Checks.Single(x => x.Title == "Plano de energia");
            Assert.Equal(CheckLevel.Attention, plan.Level);
            Assert.Equal("Economia", plan.Value);
            Assert.True(saver.Attention >= 1);
            Assert.Contains(saver.Attention == 1 ? "1 ponto pede" : saver.Attention + " pontos pedem", saver.Headline);

            backend.Active = PowerService.Balanced;
            DiagnosticReport balanced = diagnostics.Read();
            counts(balanced);
            Assert.Equal(CheckLevel.Good, balanced.Checks[4].Level);
            Assert.Equal("Equilibrado", balanced.Checks[4].Value);
            Assert.Equal(saver.Attention - 1, balanced.Attention);
            if (balanced.Attention == 0)
                Assert.Equal(balanced.Unavailable == 0 ? "Tudo em ordem para jogar" : "Nada pede atenção no que este PC informou", balanced.Headline);

            // A failing reading marks only its own check.
            backend.Broken = true;
            DiagnosticReport broken = diagnostics.Read();
            counts(broken);
            Assert.Equal(CheckLevel.Unavailable, broken.Checks[4].Level);
            Assert.Null(broken.Checks[4].Value);
            Assert.Equal(balanced.Checks.Take(4).Select(x => x.Level), broken.Checks.Take(4).Select(x => x.Level));
            Assert.Equal(balanced.Unavailable + 1, broken.Unavailable);
        }

        [Fact]
        public void FansReadThroughSensorsAndSelector()
        {
            string sys = Path.Combine(root, "sys"), card0 = "sys/class/drm/card0/device/", card1 = "sys/class/drm/card1/device/";
            Put(card0 + "vendor", "0x10de");
            Put(card0 + "product_name", "Quiet GPU");
            Put(card0 + "gpu_busy_percent", "20");
            Put(card0 + "hwmon/hwmon0/temp1_input", "45000");
            Put(card0 + "hwmon/hwmon0/fan1_input", "0");
            Put(card1 + "vendor", "0x1002");
            Put(card1 + "product_name", "Busy GPU");
            Put(card1 + "gpu_busy_percent", "80");
            Put(card1 + "hwmon/hwmon1/temp1_input", "70000");
            Put(card1 + "hwmon/hwmon1/fan1_input", "1500");
            Put(card1 + "hwmon/hwmon1/pwm1", "255");
            Put(card1 + "hwmon/hwmon1/fan2_input", "0");
            string saved = Environment.GetEnvironmentVariable("LIBREHARDWAREMONITOR_SYSFS");
            HardwareReading reading;
            Environment.SetEnvironmentVariable("LIBREHARDWAREMONITOR_SYSFS", sys);
            try
            {
                using (IGameHardware hardware = new GameHardware()) reading = hardware.Read();
            }
            finally { Environment.SetEnvironmentVariable("LIBREHARDWAREMONITOR_SYSFS", saved); }

            Assert.Equal(2, reading.Gpus.Count);
            GpuReading gpu = new AutoGpuSelector().Choose(reading.Gpus);
            Assert.Equal("Busy GPU", gpu.Name);
            Assert.Equal(80, gpu.Usage);
            Assert.Equal("GPU Core", gpu.UsageSource);
            Assert.Equal(70, gpu.Temperature);
            Assert.Equal(new double?[] { 1500, 0 }, gpu.Fans.Select(x => x.Rpm));
            Assert.Equal(new double?[] { 100, null }, gpu.Fans.Select(x => x.Percent));
            // A stopped fan is idle only on a cool card.
            Assert.False(gpu.Fans[1].Idle);
            Assert.True(reading.Gpus.Single(x => x.Name == "Quiet GPU").Fans.Single().Idle);
            Assert.Equal(reading.CpuUsage.HasValue, reading.Note == null);
        }

        [Fact]
        public void GpuSelectorNeedsTenPointsThreeTimes()
        {
            var selector = new AutoGpuSelector();
            Func<double?, double?, string> choose = (a, b) => selector.Choose(new List<GpuReading>
            {
                new GpuReading { Id = "a", Usage = a }, new GpuReading { Id = "b", Usage = b, Temperature = 50 }
            })?.Id;
            Assert.Equal("a", choose(50, 10));
            Assert.Equal("a", choose(50, 59));
            Assert.Equal("a", choose(50, 60));
            Assert.Equal("a", choose(50, 60));
            Assert.Equal("a", choose(50, 55));
            Assert.Equal("a", choose(50, 60));
            Assert.Equal("a", choose(50, 60));
            Assert.Equal("b", choose(50, 60));
            Assert.Equal("b", choose(65, 60));
            Assert.Equal("a", choose(30, null));
            Assert.Null(selector.Choose(new List<GpuReading>()));
            // Ties go to the GPU with a temperature.
            Assert.Equal("b", choose(40, 40));
        }

        [Fact]
        public void HistoryAndOptionsSurviveAReload()
        {
            var activity = new ActivityStore(root);
            Assert.Null(activity.LoadNote);
            activity.Add("Análise", "1 MB");
            activity.Add("Limpeza", null);
            var reloaded = new ActivityStore(root);
            Assert.Equal(new[] { "Limpeza", "Análise" }, reloaded.Entries.Select(x => x.Title));
            Assert.Equal(new[] { "", "1 MB" }, reloaded.Entries.Select(x => x.Detail));
            Assert.Equal(activity.Entries.Select(x => x.When), reloaded.Entries.Select(x => x.When));
            Assert.All(reloaded.Entries, x => Assert.Equal(DateTimeKind.Utc, x.When.Kind));
            for (int i = 0; i < 200; i++) reloaded.Add("n" + i, "");
            Assert.Equal(200, reloaded.Entries.Count);
            Assert.Equal(new[] { "n199", "n0" }, new ActivityStore(root).Entries.Where((x, i) => i == 0 || i == 199).Select(x => x.Title));

            var settings = new SettingsStore(root);
            Assert.Equal("Dark", settings.Load().Theme);
            settings.Save(new AppSettings { Theme = "Light", Tray = true, Animations = false, AlertFps = 45, OverlayScale = 125 });
            var store = new SettingsStore(root);
            AppSettings loaded = store.Load();
            Assert.Null(store.LoadNote);
            Assert.Equal(new object[] { "Light", true, false, 45, 125.0, true }, new object[] { loaded.Theme, loaded.Tray, loaded.Animations, loaded.AlertFps, loaded.OverlayScale, loaded.CheckUpdates });

            File.WriteAllText(Path.Combine(root, "preferencias.xml"), "<AppSettings><Theme>");
            File.WriteAllText(Path.Combine(root, "atividade.xml"), "<Other/>");
            store = new SettingsStore(root);
            Assert.Equal("Dark", store.Load().Theme);
            Assert.NotNull(store.LoadNote);
            activity = new ActivityStore(root);
            Assert.Empty(activity.Entries);
            Assert.NotNull(activity.LoadNote);
        }

        [Fact]
        public async Task UpdateFeedTellsANewerVersion()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string site = "http://127.0.0.1:" + port + "/";
            var feeds = new Dictionary<string, string>
            {
                ["/new"] = "{\"version\": \"0.9\", \"notes\": \"Novidades\", \"download\": \"" + site + "setup.exe\"}",
                ["/same"] = "{\"version\": \"0.8.1\", \"download\": \"" + site + "setup.exe\"}",
                ["/bad"] = "{\"version\": \"1.0\", \"download\": \"file:///C:/setup.exe\"}"
            };
            using (var http = new HttpListener())
            {
                http.Prefixes.Add(site);
                http.Start();
                Task serve = Task.Run(async () =>
                {
                    while (http.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await http.GetContextAsync(); }
                        catch (Exception) { return; }
                        byte[] body = Encoding.UTF8.GetBytes(feeds[context.Request.Url.AbsolutePath]);
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                Version running = ReleaseFeed.Normalize(typeof(ReleaseFeed).Assembly.GetName().Version);
                AppRelease newer = await ReleaseFeed.Read(new Uri(site + "new"), CancellationToken.None);
                Assert.Equal(new Version(0, 9, 0, 0), newer.Version);
                Assert.True(newer.Version > running);
                Assert.Equal("Novidades", newer.Notes);
                Assert.Equal(new Uri(site + "setup.exe"), newer.Download);

                AppRelease same = await ReleaseFeed.Read(new Uri(site + "same"), CancellationToken.None);
                Assert.False(same.Version > running);
                Assert.Equal("", same.Notes);
                await Assert.ThrowsAsync<UriFormatException>(() => ReleaseFeed.Read(new Uri(site + "bad"), CancellationToken.None));
                http.Stop();
            }
        }
    }
}
