namespace Syravan;

/// <summary>
/// The launcher's language codes: the six the windows have texts for, Korean first as the fallback.
/// </summary>
internal static class LauncherLanguages
{
    public const string DefaultKey = "kor";

    public static IReadOnlyList<string> Codes { get; } = ["kor", "eng", "vie", "chs", "cht", "rus"];

    /// <summary>
    /// Exact, case-sensitive membership.
    /// </summary>
    public static bool IsSupported(string? value) => value is not null && Codes.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// The supported code the value names, ignoring case and surrounding spaces; anything else
    /// gives DefaultKey.
    /// </summary>
    public static string Normalize(string? value)
    {
        var trimmed = value?.Trim();
        return Codes.FirstOrDefault(code => string.Equals(code, trimmed, StringComparison.OrdinalIgnoreCase)) ?? DefaultKey;
    }

    /// <summary>
    /// The text for the language; any code other than the five listed gives the Korean one.
    /// </summary>
    public static string Pick(string language, string kor, string eng, string vie, string chs, string cht, string rus) => language switch
    {
        "eng" => eng,
        "vie" => vie,
        "chs" => chs,
        "cht" => cht,
        "rus" => rus,
        _ => kor
    };
}
