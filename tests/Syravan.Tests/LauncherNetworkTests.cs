/*
 * Exercises the launcher's network-facing pieces without a network: image source parsing, weighted
 * banner choice, the peer image lookup's binary request and reply, the statistics sender, and
 * banner visibility and view reporting. Send callbacks capture the outgoing bytes, and replies are
 * built by hand and fed to TryHandleResponse, so each wire format is checked byte by byte.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Text;
using RenroTo;

namespace Syravan.Tests;

public class LauncherNetworkTests
{
    private const string BannerId = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void ImageSourcesTakeDistinctHttpRoots()
    {
        var sources = LauncherImageSources.Parse(Encoding.UTF8.GetBytes(
            """{"webRoots":["http://images.example/","http://images.example/","http://cdn.example:8080/"]}"""));
        // A repeated root is kept once, in first-seen order, and a port is allowed.
        Assert.Equal([new Uri("http://images.example/"), new Uri("http://cdn.example:8080/")], sources.WebRoots.ToArray());
    }

    [Theory]
    [InlineData("""{"webRoots":["https://images.example/"]}""")]
    [InlineData("""{"webRoots":["http://images.example/images/"]}""")]
    [InlineData("""{"webRoots":["http://images.example/?a=1"]}""")]
    [InlineData("""{"webRoots":["http://user@images.example/"]}""")]
    [InlineData("""{"webRoots":["http://images .example/"]}""")]
    [InlineData("""{"webRoots":[1]}""")]
    [InlineData("""{"webRoots":[]}""")]
    [InlineData("""{"roots":["http://images.example/"]}""")]
    [InlineData("""{"webRoots":["http://images.example/"],"webRoots":["http://cdn.example/"]}""")]
    [InlineData("")]
    public void ImageSourcesRefuseWhatIsNotAPlainHttpRoot(string json)
    {
        Assert.Throws<InvalidDataException>(() => LauncherImageSources.Parse(Encoding.UTF8.GetBytes(json)));
    }

    [Fact]
    public void BannersAreSelectedByWeight()
    {
        LauncherBannerConfiguration Banner(char id, int weight) => new(new string(id, 32), "", "", weight);
        LauncherBannerConfiguration[] banners = [Banner('a', 3), Banner('b', 0), Banner('c', 2)];

        // Weights 3, 0 and 2 give tickets 0 to 4: tickets 0 to 2 pick a, 3 and 4 pick c, b with
        // weight 0 is never picked, and ticket 5 is past the end.
        Assert.Equal(5, LauncherBannerSelection.TotalWeight(banners));
        Assert.Equal("aaacc", string.Concat(Enumerable.Range(0, 5).Select(ticket => LauncherBannerSelection.Select(banners, ticket)!.BannerId[0])));
        Assert.Throws<ArgumentOutOfRangeException>(() => LauncherBannerSelection.Select(banners, 5));
        // With only zero-weight banners there is nothing to pick, so the result is null.
        Assert.Null(LauncherBannerSelection.Select([Banner('b', 0)], 0));
    }

    [Fact]
    public async Task PeerLookupSendsTheImagesAndTakesTheMatchingReply()
    {
        // Continuations run asynchronously, so completing the source from the send callback does
        // not run the rest of the test inline on that callback's thread.
        var sent = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var peers = new LauncherImagePeers(data => sent.TrySetResult(data));
        LauncherImageRequest[] images =
        [
            new("banner_" + BannerId + ".png", "00112233445566778899aabbccddeeff00112233", 300),
            new("popular_" + BannerId + ".jpg", "ffeeddccbbaa99887766554433221100ffeeddcc", 70000),
        ];
        var lookup = peers.FindAsync(images, CancellationToken.None);
        var request = await sent.Task.WaitAsync(TimeSpan.FromSeconds(2));

        // The request is an 8-byte header (lookup id, image count) followed by 28 bytes per image,
        // a 20-byte SHA-1 and a 64-bit size, little-endian: 8 + 2 × 28 = 64, with the images at
        // offsets 8 and 36.
        Assert.Equal(8 + 2 * 28, request.Length);
        var id = BinaryPrimitives.ReadUInt32LittleEndian(request);
        Assert.NotEqual(0u, id);
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(4)));
        Assert.Equal("00112233445566778899AABBCCDDEEFF00112233", Convert.ToHexString(request, 8, 20));
        Assert.Equal(300ul, BinaryPrimitives.ReadUInt64LittleEndian(request.AsSpan(28)));
        Assert.Equal("FFEEDDCCBBAA99887766554433221100FFEEDDCC", Convert.ToHexString(request, 36, 20));
        Assert.Equal(70000ul, BinaryPrimitives.ReadUInt64LittleEndian(request.AsSpan(56)));

        // Builds a reply as the lookup id, an announced list count, then for each list a count and
        // that many 4-byte IPv4 addresses, in the host's byte order.
        static byte[] Reply(uint id, uint announced, params IPAddress[][] lists)
        {
            var reply = new List<byte>();
            reply.AddRange(BitConverter.GetBytes(id));
            reply.AddRange(BitConverter.GetBytes(announced));
            foreach (var list in lists)
            {
                reply.AddRange(BitConverter.GetBytes((uint)list.Length));
                foreach (var address in list) reply.AddRange(address.GetAddressBytes());
            }
            return [.. reply];
        }
        var first = IPAddress.Parse("127.0.0.2");
        var second = IPAddress.Parse("127.0.0.3");
        // Refused in turn: a wrong id, three lists announced for two images, a repeated address,
        // one trailing byte, and one list short; none of them completes the lookup.
        Assert.False(peers.TryHandleResponse(Reply(id + 1, 2, [first], [])));
        Assert.False(peers.TryHandleResponse(Reply(id, 3, [first], [], [])));
        Assert.False(peers.TryHandleResponse(Reply(id, 2, [first, first], [])));
        Assert.False(peers.TryHandleResponse([.. Reply(id, 2, [first], []), 0]));
        Assert.False(peers.TryHandleResponse(Reply(id, 2, [first])));
        Assert.False(lookup.IsCompleted);

        Assert.True(peers.TryHandleResponse(Reply(id, 2, [first, second], [])));
        var found = await lookup;
        // The answer maps each file name to its list, in reply order; the second image has no
        // peers.
        Assert.Equal([first, second], found[images[0].FileName].ToArray());
        Assert.Empty(found[images[1].FileName]);
        // The same reply after completion is refused, since the lookup is no longer pending.
        Assert.False(peers.TryHandleResponse(Reply(id, 2, [first, second], [])));
    }

    [Fact]
    public async Task StatisticsSenderDeliversValidEventsAsJson()
    {
        // BlockingCollection lets the test wait, with a timeout, for a delivery that may arrive
        // later.
        var delivered = new BlockingCollection<string>();
        using var sender = new LauncherStatisticsSender(data => delivered.Add(Encoding.UTF8.GetString(data)));

        Assert.True(sender.TrySend(new("eng", "banner", BannerId, "view")));
        Assert.True(delivered.TryTake(out var banner, TimeSpan.FromSeconds(2)));
        Assert.Equal($$"""{"Language":"eng","Type":"banner","ItemId":"{{BannerId}}","Action":"view"}""", banner);
        Assert.True(sender.TrySend(new("kor", "popular", "12", "click")));
        Assert.True(delivered.TryTake(out var popular, TimeSpan.FromSeconds(2)));
        Assert.Equal("""{"Language":"kor","Type":"popular","ItemId":"12","Action":"click"}""", popular);

        sender.Dispose();
        Assert.False(sender.TrySend(new("eng", "banner", BannerId, "view")));
        // The short wait gives any late delivery time to arrive before checking that none did.
        await Task.Delay(50);
        Assert.Empty(delivered);
    }

    /// <summary>
    /// Refused: an unknown language, type or action, an uppercase or zero banner id, a view of a
    /// popular game, and game ids with a leading zero, zero, or above 65535.
    /// </summary>
    [Theory]
    [InlineData("fra", "banner", BannerId, "view")]
    [InlineData("eng", "icon", BannerId, "view")]
    [InlineData("eng", "banner", BannerId, "open")]
    [InlineData("eng", "banner", "0123456789ABCDEF0123456789ABCDEF", "view")]
    [InlineData("eng", "banner", "00000000000000000000000000000000", "view")]
    [InlineData("eng", "popular", "12", "view")]
    [InlineData("eng", "popular", "012", "click")]
    [InlineData("eng", "popular", "0", "click")]
    [InlineData("eng", "popular", "65536", "click")]
    public void StatisticsSenderRefusesInvalidEvents(string language, string type, string itemId, string action)
    {
        var delivered = 0;
        // Interlocked keeps the count right if the callback runs on another thread.
        using var sender = new LauncherStatisticsSender(_ => Interlocked.Increment(ref delivered));
        Assert.False(sender.TrySend(new(language, type, itemId, action)));
        Assert.Equal(0, delivered);
    }

    [Fact]
    public void BannerCountsAsVisibleWithAtMostOnePointCovered()
    {
        (int, int, int, int) screen = (0, 0, 1920, 1080);
        (int X, int Y)[] points = [(10, 10), (500, 10), (250, 150), (10, 290), (500, 290)];
        // Handle 7 is passed as the banner's window; each windows entry pairs with the point at
        // the same index.
        bool Visible(bool canDisplay, (int X, int Y)[] at, params nint[] windows) => LauncherBannerVisibility.IsVisible(canDisplay, at, screen, windows, 7);

        Assert.True(Visible(true, points, 7, 7, 7, 7, 7));
        Assert.True(Visible(true, points, 7, 7, 9, 7, 7));
        // One point under another window still counts as visible; two do not.
        Assert.False(Visible(true, points, 7, 9, 9, 7, 7));
        Assert.False(Visible(false, points, 7, 7, 7, 7, 7));
        Assert.False(Visible(true, [(10, 10), (1920, 10), (250, 150), (10, 290), (500, 290)], 7, 7, 7, 7, 7));
        Assert.True(Visible(true, [(10, 10), (500, 10), (-5, 150), (10, 290), (500, 290)], 7, 7, 7, 7, 7));
        // Four points, all uncovered, are not enough.
        Assert.False(Visible(true, points[..4], 7, 7, 7, 7));
    }

    [Fact]
    public void BannerViewIsReportedOncePerSelection()
    {
        var view = new LauncherBannerViewState();
        // Without an image there is nothing to observe and no event.
        view.SetBanner(1, "eng", BannerId, hasImage: false);
        Assert.False(view.NeedsObservation);
        Assert.Null(view.Observe(true));

        view.SetBanner(1, "eng", BannerId, hasImage: true);
        Assert.Null(view.Observe(false));
        Assert.Equal(new LauncherStatisticsEvent("eng", "banner", BannerId, "view"), view.Observe(true));
        Assert.Null(view.Observe(true));
        Assert.False(view.NeedsObservation);

        // Setting the same selection again does not report it twice; a new selection number or a
        // new language does.
        view.SetBanner(1, "eng", BannerId, hasImage: true);
        Assert.Null(view.Observe(true));
        view.SetBanner(2, "eng", BannerId, hasImage: true);
        Assert.NotNull(view.Observe(true));
        view.SetBanner(2, "kor", BannerId, hasImage: true);
        Assert.Equal("kor", view.Observe(true)!.Language);
    }
}
