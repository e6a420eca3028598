// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware), which the package registry here does not serve.
// Only the members BrivoBex's GameHardware calls, reading Linux's sensors: the CPU's load from /proc/stat, and each GPU's
// load, temperatures and fans from sysfs (drm and hwmon). The sysfs root is /sys unless LIBREHARDWAREMONITOR_SYSFS
// points to another folder laid out the same way.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

    public enum SensorType { Temperature, Load, Fan, Control }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        Identifier Identifier { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public sealed class Identifier
    {
        private readonly string text;

        public Identifier(params string[] identifiers) { text = "/" + string.Join("/", identifiers); }

        public override string ToString() { return text; }
    }

    public class Computer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        public void Open()
        {
            if (IsCpuEnabled && File.Exists("/proc/stat"))
            {
                // The load is the busy share of the jiffies counted since the previous sample.
                long[] last = Jiffies();
                Hardware.Add(new Device(HardwareType.Cpu, "CPU", new Identifier("cpu", "0"), delegate
                {
                    long[] now = Jiffies();
                    long total = now[0] - last[0], idle = now[1] - last[1];
                    last = now;
                    return new[] { new Sensor(SensorType.Load, "CPU Total", total > 0 ? 100f * (total - idle) / total : (float?)null) };
                }));
            }
            string drm = Path.Combine(Environment.GetEnvironmentVariable("LIBREHARDWAREMONITOR_SYSFS") ?? "/sys", "class", "drm");
            if (!IsGpuEnabled || !Directory.Exists(drm)) return;
            // cardN is a GPU; cardN-HDMI-A-1 and the like are its connectors.
            foreach (string card in Directory.GetDirectories(drm, "card*").Where(x => Regex.IsMatch(Path.GetFileName(x), @"^card\d+$")).OrderBy(x => x.Length).ThenBy(x => x, StringComparer.Ordinal))
            {
                string device = Path.Combine(card, "device"), vendor = Text(Path.Combine(device, "vendor"));
                HardwareType type = vendor == "0x10de" ? HardwareType.GpuNvidia : vendor == "0x1002" ? HardwareType.GpuAmd : HardwareType.GpuIntel;
                string name = Text(Path.Combine(device, "product_name")) ?? type.ToString().Substring(3).ToUpperInvariant() + " GPU " + Text(Path.Combine(device, "device"));
                Hardware.Add(new Device(type, name, new Identifier("gpu", Path.GetFileName(card)), () => Gpu(device)));
            }
        }

        public void Close() { Hardware.Clear(); }

        private static IEnumerable<Sensor> Gpu(string device)
        {
            string busy = Path.Combine(device, "gpu_busy_percent"), hwmon = Path.Combine(device, "hwmon");
            if (File.Exists(busy)) yield return new Sensor(SensorType.Load, "GPU Core", Number(busy));
            foreach (string folder in Directory.Exists(hwmon) ? Directory.GetDirectories(hwmon) : new string[0])
                // hwmon numbers its channels from 1; a GPU has a few.
                for (int n = 1; n < 10; n++)
                {
                    string temperature = Path.Combine(folder, "temp" + n + "_input"), fan = Path.Combine(folder, "fan" + n + "_input"), pwm = Path.Combine(folder, "pwm" + n);
                    if (File.Exists(temperature)) yield return new Sensor(SensorType.Temperature, Text(Path.Combine(folder, "temp" + n + "_label")) ?? "GPU Core", Number(temperature) / 1000);
                    if (File.Exists(fan)) yield return new Sensor(SensorType.Fan, "GPU Fan " + n, Number(fan));
                    if (File.Exists(pwm)) yield return new Sensor(SensorType.Control, "GPU Fan " + n, Number(pwm) * 100 / 255);
                }
        }

        // Returns the total and idle (idle + iowait) jiffies of the first line of /proc/stat.
        private static long[] Jiffies()
        {
            long[] fields = (Text("/proc/stat") ?? "").Split('\n')[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(x => long.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return fields.Length < 5 ? new long[2] : new[] { fields.Sum(), fields[3] + fields[4] };
        }

        private static string Text(string path)
        {
            try { return File.ReadAllText(path).Trim(); }
            catch (IOException) { return null; }
        }

        private static float? Number(string path)
        {
            float value;
            return float.TryParse(Text(path), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (float?)null;
        }
    }

    internal sealed class Sensor : ISensor
    {
        public Sensor(SensorType type, string name, float? value) { SensorType = type; Name = name; Value = value; }

        public SensorType SensorType { get; }
        public string Name { get; }
        public float? Value { get; }
    }

    internal sealed class Device : IHardware
    {
        private readonly Func<IEnumerable<ISensor>> read;

        public Device(HardwareType type, string name, Identifier identifier, Func<IEnumerable<ISensor>> sensors)
        {
            HardwareType = type; Name = name; Identifier = identifier; read = sensors;
        }

        public HardwareType HardwareType { get; }
        public string Name { get; }
        public Identifier Identifier { get; }
        public ISensor[] Sensors { get; private set; } = new ISensor[0];

        public void Update() { Sensors = read().ToArray(); }
    }
}
