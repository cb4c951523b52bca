using System.Collections.Generic;

namespace EnvReporter;

internal static class Avarice
{
    // Large gemstones and grave valuables by prefab name.
    private static readonly HashSet<string> Valuables = new HashSet<string>
    {
        "Ruby", "Amber", "AmberPearl", "SilverNecklace", "Coins"
    };

    /// <summary>
    /// Names must match exactly and case-sensitively, and null returns false.
    /// </summary>
    internal static bool IsValuable(string prefab) => prefab != null && Valuables.Contains(prefab);
}
