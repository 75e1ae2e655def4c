/*
 * Tests drive PluginManager through load, deliver and unload of the echo plug-in in
 * TestPlugin.dll, passing a native function pointer as the callback so that whatever the plug-in
 * sends through its host lands in one shared queue. The shared AppContext counter shows how many
 * times Deinitialize has run. Other tests check the numeric codes for failed or refused calls, and
 * the unload state rules on a bare PluginRecord.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Syravan.Tests;

/// <summary>
/// PluginManager is one static registry, so these tests share one class and run one at a time.
/// </summary>
public unsafe class PluginHostTests
{
    /// <summary>
    /// Static because the UnmanagedCallersOnly method can only reach static state.
    /// </summary>
    private static readonly ConcurrentQueue<(uint Id, byte[] Data)> received = new();
    private static readonly string pluginPath = Path.Combine(AppContext.BaseDirectory, "TestPlugin.dll");

    /// <summary>
    /// The bytes are copied with ToArray so each queued entry keeps its own array apart from the
    /// caller's buffer.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnDelivered(uint messageId, byte* data, uint size) =>
        received.Enqueue((messageId, new ReadOnlySpan<byte>(data, (int)size).ToArray()));

    /// <summary>
    /// Takes the address of OnDelivered as an unmanaged function pointer and casts it to nint, the
    /// form load and PluginRecord take.
    /// </summary>
    private static nint Callback => (nint)(delegate* unmanaged<uint, byte*, uint, void>)&OnDelivered;

    /// <summary>
    /// Reads 0 until the plug-in first sets it.
    /// </summary>
    private static int Deinitialized => (int)(AppContext.GetData("TestPlugin.Deinitialized") ?? 0);

    [Fact]
    public void PluginIsLoadedDeliveredToAndUnloaded()
    {
        received.Clear();
        Assert.Equal(0u, PluginManager.load("echo", pluginPath, Callback));
        // Initialize got a host and reached the native callback through it.
        var initialized = Assert.Single(received);
        // Message 1 carrying the single byte 1 is what Initialize sends.
        Assert.Equal((1u, "01"), (initialized.Id, Convert.ToHexString(initialized.Data)));

        Assert.Equal(0u, PluginManager.deliver("echo", 7, [1, 2, 3]));
        var echoed = received.Last();
        // Message 7 comes back as 7 + 1000 = 1007 with the same bytes.
        Assert.Equal((1007u, "010203"), (echoed.Id, Convert.ToHexString(echoed.Data)));

        // Baseline, because other tests also unload the plug-in and raise the counter.
        var deinitialized = Deinitialized;
        received.Clear();
        Assert.Equal(0u, PluginManager.unload("echo"));
        Assert.Equal(deinitialized + 1, Deinitialized);
        // What Deinitialize sends once unload has begun never reaches the callback.
        Assert.Empty(received);
        // A second unload gives 126, the same code as a name that was never loaded, and the
        // unchanged counter shows Deinitialize ran only once.
        Assert.Equal(126u, PluginManager.unload("echo"));
        Assert.Equal(126u, PluginManager.deliver("echo", 7, []));
        Assert.Equal(deinitialized + 1, Deinitialized);
    }

    [Fact]
    public void UnloadBegunWhileLoadingStaysInForceWhenLoadingEnds()
    {
        // Unload is begun before markLoaded, and loading finishing must not cancel it.
        var record = new PluginRecord(Callback);
        Assert.True(record.beginUnload());
        record.markLoaded();
        Assert.False(record.beginCall(false));
        Assert.False(record.beginUnload());
    }

    [Fact]
    public void LoadAndDeliverAnswerErrorCodes()
    {
        Assert.Equal(2u, PluginManager.load("missing", Path.Combine(AppContext.BaseDirectory, "Missing.dll"), Callback));
        // The library exists but the load is refused, and the name stays unregistered.
        Assert.Equal(127u, PluginManager.load("none", Path.Combine(AppContext.BaseDirectory, "LibreHardwareMonitorLib.dll"), Callback));
        Assert.Equal(126u, PluginManager.deliver("none", 7, []));

        Assert.Equal(0u, PluginManager.load("twice", pluginPath, Callback));
        // Names are matched ignoring case.
        Assert.Equal(183u, PluginManager.load("TWICE", pluginPath, Callback));
        // Message 99 makes the plug-in throw, which comes back as 31.
        Assert.Equal(31u, PluginManager.deliver("twice", 99, []));
        Assert.Equal(0u, PluginManager.unload("twice"));
    }

    [Fact]
    public void UnloadAllEmptiesTheManager()
    {
        Assert.Equal(0u, PluginManager.load("first", pluginPath, Callback));
        Assert.Equal(0u, PluginManager.load("second", pluginPath, Callback));
        Assert.Equal(0u, PluginManager.unloadAll());
        Assert.Equal(126u, PluginManager.deliver("first", 7, []));
        Assert.Equal(126u, PluginManager.deliver("second", 7, []));
    }

    [Fact]
    public void EntriesAnswerNotReadyBeforeTheApplicationHostStarts()
    {
        fixed (char* name = "echo")
        fixed (char* path = pluginPath)
        {
            // The fixed statements pin the strings so the entries get char pointers.
            Assert.Equal(21u, Module1.pluginLoad(name, path, Callback));
            Assert.Equal(21u, Module1.pluginDeliver(name, 7, null, 0));
            Assert.Equal(21u, Module1.pluginUnload(name));
        }
    }
}
