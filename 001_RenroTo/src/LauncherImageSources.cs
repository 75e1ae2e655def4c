/*
 * Turns a JSON response into a list of HTTP root URIs with duplicates removed. Parse checks the
 * size and that the bytes are strict UTF-8, and requires a JSON object with unique property names.
 * ReadRoots then reads the "webRoots" array and rejects any entry that is not a bare absolute HTTP
 * origin. Every failure, including an empty list, throws InvalidDataException.
 */
using System;
using System.Buffers;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RenroTo;

/// <summary>
/// A validated list of HTTP web roots for launcher images.
/// </summary>
internal sealed record LauncherImageSources(ImmutableArray<Uri> WebRoots) {
	public static LauncherImageSources Empty { get; } = new(ImmutableArray<Uri>.Empty);

	public static LauncherImageSources Parse(byte[] data) {
		if (data.Length == 0 || data.Length > 65536) throw new InvalidDataException("Invalid image source response size.");
		// The count is discarded; the call only makes invalid UTF-8 throw before JSON parsing.
		new UTF8Encoding(false, throwOnInvalidBytes: true).GetCharCount(data);

		using var document = JsonDocument.Parse(data, new JsonDocumentOptions { MaxDepth = 4 });
		var root = document.RootElement;
		// Comparing the distinct-name count with the total count rejects duplicate keys, which
		// JsonDocument itself accepts.
		if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() != root.EnumerateObject().Count()) {
			throw new InvalidDataException("Invalid image source response.");
		}
		return new LauncherImageSources(ReadRoots(root, "webRoots", maximum: 16));
	}

	private static ImmutableArray<Uri> ReadRoots(JsonElement root, string name, int maximum) {
		if (!root.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() > maximum) {
			throw new InvalidDataException("Invalid image source list.");
		}
		var builder = ImmutableArray.CreateBuilder<Uri>();
		foreach (var item in list.EnumerateArray()) {
			if (item.ValueKind != JsonValueKind.String) throw new InvalidDataException("Invalid image source URL.");
			string raw = item.GetString()!;
			if (raw.Length > 512 || raw.Any(character => char.IsControl(character) || char.IsWhiteSpace(character))
				|| !Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.UserInfo.Length != 0
				|| uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0) {
				throw new InvalidDataException("Invalid image source URL.");
			}
			if (uri.Scheme != Uri.UriSchemeHttp || uri.Host.Length == 0) {
				throw new InvalidDataException("Web image source must use HTTP.");
			}
			// Repeated roots are dropped, keeping each root's first position.
			if (!builder.Contains(uri)) builder.Add(uri);
		}
		return builder.Count == 0 ? throw new InvalidDataException("Web image sources are missing.") : builder.ToImmutable();
	}
}
