/*
 * Loads, calls and unloads plugins by name and returns Win32-style codes, with 0 meaning success.
 * Each plugin has a PluginRecord in a case-insensitive dictionary guarded by syncRoot. load
 * reserves the name first, then creates a PluginLoadContext, finds the single concrete
 * ISyravanPlugin type, creates and initializes it, and marks the record loaded. deliver forwards a
 * message only to a loaded plugin, wrapping the call in beginCall and endCall. unload removes the
 * record, waits for calls in progress, deinitializes the plugin and unloads its context. A failed
 * load goes through the same unload path.
 */
using SyravanCli;
using System;
using System.Collections.Generic;
using System.Reflection;

static class PluginManager
{
    static Dictionary<string, PluginRecord> plugins;
    static object syncRoot;

    static PluginManager()
    {
        PluginManager.plugins = new Dictionary<string, PluginRecord>(StringComparer.OrdinalIgnoreCase);
        PluginManager.syncRoot = new object();
    }

    /// <summary>
    /// The name is removed only while it still maps to this exact record. This way, tearing down
    /// one record never removes a different record registered under the same name.
    /// </summary>
    static void remove(string pluginName, PluginRecord record)
    {
        PluginRecord currentPlugin = null;
        lock (PluginManager.syncRoot)
        {
            if (PluginManager.plugins.TryGetValue(pluginName, out currentPlugin) && object.ReferenceEquals(currentPlugin, record))
            {
                PluginManager.plugins.Remove(pluginName);
            }
        }
    }

    public static UInt32 unload(string pluginName)
    {
        PluginRecord record = null;
        lock (PluginManager.syncRoot)
        {
            if (!PluginManager.plugins.TryGetValue(pluginName, out record))
            {
                return 126 /* ERROR_MOD_NOT_FOUND */;
            }
        }
        // The lookup happens under the lock, but the unload runs outside it, so waiting for busy
        // calls does not hold up other plugins.
        return PluginManager.unload(pluginName, record, true);
    }

    static UInt32 unload(string pluginName, PluginRecord record, bool removeRecord)
    {
        // beginUnload refuses only a record that is already unloading, so when two unloads of the
        // same plugin overlap, the second one gets ERROR_BUSY.
        if (!record.beginUnload())
        {
            return 170 /* ERROR_BUSY */;
        }

        if (removeRecord)
        {
            // Removing the name first makes new deliver calls get ERROR_MOD_NOT_FOUND. The
            // Unloading state also makes beginCall refuse callers that had already found the
            // record.
            PluginManager.remove(pluginName, record);
        }

        // Blocks until every call that beginCall admitted has reached endCall, so Deinitialize
        // never runs alongside OnDelivered.
        record.waitForIdle();
        UInt32 result = 0;
        if (record.plugin != null)
        {
            try
            {
                record.plugin.Deinitialize();
            }
            catch (Exception)
            {
                // A failed Deinitialize is reported, but the rest of the cleanup still runs.
                result = 31 /* ERROR_GEN_FAILURE */;
            }
        }

        record.plugin = null;
        record.pluginHost = null;
        record.onDelivered = IntPtr.Zero;

        if (record.loadContext != null)
        {
            // Unload only starts collecting the context. Collection completes once nothing
            // references its assemblies, which is why the plugin and host references are cleared
            // above.
            record.loadContext.Unload();
            record.loadContext = null;
        }

        record.dispose();
        return result;
    }

