using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;
using Syravan;

namespace RenroTo;

/// <summary>
/// The localized catalog of games and banners shown by the launcher home screen.
/// </summary>
internal sealed class LauncherHomePresentation {
	private readonly Func<int, int> nextBanner;
	private readonly Func<long> tickCount;
	private Dictionary<string, LanguageCards> languages = [];
	private string? selectedBannerId;
	private long bannerSelectionCount;
	private long bannerSelectedAt;
	private bool bannerDownloadPending;
	private (int X, int Y)? lastBannerMousePosition;

	/// <param name="nextBanner">Gives a ticket in [0, total) for a total weight.</param>
	/// <param name="tickCount">The time in milliseconds.</param>
	public LauncherHomePresentation(Func<int, int> nextBanner, Func<long> tickCount) {
		this.nextBanner = nextBanner;
		this.tickCount = tickCount;
	}

	/// <summary>
	/// The configuration currently presented.
	/// </summary>
	public LauncherConfiguration? Configuration { get; private set; }

	/// <summary>
	/// The normalized active language key.
	/// </summary>
	public string Language { get; private set; } = LauncherLanguages.DefaultKey;

	/// <summary>
	/// The selection count at which the visible banner was last shown.
	/// </summary>
	public long BannerSelectionRound { get; private set; }

	/// <summary>
	/// The localized popular-game catalog in configured order.
	/// </summary>
	public IReadOnlyList<LauncherGameCard> Popular => this.languages.TryGetValue(this.Language, out var cards) ? cards.Popular : [];

	/// <summary>
	/// The current banner card, or null when none has been selected.
	/// </summary>
	public LauncherBannerCard? Banner { get; private set; }

	/// <summary>
	/// Whether a banner has been chosen for the current language.
	/// </summary>
	public bool HasBanner => this.selectedBannerId is not null;

	/// <summary>
	/// Whether enough time has passed since the last selection to choose the next banner.
	/// </summary>
	public bool IsBannerRotationDue => this.HasBanner && !this.bannerDownloadPending
		&& this.tickCount() - this.bannerSelectedAt >= (this.bannerSelectionCount == 1 ? 60_000 : 30_000);

	/// <summary>
	/// Relative local cache names required by the current language.
	/// </summary>
	public IReadOnlyList<string> RequiredImageFileNames {
		get {
			if (this.Configuration is null) return [];
			var configuration = this.Configuration.Languages[this.Language];
			var files = new List<string>();
			var seen = new HashSet<string>(StringComparer.Ordinal);
			// The selected banner's file comes first, so it is listed before the game images.
			var selectedBanner = configuration.Banners.FirstOrDefault(item => item.BannerId == this.selectedBannerId);
			if (selectedBanner is not null) AddBanner(selectedBanner.ImageFileName);
			foreach (var popular in configuration.Popular) {
				AddBanner(popular.ImageFileName);
			}
			return files;

			void AddBanner(ReadOnlySpan<char> fileName) {
				if (fileName.Length == 0) return;
				string value = fileName.ToString();
				if (seen.Add(value)) files.Add(value);
			}
		}
	}

	/// <summary>
	/// Replaces the current content only after every valid game card is constructed.
	/// </summary>
	/// <param name="configuration">The candidate content.</param>
	/// <param name="images">Already decoded local images by configured file name.</param>
	/// <returns>Whether the presentation changed its logical content.</returns>
	public bool SetContent(LauncherConfiguration configuration, IReadOnlyDictionary<string, ImageSource> images) {
		// An older version is ignored. An equal version only refreshes images and never rebuilds
		// cards or reselects a banner.
		if (this.Configuration is not null && configuration.Version < this.Configuration.Version) return false;
		bool replacingConfiguration = this.Configuration is null || configuration.Version > this.Configuration.Version;
		if (!replacingConfiguration) return this.UpdateImages(images);
		var replacements = new Dictionary<string, LanguageCards>(StringComparer.Ordinal);
		foreach (var (key, latestLanguage) in configuration.Languages) {
			this.languages.TryGetValue(key, out var current);
			// Cards from the language being replaced, keyed by game id, so a card that still needs
			// a download keeps its old image.
			var currentPopular = current?.Popular.ToDictionary(item => item.Configuration.GameId) ?? [];
			var popular = new List<LauncherGameCard>(8);
			foreach (var game in latestLanguage.Popular) {
				ImageSource? image = null;
				// An empty file name counts as ready with no image. A name missing from the
				// decoded set is not ready.
				bool ready = game.ImageFileName.Length == 0 || (images.TryGetValue(game.ImageFileName, out image) && image is not null);
				// Keeping the previous ready card avoids a blank card while the new image
				// downloads, but the card holds the older configuration until a later refresh.
				if (!ready && currentPopular.TryGetValue(game.GameId, out var previous) && previous.IsReady) {
					popular.Add(previous);
				} else {
					popular.Add(new LauncherGameCard(game, image, ready));
				}
			}
			var banners = new Dictionary<string, LauncherBannerCard>(StringComparer.Ordinal);
			foreach (var source in latestLanguage.Banners) {
				ImageSource? image = null;
				bool ready = source.ImageFileName.Length == 0 || (images.TryGetValue(source.ImageFileName, out image) && image is not null);
				if (!ready && current is not null && current.Banners.TryGetValue(source.BannerId, out var previous) && previous.IsReady) {
					banners.Add(source.BannerId, previous);
				} else {
					banners.Add(source.BannerId, new LauncherBannerCard(source, image, ready));
				}
			}
			replacements.Add(key, new LanguageCards(popular.ToArray(), banners));
		}

		// The state is swapped only after every language is built, so a throw above leaves the old
		// content intact.
		this.Configuration = configuration;
		this.languages = replacements;
		if (replacingConfiguration) this.SelectBanner();
		return true;
	}

