/*
 * Checks that Setting.save writes Syravan.json under the base directory, where
 * wJson.deserializeFile reads the server id back, and that a missing file gives false and null.
 */
using SyravanServer;
using wLibrary;

namespace Syravan.Tests;

public class SyravanServerTests
{
    [Fact]
    public void SavedServerKeyIsReadBackAndMissingFileIsRefused()
    {
        var path = Path.Combine(wCommon.baseDirectory, "Syravan.json");
        File.Delete(path);
        Assert.False(wJson.deserializeFile(out Setting? missing, path));
        Assert.Null(missing);

        new Setting { _serverId = "ABC123" }.save();

        Assert.True(wJson.deserializeFile(out Setting? loaded, path));
        Assert.Equal("ABC123", loaded!._serverId);
        File.Delete(path);
    }
}
