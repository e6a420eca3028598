using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoBex
{
    // The first value is the neutral one, shown when a check carries no verdict.
    internal enum CheckLevel { Info, Good, Attention, Unavailable }

    internal sealed class DiagnosticCheck
    {
        public string Title, Detail, Value, ActionLabel, ActionUri;
        public CheckLevel Level;
    }

    internal sealed class DiagnosticReport
    {
        public DateTime WhenLocal;
        public List<DiagnosticCheck> Checks = new List<DiagnosticCheck>();
        /// <summary>
        /// Counts are recomputed from Checks on every read.
        /// </summary>
        public int Good { get { return Count(CheckLevel.Good); } }
        public int Attention { get { return Count(CheckLevel.Attention); } }
        public int Unavailable { get { return Count(CheckLevel.Unavailable); } }

        public string Headline
        {
            get
            {
                // Any attention point sets the headline. Unavailable checks only soften the
                // all-clear.
                if (Attention > 1) return Attention + " pontos pedem atenção antes de jogar";
                if (Attention == 1) return "1 ponto pede atenção antes de jogar";
                return Unavailable == 0 ? "Tudo em ordem para jogar" : "Nada pede atenção no que este PC informou";
            }
        }

        private int Count(CheckLevel level) { return Checks.Count(x => x.Level == level); }
    }

    // Read-only checks: nothing here changes the system.
    internal sealed class SystemDiagnostics
    {
        private const string PowerSaver = "a1841308-3541-4fab-bc81-f71556f20b4a";
        private readonly IPowerBackend power;

        public SystemDiagnostics(IPowerBackend power) { this.power = power; }

        public DiagnosticReport Read()
        {
            var report = new DiagnosticReport { WhenLocal = DateTime.Now };
            report.Checks.Add(Check("Windows", "Windows Update", "ms-settings:windowsupdate", check =>
            {
                // A build of 0 means it could not be read. Throwing marks the check unavailable.
                int build = WindowsInfo.Number();
                if (build == 0) throw new PlatformNotSupportedException();
                // 10240 is the first Windows 10 build. Example: build 19044 shows "Windows 10 ·
                // 19044" and is flagged.
                check.Value = (WindowsInfo.IsWindows11 ? "Windows 11" : build >= 10240 ? "Windows 10" : "Windows") + " · " + build;
                string detail = "Compilação " + WindowsInfo.Build() + ". ";
                // 19045 is Windows 10 22H2, the last release of Windows 10.
                Judge(check, build < 19045, detail + "Esta versão não recebe mais correções: atualize o Windows.", detail + "Mantenha o Windows Update em dia para receber drivers e correções.");
            }));
            report.Checks.Add(Check("Tela", "Configurações avançadas de tela", "ms-settings:display-advanced", check =>
            {
                // Outside Windows NT, the screen readings are reported as unavailable instead of
                // guessed.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException();
                var bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                int screens = System.Windows.Forms.Screen.AllScreens.Length;
                check.Value = bounds.Width + " × " + bounds.Height;
                // This check always reads Good. It carries advice but no verdict.
                check.Level = CheckLevel.Good;
                check.Detail = "Tela principal" + (screens > 1 ? " de " + screens + " monitores" : "") + ". Confira se a taxa de atualização é a maior que o monitor aceita.";
            }));
            report.Checks.Add(Check("Memória", "Apps de inicialização", "ms-settings:startupapps", check =>
            {
                // Each check takes its own snapshot, so a failure in one reading leaves the other
                // checks intact.
                var system = SystemSnapshot.Read();
                string usage = system.RamUsed + " " + system.RamCaption + ". ";
                check.Value = system.RamPercent.ToString("N0") + "%";
                // Example: 85% of RAM in use already counts as attention.
                Judge(check, system.RamPercent >= 85, usage + "Feche o que não precisa, na aba Consumo, antes de jogar.", usage + "Há folga para o jogo.");
            }));
            report.Checks.Add(Check("Disco do sistema", "Armazenamento", "ms-settings:storagepolicies", check =>
            {
                var system = SystemSnapshot.Read();
                string free = system.DiskFree + " " + system.DiskCaption + ". ";
                check.Value = system.DiskFree;
                // Example: a disk at 90% already counts as attention.
                Judge(check, system.DiskPercent >= 90, free + "Com menos de 10% livres, atualizações, caches de shader e a memória virtual ficam sem espaço: faça uma limpeza.", free + "Há espaço de sobra.");
            }));
            report.Checks.Add(Check("Plano de energia", "Energia", "ms-settings:powersleep", check =>
            {
                string id = power.ActiveId();
                PowerPlan plan = power.Plans().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                // An id with no listed plan is shown as the raw id.
                check.Value = plan == null ? id : plan.Name;
                // Only the power saver plan is flagged. Every other plan, even an unknown one,
                // reads Good.
                Judge(check, string.Equals(id, PowerSaver, StringComparison.OrdinalIgnoreCase), "A economia de energia reduz o desempenho do processador. Escolha Equilibrado ou Alto desempenho em Desempenho.",
                    "O plano ativo não limita o processador. Com o Game On ativo, o Alto desempenho vale enquanto um jogo da biblioteca roda.");
            }));
            return report;
        }

        // A reading that fails marks only its own check unavailable.
        private static DiagnosticCheck Check(string title, string label, string uri, Action<DiagnosticCheck> read)
        {
            var check = new DiagnosticCheck { Title = title, ActionLabel = label, ActionUri = uri };
            try { read(check); }
            catch (Exception)
            {
                check.Level = CheckLevel.Unavailable;
                check.Value = null;
                check.Detail = "Este PC não informou esta leitura.";
            }
            return check;
        }

        private static void Judge(DiagnosticCheck check, bool attention, string warning, string fine)
        {
            check.Level = attention ? CheckLevel.Attention : CheckLevel.Good;
            check.Detail = attention ? warning : fine;
        }
    }
}
