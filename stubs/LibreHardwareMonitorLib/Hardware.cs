// Stand-in for the LibreHardwareMonitorLib package, which is not served here. It holds only the
// members that SyravanCli's HardwareMonitorCs calls, and reads this machine for real through Linux's
// /proc and /sys: the CPU from /proc/cpuinfo with load sensors from /proc/stat (total and per core,
// computed between Update calls), GPUs from /sys/class/drm and temperatures from /sys/class/hwmon,
// where those exist.

using System.Globalization;
using LibreHardwareMonitor.Hardware.Gpu;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

    public enum SensorType { Load, Temperature }

    public sealed class Identifier(params string[] parts)
    {
        public override string ToString() => "/" + string.Join('/', parts);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        Identifier Identifier { get; }
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    internal sealed class Sensor(string name, SensorType sensorType, string? path = null) : ISensor
    {
        public string Name => name;
        public SensorType SensorType => sensorType;
        public float? Value { get; set; }

        /// <summary>
        /// Reads a sysfs value file: a temperature in millidegrees, or a load in percent.
        /// </summary>
        internal void Read()
        {
            if (path is null || !long.TryParse(SysFs.Read(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw)) return;
            Value = sensorType == SensorType.Temperature ? raw / 1000f : raw;
        }
    }

    public sealed class Computer
    {
        private readonly List<IHardware> hardware = [];

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public IHardware[] Hardware => [.. hardware];

        public event Action<IHardware>? HardwareAdded;
        public event Action<IHardware>? HardwareRemoved;

        public void Open()
        {
            if (IsCpuEnabled && File.Exists("/proc/cpuinfo")) Add(new CpuHardware());
            if (IsGpuEnabled)
                foreach (var gpu in GenericGpu.Find()) Add(gpu);
        }

        public void Close()
        {
            foreach (var item in hardware.ToArray())
            {
                hardware.Remove(item);
                HardwareRemoved?.Invoke(item);
            }
        }

        /// <summary>
        /// Looks for the hardware again, as a device change asks.
        /// </summary>
        public void Reset()
        {
            Close();
            Open();
        }

        private void Add(IHardware item)
        {
            hardware.Add(item);
            HardwareAdded?.Invoke(item);
        }
    }

    internal sealed class CpuHardware : IHardware
    {
        private readonly Sensor[] loads;
        private readonly Sensor[] temperatures;
        private (long Idle, long Total)[] previous;

        public CpuHardware()
        {
            var model = File.ReadLines("/proc/cpuinfo")
                .Select(line => line.Split(':', 2))
                .FirstOrDefault(pair => pair.Length == 2 && pair[0].Trim() == "model name");
            Name = model?[1].Trim() ?? "CPU";
            previous = ReadTimes();
            // The first line of /proc/stat is the whole CPU; one line follows for each core.
            loads = previous.Select((_, index) => new Sensor(index == 0 ? "CPU Total" : $"CPU Core #{index}", SensorType.Load)).ToArray();
            temperatures = SysFs.Directories("/sys/class/hwmon")
                .Where(directory => SysFs.Read(Path.Combine(directory, "name")) is "coretemp" or "k10temp" or "cpu_thermal")
                .SelectMany(SysFs.Temperatures)
                .ToArray();
            Sensors = [.. loads, .. temperatures];
        }

        public Identifier Identifier { get; } = new("cpu", "0");
        public string Name { get; }
        public HardwareType HardwareType => HardwareType.Cpu;
        public ISensor[] Sensors { get; }

        /// <summary>
        /// Each load is the busy share of the CPU time that passed since the last Update (or since
        /// the hardware was found); with no time passed it keeps its value.
        /// </summary>
        public void Update()
        {
            var current = ReadTimes();
            for (var index = 0; index < Math.Min(current.Length, previous.Length); index++)
            {
                var total = current[index].Total - previous[index].Total;
                var idle = current[index].Idle - previous[index].Idle;
                if (total > 0) loads[index].Value = Math.Clamp(100f * (total - idle) / total, 0f, 100f);
            }
            previous = current;
            foreach (var sensor in temperatures) sensor.Read();
        }

        /// <summary>
        /// The idle (idle and iowait) and total ticks of each "cpu" line of /proc/stat: user, nice,
        /// system, idle, iowait, irq, softirq and steal.
        /// </summary>
        private static (long Idle, long Total)[] ReadTimes() => File.ReadLines("/proc/stat")
            .Where(line => line.StartsWith("cpu", StringComparison.Ordinal))
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8)
                .Select(value => long.Parse(value, CultureInfo.InvariantCulture)).ToArray())
            .Select(ticks => (ticks[3] + ticks[4], ticks.Sum()))
            .ToArray();
    }

    internal static class SysFs
    {
        internal static string? Read(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        internal static IEnumerable<string> Directories(string path) =>
            Directory.Exists(path) ? Directory.GetDirectories(path).Order(StringComparer.Ordinal) : [];

        /// <summary>
        /// The temperature sensors of one hwmon folder, named by their labels where they have them.
        /// </summary>
        internal static IEnumerable<Sensor> Temperatures(string hwmon) => Directory.GetFiles(hwmon, "temp*_input")
            .Order(StringComparer.Ordinal)
            .Select(input => new Sensor(
                Read(input.Replace("_input", "_label", StringComparison.Ordinal)) ?? $"{Read(Path.Combine(hwmon, "name"))} {Path.GetFileName(input)[..^6]}",
                SensorType.Temperature,
                input));
    }
}

