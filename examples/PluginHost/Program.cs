using System.Runtime.InteropServices;
using System.Text;

// Stands in for the native service program's host role: it starts SyravanCli's hardware monitor and
// WPF application host, loads one plug-in, delivers the language and the message files named on the
// command line, and prints every message the plug-in sends back.
//
// PluginHost <plugin.dll> [language] [message files...]
// The language (kor when none) is the second argument when that names no file; each message file's
// id is the number its name starts with (9.json: a configuration; 2.bin: a game list).

if (args.Length == 0)
{
    Console.WriteLine("PluginHost <plugin.dll> [language] [message files...]");
    return 1;
}

var monitor = new HardwareMonitorCs();
HardwareMonitorGlobal.hardwareMonitor = monitor;
monitor.initialize();
foreach (var hardware in monitor.GetHardwareList(true))
{
    Console.WriteLine($"{hardware.type} {hardware.name} {hardware.identifier} {hardware.deviceId}");
    foreach (var sensor in hardware.sensors) Console.WriteLine($"  {sensor.type} {sensor.name}: {sensor.value}");
}

var code = Module1.startApplicationHost();
if (code != 0)
{
    Console.WriteLine($"startApplicationHost: {code}");
    return (int)code;
}

var files = args.Skip(1).ToList();
var language = files.Count > 0 && !File.Exists(files[0]) ? files[0] : "kor";
if (files.Count > 0 && files[0] == language) files.RemoveAt(0);

Console.WriteLine($"pluginLoad: {Host.Load(args[0])}");
Console.WriteLine($"pluginDeliver 16: {Host.Deliver(16, Encoding.Unicode.GetBytes(language))}");
foreach (var file in files)
{
    var name = Path.GetFileName(file);
    var id = uint.Parse(name[..name.TakeWhile(char.IsAsciiDigit).Count()]);
    Console.WriteLine($"pluginDeliver {id} ({name}): {Host.Deliver(id, File.ReadAllBytes(file))}");
}

Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
Console.WriteLine($"pluginUnloadAll: {Module1.pluginUnloadAll()}");
Console.WriteLine($"stopApplicationHost: {Module1.stopApplicationHost()}");
monitor.deinitialize();
return 0;

static unsafe class Host
{
    private const string PluginName = "RenroTo";

    public static uint Load(string dllPath)
    {
        fixed (char* name = PluginName)
        fixed (char* path = Path.GetFullPath(dllPath))
        {
            return Module1.pluginLoad(name, path, (nint)(delegate* unmanaged<uint, byte*, uint, void>)&OnDelivered);
        }
    }

    public static uint Deliver(uint messageId, byte[] data)
    {
        fixed (char* name = PluginName)
        fixed (byte* bytes = data)
        {
            return Module1.pluginDeliver(name, messageId, bytes, (uint)data.Length);
        }
    }

    /// <summary>
    /// Prints each message from the plug-in, with the text of those that carry UTF-16 text: 3 log,
    /// 7 custom icon, 12 banner link.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnDelivered(uint messageId, byte* data, uint size)
    {
        var text = messageId is 3 or 7 or 12 ? " " + new string((char*)data, 0, (int)(size / 2)) : "";
        Console.WriteLine($"<- {messageId} ({size} bytes){text}");
    }
}
