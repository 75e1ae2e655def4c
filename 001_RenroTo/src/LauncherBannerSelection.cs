namespace RenroTo;

/// <summary>
/// Selects a banner by its configured weight.
/// </summary>
internal static class LauncherBannerSelection {
	/// <summary>
	/// Sums positive weights as a checked 32-bit value.
	/// </summary>
	/// <param name="banners">Configured banners.</param>
	/// <returns>The sum of positive configured weights.</returns>
	public static int TotalWeight(System.Collections.Generic.IReadOnlyList<LauncherBannerConfiguration> banners) {
		int total = 0;
		foreach (var banner in banners) {
			// Skipping zero and negative weights keeps them out of the total, so such banners can
			// never win; checked arithmetic throws on overflow instead of wrapping to a smaller
			// total.
			if (banner.Weight > 0) total = checked(total + banner.Weight);
		}
		return total;
	}

	/// <summary>
	/// Selects a banner for a value in the half-open ticket range.
	/// </summary>
	/// <param name="banners">Configured banners.</param>
	/// <param name="ticket">A value from 0 inclusive to <see cref="TotalWeight"/> exclusive.</param>
	/// <returns>The selected banner, or null when every configured weight is zero.</returns>
	public static LauncherBannerConfiguration? Select(System.Collections.Generic.IReadOnlyList<LauncherBannerConfiguration> banners, int ticket) {
		int totalWeight = TotalWeight(banners);
		if (totalWeight == 0) return null;
		if (ticket < 0 || ticket >= totalWeight) throw new System.ArgumentOutOfRangeException(nameof(ticket));

		foreach (var banner in banners) {
			if (banner.Weight <= 0) continue;
			// Each banner owns a run of tickets as wide as its weight. With weights 3, 0 and 2,
			// tickets 0 to 2 pick the first and 3 to 4 pick the third.
			if (ticket < banner.Weight) return banner;
			ticket -= banner.Weight;
		}
		return null;
	}
}
