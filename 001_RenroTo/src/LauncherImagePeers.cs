/*
 * Matches launcher images to peer IPv4 addresses through a request and response exchange over a
 * caller-supplied send delegate. FindAsync validates the images, encodes them into a binary
 * request tagged with a fresh id, registers a pending entry and waits up to three seconds.
 * TryHandleResponse parses incoming packets and completes the matching entry. Both share the
 * id-keyed pending table under one lock. Failures yield an empty dictionary rather than an
 * exception; only cancellation through the token throws.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RenroTo;

internal sealed class LauncherImagePeers : IDisposable
{
    /// <summary>
    /// Keeps the requested images in request order so that a response can be decoded by position
    /// against them.
    /// </summary>
    private sealed record Pending(LauncherImageRequest[] Images, TaskCompletionSource<ImmutableDictionary<string, ImmutableArray<IPAddress>>> Completion);

    private readonly Action<byte[]> send;
    private readonly object gate = new();
    /// <summary>
    /// Keyed by request id and capped at 16 entries by FindAsync.
    /// </summary>
    private readonly Dictionary<uint, Pending> pending = [];
    private uint nextId;
    private bool disposed;

    public LauncherImagePeers(Action<byte[]> send) => this.send = send;

    public async Task<ImmutableDictionary<string, ImmutableArray<IPAddress>>> FindAsync(
        IReadOnlyList<LauncherImageRequest> images,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (images.Count is 0) return ImmutableDictionary<string, ImmutableArray<IPAddress>>.Empty;
        var requested = images.ToArray();
        // One bad entry rejects the whole batch. Each size must be in 1..MaxImageBytes, and each
        // hash must be exactly 40 lowercase hex characters, so FromHexString below yields 20
        // bytes.
        if (requested.Any(image => image.ImageSize is <= 0 or > LauncherImageCache.MaxImageBytes ||
                                   image.ImageSha1?.Length is not 40 || image.ImageSha1.AsSpan().IndexOfAnyExcept("0123456789abcdef") >= 0))
            return ImmutableDictionary<string, ImmutableArray<IPAddress>>.Empty;

        // The request holds a 4-byte id and a 4-byte count, then for each image a 20-byte SHA-1
        // digest and an 8-byte little-endian size, which starts at 8 + index*28 + 20. For example,
        // two images give 8 + 56 = 64 bytes.
        var request = new byte[8 + requested.Length * 28];
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(4), (uint)requested.Length);
        for (var index = 0; index < requested.Length; index++)
        {
            Convert.FromHexString(requested[index].ImageSha1!).CopyTo(request, 8 + index * 28);
            BinaryPrimitives.WriteUInt64LittleEndian(request.AsSpan(28 + index * 28), (ulong)requested[index].ImageSize);
        }

        var entry = new Pending(requested, new(TaskCreationOptions.RunContinuationsAsynchronously));
        uint id;
        lock (gate)
        {
            if (disposed || pending.Count >= 16)
                return ImmutableDictionary<string, ImmutableArray<IPAddress>>.Empty;
            // Skips 0, which TryHandleResponse rejects, and skips ids still in use after the
            // counter wraps.
            do id = ++nextId; while (id is 0 || pending.ContainsKey(id));
            BinaryPrimitives.WriteUInt32LittleEndian(request, id);
            pending.Add(id, entry);
        }

        try
        {
            _ = Task.Run(() =>
            {
                // The entry may already be gone if the wait timed out or was cancelled before this
                // work item ran, and then nothing is sent.
                lock (gate) if (disposed || token.IsCancellationRequested || !pending.ContainsKey(id)) return;
                try { send(request); }
                catch (Exception) { entry.Completion.TrySetResult(ImmutableDictionary<string, ImmutableArray<IPAddress>>.Empty); }
            });
            try
            {
                // A timeout yields an empty result, while cancellation of the token propagates as
                // OperationCanceledException.
                return await entry.Completion.Task.WaitAsync(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
            }
            catch (TimeoutException) { return ImmutableDictionary<string, ImmutableArray<IPAddress>>.Empty; }
        }
        finally { lock (gate) pending.Remove(id); }
    }

    /// <summary>
    /// After the id and announced count, each requested image in order contributes a 4-byte address
    /// count of at most 16, then that many 4-byte IPv4 addresses. For example, one image with two
    /// addresses is 8 + 4 + 8 = 20 bytes. Packets that are malformed or match no pending request
    /// return false.
    /// </summary>
    public bool TryHandleResponse(byte[] response)
    {
        if (response.Length < 8) return false;
        var id = BinaryPrimitives.ReadUInt32LittleEndian(response);
        var announced = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(4));
        Pending? entry;
        // The announced count must equal the number of requested images, because the entries carry
        // no hash and are matched by position.
        lock (gate) if (disposed || id is 0 || !pending.TryGetValue(id, out entry) || announced != entry.Images.Length) return false;

        var result = ImmutableDictionary.CreateBuilder<string, ImmutableArray<IPAddress>>(StringComparer.Ordinal);
        var offset = 8;
        foreach (var image in entry.Images)
        {
            if (response.Length - offset < sizeof(uint)) return false;
            var count = BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(offset));
            offset += sizeof(uint);
            if (count > 16 || response.Length - offset < count * sizeof(uint)) return false;
            var addresses = ImmutableArray.CreateBuilder<IPAddress>();
            for (var index = 0; index < count; index++)
            {
                var address = new IPAddress(response.AsSpan(offset, sizeof(uint)));
                offset += sizeof(uint);
                // A repeated address fails the whole response rather than being dropped.
                if (address.AddressFamily != AddressFamily.InterNetwork || addresses.Contains(address)) return false;
                addresses.Add(address);
            }
            // Keyed by file name with ordinal comparison, so two requested images with the same
            // name leave only the later list.
            result[image.FileName] = addresses.ToImmutable();
        }

        // Trailing bytes beyond the last list reject the response.
        if (offset != response.Length) return false;
        // Removal under the lock settles the race with a timeout or a second response, and only
        // the caller that removes the entry completes it.
        lock (gate) if (!pending.Remove(id)) return false;
        return entry.Completion.TrySetResult(result.ToImmutable());
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // Waiters receive an empty result instead of an exception.
            foreach (var entry in pending.Values) entry.Completion.TrySetResult(ImmutableDictionary<string, ImmutableArray<IPAddress>>.Empty);
            pending.Clear();
        }
    }
}
