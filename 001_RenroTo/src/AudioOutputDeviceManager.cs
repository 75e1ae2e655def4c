using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Media;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace RenroTo;

internal sealed record AudioOutputDevice(string Id, string Name);

/// <summary>
/// One audio session of the mixer; Volume is from 0 to 1.
/// </summary>
internal sealed record MixerChannel(string Id, string Name, bool SystemSounds, ImageSource? Icon, float Volume, bool Muted);

/// <summary>
/// The default output device and its sessions at one revision. An empty DeviceId means there is
/// no output device, or with Failed that it could not be reached.
/// </summary>
internal sealed record MixerSnapshot(string DeviceId, string DeviceName, float Volume, bool Muted, long Revision, bool Failed, MixerChannel[] Channels)
{
    internal bool SameAs(MixerSnapshot other) => this with { Channels = other.Channels } == other && Channels.SequenceEqual(other.Channels);
}

/// <summary>
/// The Windows audio output devices (render endpoints), through Core Audio.
/// </summary>
internal static class AudioOutputDeviceManager
{
    /// <summary>
    /// The active output devices, and the default one's id (empty when there is none).
    /// </summary>
    public static IReadOnlyList<AudioOutputDevice> GetDevices(out string defaultDevice)
    {
        using var enumerator = new MMDeviceEnumerator();
        defaultDevice = string.Empty;
        if (enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
        {
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            defaultDevice = device.ID;
        }
        var devices = new List<AudioOutputDevice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device) devices.Add(new AudioOutputDevice(device.ID, device.FriendlyName));
        }
        return devices;
    }

    /// <summary>
    /// Calls changed when an output device is added or removed, changes state, or becomes the
    /// default, until the result is disposed.
    /// </summary>
    public static IDisposable WatchChanges(Action changed) => new Watcher(changed);

    private sealed class Watcher : IMMNotificationClient, IDisposable
    {
        private readonly MMDeviceEnumerator enumerator = new();
        private readonly Action changed;
        private int disposed;

        public Watcher(Action changed)
        {
            this.changed = changed;
            try
            {
                Marshal.ThrowExceptionForHR(enumerator.RegisterEndpointNotificationCallback(this));
            }
            catch
            {
                enumerator.Dispose();
                throw;
            }
        }

        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => changed();
        public void OnDeviceAdded(string pwstrDeviceId) => changed();
        public void OnDeviceRemoved(string deviceId) => changed();

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            if (flow == DataFlow.Render) changed();
        }

        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            enumerator.UnregisterEndpointNotificationCallback(this);
            enumerator.Dispose();
        }
    }

    /// <summary>
    /// Follows the default output device and its sessions on a worker thread, and sends a snapshot
    /// whenever what it shows changes: at once after a volume change or a device change, and
    /// otherwise at least twice a second. A device that cannot be reached gives a Failed snapshot
    /// and is tried again.
    /// </summary>
    internal sealed class Mixer : IDisposable
    {
        private readonly Action<MixerSnapshot> changed;
        private readonly Action<string> log;
        private readonly object gate = new();
        private readonly List<(string DeviceId, string Id, float? Volume, bool? Muted)> changes = [];
        private readonly Dictionary<string, (string Name, ImageSource? Icon)> sessionInfo = new(StringComparer.Ordinal);
        private readonly AutoResetEvent wake = new(false);
        private readonly ManualResetEvent stop = new(false);
        private readonly Thread worker;
        private long revision;

        public Mixer(Action<MixerSnapshot> changed, Action<string> log)
        {
            this.changed = changed;
            this.log = log;
            worker = new Thread(Run) { IsBackground = true, Name = "RenroTo volume mixer" };
            worker.SetApartmentState(ApartmentState.MTA);
            worker.Start();
        }

        /// <summary>
        /// Sets the master volume (empty id) or a session's volume and mute on the device that
        /// deviceId names, if it is still the current one. Returns the revision of this change:
        /// the first snapshot that carries it or a later one shows the change.
        /// </summary>
        public long ChangeVolume(string deviceId, string id, float? volume, bool? muted)
        {
            long current;
            lock (gate)
            {
                current = ++revision;
                changes.Add((deviceId, id, volume, muted));
            }
            wake.Set();
            return current;
        }

        public void Dispose()
        {
            stop.Set();
            worker.Join();
            wake.Dispose();
            stop.Dispose();
        }

        private void Run()
        {
            IDisposable? watcher = null;
            try
            {
                watcher = WatchChanges(() => wake.Set());
            }
            catch (Exception error)
            {
                log($"Volume mixer device notifications failed. {error.Message}");
            }
            using var enumerator = new MMDeviceEnumerator();
            MixerSnapshot? last = null;
            string? lastError = null;
            do
            {
                var wait = 500;
                MixerSnapshot snapshot;
                try
                {
                    snapshot = Take(enumerator);
                    lastError = null;
                }
                catch (Exception error)
                {
                    // Logged once for as long as the same failure repeats.
                    if (error.Message != lastError) log($"Volume mixer failed to reach the output device. {error.Message}");
                    lastError = error.Message;
                    snapshot = new(string.Empty, string.Empty, 0, false, Interlocked.Read(ref revision), true, []);
                    wait = 2000;
                }
                if (last is null || !last.SameAs(snapshot)) changed(snapshot);
                last = snapshot;
                WaitHandle.WaitAny([stop, wake], wait);
            }
            while (!stop.WaitOne(0));
            watcher?.Dispose();
        }

        /// <summary>
        /// Applies the changes asked for so far, then reads the device at the revision they reach.
        /// </summary>
        private MixerSnapshot Take(MMDeviceEnumerator enumerator)
        {
            (string DeviceId, string Id, float? Volume, bool? Muted)[] pending;
            long current;
            lock (gate)
            {
                pending = [.. changes];
                changes.Clear();
                current = revision;
            }
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                return new(string.Empty, string.Empty, 0, false, current, false, []);

            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var master = device.AudioEndpointVolume;
            var manager = device.AudioSessionManager;
            manager.RefreshSessions();
            var sessions = manager.Sessions;
            foreach (var change in pending.Where(change => change.DeviceId == device.ID))
            {
                if (change.Id.Length == 0)
                {
                    if (change.Volume is float level) master.MasterVolumeLevelScalar = level;
                    if (change.Muted is bool mute) master.Mute = mute;
                    continue;
                }
                for (var index = 0; index < sessions.Count; index++)
                {
                    var session = sessions[index];
                    if (session.GetSessionInstanceIdentifier != change.Id) continue;
                    if (change.Volume is float level) session.SimpleAudioVolume.Volume = level;
                    if (change.Muted is bool mute) session.SimpleAudioVolume.Mute = mute;
                }
            }

            var channels = new List<MixerChannel>();
            for (var index = 0; index < sessions.Count; index++)
            {
                var session = sessions[index];
                if (session.State == AudioSessionState.AudioSessionStateExpired) continue;
                var id = session.GetSessionInstanceIdentifier;
                if (!sessionInfo.TryGetValue(id, out var info)) sessionInfo[id] = info = Describe(session);
                var volume = session.SimpleAudioVolume;
                channels.Add(new MixerChannel(id, info.Name, session.IsSystemSoundsSession, info.Icon, volume.Volume, volume.Mute));
            }
            return new(device.ID, device.FriendlyName, master.MasterVolumeLevelScalar, master.Mute, current, false, [.. channels]);
        }

        /// <summary>
        /// A session's name (its own, else its program's description or process name) and its
        /// program's icon.
        /// </summary>
        private static (string Name, ImageSource? Icon) Describe(AudioSessionControl session)
        {
            var name = session.DisplayName is { Length: > 0 } display && !display.StartsWith('@') ? display : string.Empty;
            if (session.IsSystemSoundsSession) return (name, null);
            try
            {
                using var process = Process.GetProcessById((int)session.GetProcessID);
                var module = process.MainModule;
                if (name.Length == 0) name = module?.FileVersionInfo.FileDescription is { Length: > 0 } description ? description : process.ProcessName;
                return (name, module is null ? null : CustomIconLoader.LoadIcon(module.FileName, out _));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return (name, null);
            }
        }
    }
}
