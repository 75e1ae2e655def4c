/*
 * A collectible load context for one plugin DLL, which lets the plugin manager unload it later.
 * Managed and native dependencies are resolved first through the plugin's dependency information.
 * If that fails, they are looked up by file name in the plugin's own folder. Anything still not
 * found falls back to the runtime's default resolution.
 */
using System;
using System.IO;
using System.Runtime.Loader;
using System.Reflection;

sealed class PluginLoadContext : AssemblyLoadContext
{
    string directoryPath;
    AssemblyDependencyResolver resolver;
    string sharedAssemblyName;

    public PluginLoadContext(string dllPath)
        : base(isCollectible: true)
    {
        this.directoryPath = Path.GetDirectoryName(dllPath);
        this.resolver = new AssemblyDependencyResolver(dllPath);
        // The name of the assembly running this code, which Load compares against each request.
        this.sharedAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
        GC.KeepAlive(this);
    }

    protected sealed override Assembly Load(AssemblyName assemblyName)
    {
        // Returning null for this host assembly makes it load from the default context, so the
        // plugin and host share one copy of the interface types and casts to ISyravanPlugin succeed.
        if (string.Equals(assemblyName.Name, this.sharedAssemblyName, StringComparison.OrdinalIgnoreCase))
        {
            GC.KeepAlive(this);
            return null;
        }

        // Example: a request for assembly "Foo" that the resolver cannot place is tried as Foo.dll
        // in the plugin folder. If that file does not exist, returning null hands the request to
        // the default context.
        string managedPath = this.resolver.ResolveAssemblyToPath(assemblyName);
        if (managedPath == null)
        {
            managedPath = Path.Combine(this.directoryPath, assemblyName.Name + ".dll");
            if (!System.IO.File.Exists(managedPath))
            {
                managedPath = null;
            }
        }
        GC.KeepAlive(this);
        return managedPath != null ? this.LoadFromAssemblyPath(managedPath) : null;
    }

    protected sealed override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        string nativePath = this.resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (nativePath == null)
        {
            // For native libraries the requested name is used exactly as given, with no extension
            // added. Returning 0 lets the runtime's default native search take over.
            nativePath = Path.Combine(this.directoryPath, unmanagedDllName);
            if (!System.IO.File.Exists(nativePath))
            {
                nativePath = null;
            }
        }
        GC.KeepAlive(this);
        return nativePath != null ? this.LoadUnmanagedDllFromPath(nativePath) : 0;
    }
}
