using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Interop;

namespace BrivoBex
{
    internal sealed partial class AppController
    {
        private static readonly string[] FanColors = { "#5CD8F5", "#A97BFF", "#FFC46B" };

        // The monitoring loop runs off the window's thread; its screen work comes back here.
        private void RunOnUi(Action action)
        {
            if (Window.Dispatcher.CheckAccess()) action();
            else Window.Dispatcher.BeginInvoke(action);
        }

        private static void Help(Button button, string text)
        {
            button.ToolTip = text;
        }

        private void SetGameError(string title, Exception failure)
        {
            SetText("GameFpsHint", title + ". " + failure.Message);
            Log(title, failure.Message);
        }

        // The sensors come from the elevated helper only when it syncs them (an ISensorPipeline).
        private void SetSensors(object source)
        {
            RunOnUi(() => SetText("GameGpuSensorHint", source is ISensorPipeline
                ? "Sensores sincronizados com o auxiliar elevado."
                : "Sensores lidos por este aplicativo" + (source == null ? "." : "; o FPS vem do auxiliar elevado.")));
        }

        private void SaveGameHistory(MonitorReading reading)
        {
            string detail = (reading.Target == null ? "Nenhum aplicativo identificado" : reading.Target.Name)
                + " · " + Metric(reading.Frames.Fps, " FPS")
                + " · CPU " + Metric(reading.Hardware.CpuUsage, "%")
                + " · GPU " + Metric(reading.Gpu == null ? null : reading.Gpu.Usage, "%")
                + " · " + Metric(reading.Gpu == null ? null : reading.Gpu.Temperature, " °C");
            RunOnUi(() => Log("Monitoramento de jogo", detail));
        }

        private async Task ApplyFocus()
        {
            // Only a handle is read each second. Another app in front restarts a monitoring that
            // stopped by itself, so the game is followed while this window stays minimized.
            if (samplingFocus || gamesCancellation != null || gamesPaused || gamesClosing) return;
            samplingFocus = true;
            try
            {
                IntPtr front = GetForegroundWindow();
                if (front != IntPtr.Zero && front != new WindowInteropHelper(Window).Handle) await StartGames();
            }
            finally { samplingFocus = false; }
        }
    }
}
