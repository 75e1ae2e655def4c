using System.Windows.Media;

namespace RenroTo;

/// <summary>
/// A configured popular game and the image ready for rendering.
/// </summary>
/// <param name="Configuration">The configured game.</param>
/// <param name="Image">The image that is ready for rendering, if any.</param>
/// <param name="IsReady">Whether the configured image is present and decodable.</param>
internal sealed record LauncherGameCard(LauncherGameConfiguration Configuration, ImageSource? Image, bool IsReady);
