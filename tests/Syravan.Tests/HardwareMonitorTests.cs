/*
 * Runs HardwareMonitorCs against this machine through initialize, listing, reset and deinitialize.
 */
namespace Syravan.Tests;

public class HardwareMonitorTests
{
    [Fact]
    public void MonitorListsTheCpuWithLoadsAndRebuildsOnReset()
    {
        var monitor = new HardwareMonitorCs();
        monitor.initialize();
        var listed = monitor.GetHardwareList(false);
        Assert.Empty(Assert.Single(listed, hardware => hardware.type == "Cpu").sensors);

        // The pause lets CPU ticks pass, since each load is the busy share of the ticks between
        // two readings.
        Thread.Sleep(100);
        var cpu = Assert.Single(monitor.GetHardwareList(true), hardware => hardware.type == "Cpu");
        var loads = cpu.sensors.Where(sensor => sensor.type == "Load").ToArray();
        Assert.NotEmpty(loads);
        Assert.All(loads, sensor => Assert.InRange(sensor.value, 0f, 100f));

        monitor.reset();
        var rebuilt = monitor.GetHardwareList(false);
        // reset builds a new list object.
        Assert.NotSame(listed, rebuilt);
        Assert.Contains(rebuilt, hardware => hardware.type == "Cpu");

        monitor.deinitialize();
        // After deinitialize the monitor returns no list at all.
        Assert.Null(monitor.GetHardwareList(false));
    }
}