	/// <summary>
	/// Refreshes the card images of the current language in place.
	/// </summary>
	private bool UpdateImages(IReadOnlyDictionary<string, ImageSource> images) {
		var latest = this.Configuration!.Languages[this.Language];
		var current = this.languages[this.Language];
		bool changed = false;

		// Indexes line up because an equal version has the same configured lists that built these
		// cards.
		for (int index = 0; index < latest.Popular.Length; index++) {
			var game = latest.Popular[index];
			var previous = current.Popular[index];
			ImageSource? image = null;
			bool ready = game.ImageFileName.Length == 0 || (images.TryGetValue(game.ImageFileName, out image) && image is not null);
			// A ready image is never downgraded to a missing one during a refresh.
			if (!ready && previous.IsReady) continue;
			// The card is replaced only when its configuration, image or readiness actually
			// differs, so an unchanged refresh reports no change.
			if (ReferenceEquals(previous.Configuration, game) && ReferenceEquals(previous.Image, image) && previous.IsReady == ready) continue;
			current.Popular[index] = new LauncherGameCard(game, image, ready);
			changed = true;
		}

		foreach (var source in latest.Banners) {
			var previous = current.Banners[source.BannerId];
			ImageSource? image = null;
			bool ready = source.ImageFileName.Length == 0 || (images.TryGetValue(source.ImageFileName, out image) && image is not null);
			if (!ready && previous.IsReady) continue;
			if (ReferenceEquals(previous.Configuration, source) && ReferenceEquals(previous.Image, image) && previous.IsReady == ready) continue;
			current.Banners[source.BannerId] = new LauncherBannerCard(source, image, ready);
			changed = true;
		}

		// The visible banner only moves to the new card once it is ready and matches the selected
		// configuration.
		if (changed) this.UpdateBanner(retainPrevious: true);
		return changed;
	}

	/// <summary>
	/// Selects another language and chooses a new banner for it.
	/// </summary>
	public bool SetLanguage(string language) {
		language = LauncherLanguages.Normalize(language);
		if (language == this.Language) return false;
		this.Language = language;
		this.SelectBanner();
		return true;
	}

	/// <summary>
	/// Attempts to rotate the banner when rotation is due and the mouse position has changed.
	/// </summary>
	/// <returns>Whether a rotation round completed.</returns>
	public bool TryRotateBanner(int mouseX, int mouseY) {
		// Rotation needs a new mouse position, so an idle pointer never advances the banner even
		// when rotation is due.
		if (!this.IsBannerRotationDue || this.lastBannerMousePosition == (mouseX, mouseY)) return false;
		this.lastBannerMousePosition = (mouseX, mouseY);
		this.SelectBanner(retainPrevious: true);
		return true;
	}

	private void SelectBanner(bool retainPrevious = false) {
		// Cleared first, so a language with no positive weights ends with no banner rather than a
		// stale id from another language.
		this.selectedBannerId = null;
		if (this.Configuration is not null) {
			var banners = this.Configuration.Languages[this.Language].Banners;
			int total = LauncherBannerSelection.TotalWeight(banners);
			if (total > 0) this.selectedBannerId = LauncherBannerSelection.Select(banners, this.nextBanner(total))?.BannerId;
		}
		if (this.selectedBannerId is not null) {
			// The count and time change only on a real selection, and the count sets the 60 or 30
			// second delay.
			this.bannerSelectionCount++;
			this.bannerSelectedAt = this.tickCount();
		}
		this.UpdateBanner(retainPrevious);
	}

	private void UpdateBanner(bool retainPrevious) {
		var visible = this.selectedBannerId is null ? null : this.languages[this.Language].Banners[this.selectedBannerId];
		var selected = this.Configuration?.Languages[this.Language].Banners.FirstOrDefault(item => item.BannerId == this.selectedBannerId);
		// Pending while the chosen card lacks its image or still holds the configuration from an
		// older version.
		this.bannerDownloadPending = visible is not null && (!visible.IsReady || !ReferenceEquals(visible.Configuration, selected));
		// When retaining, the old banner and round stay visible until the new one is ready.
		if (retainPrevious && this.bannerDownloadPending) return;
		this.Banner = visible;
		this.BannerSelectionRound = this.bannerSelectionCount;
	}

	private sealed record LanguageCards(LauncherGameCard[] Popular, Dictionary<string, LauncherBannerCard> Banners);
}
