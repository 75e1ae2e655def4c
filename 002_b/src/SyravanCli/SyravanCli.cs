/*
 * The plugin contract: the host initializes a plugin, delivers messages to it and deinitializes
 * it, and the plugin sends messages back through ISyravanPluginHost.
 */
namespace SyravanCli
{
    public interface ISyravanPlugin
    {
        void Initialize(ISyravanPluginHost host);
        void Deinitialize();
        void OnDelivered(uint messageId, byte[] data);
    }

    public interface ISyravanPluginHost
    {
        void Deliver(uint messageId, byte[] data);
    }
}
