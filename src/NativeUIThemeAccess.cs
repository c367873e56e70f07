/*
 * Holds theme indices 1 to 3 behind one bit of a single achievement field, sends a locked or
 * unknown saved index back to 0, and builds per-character preference keys.
 */
using System.Collections.Generic;

/// <summary>
/// Keeps the DoomKnight, Chaos, and BLOD interface overrides behind the Border Collector
/// achievement. Missing achievement fields are unavailable, not unlocked.
/// </summary>
internal static class NativeUIThemeAccess
{
    internal const string AchievementField = "cosmetics26";
    internal const int AchievementBit = 0;
    internal const string AchievementName = "Border Collector";
    internal const string AchievementDescription =
        "Redeem the border promo code to unlock DoomKnight, Chaos, and BLOD UI themes.";
    internal const string PreferencePrefix = "InfinityLoader.UITheme.v2.";

    internal static bool IsUnlocked(int index, IDictionary<string, int> achievements)
    {
        // Standard is always available.
        if (index == 0) return true;
        // Negative indices, indices above 3 and a null dictionary all count as locked.
        if (index < 1 || index > 3 || achievements == null) return false;
        int raw;
        // Bit 0 gives mask 1, so a raw value of 5 unlocks and 4 does not. A missing field counts
        // as locked.
        return achievements.TryGetValue(AchievementField, out raw) && (raw & (1 << AchievementBit)) != 0;
    }

    internal static int ResolveSelection(int savedIndex, IDictionary<string, int> achievements)
    {
        return IsUnlocked(savedIndex, achievements) ? savedIndex : 0;
    }

    internal static string PreferenceKey(int characterId)
    {
        // An id of zero or less gives null instead of a key. Id 42 gives the prefix followed by
        // "42".
        return characterId > 0 ? PreferencePrefix + characterId : null;
    }
}
