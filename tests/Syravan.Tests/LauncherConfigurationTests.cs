/*
 * Checks LauncherConfiguration.Parse against one valid document and against copies of it that each
 * break a single rule, then LauncherConfigurationState's version ordering and LauncherLanguages'
 * normalizing. The valid document comes from Json, and each refusal case edits its text with a
 * find-and-replace, so every rule is tested apart from the others.
 */
using System.Text;
using RenroTo;

namespace Syravan.Tests;

public class LauncherConfigurationTests
{
    private const string BannerId = "0123456789abcdef0123456789abcdef";
    private const string OtherBannerId = "fedcba9876543210fedcba9876543210";
    private const string Sha1 = "00112233445566778899aabbccddeeff00112233";

    /// <summary>
    /// The document has one full language, eng, with two banners (the second carrying an image hash
    /// and size and an empty link) and eight popular games numbered 1 to 8, plus an unknown code
    /// xyz.
    /// </summary>
    private static string Json(long version = 3) =>
        $$"""
        {"version":{{version}},"updatedAtUtc":"2026-12-01T08:30:00Z","languages":{
          "eng":{"banners":[
            {"bannerId":"{{BannerId}}","imageFileName":"banner_{{BannerId}}.png","linkUrl":"https://example.com/event","weight":3},
            {"bannerId":"{{OtherBannerId}}","imageFileName":"banner_{{OtherBannerId}}.jpg","imageSha1":"{{Sha1}}","imageSize":1234,"linkUrl":"","weight":1}],
           "popular":[{{string.Join(",", Enumerable.Range(1, 8).Select(id => $$"""{"gameId":{{id}},"title":"Game {{id}}","imageFileName":""}"""))}}]},
          "xyz":{"unchecked":true} } }
        """;

    private static byte[] Bytes(string json) => Encoding.UTF8.GetBytes(json);

