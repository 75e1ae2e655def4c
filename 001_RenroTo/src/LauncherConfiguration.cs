/*
 * Parses a launcher configuration JSON payload into immutable records, checking its size,
 * encoding, shape, ranges and formats on the way. Each value is read through helpers that throw
 * InvalidDataException on any mismatch, so a bad document yields no partial result. Parse walks
 * root, then languages, then each language's banners and popular games, keeping only supported
 * language codes and adding an empty entry for every listed code left absent. One file map shared
 * across all languages cross-checks image metadata. LauncherConfigurationState holds the latest
 * result and swaps in a new one only when its version is strictly higher.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RenroTo;

/// <summary>
/// An empty ImageFileName means no image. ImageSha1 and ImageSize stay "" and 0 then, and also for
/// a .png whose metadata was omitted.
/// </summary>
internal sealed record LauncherBannerConfiguration(
    string BannerId,
    string ImageFileName,
    string LinkUrl,
    int Weight,
    string ImageSha1 = "",
    long ImageSize = 0);

internal sealed record LauncherGameConfiguration(
    ushort GameId,
    string Title,
    string ImageFileName,
    string ImageSha1 = "",
    long ImageSize = 0);

internal sealed record LauncherLanguageConfiguration(
    ImmutableArray<LauncherBannerConfiguration> Banners,
    ImmutableArray<LauncherGameConfiguration> Popular);

internal sealed record LauncherConfiguration(
    long Version,
    DateTimeOffset UpdatedAtUtc,
    ImmutableDictionary<string, LauncherLanguageConfiguration> Languages)
{
    /// <summary>
    /// MaxJsonBytes bounds the raw payload before any decoding. MaxImageBytes is the highest
    /// imageSize a file entry may declare.
    /// </summary>
    public const int MaxJsonBytes = 2 * 1024 * 1024;
    public const int MaxImageBytes = 10 * 1024 * 1024;

    public static LauncherConfiguration Parse(byte[] data)
    {
        if (data == null || data.Length == 0 || data.Length > MaxJsonBytes)
            throw Invalid("Invalid configuration size.");
        // With throwOnInvalidBytes set, malformed UTF-8 makes GetCharCount throw
        // DecoderFallbackException, not InvalidDataException. The count itself is discarded.
        _ = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetCharCount(data);
        // Nesting deeper than 16 levels makes JsonDocument.Parse throw JsonException.
        using var document = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        // Duplicate keys are rejected here and at every object level, so no later property lookup
        // can be ambiguous.
        ValidateObject(root);
        var version = ReadInteger(root, "version", 0, long.MaxValue);
        var updated = Property(root, "updatedAtUtc");
        // Only an explicit zero offset passes: a timestamp ending in Z is accepted, while one
        // ending in +02:00 is rejected even though it parses.
        if (updated.ValueKind != JsonValueKind.String ||
            !updated.TryGetDateTimeOffset(out var updatedAt) ||
            updatedAt.Offset != TimeSpan.Zero)
            throw Invalid("Invalid update timestamp.");
        var languages = Property(root, "languages");
        ValidateObject(languages);
        var result = ImmutableDictionary.CreateBuilder<string, LauncherLanguageConfiguration>(StringComparer.Ordinal);
        // This map spans all languages, so the same image named in two languages or sections must
        // carry identical SHA-1 and size.
        var files = new Dictionary<string, (string Sha1, long Size)>(StringComparer.Ordinal);
        foreach (var entry in languages.EnumerateObject())
        {
            // Unsupported language codes are skipped without being validated at all.
            if (!Syravan.LauncherLanguages.IsSupported(entry.Name)) continue;
            var language = entry.Value;
            ValidateObject(language);
            var banners = Property(language, "banners");
            if (banners.ValueKind != JsonValueKind.Array || banners.GetArrayLength() > 100)
                throw Invalid("Invalid banner count.");
            var bannerRows = ImmutableArray.CreateBuilder<LauncherBannerConfiguration>();
            var bannerIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var banner in banners.EnumerateArray())
            {
                ValidateObject(banner);
                var id = ReadString(banner, "bannerId", 32);
                // Round-tripping through ToString("N") forces the lowercase 32-hex form. An
                // uppercase id parses but fails the comparison, and the all-zero GUID is refused.
                if (!Guid.TryParseExact(id, "N", out var bannerGuid) || bannerGuid == Guid.Empty || id != bannerGuid.ToString("N") || !bannerIds.Add(id))
                    throw Invalid("Invalid or duplicate banner ID.");
                var image = ReadFileName(banner, "banner");
                var metadata = ReadImageMetadata(banner, image);
                // The first sighting of a file name records its metadata. A later sighting with a
                // different (Sha1, Size) pair throws.
                if (image.Length > 0 && !files.TryAdd(
                    image,
                    (metadata.Sha1, metadata.Size)) &&
                    files[image] != (metadata.Sha1, metadata.Size))
                    throw Invalid("Conflicting image metadata.");
                var link = ReadString(banner, "linkUrl", 2048);
                // A link needs an image and must be an absolute http or https URI with no user
                // info; an empty link is always allowed.
                if (link.Length > 0 &&
                    (image.Length == 0 ||
                     !Uri.TryCreate(link, UriKind.Absolute, out var uri) ||
                     uri.Scheme is not ("http" or "https") ||
                     uri.UserInfo.Length != 0))
                    throw Invalid("Invalid banner link.");
                // The range 1 to 10,000 already fits int, so the checked cast cannot throw.
                var weight = checked((int)ReadInteger(banner, "weight", 1, 10_000));
                bannerRows.Add(new LauncherBannerConfiguration(id, image, link, weight, metadata.Sha1, metadata.Size));
            }
            var popular = Property(language, "popular");
            if (popular.ValueKind != JsonValueKind.Array || popular.GetArrayLength() != 8)
                throw Invalid("Invalid popular game count.");
            // MoveToImmutable requires Count to equal the capacity of 8. Exactly eight elements
            // were enforced above and each adds one row, so this holds.
            var popularRows = ImmutableArray.CreateBuilder<LauncherGameConfiguration>(8);
            var gameIds = new HashSet<ushort>();
            foreach (var game in popular.EnumerateArray())
            {
                ValidateObject(game);
                var id = checked((ushort)ReadInteger(game, "gameId", 1, ushort.MaxValue));
                if (!gameIds.Add(id)) throw Invalid("Duplicate game ID.");
                var title = ReadString(game, "title", 120);
                if (string.IsNullOrWhiteSpace(title)) throw Invalid("Empty game title.");
                var image = ReadFileName(game, "popular");
                var metadata = ReadImageMetadata(game, image);
                if (image.Length > 0 && !files.TryAdd(
                    image,
                    (metadata.Sha1, metadata.Size)) &&
                    files[image] != (metadata.Sha1, metadata.Size))
                    throw Invalid("Conflicting image metadata.");
                popularRows.Add(new LauncherGameConfiguration(id, title, image, metadata.Sha1, metadata.Size));
            }
            result.Add(entry.Name, new LauncherLanguageConfiguration(bannerRows.ToImmutable(), popularRows.MoveToImmutable()));
        }
        // Every code in Codes that is missing from the document, or was skipped, gets empty banner
        // and popular lists, so lookups by any listed code succeed.
        foreach (var language in Syravan.LauncherLanguages.Codes)
        {
            if (!result.ContainsKey(language))
                result.Add(language, new LauncherLanguageConfiguration(
                    ImmutableArray<LauncherBannerConfiguration>.Empty,
                    ImmutableArray<LauncherGameConfiguration>.Empty));
        }
        return new LauncherConfiguration(version, updatedAt, result.ToImmutable());
    }

    private static void ValidateObject(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid("Expected a configuration object.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!names.Add(property.Name)) throw Invalid("Duplicate configuration property.");
    }
    private static JsonElement Property(JsonElement value, string name) =>
        value.TryGetProperty(name, out var property) ? property : throw Invalid("Missing configuration property: " + name);
    private static long ReadInteger(JsonElement value, string name, long minimum, long maximum)
    {
        var property = Property(value, name);
        if (property.ValueKind != JsonValueKind.Number ||
            !property.TryGetInt64(out var result) ||
            result < minimum || result > maximum)
            throw Invalid("Invalid configuration integer: " + name);
        return result;
    }
    private static string ReadString(JsonElement value, string name, int maximum)
    {
        var property = Property(value, name);
        if (property.ValueKind != JsonValueKind.String)
            throw Invalid("Invalid configuration string: " + name);
        // GetString returns non-null for a String element, which was checked just above.
        var result = property.GetString()!;
        if (result.Length > maximum) throw Invalid("Configuration string is too long: " + name);
        // Tabs and newlines count as control characters, so multi-line titles or links are
        // rejected.
        foreach (var character in result)
            if (char.IsControl(character)) throw Invalid("Invalid configuration control character.");
        return result;
    }
    /// <summary>
    /// An empty name is allowed. Otherwise a valid name is the kind plus an underscore, 32
    /// lowercase hex characters, then .png or .jpg. For "banner" that is 7 + 36 = 43 characters,
    /// and the length and suffix checks pin the hex run to exactly 32 characters.
    /// </summary>
    private static string ReadFileName(JsonElement value, string kind)
    {
        var file = ReadString(value, "imageFileName", 100);
        if (file.Length == 0) return file;
        var prefix = kind + "_";
        if (file.Length != prefix.Length + 36 ||
            !file.StartsWith(prefix, StringComparison.Ordinal) ||
            (!file.EndsWith(".png", StringComparison.Ordinal) &&
             !file.EndsWith(".jpg", StringComparison.Ordinal)))
            throw Invalid("Invalid image file name.");
        foreach (var character in file.AsSpan(prefix.Length, 32))
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
                throw Invalid("Invalid image file name.");
        return file;
    }
    /// <summary>
    /// Metadata may be left out entirely only when there is no file or the file is a .png, and a
    /// .jpg always needs both fields. With no file, any metadata present must be "" and 0; with a
    /// file, it must be 40 lowercase hex characters and a size from 1 to MaxImageBytes.
    /// </summary>
    private static (string Sha1, long Size) ReadImageMetadata(JsonElement value, string fileName)
    {
        var hasSha1 = value.TryGetProperty("imageSha1", out _);
        var hasSize = value.TryGetProperty("imageSize", out _);
        if (!hasSha1 && !hasSize && (fileName.Length == 0 || fileName.EndsWith(".png", StringComparison.Ordinal)))
            return ("", 0);
        // A single metadata field without the other is always an error, whatever the file type.
        if (!hasSha1 || !hasSize) throw Invalid("Missing image metadata.");
        var sha1 = ReadString(value, "imageSha1", 40);
        var size = ReadInteger(value, "imageSize", 0, MaxImageBytes);
        if (fileName.Length == 0)
        {
            if (sha1.Length != 0 || size != 0) throw Invalid("Metadata without an image file.");
            return ("", 0);
        }
        if (sha1.Length != 40 || size == 0) throw Invalid("Invalid image metadata.");
        foreach (var character in sha1)
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
                throw Invalid("Invalid image SHA-1.");
        return (sha1, size);
    }

    private static InvalidDataException Invalid(string message) => new(message);
}

/// <summary>
/// Holds the newest accepted configuration and allows lock-free readers and concurrent writers.
/// </summary>
internal sealed class LauncherConfigurationState
{
    private LauncherConfiguration? current;

    /// <summary>
    /// Volatile.Read makes readers see a fully published configuration reference without taking a
    /// lock.
    /// </summary>
    public LauncherConfiguration? Current => Volatile.Read(ref current);

    /// <summary>
    /// Parsing happens before the loop, so a parse exception propagates and leaves the current
    /// value unchanged. The method returns false when the parsed version is not greater than the
    /// stored one, including an equal version.
    /// </summary>
    public bool Update(byte[] data)
    {
        var parsed = LauncherConfiguration.Parse(data);
        while (true)
        {
            var expected = Current;
            if (expected != null && parsed.Version <= expected.Version) return false;
            // CompareExchange succeeds only if no other writer replaced current since it was read.
            // On failure the loop rereads and retests the version, so a newer configuration
            // installed concurrently is never overwritten.
            if (ReferenceEquals(Interlocked.CompareExchange(ref current, parsed, expected), expected)) return true;
        }
    }
}
