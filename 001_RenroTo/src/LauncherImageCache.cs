/*
 * Keeps decoded banner and popular images in memory, keyed by file name and backed by files in a
 * data directory. PrepareAsync checks the requests and reuses any in-memory entry or disk file
 * whose size and SHA-1 still match. It then asks the optional peer finder once about the missing
 * images, tries those LAN peers, and falls back to each web root in order. A downloaded temporary
 * file is moved over the target, decoded, stored, and reported through imagesChanged. GetSnapshot
 * and the download tasks share the concurrent dictionary, and SetSources swaps the web roots
 * through volatile reads and writes.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenroTo;

sealed partial class LauncherImageCache : IDisposable {
	/// <summary>
	/// 10 * 1024 * 1024 = 10,485,760 bytes. This caps both the sizes a request may declare and the
	/// disk files accepted as cache hits.
	/// </summary>
	internal const int MaxImageBytes = 10 * 1024 * 1024;
	readonly string directory;
	readonly Action<string> log;
	readonly HttpClient lanHttp;
	readonly HttpClient webHttp;
	/// <summary>
	/// Maps each file name to peer addresses. When this is null, no LAN attempt is made.
	/// </summary>
	readonly Func<IReadOnlyList<LauncherImageRequest>, CancellationToken, Task<ImmutableDictionary<string, ImmutableArray<IPAddress>>>>? findPeers;
	/// <summary>
	/// Download tasks write to this concurrently, so it is a ConcurrentDictionary with ordinal
	/// keys.
	/// </summary>
	readonly ConcurrentDictionary<string, CachedImage> images = new(StringComparer.Ordinal);
	LauncherImageSources sources = LauncherImageSources.Empty;

	public LauncherImageCache(
		string dataDirectory,
		Action<string> log,
		HttpClient? lanHttp = null,
		HttpClient? webHttp = null,
		Func<IReadOnlyList<LauncherImageRequest>, CancellationToken, Task<ImmutableDictionary<string, ImmutableArray<IPAddress>>>>? findPeers = null) {
		directory = Path.GetFullPath(dataDirectory);
		this.log = log;
		this.findPeers = findPeers;
		// Both clients have infinite overall timeouts, because each call is bounded by its own
		// linked token instead: 1.5 seconds across all LAN peers and 20 seconds per web root.
		this.lanHttp = lanHttp ?? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(1) });
		this.webHttp = webHttp ?? new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(3) });
		this.lanHttp.Timeout = Timeout.InfiniteTimeSpan;
		this.webHttp.Timeout = Timeout.InfiniteTimeSpan;
	}

	public bool SetSources(LauncherImageSources value) {
		// Only WebRoots are compared. When they are equal, the new value is not stored and the
		// method returns false.
		if(Volatile.Read(in sources).WebRoots.SequenceEqual(value.WebRoots)) {return false;}
		Volatile.Write(ref sources, value);
		return true;
	}

	public IReadOnlyDictionary<string, ImageSource> GetSnapshot()
		=> images.ToImmutableDictionary(item => item.Key, item => item.Value.Image, StringComparer.Ordinal);

	/// <summary>
	/// A file is included only if every request naming it is valid and matches the cached hash and
	/// size. One conflicting request leaves the file out.
	/// </summary>
	public IReadOnlyDictionary<string, ImageSource> GetSnapshot(IEnumerable<LauncherImageRequest> requests) {
		var result = ImmutableDictionary.CreateBuilder<string, ImageSource>(StringComparer.Ordinal);
		foreach(IGrouping<string, LauncherImageRequest> group in requests
			.Where(request => !string.IsNullOrEmpty(request.FileName))
			.GroupBy(request => request.FileName, StringComparer.Ordinal)) {
			if(images.TryGetValue(group.Key, out CachedImage? cached)
				&& group.All(request => IsValidRequest(request) && Matches(request, cached.Sha1, cached.Size))) {
				result.Add(group.Key, cached.Image);
			}
		}
		return result.ToImmutable();
	}

	public async Task PrepareAsync(IEnumerable<LauncherImageRequest> requests, Action imagesChanged, CancellationToken cancellationToken) {
		LauncherImageRequest[] distinct = requests
			.Where(request => !string.IsNullOrEmpty(request.FileName))
			.Distinct()
			.ToArray();
		// Exact duplicates were removed by Distinct, so two entries with the same name here differ
		// in metadata. Any such conflict or invalid entry throws before any I/O starts.
		if(distinct.Any(request => !IsValidRequest(request))
			|| distinct.GroupBy(request => request.FileName, StringComparer.Ordinal).Any(group => group.Count() != 1)) {
			throw new InvalidDataException("Invalid or conflicting launcher image metadata.");
		}

		List<LauncherImageRequest> missing = [];
		foreach(LauncherImageRequest request in distinct) {
			cancellationToken.ThrowIfCancellationRequested();
			if(images.TryGetValue(request.FileName, out CachedImage? current) && Matches(request, current.Sha1, current.Size)) {
				continue;
			}
			// A null result means a missing, unreadable or mismatched file, and all of these lead
			// to a download.
			CachedImage? cached = ReadCached(request);
			if(cached == null) {
				missing.Add(request);
				continue;
			}
			images[request.FileName] = cached;
			log($"Image loaded. (Cache) {Path.Combine(directory, request.FileName)} ({cached.Size} B)");
			imagesChanged();
		}
		// Requests without a declared size are the metadata-less PNGs. They skip peers and go only
		// to the web.
		LauncherImageRequest[] peerRequests = missing.Where(request => request.ImageSize > 0).ToArray();
		// All missing images with metadata go into one peer discovery round;
		// files without peers fall back to the web.
		ImmutableDictionary<string, ImmutableArray<IPAddress>> peers = findPeers == null || peerRequests.Length == 0
			? ImmutableDictionary<string, ImmutableArray<IPAddress>>.Empty
			: await findPeers(peerRequests, cancellationToken).ConfigureAwait(false);
		if(findPeers != null && peerRequests.Length != 0) {
			log($"Image peers found. (files={peerRequests.Length}, matched={peers.Count(item => !item.Value.IsDefaultOrEmpty)})");
		}
		cancellationToken.ThrowIfCancellationRequested();
		// Every missing file downloads in parallel. One file's failure is logged without stopping
		// the others.
		await Task.WhenAll(missing.Select(async request => {
			CancellationToken token = cancellationToken;
			string fileName = request.FileName;
			Download? download = null;
			try {
				download = await TryLanAsync(request, peers.GetValueOrDefault(fileName, []), token).ConfigureAwait(false);
				// The sources are read after the LAN attempt, so a SetSources call made meanwhile
				// still takes effect for this file.
				LauncherImageSources currentSources = Volatile.Read(in sources);
				if(download == null) {
					foreach(Uri root in currentSources.WebRoots) {
						token.ThrowIfCancellationRequested();
						// Give up on this source if it cannot download within 20 seconds.
						using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
						timeout.CancelAfter(TimeSpan.FromSeconds(20));
						download = await DownloadAsync(webHttp, root, request, false, timeout.Token).ConfigureAwait(false);
						if(download != null) {break;}
					}
				}
				token.ThrowIfCancellationRequested();
				// Any previous in-memory image stays in place. The message is logged only when web
				// roots existed to try.
				if(download == null) {
					if(currentSources.WebRoots.Length > 0) {
						log($"Image is not ready; keeping the previous image. ({fileName})");
					}
					return;
				}
				string target = Path.Combine(directory, fileName);
				// The file is overwritten in place and then decoded from its final path. The
				// finally block then deletes the old temporary path, which no longer exists, and
				// File.Delete does not throw for that.
				File.Move(download.FilePath, target, true);
				token.ThrowIfCancellationRequested();
				BitmapImage image = LoadImage(target);
				token.ThrowIfCancellationRequested();
				images[fileName] = new(image, download.Sha1, download.Size);
				log($"Image downloaded. {download.Source} ({fileName}) ({download.Size} B)");
				imagesChanged();
				return;
			} catch(OperationCanceledException) when(token.IsCancellationRequested) {
				throw;
			} catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or HttpRequestException or NotSupportedException or ArgumentException or FormatException or InvalidOperationException or COMException) {
				log($"Failed to prepare image. ({fileName}, {exception.GetType().Name})");
			} finally {
				download?.Dispose();
			}
		})).ConfigureAwait(false);
	}

	/// <summary>
	/// For example, "banner_" + 32 lowercase hex digits + ".png" is 7 + 32 + 4 = 43 characters.
	/// Uppercase hex or any other prefix is rejected.
	/// </summary>
	internal static bool IsImageFileName(string name) {
		int prefix = name.StartsWith("banner_", StringComparison.Ordinal) ? 7
			: name.StartsWith("popular_", StringComparison.Ordinal) ? 8 : 0;
		return prefix != 0
			&& name.Length == prefix + 32 + 4
			&& (name.EndsWith(".png", StringComparison.Ordinal) || name.EndsWith(".jpg", StringComparison.Ordinal))
			&& name.AsSpan(prefix, 32).IndexOfAnyExcept("0123456789abcdef".AsSpan()) < 0;
	}

	/// <summary>
	/// A request must carry either no metadata (PNG only) or a size from 1 to MaxImageBytes plus a
	/// 40-character lowercase hex SHA-1.
	/// </summary>
	static bool IsValidRequest(LauncherImageRequest request) {
		if(!IsImageFileName(request.FileName)) {return false;}
		// Absent metadata is accepted only for PNG files.
		if(request.ImageSha1 == "" && request.ImageSize == 0) {
			return request.FileName.EndsWith(".png", StringComparison.Ordinal);
		}
		return request.ImageSize is > 0 and <= MaxImageBytes
			&& request.ImageSha1?.Length == 40
			&& request.ImageSha1.AsSpan().IndexOfAnyExcept("0123456789abcdef".AsSpan()) < 0;
	}

	/// <summary>
	/// A request without metadata matches any content.
	/// </summary>
	static bool Matches(LauncherImageRequest request, string sha1, long size)
		=> (request.ImageSha1 == "" && request.ImageSize == 0)
			|| (request.ImageSize == size && request.ImageSha1 == sha1);

	CachedImage? ReadCached(LauncherImageRequest request) {
		try {
			string filePath = Path.Combine(directory, request.FileName);
			using FileStream file = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			// Empty, oversized or wrong-length files are rejected before the whole file is hashed.
			if(file.Length <= 0 || file.Length > MaxImageBytes || (request.ImageSize > 0 && file.Length != request.ImageSize)) {
				return null;
			}
			// The hash is lowercased so it compares ordinally with request hashes, which must be
			// lowercase.
			string sha1 = Convert.ToHexString(SHA1.HashData(file)).ToLowerInvariant();
			return Matches(request, sha1, file.Length) ? new(LoadImage(filePath), sha1, file.Length) : null;
		} catch(Exception exception) when(exception is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or ArgumentException or FormatException or InvalidOperationException or COMException) {
			return null;
		}
	}

	async Task<Download?> TryLanAsync(LauncherImageRequest request, ImmutableArray<IPAddress> peers, CancellationToken token) {
		token.ThrowIfCancellationRequested();
		if(peers.IsDefaultOrEmpty) {return null;}
		// Only IPv4 peers are used. Duplicates are removed, at most 16 are kept, and each is
		// contacted on port 1011.
		Uri[] roots = peers.Where(address => address.AddressFamily == AddressFamily.InterNetwork)
			.Distinct()
			.Take(16)
			.Select(address => new Uri($"http://{address}:1011/"))
			.ToArray();
		if(roots.Length == 0) {return null;}
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
		timeout.CancelAfter(TimeSpan.FromMilliseconds(1500));
		// This starts at -1 so that the first Interlocked.Increment claims index 0.
		int next = -1;
		Download? winner = null;
		// Each worker claims the next peer index until the peers run out or the shared timeout
		// fires. At most four workers run.
		async Task DownloadNext(int _) {
			while(!timeout.IsCancellationRequested) {
				int index = Interlocked.Increment(ref next);
				if(index >= roots.Length) {return;}
				Download? download = await DownloadAsync(lanHttp, roots[index], request, true, timeout.Token).ConfigureAwait(false);
				if(download == null) {continue;}
				// The first successful download wins and cancels the others. A later success is
				// disposed, which deletes its temporary file.
				if(Interlocked.CompareExchange(ref winner, download, null) == null) {
					timeout.Cancel();
					return;
				}
				download.Dispose();
			}
		}
		await Task.WhenAll(Enumerable.Range(0, Math.Min(4, roots.Length)).Select(DownloadNext)).ConfigureAwait(false);
		// If the caller cancelled, even a winning download is discarded before the exception is
		// thrown.
		if(token.IsCancellationRequested) {
			winner?.Dispose();
			token.ThrowIfCancellationRequested();
		}
		return winner;
	}

	/// <summary>
	/// OnLoad reads the whole file during EndInit, so the file is not left open. IgnoreImageCache
	/// forces a fresh decode of a path that was overwritten. Freeze lets other threads use the
	/// image.
	/// </summary>
	static BitmapImage LoadImage(string filePath) {
		BitmapImage image = new();
		image.BeginInit();
		image.CacheOption = BitmapCacheOption.OnLoad;
		image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
		image.UriSource = new(filePath, UriKind.Absolute);
		image.EndInit();
		image.Freeze();
		return image;
	}

	/// <summary>
	/// Failures are ignored, so cleanup never masks the result or error of a download.
	/// </summary>
	static void DeleteTemporaryFile(string filePath) {
		try {
			File.Delete(filePath);
		} catch(IOException) {
		} catch(UnauthorizedAccessException) {
		}
	}

	public void Dispose() {
		lanHttp.Dispose();
		webHttp.Dispose();
	}

	sealed record CachedImage(ImageSource Image, string Sha1, long Size);
	/// <summary>
	/// Each download owns a temporary file, and disposing it deletes that file.
	/// </summary>
	sealed record Download(string FilePath, string Sha1, long Size, Uri Source) : IDisposable {
		public void Dispose() => DeleteTemporaryFile(FilePath);
	}
}
