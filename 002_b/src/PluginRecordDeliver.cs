using System;

enum PluginState
{
    Loading,
    Loaded,
    Unloading
}

sealed partial class PluginRecord
{
    /// <summary>
    /// Hands a message from the plugin to the native callback as (message id, bytes, byte count).
    /// Admitted while the plugin still initializes; once unload has begun nothing reaches the
    /// callback.
    /// </summary>
    public unsafe void deliver(uint messageId, byte[] data)
    {
        if (!this.beginCall(true))
        {
            return;
        }
        try
        {
            fixed (byte* bytes = data)
            {
                ((delegate* unmanaged<uint, byte*, uint, void>)this.onDelivered)(messageId, bytes, data == null ? 0u : (uint)data.Length);
            }
        }
        finally
        {
            this.endCall();
        }
        GC.KeepAlive(this);
    }
}
