using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrivoBex
{
    // Sends the fans to the elevated helper. Nothing implements it yet: the helper's protocol
    // carries no sensor lines.
    internal interface ISensorPipeline
    {
        Task SyncAsync(IEnumerable<FanReading> fans, CancellationToken token);
    }

    internal sealed class MonitorReading
    {
        public DateTime When;
        public GameProcess Target;
        public string TargetNote;
        public FpsReading Frames;
        public HardwareReading Hardware;
        public GpuReading Gpu;
    }

    internal sealed class MonitorPoint
    {
        public DateTime When;
        public double? Fps, Cpu, Gpu, Temperature, FrameTime;
        public string GpuId;
    }

    /// <summary>
    /// One take of the Jogos page: the target in the foreground, its frames and the hardware.
    /// </summary>
    internal sealed class GameMonitor
    {
        private readonly IForegroundSource targets;
        private readonly Action<GameProcess> verify;
        private readonly FrameRecorder recorder;
        private AutomaticFrames frames;

        public IFrameCapture Capture;
        public HardwareSensors Hardware;

        public GameMonitor(IForegroundSource targetSource, Action<GameProcess> verifyTarget, FrameRecorder benchmarkRecorder)
        {
            targets = targetSource;
            verify = verifyTarget;
            recorder = benchmarkRecorder;
        }

        public async Task<MonitorReading> TakeAsync()
        {
            Task<HardwareReading> hardware = Hardware.ReadAsync();
            // Starting a capture can wait on the helper or a UAC prompt, so the target and its
            // frames are read off the caller's thread too.
            MonitorReading reading = await Task.Run(() =>
            {
                GameProcess target = targets.Read();
                if (frames == null && Capture != null) frames = new AutomaticFrames(() => Capture, verify, recorder);
                return new MonitorReading
                {
                    Target = target,
                    TargetNote = targets.Note,
                    Frames = frames == null
                        ? new FpsReading { Note = "Captura de FPS indisponível nesta sessão. CPU, GPU e temperatura continuam disponíveis." }
                        : frames.Read(target)
                };
            }).ConfigureAwait(false);
            reading.Hardware = await hardware.ConfigureAwait(false);
            reading.Gpu = reading.Hardware.Gpu;
            reading.When = DateTime.UtcNow;
            return reading;
        }

        public void Close()
        {
            if (frames != null) frames.Dispose();
            if (Hardware != null) Hardware.Dispose();
        }
    }
}
