/*
 * Installs an audio processing object DLL, registers it, and attaches it to or detaches it from
 * render endpoints by editing HKLM registry values, restarting the Windows audio service tree when
 * needed. Every operation runs inside Locked, which tries a named global mutex once and fails at
 * once if another process holds it. Attach writes and flushes a backup key under BackupRoot,
 * marked Prepared=1, before it edits the endpoint's FxProperties. Detach uses that backup to put
 * values back and deletes it only as its last step. Values pass through Read and Write as a raw
 * type plus bytes, so they can be restored and compared byte for byte. A persisted RestartPending
 * flag records that an audio restart is still owed.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace RenroTo;

/// Registry and service changes for the EQ APO installer. A global mutex serializes
/// writers across launcher processes. Original effect values stay under HKLM\SOFTWARE\Syravan
/// until restore succeeds.
internal sealed partial class LauncherApoSetup : IDisposable
{
    /// <summary>
    /// RenderRoot has one subkey per render endpoint, named by the normalized GUID. BackupRoot
    /// mirrors it with one subkey per endpoint this class has attached to.
    /// </summary>
    internal const string Clsid = "{FFEBB0E2-ABDE-4741-9225-01F197CE980F}", RenderRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render", BackupRoot = @"SOFTWARE\Syravan\LauncherApo\Devices";
    /// <summary>
    /// Each value name is a property-key GUID, a comma and an index. SingleMfxName holds a single
    /// string selector and MfxName a multi-string list. Attach and Detach fold the single selector
    /// into the list.
    /// </summary>
    private const string FxPrefix = "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},", SingleMfxName = FxPrefix + "6", MfxName = FxPrefix + "14", ProcessingModesName = "{d3993a3f-99c2-4402-b5ec-a92a0367664b},6", DefaultProcessingMode = "{C18E2F7E-933D-4965-B7D1-1EEF228D2AF3}", AssociationName = FxPrefix + "0", AnyAssociation = "{00000000-0000-0000-0000-000000000000}";
    /// <summary>
    /// Lets a handle read and set values on FxProperties without the right to create or delete
    /// subkeys.
    /// </summary>
    private const RegistryRights ValueWrite = RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions;
    private const string SetupRoot = @"SOFTWARE\Syravan\LauncherApo";

    private readonly RegistryKey root;
    private readonly Action<string>? log;

    /// <summary>
    /// Uses the 64-bit registry view, so the MMDevices keys are the native ones even from a 32-bit
    /// process.
    /// </summary>
    internal LauncherApoSetup(Action<string>? log = null) : this(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), log) { }
    /// <summary>
    /// The instance takes ownership of the key; Dispose disposes it.
    /// </summary>
    internal LauncherApoSetup(RegistryKey ownedRoot, Action<string>? log = null)
    {
        root = ownedRoot;
        this.log = log;
    }
    internal void RegisterDll(string dllPath) => Locked(() => { CallRegistration(dllPath, true); log?.Invoke($"EQ APO registered. (path={dllPath})"); });

    /// <summary>
    /// Returns the target path in every successful case, whether or not a copy was needed. If the
    /// source and target SHA-256 hashes match, nothing is written and RestartPending is left
    /// untouched.
    /// </summary>
    internal string PrepareDll(string directory, string? systemDirectory = null)
    {
        var source = Path.Combine(directory, "RenroToApo.dll");
        var target = Path.Combine(systemDirectory ?? Environment.SystemDirectory, "RenroToApo.dll");
        Locked(() =>
        {
            using (var input = File.OpenRead(source))
            {
                var sourceHash = SHA256.HashData(input);
                if (File.Exists(target))
                {
                    using var existing = File.OpenRead(target);
                    if (sourceHash.SequenceEqual(SHA256.HashData(existing))) return;
                }
            }
            // Set before any file change, so an interrupted copy or restart leaves the flag
            // persisted.
            RestartPending = true;
            // A first install copies without restarting audio, and RestartPending stays true.
            if (!File.Exists(target))
            {
                CopyDll(source, target);
                log?.Invoke($"EQ APO DLL installed. (source={source}, path={target})");
                return;
            }
            // Overwriting an existing copy happens inside RestartAudio's callback, after the audio
            // service tree has stopped and before it is restored.
            RestartAudio(() =>
            {
                CopyDll(source, target);
                log?.Invoke($"EQ APO DLL updated. (source={source}, path={target})");
            });
            // Cleared only when RestartAudio returns without throwing. On failure the flag stays
            // set.
            RestartPending = false; log?.Invoke("EQ audio services restored after DLL update.");
        });
        return target;
    }

    /// Copies the APO DLL over the system folder's copy.
    private static void CopyDll(string source, string target) => File.Copy(source, target, overwrite: true);

    /// Persisted flag marking that registry or DLL changes still need an audio restart.
    internal bool RestartPending
    {
        get
        {
            // A missing key or a value that is not a DWORD reads as false.
            using var key = root.OpenSubKey(SetupRoot);
            return key?.GetValue("RestartPending") is int value && value != 0;
        }
        set
        {
            // Flush makes the flag durable before the caller goes on with the change it guards.
            using var key = Create(SetupRoot);
            key.SetValue("RestartPending", value ? 1 : 0);
            key.Flush();
        }
    }

    /// <summary>
    /// Refuses to unregister while any endpoint's FxProperties string or multi-string value still
    /// contains Clsid. This check and the unregister call run under one lock, so no attach can slip
    /// in between.
    /// </summary>
    internal void UnregisterDll(string dllPath) => LogOperation("unregister", $"path={dllPath}", () => Locked(() =>
    {
        using (var devices = root.OpenSubKey(RenderRoot))
        {
            if (devices is not null) foreach (var device in devices.GetSubKeyNames())
            using (var properties = devices.OpenSubKey(device + @"\FxProperties"))
            {
                if (properties is null) continue;
                foreach (var id in properties.GetValueNames())
                {
                    var value = Read(properties, id);
                    // A case-insensitive search over the whole UTF-16 text finds the CLSID in any
                    // element of a multi-string, because the null separators do not break the
                    // substring.
                    if (value?.Type is 1 or 7 && Encoding.Unicode.GetString(value.Bytes).Contains(Clsid, StringComparison.OrdinalIgnoreCase))
                        throw new Win32Exception(170, "Detach SYRAVAN APO from output devices before unregistering it.");
                }
            }
            CallRegistration(dllPath, false);
        }
    }));

    /// <summary>
    /// Returns true only when Attach changed some registry value. A repeat call on a fully attached
    /// endpoint returns false.
    /// </summary>
    internal bool AttachDevice(string endpointId)
    {
        var changed = false;
        Locked(() =>
        {
            // Both registration keys must exist before any endpoint is touched. The handles are
            // opened only to test for them and are disposed at once.
            using (root.OpenSubKey($@"SOFTWARE\Classes\CLSID\{Clsid}\InprocServer32") ?? throw new Win32Exception(2, "Register the APO DLL first."))
            using (root.OpenSubKey($@"SOFTWARE\Classes\AudioEngine\AudioProcessingObjects\{Clsid}") ?? throw new Win32Exception(2, "Register the APO DLL first."))
                changed = Attach(NormalizeId(endpointId));
        });
        return changed;
    }
    /// Removes the APO from one endpoint and restores its recorded values.
    internal void DetachDevice(string endpointId) => LogOperation("detach", $"device={endpointId}", () => Locked(() => Detach(NormalizeId(endpointId))));
    /// <summary>
    /// Logs the failure with its HRESULT and rethrows with "throw;", so callers still see the
    /// original exception and stack.
    /// </summary>
    private void LogOperation(string operation, string target, Action action)
    {
        try { action(); }
        catch (Exception error)
        {
            log?.Invoke($"EQ APO {operation} failed. ({target}, error=0x{error.HResult:X8}) {error.Message}");
            throw;
        }
        log?.Invoke($"EQ APO {operation} completed. ({target})");
    }
    /// <summary>
    /// Falls into one of three cases: an existing valid backup only tops up the composite list and
    /// processing modes; a stale or unusable backup is rolled back and attach restarts; no backup
    /// means a fresh install with backup first.
    /// </summary>
    private bool Attach(string guid)
    {
        var device = $@"{RenderRoot}\{guid}";
        var fxPath = device + @"\FxProperties";
        var backup = BackupRoot + @"\" + guid;
        using (var deviceKey = root.OpenSubKey(device) ?? throw new Win32Exception(2))
        {
            // Only endpoints whose DeviceState DWORD is exactly 1 are accepted. A missing value
            // reads 0 and is rejected.
            if (Dword(deviceKey, "DeviceState") != 1) throw new Win32Exception(1167);
            using var fx = root.OpenSubKey(fxPath, RegistryKeyPermissionCheck.ReadWriteSubTree, ValueWrite);
            // A nonzero value under that property key stops the attach. A missing key or value
            // reads 0 and passes.
            if (fx is not null && Dword(fx, "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5") != 0)
                throw new Win32Exception(50, "Audio enhancements are disabled.");

            var repair = false;
            using (var state = root.OpenSubKey(backup))
                if (state is not null)
                {
                    // A backup not marked Prepared was left partly written, so attach refuses
                    // rather than overwrite it.
                    if (Dword(state, "Prepared") != 1) throw new Win32Exception(170, "An APO restore backup is pending.");
                    if (Read(state, "InstalledMfx") is not null && fx is not null && ReadEffects(fx).Any(IsSyravan))
                    {
                        var moved = MoveMfxToComposite(fx);
                        // Uses the non-short-circuit "|" so EnsureProcessingModes runs even when
                        // the list was moved.
                        return EnsureProcessingModes(fx, backup) | moved;
                    }
                    repair = true;
                }
            // A backup exists but the APO is not listed, or no InstalledMfx was recorded. Detach
            // restores from it, or the orphan backup is simply deleted when FxProperties is gone.
            // The recursive Attach then finds no backup and takes the fresh path.
            if (repair)
            {
                // Releases this handle before Detach opens its own. The later using-dispose of the
                // same object is harmless.
                fx?.Dispose();
                if (fx is null) root.DeleteSubKey(backup);
                else Detach(guid);
                return Attach(guid);
            }

            var effects = fx is null ? [] : ReadEffects(fx);
            // The APO is listed with no backup to undo it, so a blind attach is refused.
            if (effects.Any(IsSyravan)) throw new Win32Exception(183);
            var original = fx is null ? null : Read(fx, AssociationName);
            effects.Add(Clsid);
            try
            {
                // Everything Detach needs is recorded first, with Prepared written last and then
                // flushed. For example, with no association value, AddedAssociation=1 and
                // OriginalAssociation is absent, so Detach later deletes the association by
                // writing null. A failed backup write deletes the partial key.
                using var backupKey = Create(backup);
                backupKey.SetValue("FxKeyExisted", fx is null ? 0 : 1);
                Write(backupKey, "OriginalAssociation", original);
                backupKey.SetValue("AddedAssociation", original is null ? 1 : 0);
                Write(backupKey, "InstalledMfx", MultiString(effects));
                backupKey.SetValue("Prepared", 1);
                backupKey.Flush();
            }
            catch { root.DeleteSubKey(backup, false); throw; }
            try
            {
                RestartPending = true;
                using var write = Create(fxPath);
                // An association is written only when none existed, leaving an existing one in
                // place.
                if (original is null) Write(write, AssociationName, StringValue(AnyAssociation));
                Write(write, MfxName, MultiString(effects));
                // ReadEffects already merged the single selector into effects, so deleting it
                // loses no entry.
                write.DeleteValue(SingleMfxName, false);
                EnsureProcessingModes(write, backup);
            }
            catch (Exception writeError)
            {
                // Rolls back through the same backup. If the rollback also fails, both errors are
                // thrown together and the backup is kept, because Detach deletes it only at the
                // end.
                try { Detach(guid); }
                catch (Exception rollback) { throw new AggregateException("APO rollback is pending; the original backup was retained.", writeError, rollback); }
                throw;
            }
            return true;
        }
    }
    /// <summary>
    /// Turns a single selector into the composite list. With SingleMfxName "{A}" and no MfxName,
    /// MfxName becomes ["{A}"] and the single value is deleted. Returns false without writing when
    /// there is no single value.
    /// </summary>
    private bool MoveMfxToComposite(RegistryKey fx)
    {
        if (Read(fx, SingleMfxName) is null) return false; RestartPending = true;
        Write(fx, MfxName, MultiString(ReadEffects(fx))); fx.DeleteValue(SingleMfxName, false);
        return true;
    }

    /// Adds the supported processing modes, backing up the original list first.
    private bool EnsureProcessingModes(RegistryKey fx, string backupPath)
    {
        var original = Read(fx, ProcessingModesName);
        // Throws if an existing value is not a multi-string. Matching is case-insensitive.
        var modes = original is null ? [] : AsMultiString(original);
        var count = modes.Count;
        foreach (var mode in ProcessingModes) if (!modes.Contains(mode, StringComparer.OrdinalIgnoreCase)) modes.Add(mode);
        // If every supported mode is present, neither the backup nor the endpoint is written. For
        // example, a list holding only DefaultProcessingMode grows from 1 to 4 entries and is
        // written.
        if (modes.Count == count) return false;
        var installed = MultiString(modes);
        using var backup = Create(backupPath);
        // The backup is flushed before the endpoint value changes, so a crash between the two
        // still leaves the original recoverable.
        Write(backup, "OriginalProcessingModes", original); Write(backup, "InstalledProcessingModes", installed); backup.Flush();
        RestartPending = true;
        Write(fx, ProcessingModesName, installed);
        return true;
    }

    private void Detach(string guid)
    {
        var backup = BackupRoot + @"\" + guid;
        var fxPath = RenderRoot + @"\" + guid + @"\FxProperties";
        var removeFxKey = false;
        using (var backupKey = root.OpenSubKey(backup) ?? throw new Win32Exception(2))
        {
            // A backup without Prepared=1 was never completed and cannot be trusted for restore.
            if (Dword(backupKey, "Prepared") != 1) throw new Win32Exception(13);
            using var fx = root.OpenSubKey(fxPath, RegistryKeyPermissionCheck.ReadWriteSubTree, ValueWrite);
            var fxKeyExisted = Dword(backupKey, "FxKeyExisted") != 0;
            if (fx is null)
            {
                // A missing FxProperties key is acceptable only if Attach created it, because then
                // there is nothing to restore.
                if (fxKeyExisted) throw new Win32Exception(2);
            }
            else
            {
                // Backups with InstalledMfx take the composite path. Others are handled through
                // the OriginalEfx and InstalledEfx values.
                var recordedComposite = Read(backupKey, "InstalledMfx") is not null; var mediaCompositeInstalled = false; RestartPending = true;
                if (recordedComposite)
                {
                    MoveMfxToComposite(fx); var value = Read(fx, MfxName); var list = value is null ? [] : AsMultiString(value);
                    // Removes only Clsid entries. If the list becomes empty, writing null deletes
                    // the value. When other effects remain, mediaCompositeInstalled keeps the
                    // association and processing modes in place for them.
                    if (list.RemoveAll(IsSyravan) != 0) Write(fx, MfxName, list.Count == 0 ? null : MultiString(list));
                    mediaCompositeInstalled = list.Count != 0;
                }
                else
                {
                    const string efx = FxPrefix + "15"; var current = Read(fx, efx); var originalEfx = Read(backupKey, "OriginalEfx");
                    // Restores the original value only if the current one is byte-identical to
                    // what was installed. Otherwise it strips just Clsid from the list and keeps
                    // any later edits.
                    if (Same(current, Read(backupKey, "InstalledEfx"))) Write(fx, efx, originalEfx);
                    else if (!Same(current, originalEfx) && current is not null) { var list = AsMultiString(current); if (list.RemoveAll(IsSyravan) != 0) Write(fx, efx, MultiString(list)); }
                }
                var association = Read(fx, AssociationName);
                // The association is undone only if Attach added it and it still holds
                // AnyAssociation as a string. A value someone changed since is left alone.
                if (!mediaCompositeInstalled && Dword(backupKey, "AddedAssociation") == 1 && association is not null
                    && association.Type == 1 && string.Equals(AsString(association), AnyAssociation, StringComparison.OrdinalIgnoreCase))
                    Write(fx, AssociationName, Read(backupKey, "OriginalAssociation"));
                if (recordedComposite)
                {
                    var installedModes = Read(backupKey, "InstalledProcessingModes");
                    // Processing modes are restored only when the current value still matches the
                    // installed bytes exactly. Writing a null original deletes the value.
                    if (!mediaCompositeInstalled && installedModes is not null && Same(Read(fx, ProcessingModesName), installedModes))
                        Write(fx, ProcessingModesName, Read(backupKey, "OriginalProcessingModes"));
                }
                else if (Dword(backupKey, "AddedProcessingMode") == 1)
                {
                    var modes = Read(fx, "{d3993a3f-99c2-4402-b5ec-a92a0367664b},7");
                    // Deleted only when the value holds exactly the default mode, encoded the same
                    // way MultiString encodes it.
                    if (Same(modes, MultiString([DefaultProcessingMode]))) fx.DeleteValue("{d3993a3f-99c2-4402-b5ec-a92a0367664b},7");
                }
                // FxProperties is removed only if Attach created it and it is now completely
                // empty.
                removeFxKey = !fxKeyExisted && fx.ValueCount == 0 && fx.SubKeyCount == 0;
            }
        }
        // Both deletions run after the using block has closed its handles. The backup goes last,
        // so any earlier failure leaves it in place for a retry.
        if (removeFxKey) root.DeleteSubKey(fxPath);
        root.DeleteSubKey(backup);
        log?.Invoke($"EQ APO removed from device. (device={guid})");
    }
    /// Reads the composite MFX list, including a single MFX selector.
    /// Legacy LFX/GFX entries are rejected.
    private static List<string> ReadEffects(RegistryKey fx)
    {
        // The single selector is put first unless it is empty, equals AnyAssociation, or is
        // already listed. MfxName ["{B}"] with single "{A}" gives ["{A}","{B}"].
        var value = Read(fx, MfxName);
        var effects = value is null ? [] : AsMultiString(value);
        var single = Read(fx, SingleMfxName);
        if (single is not null)
        {
            var selected = AsString(single);
            if (selected.Length != 0 && !string.Equals(selected, AnyAssociation, StringComparison.OrdinalIgnoreCase)
                && !effects.Contains(selected, StringComparer.OrdinalIgnoreCase)) effects.Insert(0, selected);
        }
        // The legacy index 1 and 2 values are checked only when no composite list exists. A
        // non-empty selector other than AnyAssociation there is rejected.
        if (value is not null) return effects;
        foreach (var index in new[] { 1, 2 })
        {
            var legacy = Read(fx, FxPrefix + index.ToString(CultureInfo.InvariantCulture));
            if (legacy is null) continue;
            var selected = AsString(legacy);
            if (selected.Length != 0 && !string.Equals(selected, AnyAssociation, StringComparison.OrdinalIgnoreCase))
                throw new Win32Exception(50, "Legacy LFX/GFX devices are not supported yet.");
        }
        return effects;
    }
    /// <summary>
    /// The modes EnsureProcessingModes guarantees, compared case-insensitively against the
    /// endpoint's list.
    /// </summary>
    private static readonly string[] ProcessingModes =
    [
        DefaultProcessingMode, "{4780004E-7133-41D8-8C74-660DADD2C0EE}",
        "{B26FEB0D-EC94-477C-9494-D1AB8E753F6E}", "{9E90EA20-B493-4FD1-A1A8-7E1361A956CF}",
    ];

    /// <summary>
    /// Creates the key or opens it if it exists, with a fixed access mask, below root. The returned
    /// 64-bit-view RegistryKey belongs to the caller.
    /// </summary>
    private RegistryKey Create(string path)
    {
        var result = RegCreateKeyExW(root.Handle, path, 0, null, 0, 0x2011B, 0, out var handle, out _);
        // The out handle is disposed even on failure, so a partly filled handle is not left
        // behind.
        if (result != 0) { handle.Dispose(); throw new Win32Exception(result); }
        return RegistryKey.FromHandle(handle, RegistryView.Registry64);
    }

    /// <summary>
    /// Uses two calls: the first asks for the size with no buffer, the second fetches the data. A
    /// missing value returns null; any other error throws.
    /// </summary>
    private static RegistryValue? Read(RegistryKey key, string name)
    {
        uint size = 0;
        var result = RegQueryValueExW(key.Handle, name, 0, out var type, null, ref size);
        if (result == 2) return null; // ERROR_FILE_NOT_FOUND.
        if (result != 0) throw new Win32Exception(result);
        // The checked cast throws rather than wraps if the reported size does not fit in an int.
        var bytes = new byte[checked((int)size)];
        result = RegQueryValueExW(key.Handle, name, 0, out type, bytes, ref size);
        if (result != 0) throw new Win32Exception(result);
        // The value can shrink between the two calls, so the array is trimmed to the size actually
        // returned and Bytes stays exact for Same.
        if (bytes.Length != size) Array.Resize(ref bytes, checked((int)size));
        return new RegistryValue(type, bytes);
    }

    /// <summary>
    /// A null value deletes the name, and a missing name is tolerated. This is how a backup records
    /// "did not exist".
    /// </summary>
    private static void Write(RegistryKey key, string name, RegistryValue? value)
    {
        if (value is null) { key.DeleteValue(name, false); return; }
        var result = RegSetValueExW(key.Handle, name, 0, value.Type, value.Bytes, (uint)value.Bytes.Length);
        if (result != 0) throw new Win32Exception(result);
    }

    /// <summary>
    /// Two nulls compare equal. Otherwise both the type and every byte must match, so the same text
    /// with different trailing nulls counts as different.
    /// </summary>
    private static bool Same(RegistryValue? left, RegistryValue? right) => left is null
        ? right is null : right is not null && left.Type == right.Type && left.Bytes.AsSpan().SequenceEqual(right.Bytes);

    /// <summary>
    /// Any missing or non-DWORD value reads as 0.
    /// </summary>
    private static int Dword(RegistryKey key, string name) => key.GetValue(name) is int value ? value : 0;
    private static bool IsSyravan(string id) => string.Equals(id, Clsid, StringComparison.OrdinalIgnoreCase);
    private static string AsString(RegistryValue value)
    {
        // Only string values are accepted. Trailing nulls are trimmed, so "{A}\0" gives "{A}".
        if (value.Type != 1) throw new Win32Exception(13);
        return Encoding.Unicode.GetString(value.Bytes).TrimEnd('\0');
    }
    private static List<string> AsMultiString(RegistryValue value)
    {
        if (value.Type != 7) throw new Win32Exception(13);
        // Empty entries are dropped, so "{A}\0{B}\0\0" gives ["{A}","{B}"] and an all-terminator
        // value gives an empty list.
        return Encoding.Unicode.GetString(value.Bytes).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }
    private static RegistryValue StringValue(string text) => new(1, Encoding.Unicode.GetBytes(text + "\0"));
    /// <summary>
    /// ["{A}","{B}"] encodes as "{A}\0{B}\0\0", and an empty list encodes as "\0\0".
    /// </summary>
    private static RegistryValue MultiString(List<string> values) =>
        new(7, Encoding.Unicode.GetBytes(string.Join('\0', values) + "\0\0"));
    /// <summary>
    /// Strips the 17-character "{0.0.0.00000000}." prefix and formats the GUID as uppercase and
    /// braced. "{0.0.0.00000000}.{ab…}" becomes "{AB…}". Anything that is not a GUID throws from
    /// Guid.Parse.
    /// </summary>
    private static string NormalizeId(string id)
    {
        if (id.StartsWith(@"{0.0.0.00000000}.", StringComparison.OrdinalIgnoreCase)) id = id[17..];
        return Guid.Parse(id).ToString("B").ToUpperInvariant();
    }
    /// <summary>
    /// Matches an export that takes no arguments and returns an HRESULT.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int RegistrationFunction();
    private static void CallRegistration(string dllPath, bool install)
    {
        // A relative path is refused before loading, so a DLL is never picked up by name through a
        // search path.
        if (!Path.IsPathFullyQualified(dllPath)) throw new ArgumentException("The APO DLL path must be absolute.", nameof(dllPath));
        var module = LoadLibraryExW(dllPath, 0, 0x1100); // LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_DEFAULT_DIRS.
        // LoadLibraryExW is declared with SetLastError, so the parameterless Win32Exception
        // reports the loader's error.
        if (module == 0) throw new Win32Exception();
        // A failing HRESULT from the export becomes an exception. The module is freed in every
        // case, including when the export is missing.
        try { Marshal.ThrowExceptionForHR(Marshal.GetDelegateForFunctionPointer<RegistrationFunction>(NativeLibrary.GetExport(module, install ? "DllRegisterServer" : "DllUnregisterServer"))()); }
        finally { NativeLibrary.Free(module); }
    }
    /// <summary>
    /// WaitOne(0) never waits; a busy mutex throws at once. An abandoned mutex is treated as
    /// acquired. Windows mutexes belong to a thread, so a nested Locked on the same thread, as in
    /// PrepareDll calling RestartAudio, acquires it again.
    /// </summary>
    private static void Locked(Action action)
    {
        using var gate = new Mutex(false, @"Global\RenroToApoSetup");
        bool owned;
        try { owned = gate.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned) throw new Win32Exception(170);
        try { action(); } finally { gate.ReleaseMutex(); }
    }

    /// <summary>
    /// First restarts services left over from an interrupted earlier run. Only if that fully
    /// succeeds does it stop the tree rooted at Audiosrv and run the callback. Without a callback,
    /// an already stopped Audiosrv is not accepted and StopServiceTree throws.
    /// </summary>
    internal static void RestartAudio(Action? whileStopped = null) => Locked(() =>
    {
        using var pending = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Syravan\LauncherApo\AudioServices");
        var manager = OpenSCManagerW(null, null, 1);
        // OpenSCManagerW returns 0 on failure, and the error is read from the last-error value.
        if (manager == 0) throw new Win32Exception();
        var errors = new List<Exception>();
        try
        {
            RestorePendingServices(manager, pending, errors);
            if (errors.Count == 0)
            {
                StopServiceTree(manager, "Audiosrv", pending, new HashSet<string>(StringComparer.OrdinalIgnoreCase), whileStopped is not null);
                whileStopped?.Invoke();
            }
        }
        catch (Exception error) { errors.Add(error); }
        finally { RestorePendingServices(manager, pending, errors); CloseServiceHandle(manager); }
        if (errors.Count != 0) throw new AggregateException("Audio service restart/restore failed. Check Audiosrv and its dependent services.", errors);
    });

    // Pending values are service name -> stop order (0x10000 marks a paused service), persisted before stop and removed after restore.
    private static void RestorePendingServices(nint manager, RegistryKey pending, List<Exception> errors)
    {
        // Restarts in reverse stop order. With dependents A=0 and B=1 and Audiosrv=2, the order is
        // Audiosrv, B, A. Each entry is deleted and flushed only after its own restore succeeds,
        // so failed ones remain for the next run.
        foreach (var entry in pending.GetValueNames().Select(name => (name, value: (int)pending.GetValue(name)!)).OrderByDescending(entry => entry.value & 0xFFFF).ToArray())
            try
            { RestoreService(manager, entry.name, (entry.value & 0x10000) != 0); pending.DeleteValue(entry.name); pending.Flush(); }
            catch (Exception error) { errors.Add(error); }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumDependentServicesW(nint service, uint state, nint buffer, uint bufferSize, out uint bytesNeeded, out uint count);

    /// <summary>
    /// Works depth-first: active dependents are stopped before the service itself. The visited set
    /// keeps a shared dependent from being handled twice.
    /// </summary>
    private static void StopServiceTree(nint manager, string name, RegistryKey pending, HashSet<string> visited, bool allowStopped = false)
    {
        if (!visited.Add(name)) return; // A shared dependency is already in scope.
        var service = OpenServiceW(manager, name, 0x0004 | 0x0008 | 0x0020);
        if (service == 0) throw new Win32Exception();
        try
        {
            var state = GetServiceState(service);
            // A service already stopped is not recorded, so it is not started afterwards.
            if (state == 1 && (name != "Audiosrv" || allowStopped)) return;
            if (state is 4 or 7)
            {
                foreach (var dependent in GetActiveDependents(service)) StopServiceTree(manager, dependent, pending, visited);
                // Recorded and flushed before the stop request, so a crash mid-stop still leaves
                // an entry. The current value count serves as an increasing stop order.
                pending.SetValue(name, pending.ValueCount | (state == 7 ? 0x10000 : 0)); pending.Flush();
                // The error is captured before DeleteValue runs. The entry is removed because a
                // service that was not stopped needs no restore.
                if (!ControlService(service, 1, out _)) { var error = Marshal.GetLastWin32Error(); pending.DeleteValue(name); throw new Win32Exception(error, $"Cannot stop service: {name}"); }
                WaitServiceState(service, 1, 3);
                return;
            }
            // A service in any state other than stopped, running or paused is refused.
            throw new Win32Exception(1061, $"Service is not ready: {name}");
        }
        finally { CloseServiceHandle(service); }
    }

    private static string[] GetActiveDependents(nint service)
    {
        // Probes with a zero-size buffer. Success means no active dependents. Only error 234 leads
        // to the second call; any other error throws.
        if (EnumDependentServicesW(service, 1, 0, 0, out var needed, out _)) return [];
        var lastError = Marshal.GetLastWin32Error();
        if (lastError != 234) throw new Win32Exception(lastError);
        // The structures sit at the start of the buffer, and their name pointers point into the
        // same block. That is why names are copied out before FreeHGlobal.
        var buffer = Marshal.AllocHGlobal(checked((int)needed));
        try
        {
            if (!EnumDependentServicesW(service, 1, buffer, needed, out _, out var count)) throw new Win32Exception();
            var names = new string[count];
            for (var i = 0; i < names.Length; i++)
            {
                var item = Marshal.PtrToStructure<EnumServiceStatus>(buffer + i * Marshal.SizeOf<EnumServiceStatus>());
                names[i] = Marshal.PtrToStringUni(item.Name)!;
            }
            return names;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static void RestoreService(nint manager, string name, bool paused)
    {
        var service = OpenServiceW(manager, name, (uint)(paused ? 0x0004 | 0x0010 | 0x0040 : 0x0004 | 0x0010));
        if (service == 0) throw new Win32Exception();
        try
        {
            // A service that was paused and is still paused needs nothing done.
            if (paused && GetServiceState(service) == 7) return;
            if (GetServiceState(service) == 3) WaitServiceState(service, 1, 3);
            // A service still stopping is waited out first. A failed start whose error is 1056 is
            // tolerated, and the code still waits for the service to reach state 4.
            if (GetServiceState(service) == 1 && !StartServiceW(service, 0, 0) && Marshal.GetLastWin32Error() != 1056)
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot restore service: {name}");
            WaitServiceState(service, 4, 2);
            // A service that was paused before is started and then paused again, as it was
            // originally.
            if (paused)
            {
                if (!ControlService(service, 2, out _)) throw new Win32Exception();
                WaitServiceState(service, 7, 6);
            }
        }
        finally { CloseServiceHandle(service); }
    }

    private static uint GetServiceState(nint service)
    {
        if (!QueryServiceStatus(service, out var status)) throw new Win32Exception();
        return status.State;
    }
    /// <summary>
    /// Polls every 100 ms for up to 30 seconds while the service stays in the pending state. Any
    /// final state other than the expected one throws. For a stop, a service still at 3 after 30
    /// seconds throws 1460.
    /// </summary>
    private static void WaitServiceState(nint service, uint expected, uint pending)
    {
        var deadline = Environment.TickCount64 + 30_000;
        uint state;
        while ((state = GetServiceState(service)) == pending && Environment.TickCount64 < deadline) Thread.Sleep(100);
        if (state != expected)
            throw new Win32Exception(1460, "Audio state change did not complete. Check Audiosrv; run 'sc.exe start Audiosrv' if needed.");
    }

    /// <summary>
    /// The registry functions return their error code directly. The service and loader functions
    /// report failure through the return value and the last-error value.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegCreateKeyExW(SafeRegistryHandle root, string path, uint reserved, string? keyClass, uint options, uint access, nint security, out SafeRegistryHandle result, out uint disposition);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueExW(SafeRegistryHandle key, string name, nint reserved, out uint type, byte[]? data, ref uint size);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegSetValueExW(SafeRegistryHandle key, string name, uint reserved, uint type, byte[] data, uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryExW(string path, nint file, uint flags);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenServiceW(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, uint control, out ServiceStatus status);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint service, out ServiceStatus status);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceW(nint service, uint count, nint arguments);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);
    /// <summary>
    /// Seven 32-bit fields in sequence. Only State is read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus { internal uint Type, State, Accepted, Win32ExitCode, ServiceExitCode, CheckPoint, WaitHint; }
    /// <summary>
    /// Two string pointers followed by a status block, one per array element that
    /// EnumDependentServicesW returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EnumServiceStatus { internal nint Name, DisplayName; internal ServiceStatus Status; }
    /// <summary>
    /// A raw registry value: its type code and its exact data bytes, including any terminators.
    /// </summary>
    private sealed record RegistryValue(uint Type, byte[] Bytes);
    /// <summary>
    /// Also disposes a key that was passed to the constructor.
    /// </summary>
    public void Dispose() => root.Dispose();
}
