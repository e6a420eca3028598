using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;

namespace BrivoBex
{
    internal interface IGameHardware : IDisposable
    {
        HardwareReading Read();
    }

    internal sealed class HardwareReading
    {
        public double? CpuUsage;
        public string Note;
        public List<GpuReading> Gpus = new List<GpuReading>();
        // The GPU that HardwareSensors features; GameHardware leaves it null.
        public GpuReading Gpu;
    }

    internal sealed class GpuReading
    {
        public string Id, Name, UsageSource, TemperatureSource;
        public double? Usage, Temperature;
        public List<FanReading> Fans = new List<FanReading>();
    }

    internal sealed class FanReading
    {
        public string Name;
        public double? Rpm, Percent;
        public bool Idle;
    }

    internal sealed class GameHardware : IGameHardware
    {
        // Zero-fan modes stop the fans while the card stays below about 60 °C.
        private const double IdleTemperature = 60;
        private readonly Computer computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true };

        public GameHardware()
        {
            computer.Open();
        }

        public HardwareReading Read()
        {
            var reading = new HardwareReading();
            foreach (IHardware hardware in computer.Hardware)
            {
                hardware.Update();
                if (hardware.HardwareType == HardwareType.Cpu)
                {
                    ISensor total = hardware.Sensors.FirstOrDefault(x => x.SensorType == SensorType.Load && x.Name == "CPU Total");
                    if (total != null) reading.CpuUsage = total.Value;
                    continue;
                }
                ISensor usage = Pick(hardware, SensorType.Load), temperature = Pick(hardware, SensorType.Temperature);
                var gpu = new GpuReading
                {
                    Id = hardware.Identifier.ToString(), Name = hardware.Name,
                    Usage = usage?.Value, UsageSource = usage?.Name,
                    Temperature = temperature?.Value, TemperatureSource = temperature?.Name
                };
                foreach (ISensor fan in hardware.Sensors.Where(x => x.SensorType == SensorType.Fan))
                {
                    // A fan's duty is the control sensor of the same name.
                    ISensor control = hardware.Sensors.FirstOrDefault(x => x.SensorType == SensorType.Control && x.Name == fan.Name);
                    gpu.Fans.Add(new FanReading
                    {
                        Name = fan.Name, Rpm = fan.Value, Percent = control?.Value,
                        Idle = fan.Value == 0 && gpu.Temperature < IdleTemperature
                    });
                }
                reading.Gpus.Add(gpu);
            }
            if (!reading.CpuUsage.HasValue) reading.Note = "O uso da CPU ainda não pôde ser lido.";
            return reading;
        }

        // The first sensor of that kind with a value, the "GPU Core" one before the others.
        private static ISensor Pick(IHardware hardware, SensorType type)
        {
            return hardware.Sensors.Where(x => x.SensorType == type && x.Value.HasValue).OrderBy(x => x.Name != "GPU Core").FirstOrDefault();
        }

        public void Dispose()
        {
            computer.Close();
        }
    }

    // The monitor's hardware side: reads off the caller's thread and features one GPU.
    internal sealed class HardwareSensors : IDisposable
    {
        private readonly bool runContinuations;
        private readonly Func<IGameHardware> factory;
        private readonly AutoGpuSelector selector = new AutoGpuSelector();
        private IGameHardware hardware;

        public HardwareSensors(bool runContinuations, Func<IGameHardware> factory = null)
        {
            this.runContinuations = runContinuations;
            this.factory = factory ?? (() => new GameHardware());
        }

        public Func<IEnumerable<FanReading>, Task> OnGpuSample { get; set; }

        public async Task<HardwareReading> ReadAsync()
        {
            HardwareReading reading = await Task.Run(delegate
            {
                if (hardware == null) hardware = factory();
                HardwareReading read = hardware.Read();
                read.Gpu = selector.Choose(read.Gpus);
                return read;
            }).ConfigureAwait(runContinuations);
            Func<IEnumerable<FanReading>, Task> sample = OnGpuSample;
            if (sample != null && reading.Gpu != null) await sample(reading.Gpu.Fans).ConfigureAwait(runContinuations);
            return reading;
        }

        public void Dispose()
        {
            if (hardware != null) hardware.Dispose();
        }
    }
}