    public static UInt32 load(string pluginName, string dllPath, nint onDelivered)
    {
        if (String.IsNullOrWhiteSpace(pluginName) ||
            String.IsNullOrWhiteSpace(dllPath) ||
            (onDelivered == IntPtr.Zero))
        {
            return 87 /* ERROR_INVALID_PARAMETER */;
        }

        // Made absolute before the existence check, because LoadFromAssemblyPath rejects relative
        // paths.
        dllPath = System.IO.Path.GetFullPath(dllPath);
        if (!System.IO.File.Exists(dllPath))
        {
            return 2 /* ERROR_FILE_NOT_FOUND */;
        }
        PluginRecord record = new PluginRecord(onDelivered);

        lock (PluginManager.syncRoot)
        {
            // The name is reserved under the lock before loading starts. A second load with the
            // same name in any letter case gets ERROR_ALREADY_EXISTS, even while the first load is
            // still running.
            if (PluginManager.plugins.ContainsKey(pluginName))
            {
                return 183 /* ERROR_ALREADY_EXISTS */;
            }
            PluginManager.plugins.Add(pluginName, record);
        }
        UInt32 result = 0;
        try
        {
            PluginLoadContext loadContext = new PluginLoadContext(dllPath);
            record.loadContext = loadContext;

            Assembly assembly = loadContext.LoadFromAssemblyPath(dllPath);

            Type pluginType = null;
            // If some type in the plugin cannot be loaded, GetTypes throws, and the general catch
            // turns that into ERROR_GEN_FAILURE.
            Type[] types = assembly.GetTypes();
            for (int i = 0; i < types.Length; ++i)
            {
                Type type = types[i];
                if (type.IsAbstract || type.IsInterface)
                {
                    continue;
                }

                // Exactly one concrete ISyravanPlugin type is required; none maps to
                // ERROR_PROC_NOT_FOUND and two or more to ERROR_DUP_NAME.
                if (typeof(ISyravanPlugin).IsAssignableFrom(type))
                {
                    if (pluginType is not null)
                    {
                        throw new AmbiguousMatchException();
                    }
                    pluginType = type;
                }
            }

            if (pluginType is null)
            {
                throw new MissingMethodException();
            }

            // CreateInstance needs a public parameterless constructor. Without one it throws
            // MissingMethodException, which maps to ERROR_PROC_NOT_FOUND, the same code as when no
            // plugin type is found.
            record.plugin = (ISyravanPlugin)Activator.CreateInstance(pluginType);
            PluginHostManaged host = new PluginHostManaged(record);
            record.pluginHost = host;
            record.plugin.Initialize(host);
            // If an unload started during Initialize, the state stays Unloading here.
            record.markLoaded();
        }
        catch (System.BadImageFormatException)
        {
            result = 193 /* ERROR_BAD_EXE_FORMAT */;
        }
        catch (System.UnauthorizedAccessException)
        {
            result = 5 /* ERROR_ACCESS_DENIED */;
        }
        catch (System.IO.FileNotFoundException)
        {
            result = 2 /* ERROR_FILE_NOT_FOUND */;
        }
        catch (System.MissingMethodException)
        {
            result = 127 /* ERROR_PROC_NOT_FOUND */;
        }
        catch (System.Reflection.AmbiguousMatchException)
        {
            result = 52 /* ERROR_DUP_NAME */;
        }
        catch (Exception)
        {
            result = 31 /* ERROR_GEN_FAILURE */;
        }

        if (result == 0)
        {
            return 0 /* ERROR_SUCCESS */;
        }

        // The same teardown cleans up a partial load, and the original error code is returned
        // rather than the teardown's own result.
        PluginManager.unload(pluginName, record, true);
        return result;
    }

    public static UInt32 deliver(string pluginName, UInt32 messageId, byte[] data)
    {
        PluginRecord record = null;
        lock (PluginManager.syncRoot)
        {
            if (!PluginManager.plugins.TryGetValue(pluginName, out record))
            {
                return 126 /* ERROR_MOD_NOT_FOUND */;
            }

            // This runs while the manager lock is held, so the record cannot be removed between
            // the lookup and admission. A record that is still Loading refuses calls, so a message
            // sent during Initialize gets ERROR_BUSY.
            if (!record.beginCall(false))
            {
                return 170 /* ERROR_BUSY */;
            }
        }

        UInt32 result = 0;
        try
        {
            try
            {
                record.plugin.OnDelivered(messageId, data);
            }
            catch (Exception)
            {
                result = 31; /* ERROR_GEN_FAILURE */
            }
        }
        finally
        {
            // endCall runs in finally so that the call count always drops and a waiting unload can
            // continue.
            record.endCall();
        }
        return result;
    }

    public static UInt32 unloadAll()
    {
        string[] pluginNames = null;
        lock (PluginManager.syncRoot)
        {
            // The names are copied under the lock, and each plugin is then unloaded outside it
            // through the public unload.
            pluginNames = new string[plugins.Count];
            plugins.Keys.CopyTo(pluginNames, 0);
        }

        UInt32 result = 0;
        for (int i = 0; i < pluginNames.Length; ++i)
        {
            UInt32 unloadResult = PluginManager.unload(pluginNames[i]);
            // Keeps the first nonzero code but still tries every plugin. Example: results 0, 170
            // and 31 give 170.
            if (result == 0)
            {
                result = unloadResult == 0 ? result : unloadResult;
            }
        }

        return result;
    }
}
