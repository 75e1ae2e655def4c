using System.Net.Http;
using System.Security.Cryptography;

namespace RenroTo;

sealed partial class LauncherImageCache {
	/// <summary>
	/// GETs root + FileName from a LAN peer or a web root (lan tells which; both are fetched the
	/// same way) into a temporary file in the cache folder, hashing SHA-1 on the way. Reads at most
	/// MaxImageBytes, and exactly ImageSize when the request gives one. Only a non-empty body that
	/// matches the request is returned; a failed status, a network error, a wrong size or hash, or
	/// this token's cancellation deletes the file and gives null, so the caller tries the next
	/// source.
	/// </summary>
	async Task<Download?> DownloadAsync(HttpClient http, Uri root, LauncherImageRequest request, bool lan, CancellationToken token) {
		Uri url = new(root, request.FileName);
		long limit = request.ImageSize > 0 ? request.ImageSize : MaxImageBytes;
		Directory.CreateDirectory(directory);
		string filePath = Path.Combine(directory, $"{request.FileName}.{Guid.NewGuid():N}.tmp");
		try {
			using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
			if(!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > limit) {
				return null;
			}
			using IncrementalHash sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
			long size = 0;
			await using(FileStream output = new(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
			await using(Stream input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false)) {
				byte[] buffer = new byte[81920];
				int read;
				while((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0) {
					size += read;
					if(size > limit) {
						return null;
					}
					sha1.AppendData(buffer, 0, read);
					await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
				}
			}
			string hash = Convert.ToHexString(sha1.GetHashAndReset()).ToLowerInvariant();
			if(size == 0 || !Matches(request, hash, size)) {
				return null;
			}
			Download download = new(filePath, hash, size, url);
			filePath = "";
			return download;
		} catch(Exception exception) when(exception is HttpRequestException or IOException
			|| (exception is OperationCanceledException && token.IsCancellationRequested)) {
			return null;
		} finally {
			if(filePath.Length != 0) {
				DeleteTemporaryFile(filePath);
			}
		}
	}
}
