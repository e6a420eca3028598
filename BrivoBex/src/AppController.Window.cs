/*
 * Builds and drives the main window. The constructor loads the layout from an embedded XAML
 * resource, resolves the data directory, creates the cleaning, power and activity services, wires
 * the named buttons to their handlers and runs the feature initializers before showing the Home
 * page. Controls are found by name through Control, which throws when a name is missing, so these
 * names must match the XAML. Navigate switches page panels and stops fan and usage monitoring when
 * their pages are left. The cleaning page shares report, checks and busy: RenderCategories
 * rebuilds the checkboxes, SetBusy locks and unlocks them, and UpdateSelection recomputes the
 * selected total after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Interop;
using System.Xml.Serialization;
using System.Management;
using LibreHardwareMonitor.Hardware;
namespace BrivoBex
{
    internal sealed partial class AppController
    {
        /// <summary>
        /// Internal delegate and factory fields can be reassigned within the assembly before use;
        /// their defaults create the Windows-backed implementations.
        /// </summary>
        internal Func<IGameHardware> HardwareFactory = () => new GameHardware();
        internal IForegroundSource TargetSource = new ForegroundSource();
        internal Action<GameProcess> VerifyTarget = p => p.Verify();
        private readonly List<MonitorPoint> gamePoints = new List<MonitorPoint>();
        private readonly List<FanPoint> fanPoints = new List<FanPoint>();
        private readonly List<TextBlock> fanValues = new List<TextBlock>();
        private readonly List<TextBlock> fanDuties = new List<TextBlock>();
        private readonly Dictionary<string, LibraryRecord> librarySessions =
            new Dictionary<string, LibraryRecord>();
        internal IStartupRegistration Startup = new StartupRegistration(
            Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrivoBex.exe"));
        internal Func<IGameAlertDisplay> AlertDisplayFactory = () => new GameAlertDisplay();
        private readonly GameAlertRules alertRules = new GameAlertRules();
        /// <summary>
        /// True only when the process exists, has a nonzero window handle and that handle is the
        /// foreground window; the zero check stops a windowless process from matching when no
        /// window has focus.
        /// </summary>
        internal Func<GameProcess, bool> AlertForeground = p => p != null
            && p.WindowHandle != IntPtr.Zero
            && p.WindowHandle == GetForegroundWindow();
        internal Func<IUsageSource> UsageFactory = () => new WindowsUsageSource();
        /// <summary>
        /// Background priority lets the two-second usage refresh yield to input and rendering work
        /// on the dispatcher.
        /// </summary>
        private readonly DispatcherTimer usageTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromSeconds(2) };
        private List<UsageProcess> usageRows = new List<UsageProcess>();
        internal Func<Uri> UpdateAddress = ReleaseFeed.Configured;
        internal Func<Uri, CancellationToken, Task<AppRelease>> ReadRelease = ReleaseFeed.Read;
        /// <summary>
        /// UseShellExecute hands the release address to the system's default handler instead of
        /// starting it as a program.
        /// </summary>
        internal Action<Uri> OpenRelease = uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
        { UseShellExecute = true });
        private readonly CancellationTokenSource updateCancellation = new CancellationTokenSource();
        private OverlaySample lastOverlaySample = new OverlaySample();
        internal Func<IFpsOverlay> OverlayFactory = () => new FpsOverlay();

        /// <summary>
        /// Each override replaces one real dependency when it is non-null: the category list, the
        /// data folder, the power backend and the confirmation prompt. Passing null uses the
        /// Windows defaults.
        /// </summary>
        internal AppController(List<CacheCategory> categoryOverride, string dataOverride,
            IPowerBackend powerOverride, Func<string, string, bool> confirmationOverride)
        {
            // The resource must exist, because its stream goes straight to XamlReader.Load; the
            // stream is disposed once loading returns.
            using (var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("BrivoBex.MainWindow.xaml"))
                Window = (Window)XamlReader.Load(stream);
            // The icon is optional and a missing resource keeps the default. OnLoad decodes the
            // image up front, so the stream can close when the using block ends.
            using (var icon = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("BrivoBex.ico"))
                if (icon != null) Window.Icon = BitmapFrame.Create(icon,
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var dataDirectory = dataOverride ?? DataDirectory();
            // With a data override, startup registration points at a fixture folder inside that
            // directory instead of the user's Startup folder.
            if (dataOverride != null)
                Startup = new StartupRegistration(
                    Path.Combine(dataDirectory, "startup-fixture"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrivoBex.exe"));
            // The default prompt is a Yes/No warning whose default button is No, so the delegate
            // returns true only on an explicit Yes.
            confirm = confirmationOverride ?? ((text, title) =>
                MessageBox.Show(Window, text, title, MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes);
            catalog = categoryOverride ?? CacheCatalog.Create();
            cleaner = new CacheCleaner(catalog, CacheCleaner.ProcessRunning);
            power = new PowerService(powerOverride ?? new WindowsPowerBackend(), dataDirectory);
            activity = new ActivityStore(dataDirectory);
            Bind("NavHome", () => Navigate("Home")); Bind("NavClean", () => Navigate("Clean"));
            Bind("NavPower", () => { Navigate("Power"); RefreshPower(); });
            Bind("NavHistory", () => { Navigate("History"); RefreshHistory(); });
            Bind("NavAbout", () => Navigate("About"));
            Bind("HomePower", () => { Navigate("Power"); RefreshPower(); });
            Bind("HeroScan", async () => { Navigate("Clean"); await Scan(); });
            Bind("ScanButton", async () => await Scan());
            Bind("CleanButton", async () => await Clean());
            Bind("CancelButton", () =>
            {
                // The null check covers a click made before any token exists. The status message
                // is shown either way.
                if (cancellation != null) cancellation.Cancel();
                Status("Interrompendo após o arquivo atual…");
            });
            Bind("PreviewButton", Preview);
            Bind("BalancedButton", () => ApplyPower(PowerService.Balanced));
            Bind("ApplyPlanButton", () =>
            {
                var plan = Control<ComboBox>("PlanChoice").SelectedItem as PowerPlan;
                if (plan != null) ApplyPower(plan.Id);
            });
            Bind("RestoreButton", RestorePower);
            Bind("StartupButton", () => OpenSettings("ms-settings:startupapps"));
            Bind("StorageButton", () => OpenSettings("ms-settings:storagepolicies"));
            Bind("GameButton", () => OpenSettings("ms-settings:gaming-gamemode"));
            // Windows 11 and earlier versions keep visual effects on different settings pages.
            Bind("VisualButton", () => OpenSettings(WindowsInfo.IsWindows11
                ? "ms-settings:easeofaccess-visualeffects" : "ms-settings:easeofaccess-display"));
            Bind("GuideButton", () =>
            {
                string guide = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LEIA-ME.html");
                // When the guide file is not next to the executable, a message box is shown
                // instead of a failed launch.
                if (File.Exists(guide))
                    Process.Start(new ProcessStartInfo(guide) { UseShellExecute = true });
                else MessageBox.Show(Window, "O guia LEIA-ME.html acompanha o arquivo ZIP do DORRIREX Boost.",
                    "Guia de uso");
            });
            // Changing the chosen plan re-evaluates which power buttons are enabled.
            Control<ComboBox>("PlanChoice").SelectionChanged +=
                (sender, e) => UpdatePowerButtons();
            // The feature initializers run before the first Navigate call, because on a page
            // change Navigate calls StopFans, StopUsage and EnterPage on the state they set up.
            InitializeGames();
            InitializeOptions(dataDirectory);
            // Without an override, each of these calls builds its own WindowsPowerBackend
            // instance.
            InitializeGameOn(dataDirectory, powerOverride ?? new WindowsPowerBackend());
            InitializeDiagnostics(powerOverride ?? new WindowsPowerBackend());
            InitializeFans();
            InitializeUsage(); InitializeExtras();
            InitializeUpdates();
            InitializeMotion();
            RenderCategories(); Navigate("Home"); RefreshMetrics(); RefreshPower();
            // Metrics refresh every five seconds. The timer starts only from Loaded, so no tick
            // runs before the window is loaded.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += (sender, e) =>
            {
                RefreshMetrics();
            };
            Window.Loaded += (sender, e) => timer.Start();
            // Power state is read again whenever the window regains focus, unless an operation is
            // running, so changes made while the window was inactive show up.
            Window.Activated += (sender, e) => { if (!busy) RefreshPower(); };
            Window.Closing += OnClosing;
            // On close, the refresh timer stops and any running operation is asked to cancel
            // through its token.
            Window.Closed += (sender, e) =>
            {
                timer.Stop();
                if (cancellation != null) cancellation.Cancel();
            };
        }

        /// <summary>
        /// Returns the app folder under LocalApplicationData. It first runs Migrate from the older
        /// folder name, which creates the new folder only when the older one exists and the new one
        /// does not.
        /// </summary>
        internal static string DataDirectory()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string current = Path.Combine(local, "BrivoBex");
            Migrate(Path.Combine(local, "PulsoPC"), current);
            return current;
        }

        internal static void Migrate(string previous, string current)
        {
            try
            {
                // Migration runs at most once. An existing current folder skips it even when that
                // folder is empty, and without a previous folder there is nothing to copy.
                if (Directory.Exists(current) || !Directory.Exists(previous)) return;
                Directory.CreateDirectory(current);
                foreach (string name in StateFiles)
                {
                    string source = Path.Combine(previous, name);
                    if (File.Exists(source))
                        File.Copy(source, Path.Combine(current, name), false);
                }
            }
            // Migration must never prevent the application from opening.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Finds a named element in the loaded XAML. A missing name and an element of a different
        /// type both throw, so a renamed control fails at its first use.
        /// </summary>
        private T Control<T>(string name) where T : FrameworkElement
        {
            var value = Window.FindName(name) as T;
            if (value == null) throw new InvalidOperationException("Componente ausente: " + name);
            return value;
        }
        /// <summary>
        /// The action runs on each click. Async lambdas passed here become async void, so the click
        /// handler returns at their first await.
        /// </summary>
        private void Bind(string name, Action action) =>
            Control<Button>(name).Click += (sender, e) => action();
        private void SetText(string name, string text) => Control<TextBlock>(name).Text = text;
        private void Status(string value) => SetText("StatusText", value);

        private void Navigate(string page)
        {
            // changed is taken before activePage is updated, so the stop, enter and scroll steps
            // run only on a real switch. Navigating to the current page again only reapplies
            // styling, titles and the badge.
            bool changed = activePage != page;
            // pages, titles and eyebrows are parallel by index. A new page needs an entry in all
            // three, plus a "<Page>Panel" StackPanel and a "Nav<Page>" button in the XAML, or
            // Control throws.
            var pages = new[] { "Home", "Clean", "Power", "Usage", "Diag", "Games", "Fans",
                "GameOn", "History", "Options", "About" };
            var titles = new[] { "Um PC mais leve começa aqui.", "Abra espaço com controle.",
                "Encontre seu ponto de equilíbrio.", "Quem está usando seu PC?",
                "O que o seu PC tem a dizer.", "Seu jogo, em tempo real.", "O ar que o seu PC move.",
                "Pronto para a próxima partida.", "O cuidado fica registrado.", "O DORRIREX, do seu jeito.",
                "Simples, local e transparente." };
            var eyebrows = new[] { "BEM-VINDO AO DORRIREX BOOST", "LIMPEZA DE CACHES", "DESEMPENHO",
                "CONSUMO · CPU E MEMÓRIA", "DIAGNÓSTICO · SOMENTE LEITURA",
                "JOGOS · MONITORAMENTO", "VENTOINHAS · SOMENTE LEITURA", "GAME ON · BIBLIOTECA",
                "ATIVIDADE RECENTE", "OPÇÕES · PERSONALIZAÇÃO", "SOBRE O APP" };
            for (int i = 0; i < pages.Length; i++)
            {
                bool selected = pages[i] == page;
                var panel = Control<StackPanel>(pages[i] + "Panel");
                panel.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                if (!selected) ResetPageMotion(panel);
                var button = Control<Button>("Nav" + pages[i]);
                button.Tag = selected ? "on" : "off";
                button.Background = Brush(selected ? "#2C1B63" : "#00000000");
                button.Foreground = Brush(selected ? "#F4F0FD" : "#B3A5D2");
                if (selected) { SetText("PageTitle", titles[i]); SetText("PageEyebrow", eyebrows[i]); }
            }
            // Leaving Fans or Usage stops that monitoring. Going from Home to Clean, for example,
            // calls both StopFans and StopUsage, since neither target is Fans or Usage.
            if (changed && page != "Fans") StopFans();
            if (changed && page != "Usage") StopUsage();
            if (changed) EnterPage(Control<StackPanel>(page + "Panel"));
            activePage = page;
            if (changed) Control<ScrollViewer>("MainScroll").ScrollToTop();
            // BringIntoView runs on every call, so the active nav button stays visible when the
            // navigation list scrolls.
            Control<Button>("Nav" + page).BringIntoView();
            // The badge shows performance focus on the GameOn page, and on every other page
            // whenever lastGameOnCount is above zero.
            SetText("FocusBadge", page == "GameOn" || lastGameOnCount > 0
                ? "●  Foco: desempenho" : "●  Foco: equilíbrio");
        }

        /// <summary>
        /// Runs at construction and on each five-second tick. One snapshot supplies the formatted
        /// disk and memory text and the percentages for both meters.
        /// </summary>
        private void RefreshMetrics()
        {
            var snapshot = SystemSnapshot.Read();
            SetText("DiskValue", snapshot.DiskFree);
            SetText("DiskCaption", snapshot.DiskCaption);
            SetText("RamValue", snapshot.RamUsed);
            SetText("RamCaption", snapshot.RamCaption);
            UpdateMeter("DiskBar", snapshot.DiskPercent);
            UpdateMeter("RamBar", snapshot.RamPercent);
        }

        private readonly Dictionary<string, CheckBox> checks =
            new Dictionary<string, CheckBox>();
        private List<PowerPlan> plans = new List<PowerPlan>();
        private readonly Dictionary<string, TextBlock> gameStatusLabels =
            new Dictionary<string, TextBlock>();
        internal Func<List<LibraryGame>> DiscoverGames = GameDiscovery.Installed;
        private readonly FrameRecorder benchmarkRecorder = new FrameRecorder();
        private readonly List<double> benchmarkCpu = new List<double>();
        private readonly List<double> benchmarkGpu = new List<double>();
        private readonly List<double> benchmarkTemperature = new List<double>();
        /// <summary>
        /// An initial count of 1 and a maximum of 1 let only one holder through at a time.
        /// </summary>
        private readonly SemaphoreSlim gameOnGate = new SemaphoreSlim(1, 1);
        private GameOnReport gameOnReport = new GameOnReport();
        /// <summary>
        /// busy gates the cleaning controls. Scan buttons are off while busy. A category checkbox
        /// is enabled only when idle, after a scan that was not cancelled, and for a category that
        /// found at least one file. After a cancelled scan, for example, every box stays disabled
        /// even once idle.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            foreach (string name in new[] { "HeroScan", "ScanButton" })
                Control<Button>(name).IsEnabled = !value;
            foreach (var item in checks)
                item.Value.IsEnabled = !value && report != null && !report.Canceled
                    && report.Categories.Any(x => x.Category.Id == item.Key && x.Files.Count > 0);
            Control<Button>("CancelButton").Visibility = value
                ? Visibility.Visible : Visibility.Collapsed;
            var progress = Control<ProgressBar>("WorkProgress");
            progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            progress.IsIndeterminate = value;
            UpdateSelection();
            UpdatePowerButtons();
            // A close requested during work is carried out here, after busy is cleared and the
            // controls are reset.
            if (!value && closeWhenDone) Window.Close();
        }

        /// <summary>
        /// Rebuilds one row per catalog category and matches each to the current report by Id.
        /// Before any scan the report is null, so rows show a dash for size, no note, and
        /// unchecked, disabled boxes.
        /// </summary>
        private void RenderCategories()
        {
            var stack = Control<StackPanel>("CategoryList");
            stack.Children.Clear(); checks.Clear();
            foreach (var category in catalog)
            {
                var scan = report == null ? null
                    : report.Categories.FirstOrDefault(x => x.Category.Id == category.Id);
                var row = new Border { Background = Brush("#1B1233"),
                    BorderBrush = Brush("#312254"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12), Padding = new Thickness(17),
                    Margin = new Thickness(0, 0, 0, 10) };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
                var text = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
                // A box starts checked only when the scan found files and the category is selected
                // by default. A category with zero files is neither checked nor enabled.
                var check = new CheckBox { Content = category.Title,
                    FontWeight = FontWeights.SemiBold, FontSize = 14,
                    IsChecked = scan != null && scan.Files.Count > 0 && category.DefaultSelected,
                    IsEnabled = !busy && scan != null && scan.Files.Count > 0 };
                check.Checked += (sender, e) => UpdateSelection();
                check.Unchecked += (sender, e) => UpdateSelection();
                // The indexer assignment means a repeated category Id keeps only the last row's
                // checkbox in checks.
                checks[category.Id] = check;
                text.Children.Add(check);
                text.Children.Add(new TextBlock { Text = category.Description,
                    Foreground = Brush("#B3A5D2"), FontSize = 11,
                    Margin = new Thickness(28, 5, 0, 0), TextWrapping = TextWrapping.Wrap });
                if (scan != null) text.Children.Add(new TextBlock { Text = scan.Note,
                    Foreground = Brush(scan.Files.Count > 0 ? "#AC80F2" : "#86C9DC"),
                    FontSize = 10, Margin = new Thickness(28, 5, 0, 0), TextWrapping = TextWrapping.Wrap });
                var size = Metric(scan == null ? "—" : Format.Bytes(scan.Bytes), 16, "#F1ECFB");
                size.HorizontalAlignment = HorizontalAlignment.Right;
                size.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(size, 1); grid.Children.Add(text); grid.Children.Add(size);
                row.Child = grid; stack.Children.Add(row);
            }
            // UpdateSelection runs after the rebuild, so the total and the Clean and Preview
            // buttons reflect the new boxes.
            EnterList(stack);
            UpdateSelection();
        }

        private List<string> SelectedIds()
        {
            return checks.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToList();
        }
        /// <summary>
        /// Returns an empty list when there is no report. Otherwise it concatenates the files of
        /// every checked category, so two checked categories with 3 and 5 files give 8 candidates.
        /// </summary>
        private List<Candidate> SelectedFiles()
        {
            if (report == null) return new List<Candidate>();
            var selected = SelectedIds();
            return report.Categories.Where(x => selected.Contains(x.Category.Id))
                .SelectMany(x => x.Files).ToList();
        }
        /// <summary>
        /// Sums Identity.Length over the selected files. Files of 1,000 and 2,500 bytes give
        /// Format.Bytes(3500) followed by a count of 2, and N0 adds the current culture's group
        /// separators to large counts. Clean and Preview are enabled only when idle with at least
        /// one file.
        /// </summary>
        private void UpdateSelection()
        {
            var files = SelectedFiles();
            SetText("SelectedValue", files.Count == 0 ? "Nenhum arquivo selecionado"
                : Format.Bytes(files.Sum(x => x.Identity.Length)) + " · "
                + files.Count.ToString("N0") + " arquivos selecionados");
            Control<Button>("CleanButton").IsEnabled = !busy && files.Count > 0;
            Control<Button>("PreviewButton").IsEnabled = !busy && files.Count > 0;
        }
    }
}
