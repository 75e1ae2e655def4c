/*
 * Keeps equalizer settings in two places: a JSON copy in a volatile registry value under the local
 * machine hive, and a fixed-size binary block in a named, paging-file-backed shared memory section
 * guarded by a named mutex. EqualizerSettings.Load and Save move whole records through the
 * registry and fall back to the Basic preset when nothing usable is stored.
 * EqualizerSettingsWriter creates the mutex, section and view once. Each Apply then validates a
 * record, packs it and copies it into the section under the mutex, bumping a generation counter
 * that other processes can watch. Dispose or the finalizer unmaps and closes everything.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace RenroTo;

/// <summary>
/// One peaking band: its centre frequency in Hz, its gain in dB and its Q.
/// </summary>
internal sealed record EqualizerBand(double Frequency, double GainDb, double Q);

/// <summary>
/// The whole equalizer state: a master switch, an overall gain in dB and the bands. It round-trips
/// through System.Text.Json by its positional constructor.
/// </summary>
internal sealed record EqualizerSettings(
    bool Enabled,
    double GainDb,
    EqualizerBand[] Bands)
{
    /// <summary>
    /// Save creates this key with RegistryOptions.Volatile, so the stored value lasts only until
    /// the system restarts.
    /// </summary>
    private const string RegistryPath = @"SYSTEM\_Volatile";
    private const string RegistryValueName = "LauncherEqualizerSettings";

    internal static EqualizerSettings Load()
    {
        // OpenSubKey returns null when the key is missing, which leads to the Basic branch below;
        // the key is opened read-only.
        using var key = Registry.LocalMachine.OpenSubKey(RegistryPath);
        // A missing value, a value that is not a string, or JSON that deserializes to null all
        // yield the Basic preset; malformed JSON still throws JsonException to the caller.
        return key?.GetValue(RegistryValueName) is string stored
            ? JsonSerializer.Deserialize<EqualizerSettings>(stored) ?? LauncherEqualizerPresets.Basic
            : LauncherEqualizerPresets.Basic;
    }

    internal void Save()
    {
        // CreateSubKey opens the key if it already exists and creates it as volatile otherwise.
        using var key = Registry.LocalMachine.CreateSubKey(RegistryPath, true, RegistryOptions.Volatile);
        // The whole record, bands included, is stored as one JSON string so Load can rebuild it in
        // one call.
        key.SetValue(RegistryValueName, JsonSerializer.Serialize(this), RegistryValueKind.String);
    }
}

/// <summary>
/// Built-in settings. Every enabled preset uses the same 13 centre frequencies from 10 Hz to 20 kHz
/// and one Q for all its bands. BassBoost, TrebleBoost, VocalBoost and SpeechBoost pair their
/// boosts with a negative overall gain; for example, BassBoost peaks at +8 dB at 83 Hz with -13 dB
/// overall.
/// </summary>
internal static class LauncherEqualizerPresets
{
    /// <summary>
    /// Disabled with no bands and zero gain, so Apply packs it into an all-zero snapshot.
    /// </summary>
    internal static EqualizerSettings Basic { get; } = new(
        false,
        0,
        []);

    /// <summary>
    /// Cuts everything except a +8 dB peak at 2 kHz, with a Q of 1.4, the highest of the presets.
    /// </summary>
    internal static EqualizerSettings Footsteps { get; } = new(
        true,
        0,
        [
            new EqualizerBand(10, -20, 1.4),
            new EqualizerBand(21, -19, 1.4),
            new EqualizerBand(42, -19, 1.4),
            new EqualizerBand(83, -20, 1.4),
            new EqualizerBand(166, -18, 1.4),
            new EqualizerBand(333, -15, 1.4),
            new EqualizerBand(577, -8, 1.4),
            new EqualizerBand(1000, -3, 1.4),
            new EqualizerBand(2000, 8, 1.4),
            new EqualizerBand(4000, -5, 1.4),
            new EqualizerBand(8000, -5, 1.4),
            new EqualizerBand(16000, -11, 1.4),
            new EqualizerBand(20000, -16, 1.4),
        ]);

    internal static EqualizerSettings BassBoost { get; } = new(
        true,
        -13,
        [
            new EqualizerBand(10, 0, 0.9),
            new EqualizerBand(21, 2, 0.9),
            new EqualizerBand(42, 6, 0.9),
            new EqualizerBand(83, 8, 0.9),
            new EqualizerBand(166, 4, 0.9),
            new EqualizerBand(333, 0, 0.9),
            new EqualizerBand(577, -2, 0.9),
            new EqualizerBand(1000, -2, 0.9),
            new EqualizerBand(2000, 0, 0.9),
            new EqualizerBand(4000, 0, 0.9),
            new EqualizerBand(8000, 0, 0.9),
            new EqualizerBand(16000, 0, 0.9),
            new EqualizerBand(20000, 0, 0.9),
        ]);

    internal static EqualizerSettings TrebleBoost { get; } = new(
        true,
        -12,
        [
            new EqualizerBand(10, 0, 0.7),
            new EqualizerBand(21, 0, 0.7),
            new EqualizerBand(42, 0, 0.7),
            new EqualizerBand(83, 0, 0.7),
            new EqualizerBand(166, 0, 0.7),
            new EqualizerBand(333, 0, 0.7),
            new EqualizerBand(577, 0, 0.7),
            new EqualizerBand(1000, 0, 0.7),
            new EqualizerBand(2000, 2, 0.7),
            new EqualizerBand(4000, 4, 0.7),
            new EqualizerBand(8000, 6, 0.7),
            new EqualizerBand(16000, 4, 0.7),
            new EqualizerBand(20000, 2, 0.7),
        ]);

    internal static EqualizerSettings VocalBoost { get; } = new(
        true,
        -10,
        [
            new EqualizerBand(10, -2, 1.0),
            new EqualizerBand(21, -2, 1.0),
            new EqualizerBand(42, -4, 1.0),
            new EqualizerBand(83, -4, 1.0),
            new EqualizerBand(166, -2, 1.0),
            new EqualizerBand(333, 0, 1.0),
            new EqualizerBand(577, 2, 1.0),
            new EqualizerBand(1000, 4, 1.0),
            new EqualizerBand(2000, 6, 1.0),
            new EqualizerBand(4000, 4, 1.0),
            new EqualizerBand(8000, 0, 1.0),
            new EqualizerBand(16000, -2, 1.0),
            new EqualizerBand(20000, -2, 1.0),
        ]);

    internal static EqualizerSettings SpeechBoost { get; } = new(
        true,
        -12.5,
        [
            new EqualizerBand(10, -8, 1.0),
            new EqualizerBand(21, -8, 1.0),
            new EqualizerBand(42, -8, 1.0),
            new EqualizerBand(83, -6, 1.0),
            new EqualizerBand(166, -4, 1.0),
            new EqualizerBand(333, -2, 1.0),
            new EqualizerBand(577, 2, 1.0),
            new EqualizerBand(1000, 6, 1.0),
            new EqualizerBand(2000, 8, 1.0),
            new EqualizerBand(4000, 4, 1.0),
            new EqualizerBand(8000, -2, 1.0),
            new EqualizerBand(16000, -6, 1.0),
            new EqualizerBand(20000, -6, 1.0),
        ]);

    /// <summary>
    /// Leaves everything below 1 kHz flat and rolls off above it, reaching -6 dB at 8 and 16 kHz,
    /// with no overall gain change.
    /// </summary>
    internal static EqualizerSettings Soft { get; } = new(
        true,
        0,
        [
            new EqualizerBand(10, 0, 0.7),
            new EqualizerBand(21, 0, 0.7),
            new EqualizerBand(42, 0, 0.7),
            new EqualizerBand(83, 0, 0.7),
            new EqualizerBand(166, 0, 0.7),
            new EqualizerBand(333, 0, 0.7),
            new EqualizerBand(577, 0, 0.7),
            new EqualizerBand(1000, -1, 0.7),
            new EqualizerBand(2000, -2, 0.7),
            new EqualizerBand(4000, -4, 0.7),
            new EqualizerBand(8000, -6, 0.7),
            new EqualizerBand(16000, -6, 0.7),
            new EqualizerBand(20000, -4, 0.7),
        ]);
}

/// <summary>
/// Publishes settings to other processes through shared memory. The section holds an Int64
/// generation at offset 0, then at offset 8 the packed snapshot: a UInt32 enabled flag, a UInt32
/// band count, a double overall gain, then MaxBands slots of three doubles (frequency, gain, Q).
/// All fields are little-endian.
/// </summary>
internal sealed class EqualizerSettingsWriter : IDisposable
{
    internal const int MaxBands = 32;
    /// <summary>
    /// 24 header bytes (8 generation, 4 flag, 4 count, 8 gain) plus 24 bytes per band slot: 24 + 32
    /// × 24 = 792 bytes.
    /// </summary>
    internal const int SharedSize = 24 + (MaxBands * 24);

    /// <summary>
    /// The Global\ prefix places both objects in the global namespace, so processes in any session
    /// can open them by these names.
    /// </summary>
    private const string MappingName = @"Global\RenroTo.Equalizer.Settings";
    private const string MutexName = @"Global\RenroTo.Equalizer.SettingsLock";

    private const uint Synchronize = 0x00100000;
    private const uint MutexModifyState = 0x0001;
    private const uint PageReadWrite = 0x04;
    private const uint FileMapWrite = 0x0002;
    private const uint FileMapRead = 0x0004;
    private const uint SddlRevision1 = 1;
    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint SePrivilegeEnabled = 0x00000002;
    private const string CreateGlobalPrivilegeName = "SeCreateGlobalPrivilege";

    /// <summary>
    /// Serialises Apply and Dispose within this process; the named mutex does the same across
    /// processes.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Native handles and the view address. A value of 0 means not created or already closed, which
    /// Close and the ObjectDisposedException check rely on.
    /// </summary>
    private nint mapping;
    private nint mutex;
    private nint view;

    internal EqualizerSettingsWriter(EqualizerSettings? initialSettings = null)
    {
        try
        {
            // Both descriptors are built from SDDL text and freed by their using blocks once the
            // objects exist; the section and the mutex each get their own descriptor.
            using var security = new SecurityDescriptor("D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GR;;;LS)(A;;GR;;;RC)");
            using var lockSecurity = new SecurityDescriptor("D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x00100001;;;LS)(A;;0x00100001;;;RC)");
            // SeCreateGlobalPrivilege is enabled only while the objects are being created.
            // Disposing it at the end of the try block restores the token's previous state.
            using var privilege = new GlobalMappingPrivilege();
            // Created first, not initially owned (flags 0), and opened with the synchronize and
            // modify-state rights that WaitForSingleObject and ReleaseMutex need. If the mutex
            // already exists under this name, the existing one is opened.
            mutex = CreateMutexExW(
                ref lockSecurity.Attributes,
                MutexName,
                0,
                Synchronize | MutexModifyState);
            if (mutex == 0)
            {
                throw new System.ComponentModel.Win32Exception();
            }

            // A handle of -1 backs the section with the paging file instead of a disk file. The
            // size fits in the low 32 bits, so the high part is 0. A new section starts
            // zero-filled, while an existing one with this name is opened with its contents
            // intact.
            mapping = CreateFileMappingW(
                new nint(-1),
                ref security.Attributes,
                PageReadWrite,
                0,
                checked((uint)SharedSize),
                MappingName);
            if (mapping == 0)
            {
                throw new System.ComponentModel.Win32Exception();
            }

            // Maps the whole section read-write from offset 0; Apply reads and writes through this
            // address.
            view = MapViewOfFile(
                mapping,
                FileMapRead | FileMapWrite,
                0,
                0,
                checked((nuint)SharedSize));
            if (view == 0)
            {
                throw new System.ComponentModel.Win32Exception();
            }

            // Publishing right away means readers see a generation other than 0 as soon as
            // construction succeeds.
            Apply(initialSettings ?? LauncherEqualizerPresets.Basic);
        }
        catch
        {
            // Releases whatever was created before the failure; Close skips handles that are still
            // 0.
            Close();
            throw;
        }
    }

    /// <summary>
    /// Covers writers that are never disposed; this path calls Close without taking gate.
    /// </summary>
    ~EqualizerSettingsWriter()
    {
        Close();
    }

    /// <summary>
    /// Validates, packs and publishes one record. Packing runs outside the lock, so an invalid
    /// record throws before the mutex is touched; only the compare and the copy run under gate and
    /// the mutex.
    /// </summary>
    internal void Apply(EqualizerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // More than MaxBands bands would not fit the fixed slots, and a non-finite overall gain is
        // rejected; per-band values are checked in the loop.
        if (settings.Bands.Length > MaxBands || !double.IsFinite(settings.GainDb))
        {
            throw new ArgumentOutOfRangeException(nameof(settings));
        }

        // Sized for every slot, so unused slots stay zero and the whole block can be compared and
        // copied in one piece. For example, with three bands, bytes 16..87 hold the bands and the
        // rest stay 0.
        var snapshot = new byte[16 + (MaxBands * 24)];
        BinaryPrimitives.WriteUInt32LittleEndian(snapshot, settings.Enabled ? 1u : 0u);
        BinaryPrimitives.WriteUInt32LittleEndian(snapshot.AsSpan(4), (uint)settings.Bands.Length);
        BinaryPrimitives.WriteDoubleLittleEndian(snapshot.AsSpan(8), settings.GainDb);
        for (var index = 0; index < settings.Bands.Length; index++)
        {
            var band = settings.Bands[index];
            // Frequency and Q must be finite and above zero; band gain only has to be finite, so
            // cuts and boosts of any size pass.
            if (!double.IsFinite(band.Frequency) || band.Frequency <= 0 ||
                !double.IsFinite(band.GainDb) || !double.IsFinite(band.Q) || band.Q <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(settings));
            }

            // Band i starts at 16 + 24i, so band 2 starts at byte 64; its frequency, gain and Q
            // sit 8 bytes apart.
            var offset = 16 + (index * 24);
            BinaryPrimitives.WriteDoubleLittleEndian(snapshot.AsSpan(offset), band.Frequency);
            BinaryPrimitives.WriteDoubleLittleEndian(snapshot.AsSpan(offset + 8), band.GainDb);
            BinaryPrimitives.WriteDoubleLittleEndian(snapshot.AsSpan(offset + 16), band.Q);
        }

        lock (gate)
        {
            // Checked under gate so Dispose cannot close the handles between this check and the
            // mutex use.
            ObjectDisposedException.ThrowIf(view == 0, this);
            // Waits up to 1000 ms. WAIT_OBJECT_0 (0) and WAIT_ABANDONED (128) both mean this
            // thread now owns the mutex. WAIT_TIMEOUT (258) becomes a TimeoutException, and any
            // other result becomes a Win32Exception from the last error.
            var wait = WaitForSingleObject(mutex, 1000);
            if (wait is not 0 and not 128)
            {
                var exception = wait == 258
                    ? new TimeoutException("EQ settings are busy.")
                    : (Exception)new System.ComponentModel.Win32Exception();
                throw exception;
            }
            try
            {
                var currentGeneration = Marshal.ReadInt64(view);
                var currentSettings = new byte[snapshot.Length];
                Marshal.Copy(view + 8, currentSettings, 0, currentSettings.Length);
                // Skips a write that would change nothing, but only after a normal acquire and
                // once something has been published. A fresh section is all zeros, which equals
                // the Basic snapshot, so without the generation check the first publish would be
                // dropped and the generation would stay 0. After an abandoned wait the block is
                // always rewritten.
                if (wait == 0 && currentGeneration != 0 && currentSettings.AsSpan().SequenceEqual(snapshot))
                {
                    return;
                }
                // The settings are copied before the generation is bumped, both while the mutex is
                // held.
                Marshal.Copy(snapshot, 0, view + 8, snapshot.Length);
                // Wraps from long.MaxValue to 1, never to 0, so 0 keeps meaning nothing was
                // published; in the normal case, 5 becomes 6.
                Marshal.WriteInt64(view, currentGeneration == long.MaxValue ? 1 : currentGeneration + 1);
            }
            finally
            {
                ReleaseMutex(mutex);
            }
        }
    }

    /// <summary>
    /// A second call finds view at 0 and returns. Taking gate keeps the handles open while an Apply
    /// is running.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (view == 0)
            {
                return;
            }
            Close();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Unmaps the view before closing the mapping handle, then resets all fields to 0 so repeated
    /// calls do nothing.
    /// </summary>
    private void Close()
    {
        if (view != 0)
        {
            UnmapViewOfFile(view);
        }
        if (mapping != 0)
        {
            CloseHandle(mapping);
        }
        if (mutex != 0)
        {
            CloseHandle(mutex);
        }
        view = mapping = mutex = 0;
    }

    /// <summary>
    /// Owns a native security descriptor parsed from SDDL and the SECURITY_ATTRIBUTES that point at
    /// it; the descriptor must stay alive through every call that takes Attributes by ref.
    /// </summary>
    private sealed class SecurityDescriptor : IDisposable
    {
        /// <summary>
        /// A field rather than a property, so callers can pass it by ref to the create functions.
        /// </summary>
        internal SecurityAttributes Attributes;

        internal SecurityDescriptor(string sddl)
        {
            if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(
                sddl,
                SddlRevision1,
                out var descriptor,
                out var size))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            Attributes = new SecurityAttributes
            {
                Length = Marshal.SizeOf<SecurityAttributes>(),
                Descriptor = descriptor,
            };
        }

        public void Dispose()
        {
            // The converter allocates the descriptor with LocalAlloc, so LocalFree releases it.
            LocalFree(Attributes.Descriptor);
        }
    }

    /// <summary>
    /// Enables SeCreateGlobalPrivilege on the process token for the lifetime of this object and
    /// restores the earlier state on Dispose.
    /// </summary>
    private sealed class GlobalMappingPrivilege : IDisposable
    {
        private nint token;
        private TokenPrivileges previous;

        internal GlobalMappingPrivilege()
        {
            if (!OpenProcessToken(
                GetCurrentProcess(),
                TokenAdjustPrivileges | TokenQuery,
                out token))
            {
                throw new System.ComponentModel.Win32Exception();
            }
            if (!LookupPrivilegeValueW(
                    null,
                    CreateGlobalPrivilegeName,
                    out var privilege))
            {
                var lookupError = Marshal.GetLastWin32Error();
                CloseHandle(token);
                token = 0;
                throw new System.ComponentModel.Win32Exception(lookupError);
            }
            var state = new TokenPrivileges
            {
                Count = 1,
                Luid = privilege,
                Attributes = SePrivilegeEnabled,
            };
            // AdjustTokenPrivileges can return true without assigning the privilege, reporting
            // ERROR_NOT_ALL_ASSIGNED through the last error, so a nonzero last error also counts
            // as failure. The prior state lands in previous for Dispose.
            if (!AdjustTokenPrivileges(
                    token,
                    false,
                    ref state,
                    Marshal.SizeOf<TokenPrivileges>(),
                    out previous,
                    out _) ||
                Marshal.GetLastWin32Error() != 0)
            {
                var error = Marshal.GetLastWin32Error();
                CloseHandle(token);
                token = 0;
                throw new System.ComponentModel.Win32Exception(error);
            }
        }

        public void Dispose()
        {
            if (token == 0)
            {
                return;
            }
            // Passes back the state captured by the constructor, with zero size and null outputs
            // because the replaced state is not needed.
            RestoreTokenPrivileges(
                token,
                false,
                ref previous,
                0,
                0,
                0);
            CloseHandle(token);
            token = 0;
        }
    }

    /// <summary>
    /// Mirrors SECURITY_ATTRIBUTES. Inherit stays 0, so the created handles are not inheritable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        internal int Length;
        internal nint Descriptor;
        internal int Inherit;
    }

    /// <summary>
    /// Pack = 4 keeps Luid at offset 4, matching TOKEN_PRIVILEGES with a single LUID_AND_ATTRIBUTES
    /// entry (16 bytes); default packing would move it to offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        internal uint Count;
        internal long Luid;
        internal uint Attributes;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
        string text, uint revision, out nint descriptor, out uint size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
        nint process, uint access, out nint token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValueW(
        string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(
        nint token,
        bool disableAll,
        ref TokenPrivileges state,
        int size,
        out TokenPrivileges previous,
        out uint required);

    /// <summary>
    /// Binds the same native function as AdjustTokenPrivileges, but with pointer parameters so
    /// Dispose can pass null for the outputs.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
    private static extern bool RestoreTokenPrivileges(
        nint token,
        bool disableAll,
        ref TokenPrivileges state,
        int size,
        nint previous,
        nint required);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateFileMappingW(
        nint file,
        ref SecurityAttributes security,
        uint protection,
        uint high,
        uint low,
        string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateMutexExW(
        ref SecurityAttributes security,
        string name,
        uint flags,
        uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint MapViewOfFile(
        nint mapping, uint access, uint high, uint low, nuint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint handle, uint timeout);

    [DllImport("kernel32.dll")]
    private static extern bool ReleaseMutex(nint handle);

    [DllImport("kernel32.dll")]
    private static extern bool UnmapViewOfFile(nint address);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);
}
