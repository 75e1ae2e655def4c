/*
 * Loads a list of icons from a JSON file in the Resources folder beside the assembly. Each entry's
 * id and per-language names are paired with an image decoded from the file the entry names. Any
 * failure while reading or parsing the list yields an empty list. A single unreadable image only
 * leaves that icon without a picture. GetName later picks a display name by language, with
 * fallbacks.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenroTo;

internal sealed class PopularIcon
{
    private readonly IReadOnlyDictionary<string, string> names;

    public PopularIcon(ushort id, IReadOnlyDictionary<string, string> names, ImageSource? image)
    {
        this.names = names;
        Id = id;
        Image = image;
    }

    public ushort Id { get; }
    public ImageSource? Image { get; }

    /// <summary>
    /// Falls back from the requested language to the "eng" key, then to the first non-blank name in
    /// dictionary order, and finally to an empty string; blank names are skipped at every step.
    /// </summary>
    public string GetName(string language)
    {
        if (names.TryGetValue(language, out var name) && !string.IsNullOrWhiteSpace(name)) return name;
        if (names.TryGetValue("eng", out name) && !string.IsNullOrWhiteSpace(name)) return name;
        return names.Values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }
}

internal static class PopularIconLoader
{
    public static IReadOnlyList<PopularIcon> Load()
    {
        try
        {
            var directory = Path.GetDirectoryName(typeof(PopularIconLoader).Assembly.Location);
            if (directory is null) return Array.Empty<PopularIcon>();

            var resources = Path.Combine(directory, "Resources");
            var definitions = JsonSerializer.Deserialize<List<PopularIconData>>(File.ReadAllText(Path.Combine(resources, "icon_Popular.json")));
            if (definitions is null) return Array.Empty<PopularIcon>();

            var icons = new List<PopularIcon>();
            foreach (var definition in definitions)
            {
                var path = Path.Combine(resources, definition.Image);
                icons.Add(new PopularIcon(definition.Id, definition.Name, LoadImage(path)));
            }
            return icons;
        }
        catch
        {
            return Array.Empty<PopularIcon>();
        }
    }

    private static ImageSource? LoadImage(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // OnLoad decodes the whole image while the stream is open, so the frame stays usable
            // after the using block disposes the stream.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // Picks the frame closest to 48×48 by summed width and height difference; 32×32 and
            // 64×64 frames both score 32, and the stable OrderBy keeps whichever comes first.
            var frame = decoder.Frames.OrderBy(static image => Math.Abs(image.PixelWidth - 48) + Math.Abs(image.PixelHeight - 48)).First();
            frame.Freeze();
            return frame;
        }
        catch
        {
            return null;
        }
    }

    private sealed class PopularIconData
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public ushort Id { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public Dictionary<string, string> Name { get; set; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("image")]
        public string Image { get; set; } = string.Empty;
    }
}
