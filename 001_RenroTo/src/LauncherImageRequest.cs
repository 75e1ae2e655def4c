/*
 * Holds an image file name with optional ImageSha1 and ImageSize, defaulting to empty and zero.
 */
namespace RenroTo;

/// <summary>
/// Two requests are equal when all three values match.
/// </summary>
internal sealed record LauncherImageRequest(
    string FileName,
    string ImageSha1 = "",
    long ImageSize = 0);