    [Fact]
    public void ValidConfigurationParsesToWhatItSays()
    {
        var configuration = LauncherConfiguration.Parse(Bytes(Json()));

        Assert.Equal(3, configuration.Version);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 8, 30, 0, TimeSpan.Zero), configuration.UpdatedAtUtc);
        // xyz is dropped, and each supported code that the document omits, such as kor, still
        // appears with empty lists.
        Assert.Equal(["chs", "cht", "eng", "kor", "rus", "vie"], configuration.Languages.Keys.Order());
        var english = configuration.Languages["eng"];
        Assert.Equal(
            [
                new LauncherBannerConfiguration(BannerId, $"banner_{BannerId}.png", "https://example.com/event", 3),
                new LauncherBannerConfiguration(OtherBannerId, $"banner_{OtherBannerId}.jpg", "", 1, Sha1, 1234),
            ],
            english.Banners.ToArray());
        Assert.Equal(Enumerable.Range(1, 8).Select(id => new LauncherGameConfiguration((ushort)id, $"Game {id}", "")), english.Popular.ToArray());
        Assert.Empty(configuration.Languages["kor"].Banners);
        Assert.Empty(configuration.Languages["kor"].Popular);
    }

    [Theory]
    [InlineData("\"version\":3", "\"version\":-1")]
    [InlineData("08:30:00Z", "08:30:00+02:00")]
    [InlineData("\"version\":3,", "\"version\":3,\"version\":4,")]
    [InlineData("\"bannerId\":\"" + BannerId, "\"bannerId\":\"0123456789ABCDEF0123456789ABCDEF")]
    [InlineData("\"bannerId\":\"" + BannerId, "\"bannerId\":\"00000000000000000000000000000000")]
    [InlineData("\"bannerId\":\"" + OtherBannerId, "\"bannerId\":\"" + BannerId)]
    [InlineData("https://example.com/event", "ftp://example.com/event")]
    [InlineData("https://example.com/event", "https://user@example.com/event")]
    [InlineData("\"imageFileName\":\"banner_" + BannerId + ".png\"", "\"imageFileName\":\"\"")]
    [InlineData("\"weight\":3", "\"weight\":0")]
    [InlineData("banner_" + BannerId + ".png", "banner_" + BannerId + ".gif")]
    [InlineData("banner_" + BannerId + ".png", "popular_" + BannerId + ".png")]
    [InlineData("\"imageSha1\":\"" + Sha1 + "\",\"imageSize\":1234,", "")]
    [InlineData("\"imageSize\":1234", "\"imageSize\":0")]
    [InlineData("\"gameId\":2,", "\"gameId\":1,")]
    [InlineData("\"gameId\":2,", "\"gameId\":0,")]
    [InlineData("\"title\":\"Game 3\"", "\"title\":\" \"")]
    [InlineData("{\"gameId\":8,\"title\":\"Game 8\",\"imageFileName\":\"\"}", "")]
    public void ConfigurationBreakingARuleIsRefused(string find, string replace)
    {
        var json = Json();
        // A find string that has drifted from Json fails here, pointing at the row rather than at
        // Parse.
        Assert.Contains(find, json);
        // The second Replace removes the trailing comma left when a row deletes the last array
        // entry: dropping game 8 leaves "...},]", which becomes "...}]", so the JSON stays well
        // formed and only the rule is broken.
        Assert.Throws<InvalidDataException>(() => LauncherConfiguration.Parse(Bytes(json.Replace(find, replace).Replace(",]", "]"))));
    }

    [Fact]
    public void DataThatIsNotAConfigurationIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => LauncherConfiguration.Parse([]));
        // One byte over MaxJsonBytes is refused, whatever the content.
        Assert.Throws<InvalidDataException>(() => LauncherConfiguration.Parse(new byte[LauncherConfiguration.MaxJsonBytes + 1]));
        // Bytes that are not UTF-8 surface as a decoding exception rather than
        // InvalidDataException; ThrowsAny also admits its subclasses.
        Assert.ThrowsAny<DecoderFallbackException>(() => LauncherConfiguration.Parse([(byte)'{', 0xff, (byte)'}']));
        Assert.Throws<InvalidDataException>(() => LauncherConfiguration.Parse(Bytes("[]")));
    }

    [Fact]
    public void ConfigurationStateKeepsOnlyANewerVersion()
    {
        var state = new LauncherConfigurationState();
        Assert.True(state.Update(Bytes(Json(3))));
        var current = state.Current;
        // An equal version returns false just like an older one, and Current keeps the object
        // parsed first.
        Assert.False(state.Update(Bytes(Json(3))));
        Assert.False(state.Update(Bytes(Json(2))));
        Assert.Same(current, state.Current);
        // Invalid data throws instead of returning false.
        Assert.Throws<InvalidDataException>(() => state.Update(Bytes("{}")));
        Assert.True(state.Update(Bytes(Json(4))));
        Assert.Equal(4, state.Current!.Version);
    }

    [Fact]
    public void ExampleHostConfigurationIsAccepted()
    {
        // Reads 9.json from the test output folder and expects eight popular games for kor.
        var configuration = LauncherConfiguration.Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "9.json")));
        Assert.Equal(8, configuration.Languages["kor"].Popular.Length);
    }

    [Fact]
    public void LanguagesAreNormalizedToASupportedCode()
    {
        // Normalize trims and ignores case, and turns unknown or null input into kor; IsSupported
        // compares exactly, so CHT fails.
        Assert.Equal("eng", Syravan.LauncherLanguages.Normalize(" ENG "));
        Assert.Equal("kor", Syravan.LauncherLanguages.Normalize("fr"));
        Assert.Equal("kor", Syravan.LauncherLanguages.Normalize(null));
        Assert.True(Syravan.LauncherLanguages.IsSupported("cht"));
        Assert.False(Syravan.LauncherLanguages.IsSupported("CHT"));
    }
}
