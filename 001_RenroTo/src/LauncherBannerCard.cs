using System.Windows.Media;

namespace RenroTo;

/// <summary>
/// A banner source and the image ready for rendering.
/// </summary>
/// <param name="Configuration">The configured banner source.</param>
/// <param name="Image">The image that is ready for rendering, if any.</param>
/// <param name="IsReady">Whether the configured image is present and decodable.</param>
internal sealed record LauncherBannerCard(LauncherBannerConfiguration Configuration, ImageSource? Image, bool IsReady);
