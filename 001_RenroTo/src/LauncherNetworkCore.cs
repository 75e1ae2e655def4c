/*
 * Decides when a launcher banner counts as seen and sends validated statistics events.
 * LauncherBannerVisibility tests sample points and window hits against the primary screen.
 * LauncherBannerViewState turns a visible banner into at most one view event per banner selection.
 * LauncherStatisticsSender checks an event's fields, serializes it to JSON and hands it to a
 * delivery delegate on the thread pool.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;

namespace RenroTo;

public sealed record LauncherStatisticsEvent(string Language, string Type, string ItemId, string Action);

internal static class LauncherBannerVisibility
{
    /// <summary>
    /// Requires exactly five sample points and five window handles. Every point except index 2 must
    /// lie inside the half-open screen rectangle, and at least four handles must be the launcher's
    /// own window, so one foreign window over a point is tolerated.
    /// </summary>
    public static bool IsVisible(
        bool canDisplay,
        ReadOnlySpan<(int X, int Y)> points,
        (int Left, int Top, int Right, int Bottom) primaryScreen,
        ReadOnlySpan<nint> windows,
        nint ownWindow)
    {
        if (!canDisplay || ownWindow == 0 || points.Length != 5 || windows.Length != 5 ||
            primaryScreen.Right <= primaryScreen.Left || primaryScreen.Bottom <= primaryScreen.Top) return false;
        for (var index = 0; index < points.Length; index++)
            if (index is not 2 && (points[index].X < primaryScreen.Left || points[index].X >= primaryScreen.Right ||
                    points[index].Y < primaryScreen.Top || points[index].Y >= primaryScreen.Bottom)) return false;
        var own = 0;
        foreach (var window in windows) if (window == ownWindow) own++;
        return own >= 4;
    }
}

internal sealed class LauncherBannerViewState
{
    private long selectionRound = -1;
    private string language = "";
    private string itemId = "";
    private bool hasImage;
    private bool reported;

    public bool NeedsObservation => hasImage && !reported && itemId.Length is not 0;

    public void SetBanner(long round, string language, string itemId, bool hasImage)
    {
        // A change of round, language or item re-arms reporting. A change of hasImage alone does
        // not, so the same banner is not reported twice.
        if (selectionRound != round || this.language != language || this.itemId != itemId) reported = false;
        selectionRound = round; this.language = language; this.itemId = itemId; this.hasImage = hasImage;
    }

    public LauncherStatisticsEvent? Observe(bool visible)
    {
        // Yields an event only on the first visible observation per selection.
        if (!visible || !hasImage || reported || itemId.Length is 0) return null;
        reported = true;
        return new(language, "banner", itemId, "view");
    }
}

internal sealed class LauncherStatisticsSender : IDisposable
{
    private readonly Action<byte[]> deliver;
    private readonly object gate = new();
    private int activeCount;
    private bool disposed;

    public LauncherStatisticsSender(Action<byte[]> deliver) => this.deliver = deliver;

    /// <summary>
    /// Banner ids must be the canonical 32-character lowercase hex form of a non-empty Guid, and
    /// allow view or click. Popular ids allow only click and must be a decimal 1..65535 with no
    /// sign, spaces or leading zeros: "7" passes, but "007" fails the round-trip check.
    /// </summary>
    public bool TrySend(LauncherStatisticsEvent value)
    {
        if (value is null || !Syravan.LauncherLanguages.IsSupported(value.Language) ||
            value.Type is not ("banner" or "popular") || value.Action is not ("view" or "click")) return false;
        if (value.Type is "banner")
        {
            if (!Guid.TryParseExact(value.ItemId, "N", out var banner) || banner == Guid.Empty || value.ItemId != banner.ToString("N")) return false;
        }
        else if (value.Action is not "click" || !ushort.TryParse(value.ItemId, NumberStyles.None,
                     CultureInfo.InvariantCulture, out var product) || product == 0 || value.ItemId != product.ToString(CultureInfo.InvariantCulture))
        {
            return false;
        }
        // Uses default serializer options, so the property names appear as declared: Language,
        // Type, ItemId and Action.
        var data = JsonSerializer.SerializeToUtf8Bytes(new { value.Language, value.Type, value.ItemId, value.Action });
        // At most four deliveries run at once, and further events are dropped and reported as
        // false.
        lock (gate) if (disposed || activeCount >= 4) return false; else activeCount++;
        _ = Task.Run(() =>
        {
            // Delivery runs outside the lock and its exceptions are swallowed, while the count is
            // released in every case.
            try { lock (gate) if (disposed) return; deliver(data); }
            catch { } finally { lock (gate) activeCount--; }
        });
        return true;
    }

    public void Dispose()
    {
        // Stops only deliveries whose work item has not yet checked the flag; deliveries already
        // running continue.
        lock (gate) disposed = true;
    }
}
