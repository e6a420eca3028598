using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BrivoBex
{
    internal sealed partial class AppController
    {
        private readonly List<CacheCategory> catalog;
        private readonly CacheCleaner cleaner;
        private readonly PowerService power;
        private readonly DispatcherTimer timer;
        private ScanReport report;
        private CancellationTokenSource cancellation;
        private bool busy, closeWhenDone;
        private string activePage;

        /// <summary>
        /// On a read failure the plan list becomes empty rather than staying stale, so PlanName and
        /// the button checks still work. The buttons are updated in both cases.
        /// </summary>
        private void RefreshPower()
        {
            var choice = Control<ComboBox>("PlanChoice");
            try
            {
                plans = power.Plans();
                string active = power.Active();
                choice.ItemsSource = plans;
                // SelectedItem becomes null when the active id is not among the listed plans.
                choice.SelectedItem = plans.FirstOrDefault(x => x.Id == active);
                SetText("PowerState", "Plano ativo: " + PlanName(active)
                    + (power.CanRestore ? " · o plano anterior às mudanças do app pode ser restaurado" : ""));
            }
            catch (Exception ex)
            {
                plans = new List<PowerPlan>();
                choice.ItemsSource = plans;
                SetText("PowerState", "Não foi possível ler os planos de energia: " + ex.Message);
            }
            UpdatePowerButtons();
        }

        /// <summary>
        /// An id not found in the list is shown as the raw id.
        /// </summary>
        private string PlanName(string id) => plans.FirstOrDefault(x => x.Id == id)?.Name ?? id;

        private void ApplyPower(string id)
        {
            try
            {
                power.Apply(id);
                Status("Plano de energia aplicado: " + PlanName(id) + ".");
                Log("Plano de energia", PlanName(id));
            }
            catch (Exception ex) { Error("Não foi possível aplicar o plano de energia", ex); }
            // The refresh runs after success or failure, so the combo box shows the plan that is
            // actually active.
            RefreshPower();
        }

        private void RestorePower()
        {
            try
            {
                // Restore returns the id it switched to, which is turned into a display name.
                string name = PlanName(power.Restore());
                Status("Plano anterior restaurado: " + name + ".");
                Log("Plano de energia restaurado", name);
            }
            catch (Exception ex) { Error("Não foi possível restaurar o plano anterior", ex); }
            RefreshPower();
        }

        private void UpdatePowerButtons()
        {
            // While Game On may switch plans itself, manual changes would fight it.
            bool free = !busy && !GameOnControlsPower;
            Control<Button>("ApplyPlanButton").IsEnabled = free && Control<ComboBox>("PlanChoice").SelectedItem != null;
            Control<Button>("BalancedButton").IsEnabled = free && plans.Any(x => x.Id == PowerService.Balanced);
            Control<Button>("RestoreButton").IsEnabled = free && power.CanRestore;
        }

        private void Preview()
        {
            var files = SelectedFiles();
            // With nothing selected, no window opens.
            if (files.Count == 0) return;
            var text = new StringBuilder();
            // Largest files come first, one per line as size, tab, path.
            foreach (var file in files.OrderByDescending(x => x.Bytes))
                text.Append(Format.Bytes(file.Bytes)).Append('\t').AppendLine(file.Path);
            new Window
            {
                Owner = Window, Width = 760, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Prévia da limpeza · " + files.Count.ToString("N0") + " arquivos",
                Content = new TextBox { Text = text.ToString(), IsReadOnly = true,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            }.ShowDialog();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // When no work is running, the close goes ahead.
            if (!busy) return;
            // SetBusy closes the window once the canceled work has ended.
            e.Cancel = true;
            closeWhenDone = true;
            // Without a token source there is nothing to cancel, but the close still waits for
            // SetBusy.
            if (cancellation != null) cancellation.Cancel();
            Status("Fechando após concluir o arquivo atual…");
        }

        private void OpenSettings(string uri)
        {
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch (Exception ex) { Status("Não foi possível abrir as configurações do Windows: " + ex.Message); }
        }
    }
}
