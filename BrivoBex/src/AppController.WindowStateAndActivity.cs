using System;
using System.Windows;
using System.Windows.Controls;

namespace BrivoBex
{
    internal sealed partial class AppController
    {
        /// <summary>
        /// Assigned only in the constructor; every control lookup depends on it.
        /// </summary>
        internal readonly Window Window;
        private readonly Func<string, string, bool> confirm;
        private AppSettings preferences;
        private SettingsStore settingsStore;
        private readonly ActivityStore activity;
        private bool optionsClosed, updatingOptions, optionsEventsSubscribed, inFullscreen;
        // Set from outside (tests, off-screen rendering) to keep a load from applying live state.
        internal bool renderingUi;
        private WindowStyle savedStyle;
        private ResizeMode savedResize;
        private WindowState savedState;
        private Rect savedBounds;
        private double savedMinWidth, savedMinHeight;
        private System.Windows.Forms.NotifyIcon trayIcon;
        private System.Windows.Forms.MenuItem trayOverlayItem, trayGameOnItem;
        private bool trayStateHooked, closingForReal;
        // Set by Program for the --tray launch.
        internal bool StartInTray;
        private IFpsOverlay fpsOverlay;
        private IGameAlertDisplay alertDisplay;
        private bool checkingUpdate;
        private AppRelease availableRelease;
        private Button hoveredButton;
        /// <summary>
        /// Migrate copies exactly these names. A state file missing from this list is not carried
        /// over from the old data folder.
        /// </summary>
        internal static readonly string[] StateFiles = { "preferencias.xml", "atividade.xml", "game-on-jogos.xml", "game-on-historico.xml", "game-on-recuperacao.xml", "plano-energia.xml" };

        // Logging must never interrupt the work it records, so a failed save only loses the file copy.
        private void Log(string title, string detail)
        {
            try { activity.Add(title, detail); } catch { }
            // History is rebuilt only when its page is showing; otherwise the next NavHistory
            // click refreshes it.
            if (activePage == "History") RefreshHistory();
        }

        /// <summary>
        /// The message goes both to the status line and to the activity history.
        /// </summary>
        private void Error(string title, Exception error)
        {
            Status(title + ". " + error.Message);
            Log(title, error.Message);
        }

        private void RefreshHistory()
        {
            StackPanel list = Control<StackPanel>("HistoryList");
            list.Children.Clear();
            // The whole list is cleared and rebuilt on each refresh.
            foreach (ActivityEntry entry in activity.Entries)
            {
                StackPanel content = new StackPanel();
                content.Children.Add(Eyebrow(entry.When.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), "#B489FF"));
                content.Children.Add(new TextBlock { Text = entry.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
                content.Children.Add(new TextBlock { Text = entry.Detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#BFACF0"), Margin = new Thickness(0, 4, 0, 0) });
                list.Children.Add(new Border { Style = (Style)Window.Resources["Card"], Child = content, Margin = new Thickness(0, 0, 0, 10) });
            }
            // A load note, when present, replaces the default empty-history text, so the user sees
            // why nothing loaded.
            if (activity.Entries.Count == 0) list.Children.Add(new TextBlock { Text = activity.LoadNote ?? "Nada registrado ainda. Análises, limpezas, benchmarks e sessões do Game On aparecem aqui.", Foreground = Brush("#AA9BCA"), TextWrapping = TextWrapping.Wrap });
            EnterList(list);
        }
    }
}
