/*
 * Tracks one plugin's lifecycle state and how many calls are in progress. beginCall admits a call
 * only in the Loaded state, or in Loading when allowLoading is true. When the count goes from 0 to
 * 1 it resets idleEvent, and endCall sets idleEvent again when the count returns to 0. beginUnload
 * switches the state to Unloading only once, after which no call is admitted. waitForIdle then
 * blocks until the calls already admitted have finished.
 */
using SyravanCli;
using System;
using System.Threading;

sealed partial class PluginRecord
{
    int activeCallCount;
    ManualResetEventSlim idleEvent;
    object syncRoot;
    public IntPtr onDelivered;
    public ISyravanPlugin plugin;
    public PluginHostManaged pluginHost;
    public PluginLoadContext loadContext;
    public PluginState state;

    public PluginRecord(nint onDelivered)
    {
        this.onDelivered = onDelivered;
        this.activeCallCount = 0;
        // Starts signalled, so waitForIdle returns at once when no call was ever admitted.
        this.idleEvent = new ManualResetEventSlim(true);
        this.state = PluginState.Loading;
        this.syncRoot = new object();

    }
    public Boolean beginCall(bool allowLoading)
    {
        bool result = false;
        lock (this.syncRoot)
        {
            if (this.state == PluginState.Loaded ||
                (allowLoading && this.state == PluginState.Loading))
            {
                // Example: the first call moves the count from 0 to 1 and resets the event. A
                // second call moves it to 2 and leaves the event alone. Only the endCall that
                // brings the count back to 0 sets it again.
                if (this.activeCallCount == 0)
                {
                    this.idleEvent.Reset();
                }
                this.activeCallCount += 1;
                result = true;
            }
        }
        GC.KeepAlive(this);
        return result;
    }
    public void endCall()
    {
        lock (this.syncRoot)
        {
            this.activeCallCount -= 1;
            if (this.activeCallCount == 0)
            {
                this.idleEvent.Set();
            }
        }
        GC.KeepAlive(this);
    }

    public Boolean beginUnload()
    {
        bool result = false;
        lock (this.syncRoot)
        {
            // The first beginUnload wins, and every later one returns false.
            if (this.state != PluginState.Unloading)
            {
                this.state = PluginState.Unloading;
                result = true;
            }
        }
        GC.KeepAlive(this);
        return result;
    }
    /// <summary>
    /// Leaves an unload that began during loading in force.
    /// </summary>
    public void markLoaded()
    {
        lock (this.syncRoot)
        {
            // Only Loading changes to Loaded.
            if (this.state == PluginState.Loading)
            {
                this.state = PluginState.Loaded;
            }
        }
        GC.KeepAlive(this);
    }
    public void waitForIdle()
    {
        // Waits without holding syncRoot, so endCall can take the lock and set the event.
        this.idleEvent.Wait();
        GC.KeepAlive(this);
    }

    public void dispose()
    {
        // Called last during unload, after waitForIdle has returned.
        this.idleEvent?.Dispose();
        this.idleEvent = null;
    }
}
