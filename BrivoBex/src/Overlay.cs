using System;

namespace BrivoBex
{
    internal sealed class OverlaySample
    {
        public double? Fps, OnePercentLow, Cpu, Gpu, Temperature;
        public IntPtr Target;
    }

    internal sealed class OverlayValue
    {
        // Samples arrive about once a second; a value unchanged for 3 s means the readings stopped.
        const double MaxAge = 3;
        double? value;
        double stamp;
        /// <summary>
        /// A null reading blanks the value. now must come from the same clock that Text uses.
        /// </summary>
        public void Update(double? reading, double now) { value = reading; stamp = now; }
        /// <summary>
        /// Example: stamped at 10 s, the value shows until 13 s and a dash after that.
        /// </summary>
        public string Text(double now) { return value.HasValue && now - stamp <= MaxAge ? value.Value.ToString("N0") : "—"; }
    }

    internal interface IFpsOverlay : IDisposable
    {
        void Configure(AppSettings settings);
        void Update(OverlaySample sample);
        void Show();
    }

    internal interface IGameAlertDisplay : IDisposable
    {
        void Show(GameAlert alert);
        void Hide();
    }

    internal interface IStartupRegistration
    {
        bool Enabled { get; }
        void SetEnabled(bool enabled);
    }
}
