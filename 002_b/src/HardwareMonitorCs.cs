/*
 * Wraps a LibreHardwareMonitor Computer with CPU and GPU monitoring enabled and hands out a list
 * of hardware snapshots made of plain strings and floats. initialize opens the computer and builds
 * the list. GetHardwareList rebuilds the list after hardware was added or removed or after reset
 * was called. With refresh true, it also updates each device and copies its current sensor
 * readings. After deinitialize, GetHardwareList returns null until initialize runs again.
 * HardwareMonitorGlobal holds one shared instance in a static field.
 */
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Gpu;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Exposes APIs from libre hardware monitor to C++/CLI
/// </summary>
public class HardwareMonitorCs
{

    /// <summary>
    /// Stores a SnapShot of a piece of hardware
    /// </summary>
    public class Hardware
    {
        public string deviceId;
        /// <summary>
        /// Keeps the live device so that GetHardwareList can call Update and read its Sensors
        /// later.
        /// </summary>
        public IHardware _hardware;
        public string identifier;
        public string name;
        public Sensor[] sensors;
        public string type;
    }

    /// <summary>
    /// Stores a SnapShot of a sensor on a piece of hardware
    /// </summary>
    public class Sensor
    {
        public string name;
        public string type;
        public float value;
    }
    Computer computer;
    List<Hardware> hardwares;
    /// <summary>
    /// Marked volatile so that a value set by the add and remove event handlers is seen by the code
    /// that reads it in GetHardwareList.
    /// </summary>
    volatile bool isHardwareChanged;

    void onHardwareAdded(IHardware hardware)
    {
        this.isHardwareChanged = true;
    }

    void onHardwareRemoved(IHardware hardware)
    {
        this.isHardwareChanged = true;
    }

    void refreshHardwares()
    {
        // Cleared before enumerating, so a device change raised during the rebuild leaves the flag
        // set and triggers another rebuild on the next call.
        this.isHardwareChanged = false;

        List<Hardware> hardwares = new List<Hardware>(64);

        foreach (IHardware hardware in this.computer.Hardware)
        {
            Hardware hardwareSnapShot = new Hardware();
            // deviceId is filled in only for GenericGpu devices with a non-null DeviceId. Every
            // other device gets an empty string, never null.
            if (hardware is GenericGpu genericGpu && genericGpu.DeviceId != null)
            {
                hardwareSnapShot.deviceId = genericGpu.DeviceId;
            }
            else
            {
                hardwareSnapShot.deviceId = "";
            }
            if (hardware.Identifier == null)
            {
                hardwareSnapShot.identifier = "";
            }
            else
            {
                hardwareSnapShot.identifier = hardware.Identifier.ToString();
            }
            hardwareSnapShot.name = hardware.Name;
            hardwareSnapShot._hardware = hardware;
            // Starts empty and is filled only by a later GetHardwareList call with refresh true.
            hardwareSnapShot.sensors = new Sensor[0];
            hardwareSnapShot.type = hardware.HardwareType.ToString();
            hardwares.Add(hardwareSnapShot);
        }

        // Assigned only after the new list is complete, replacing the previous list object.
        this.hardwares = hardwares;
    }

    public void initialize()
    {
        computer = new Computer();
        computer.IsCpuEnabled = true;
        computer.IsGpuEnabled = true;
        computer.HardwareAdded += onHardwareAdded;
        computer.HardwareRemoved += onHardwareRemoved;
        computer.Open();
        refreshHardwares();
    }

    public void deinitialize()
    {
        if (computer is not null)
        {
            computer.HardwareAdded -= onHardwareAdded;
            computer.HardwareRemoved -= onHardwareRemoved;
            computer.Close();
            computer = null;
        }
        hardwares = null;
    }

    public List<Hardware> GetHardwareList([MarshalAs(UnmanagedType.U1)] bool refresh)
    {
        if (this.computer is null)
        {
            return null;
        }
        if (this.isHardwareChanged)
        {
            // The Computer is reset before the list is rebuilt from its Hardware collection.
            this.computer.Reset();
            refreshHardwares();
        }
        if (refresh)
        {
            foreach (Hardware hardwareSnapShot in hardwares)
            {
                // A failed Update is ignored, and the sensors are still copied with whatever
                // values they already hold.
                try
                {
                    hardwareSnapShot._hardware.Update();
                }
                catch (Exception)
                {// Eat the exception
                }
                // A new array replaces the old one on the same snapshot object, which callers may
                // still be holding.
                Sensor[] sensors = new Sensor[hardwareSnapShot._hardware.Sensors.Length];
                for (int j = 0; j < hardwareSnapShot._hardware.Sensors.Length; ++j)
                {
                    ISensor sensor = hardwareSnapShot._hardware.Sensors[j];
                    Sensor sensorSnapShot = new Sensor();
                    sensorSnapShot.name = sensor.Name;
                    sensorSnapShot.type = sensor.SensorType.ToString();
                    // A sensor with no reading reports 0, so a null Value looks the same as a real
                    // zero.
                    sensorSnapShot.value = sensor.Value is not null ? (float)sensor.Value : 0;
                    sensors[j] = sensorSnapShot;
                }
                hardwareSnapShot.sensors = sensors;
            }
        }
        GC.KeepAlive(this);
        return this.hardwares;
    }

    public void reset()
    {
        // Only raises the flag. The rebuild happens on the next GetHardwareList call.
        this.isHardwareChanged = true;
    }
}



/// <summary>
/// A singleton class that stores a global version of HardwareMonitorCs
/// for C++/CLI to call
/// </summary>
public class HardwareMonitorGlobal
{
    public static HardwareMonitorCs hardwareMonitor;
}
