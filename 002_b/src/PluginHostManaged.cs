/*
 * Forwards each message a plugin passes to ISyravanPluginHost.Deliver to the deliver method of the
 * PluginRecord this host was created for.
 */
using SyravanCli;
using System;

sealed class PluginHostManaged : ISyravanPluginHost
{
    PluginRecord record;

    public PluginHostManaged(PluginRecord record)
    {
        this.record = record;
    }

    public void Deliver(uint messageId, byte[] data)
    {
        record.deliver(messageId, data);
        GC.KeepAlive(this);
    }
}
