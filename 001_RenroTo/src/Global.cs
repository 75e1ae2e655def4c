/*
 * Connects the launcher window to the plugin host. Messages from the host arrive in OnDelivered,
 * are parsed on the calling thread, and are then queued to the WPF dispatcher to update the
 * window. User actions in the window are encoded as UTF-16 payloads and sent back through
 * host.Deliver, several of them from thread-pool tasks. Initialize must run first: it creates the
 * equalizer writer, statistics sender, image peers and image cache, builds the window on the
 * dispatcher and asks for image sources. Home images come from a background retry loop tied to
 * imageGeneration and a linked cancellation source, so a newer PrepareHome or shutdown discards
 * stale results.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SyravanCli;

namespace RenroTo;

public sealed class Global : ISyravanPlugin
{
    private readonly LauncherConfigurationState configuration = new();
    private ISyravanPluginHost? host;
    private MainWindow? window;
    /// <summary>
    /// Last parsed game list, kept so custom icons can be appended to it again when only the custom
    /// set is reloaded.
    /// </summary>
    private IReadOnlyList<IconItem> gameIconItems = [];
    private LauncherImageCache? imageCache;
    private LauncherImagePeers? imagePeers;
    private LauncherStatisticsSender? statistics;
    private EqualizerSettingsWriter? equalizer;
    private LauncherApoController? apo;
    /// <summary>
    /// Parent token for every home-image download; cancelling it in Deinitialize stops all loops
    /// and makes PrepareHome return early.
    /// </summary>
    private CancellationTokenSource? imageLifetime;
    /// <summary>
    /// Linked source replaced on each PrepareHome, so only the newest download loop keeps running.
    /// </summary>
    private CancellationTokenSource? imageDownloadCancellation;
    /// <summary>
    /// Bumped by CancelImageDownload; a queued window update compares it with the value its loop
    /// captured and drops itself if they differ.
    /// </summary>
    private int imageGeneration;
    /// <summary>
    /// Environment.TickCount64 at the last image-source request, read by the download loop to
    /// re-request at most every 30 seconds.
    /// </summary>
    private long imageSourcesRequestedAt;
    /// <summary>
    /// Written by message 17 from the delivery thread and read with Volatile so the dispatcher sees
    /// the latest value; null until then.
    /// </summary>
    private string? customIconsDirectory;
    /// <summary>
    /// Directory whose last load reported it missing; RetryCustomIcons acts only while this still
    /// matches customIconsDirectory.
    /// </summary>
    private string? missingCustomIconsDirectory;
    /// <summary>
    /// Guard so overlapping IconListRequested events start at most one retry at a time.
    /// </summary>
    private bool retryingCustomIcons;

    internal LauncherConfiguration? Configuration => configuration.Current;

    public void Initialize(ISyravanPluginHost host)
    {
        this.host = host;
        customIconsDirectory = null;
        // Falls back to the Basic preset when loading fails, so the writer below is still built
        // with usable settings.
        var equalizerSettings = LauncherEqualizerPresets.Basic;
        try
        {
            equalizerSettings = EqualizerSettings.Load();
        }
        catch (Exception exception)
        {
            Log($"Failed to load EQ settings: {exception.Message}");
        }

        try
        {
            // If construction throws, equalizer stays null, which also skips creating apo and
            // makes ApplyEqualizerSettings throw.
            equalizer = new(equalizerSettings);
            Log(FormattableString.Invariant(
                $"EQ settings initialized. (enabled={equalizerSettings.Enabled}, gain={equalizerSettings.GainDb:0.##} dB, bands={equalizerSettings.Bands.Length})"));
        }
        catch (Exception exception)
        {
            Log($"Failed to initialize EQ settings: {exception.Message}");
        }

        // The lambda captures the host parameter, not the field, unlike the image-peers lambda
        // below, which throws ObjectDisposedException once the field is cleared.
        var statisticsSender = new LauncherStatisticsSender(data => host.Deliver(
            15,
            data));
        statistics = statisticsSender;
        imageLifetime = new();
        // Both the cache's data folder and the apo controller are rooted in the directory holding
        // this assembly.
        var directory = Path.GetDirectoryName(typeof(Global).Assembly.Location) ??
            throw new InvalidOperationException("Launcher assembly directory is missing.");
        if (equalizer is not null)
        {
            apo = new(directory, Log);
        }
        imagePeers = new(data => (this.host ?? throw new ObjectDisposedException(nameof(Global))).Deliver(13, data));
        imageCache = new(Path.Combine(directory, "data"), Log, findPeers: imagePeers.FindAsync);
        void ApplyEqualizer(EqualizerSettings value) => ApplyEqualizerSettings(value);

        // The window must be created on the dispatcher; Invoke blocks until it exists, so
        // RequestImageSources runs after the window is built.
        Application.Current.Dispatcher.Invoke(() =>
        {
            window = new(
                Log,
                LaunchGame,
                LaunchCustomIcon,
                RefreshIcons,
                OpenBanner,
                value => statisticsSender.TrySend(value))
            {
                ApplyEqualizer = ApplyEqualizer,
                CurrentEqualizerSettings = equalizerSettings,
            };
            window.HomeLanguageChanged += PrepareHome;
            window.HomeBannerChanged += PrepareHome;
            window.IconListRequested += RetryCustomIcons;
            // A user close stops the equalizer and statistics and cancels downloads, but leaves
            // imageCache, imagePeers and host alive until Deinitialize.
            window.Closed += (_, _) =>
            {
                apo?.Stop();
                StopEqualizer();
                statisticsSender.Dispose();
                CancelImageDownload();
                window = null;
            };
            // Before a configuration has been received, Configuration is null and this returns at
            // once.
            PrepareHome();
        });
        RequestImageSources();
    }

    public void Deinitialize()
    {
        // host is cleared before the dispatcher call, so Log and the host?.Deliver calls in
        // still-running tasks do nothing from here on.
        apo?.Stop();
        StopEqualizer();
        apo?.Dispose();
        apo = null;
        statistics?.Dispose();
        statistics = null;
        host = null;
        // Cancelled before the window closes, so any download loop stops and later PrepareHome
        // calls return early.
        imageLifetime?.Cancel();
        imagePeers?.Dispose();
        imagePeers = null;
        Application.Current.Dispatcher.Invoke(() =>
        {
            CancelImageDownload();
            window?.CloseForShutdown();
            window = null;
        });
        // Disposed only after the dispatcher call has cancelled the current download source.
        imageCache?.Dispose();
        imageCache = null;
        imageLifetime?.Dispose();
        imageLifetime = null;
    }

    /// <summary>
    /// Switches on messageId; window work is queued with BeginInvoke so this call does not wait for
    /// the UI, and unknown ids fall through.
    /// </summary>
    public void OnDelivered(uint messageId, byte[] data)
    {
        switch (messageId)
        {
            case 2:
                IReadOnlyList<IconItem> gameItems;
                try
                {
                    // A parse failure is logged and the message dropped, leaving the previous icon
                    // list on screen.
                    gameItems = GameListMessage.Parse(data);
                }
                catch (Exception exception)
                {
                    Log($"Failed to parse game icon list: {exception}");
                    break;
                }

                // The first byte is read as the protocol version; version 1 lists still load but
                // lack category data.
                if (data[0] == 1) Log("Category data is missing from protocol v1. Update SyravanService.exe together with RenroTo.dll.");
                var customDirectory = Volatile.Read(ref customIconsDirectory);
                // Custom icons are read on the delivering thread, not the dispatcher, so disk
                // access does not hold up the UI.
                var customItems = CustomIconLoader.Load(customDirectory, out var directoryMissing);

                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    // If message 17 changed the directory meanwhile, customItems came from the old
                    // folder, so this update is dropped; that change already called RefreshIcons.
                    if (customDirectory != Volatile.Read(ref customIconsDirectory)) return;

                    gameIconItems = gameItems;
                    // Remembers a missing folder so RetryCustomIcons can reload it the next time
                    // the icon list is opened.
                    missingCustomIconsDirectory = directoryMissing ? customDirectory : null;
                    SetIconItems(customItems);
                });
                break;

            case 16:
                var language = Encoding.Unicode.GetString(data);
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (window is null) return;
                    window.SetDefaultLanguage(language);
                    if (!window.IsVisible) window.Show();
                });
                break;

            case 17:
                if (data.Length != 2) break;
                // The two bytes form a little-endian UTF-16 drive letter; e.g. 0x44, 0x00 gives
                // 'D' and the path D:\RenroTo\CustomIcons, while anything other than zero or A–Z
                // is ignored.
                var drive = (char)(data[0] | data[1] << 8);
                if (drive != 0 && drive is < 'A' or > 'Z') break;
                var newDirectory = drive == 0 ? string.Empty : $@"{drive}:\RenroTo\CustomIcons";
                // Exchange returns the previous path, so icons are refreshed only when the
                // directory actually changes; a repeat of the same drive does nothing.
                if (Interlocked.Exchange(ref customIconsDirectory, newDirectory) != newDirectory) RefreshIcons();
                break;

            case 9:
                try
                {
                    if (configuration.Update(data))
                    {
                        Log($"Configuration received. (version={configuration.Current!.Version})");
                        Application.Current.Dispatcher.BeginInvoke(PrepareHome);
                    }
                }
                catch (Exception exception)
                {
                    Log($"Failed to accept configuration: {exception.Message}");
                    // Unlike a bad game list, configuration and image-source failures are rethrown
                    // to the host after logging.
                    throw;
                }
                break;

            case 11:
                try
                {
                    // After Deinitialize nulls imageCache, a late message here is silently
                    // ignored.
                    imageCache?.SetSources(LauncherImageSources.Parse(data));
                }
                catch (Exception exception)
                {
                    Log($"Failed to accept image sources: {exception.Message}");
                    throw;
                }
                break;

            case 14:
                imagePeers?.TryHandleResponse(data);
                break;

            case 5:
                // Messages 5 and 6 both show the launch error and differ only in the flag passed.
                Application.Current.Dispatcher.BeginInvoke(() => window?.ShowGameLaunchError(false));
                break;

            case 6:
                Application.Current.Dispatcher.BeginInvoke(() => window?.ShowGameLaunchError(true));
                break;
        }
    }

    /// <summary>
    /// Enabling requires apo to report ready, while disabling does not; failures are thrown to the
    /// window's ApplyEqualizer caller rather than logged.
    /// </summary>
    internal void ApplyEqualizerSettings(EqualizerSettings settings)
    {
        if (settings.Enabled && apo?.IsReady != true)
            throw new InvalidOperationException("EQ is not ready for the current output device. Check the APO setup log.");

        (equalizer ?? throw new InvalidOperationException("EQ settings are not initialized.")).Apply(settings);
    }

    /// <summary>
    /// Takes the writer out of the field first, so a second call (Closed handler, then
    /// Deinitialize) finds null and returns without logging twice.
    /// </summary>
    private void StopEqualizer()
    {
        var writer = equalizer;
        equalizer = null;
        try
        {
            if (writer is null) return;
            writer.Dispose();
            Log("EQ settings connection closed. (settings retained, reason=shutdown)");
        }
        catch (Exception exception)
        {
            Log($"Failed to close EQ settings connection: {exception.Message}");
        }
    }

    /// <summary>
    /// Swallows every exception so it can be called from catch blocks and during teardown; does
    /// nothing once host is null.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            host?.Deliver(
                3,
                Encoding.Unicode.GetBytes(message));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every caller runs this on the dispatcher; imageGeneration is bumped first so updates already
    /// queued by the old loop are discarded.
    /// </summary>
    private void CancelImageDownload()
    {
        imageGeneration++;
        imageDownloadCancellation?.Cancel();
        imageDownloadCancellation?.Dispose();
        imageDownloadCancellation = null;
    }

    private void PrepareHome()
    {
        var current = Configuration;
        var cache = imageCache;
        // Needs the window, a configuration and the cache; comparing with false also returns when
        // imageLifetime is null or cancelled.
        if (window is null || current is null || cache is null || imageLifetime?.IsCancellationRequested != false) return;

        // Stops the previous loop before starting over, so at most one download loop runs per
        // window.
        CancelImageDownload();
        // Gathers banner and popular-game images across all languages, dropping empty file names
        // and duplicates; e.g. one banner used in two languages becomes one request.
        var configuredImages = current.Languages.Values.SelectMany(language => language.Banners
            .Select(banner => new LauncherImageRequest(banner.ImageFileName, banner.ImageSha1, banner.ImageSize))
            .Concat(language.Popular.Select(game => new LauncherImageRequest(game.ImageFileName, game.ImageSha1, game.ImageSize))))
            .Where(request => request.FileName.Length != 0).Distinct().ToArray();
        // The snapshot holds only images already cached, so the home screen is filled at once with
        // what is available.
        var images = cache.GetSnapshot(configuredImages);
        window.SetHomeContent(current, images);

        // Only images the window says the current content needs are downloaded; if all are already
        // cached, no loop starts.
        var requiredFiles = window.RequiredHomeImageFileNames.ToHashSet(StringComparer.Ordinal);
        var requested = configuredImages.Where(request => requiredFiles.Contains(request.FileName)).ToArray();
        if (requested.All(request => images.ContainsKey(request.FileName))) return;

        var download = CancellationTokenSource.CreateLinkedTokenSource(imageLifetime.Token);
        imageDownloadCancellation = download;
        var token = download.Token;
        var generation = imageGeneration;
        // Coalesces progress callbacks: 1 means a refresh is pending, so a burst of QueueUpdate
        // calls yields one Background-priority refresh.
        var updateQueued = 0;
        void QueueUpdate()
        {
            if (token.IsCancellationRequested || Interlocked.Exchange(ref updateQueued, 1) != 0) return;
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                () =>
                {
                    // Reset before rendering, so a callback arriving during this refresh queues
                    // another instead of being lost.
                    Interlocked.Exchange(ref updateQueued, 0);
                    // Skips the refresh if a newer PrepareHome ran, the configuration version
                    // changed, or this download was cancelled.
                    if (window is null || imageGeneration != generation || Configuration?.Version != current.Version || token.IsCancellationRequested) return;
                    window.SetHomeContent(current, cache.GetSnapshot(configuredImages));
                });
        }

        // Prepares, then stops once every requested image is cached; otherwise it re-requests
        // sources at most every 30 s and waits 5 s, e.g. retrying at about 5, 10 and 15 s with a
        // new source request only after 30 s.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await cache.PrepareAsync(requested, QueueUpdate, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        Log($"Failed to prepare home images: {exception.Message}");
                    }

                    token.ThrowIfCancellationRequested();
                    var ready = cache.GetSnapshot(requested);
                    if (requested.All(request => ready.ContainsKey(request.FileName))) return;
                    if (Environment.TickCount64 - Volatile.Read(ref imageSourcesRequestedAt) >= 30_000)
                    {
                        RequestImageSources();
                    }

                    await Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        });
    }

    /// <summary>
    /// Stamps the time before sending, so the 30-second check measures from when the request was
    /// made, not from its completion.
    /// </summary>
    private void RequestImageSources()
    {
        Interlocked.Exchange(ref imageSourcesRequestedAt, Environment.TickCount64);
        _ = Task.Run(() =>
        {
            try
            {
                host?.Deliver(10, []);
            }
            catch (Exception exception)
            {
                Log($"Failed to request image sources: {exception.Message}");
            }
        });
    }

    /// <summary>
    /// Forwards only absolute http or https URLs without user info, and only if the escaped form is
    /// at most 16384 characters with no control characters, quotes or backslashes.
    /// </summary>
    private void OpenBanner(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not "http" and not "https" ||
            uri.UserInfo.Length != 0)
            return;
        var destination = uri.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped);
        if (destination.Length > 16 * 1024 ||
            destination.Any(char.IsControl) ||
            destination.Contains('"') ||
            destination.Contains('\\'))
            return;
        _ = Task.Run(() =>
        {
            try
            {
                host?.Deliver(
                    12,
                    Encoding.Unicode.GetBytes(destination));
            }
            catch (Exception exception)
            {
                Log($"Failed to open banner: {exception.Message}");
            }
        });
    }

    /// <summary>
    /// Payload is the id as two little-endian bytes followed by the UTF-16 name; e.g. id 0x0102
    /// with "A" gives 02 01 41 00.
    /// </summary>
    private void LaunchGame(ushort appDataId, string appName)
    {
        try
        {
            var nameBytes = Encoding.Unicode.GetBytes(appName);
            var data = new byte[2 + nameBytes.Length];
            data[0] = (byte)appDataId;
            data[1] = (byte)(appDataId >> 8);
            nameBytes.CopyTo(data, 2);
            host?.Deliver(4, data);
        }
        catch (Exception exception)
        {
            Log($"Failed to request game launch: {exception}");
        }
    }

    private void LaunchCustomIcon(string path)
    {
        try
        {
            host?.Deliver(
                7,
                Encoding.Unicode.GetBytes(path));
        }
        catch (Exception exception)
        {
            Log($"Failed to request custom icon launch: {exception}");
        }
    }

    /// <summary>
    /// Game icons come first, then custom icons, copied into a new list rather than handing
    /// gameIconItems to the window.
    /// </summary>
    private void SetIconItems(IReadOnlyList<IconItem> customItems)
    {
        var items = new List<IconItem>(gameIconItems.Count + customItems.Count);
        items.AddRange(gameIconItems);
        items.AddRange(customItems);
        window?.SetIconItems(items);
        Log($"Game icon list refreshed. (GameCount={gameIconItems.Count}, CustomCount={customItems.Count})");
    }

    /// <summary>
    /// Acts only when the current directory was last found missing; loads on the thread pool and
    /// applies the result only if window, directory and missing marker are unchanged after the
    /// await.
    /// </summary>
    private async void RetryCustomIcons()
    {
        var directory = missingCustomIconsDirectory;
        if (directory is null || directory != Volatile.Read(ref customIconsDirectory) || retryingCustomIcons || window is null) return;

        retryingCustomIcons = true;
        var currentWindow = window;

        try
        {
            var (items, directoryMissing) = await Task.Run(() =>
            {
                var items = CustomIconLoader.Load(directory, out var directoryMissing);
                return (items, directoryMissing);
            });

            if (window != currentWindow || directory != Volatile.Read(ref customIconsDirectory) ||
                directory != missingCustomIconsDirectory)
                return;

            // A still-missing folder keeps missingCustomIconsDirectory set, so the next list
            // request retries again.
            if (directoryMissing) return;

            missingCustomIconsDirectory = null;
            SetIconItems(items);
        }
        catch (Exception exception)
        {
            Log($"Failed to retry custom icons: {exception.Message}");
        }
        finally
        {
            // Cleared even when loading throws, so a failed retry does not block later ones.
            retryingCustomIcons = false;
        }
    }

    /// <summary>
    /// Runs on the thread pool so UI-thread callers do not wait on delivery; failures are only
    /// logged.
    /// </summary>
    private void RefreshIcons()
    {
        _ = Task.Run(() =>
        {
            try
            {
                host?.Deliver(1, []);
            }
            catch (Exception exception)
            {
                Log($"Failed to refresh game icons: {exception}");
            }
        });
    }
}
