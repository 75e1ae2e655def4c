/*
 * Keeps the server id and persists it as indented JSON in Syravan.json beside the executable; load
 * replaces App.setting only when the file parses to a non-null object.
 */
using wLibrary;

namespace SyravanServer;

public class Setting
{
    private static string jsonPath = Path.Combine(wCommon.baseDirectory, "Syravan.json");

    public string? _serverId { get; set; }

    public static void load()
    {
        if (!wJson.deserializeFile(out Setting? _setting, jsonPath) || _setting == null)
            return;

        // Uppercased so the id matches what keyButton_Click stores.
        _setting._serverId = _setting._serverId?.ToUpperInvariant();

        App.setting = _setting;
    }

    public void save()
    {
        wJson.serializeFile(this, true, jsonPath);
    }
}
