using System;

namespace Ralderix.Core {

/// <summary>
/// Crafting station requirement for the Hoe recipe.
///
/// This class deliberately does not touch Jotunn, Unity or BepInEx: tests can
/// verify the requested station level without starting the game. The required
/// Workbench level follows the item quality, capped at the highest Workbench level.
/// </summary>
public static class HoeRequirementDefaults
{
    public const string CraftingStationPrefab = "piece_workbench";
    public const int MaximumWorkbenchLevel = 5;

    /// <summary>
    /// Quality 1 to 5 maps to the same level and quality 7 to level 5; quality below 1 throws.
    /// </summary>
    public static int GetRequiredStationLevel(int quality)
    {
        if (quality < 1)
            throw new ArgumentOutOfRangeException("quality", "Quality must be positive.");
        return Math.Min(quality, MaximumWorkbenchLevel);
    }
}
}
