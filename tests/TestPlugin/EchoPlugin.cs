using SyravanCli;

namespace TestPlugin;

/// <summary>
/// Sends message 1 from Initialize and answers each delivered message through the host as its id
/// plus 1000 with the same bytes, so the test's native callback sees what the plug-in got. Message
/// 99 throws. Deinitialize counts itself in the AppContext and tries to send message 2.
/// </summary>
public sealed class EchoPlugin : ISyravanPlugin
{
    private ISyravanPluginHost? host;

    public void Initialize(ISyravanPluginHost host)
    {
        this.host = host;
        host.Deliver(1, [1]);
    }

    public void OnDelivered(uint messageId, byte[] data)
    {
        if (messageId == 99) throw new InvalidOperationException("Refused by the test plug-in.");
        host!.Deliver(messageId + 1000, data);
    }

    public void Deinitialize()
    {
        AppContext.SetData("TestPlugin.Deinitialized", (int)(AppContext.GetData("TestPlugin.Deinitialized") ?? 0) + 1);
        host!.Deliver(2, []);
    }
}