namespace LibreHardwareMonitor.Hardware.Gpu
{
    /// <summary>
    /// A graphics card under /sys/class/drm, from one of the three vendors HardwareType names.
    /// </summary>
    public class GenericGpu : IHardware
    {
        private readonly Sensor[] sensors;

        private GenericGpu(string card, HardwareType type, string device)
        {
            var uevent = (SysFs.Read(Path.Combine(device, "uevent")) ?? "").Split('\n')
                .Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => pair[1]);
            Identifier = new(type.ToString().ToLowerInvariant(), card);
            HardwareType = type;
            Name = $"{uevent.GetValueOrDefault("DRIVER", type.ToString())} ({uevent.GetValueOrDefault("PCI_ID", card)})";
            DeviceId = uevent.GetValueOrDefault("PCI_SLOT_NAME");
            var load = Path.Combine(device, "gpu_busy_percent");
            sensors = [
                .. File.Exists(load) ? [new Sensor("GPU Core", SensorType.Load, load)] : Array.Empty<Sensor>(),
                .. SysFs.Directories(Path.Combine(device, "hwmon")).SelectMany(SysFs.Temperatures),
            ];
        }

        public string? DeviceId { get; }
        public Identifier Identifier { get; }
        public string Name { get; }
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors => sensors;

        public void Update()
        {
            foreach (var sensor in sensors) sensor.Read();
        }

        internal static IEnumerable<GenericGpu> Find()
        {
            foreach (var card in SysFs.Directories("/sys/class/drm"))
            {
                var name = Path.GetFileName(card);
                // Connectors such as card0-HDMI-A-1 stand beside the cards themselves.
                if (name.Length <= 4 || !name.StartsWith("card", StringComparison.Ordinal) || !name[4..].All(char.IsAsciiDigit)) continue;
                var device = Path.Combine(card, "device");
                HardwareType? type = SysFs.Read(Path.Combine(device, "vendor")) switch
                {
                    "0x10de" => HardwareType.GpuNvidia,
                    "0x1002" => HardwareType.GpuAmd,
                    "0x8086" => HardwareType.GpuIntel,
                    _ => null,
                };
                if (type is not null) yield return new GenericGpu(name, type.Value, device);
            }
        }
    }
}
