namespace Ralderix.Core;

/// <summary>
/// Decides when leaving a location is finished and when pending terrain must
/// be re-baselined for a location change.
/// </summary>
public static class PoiLifecyclePolicy
{
    public static bool IsDepartureComplete(bool anyModifierPending, bool rebuildQueued)
    {
        // Departure is complete only once no modifier is pending and no
        // rebuild is queued.
        return !anyModifierPending && !rebuildQueued;
    }

    /// <summary>
    /// Returns true only when there are canonical voxels and a modifier overlaps; either alone
    /// returns false.
    /// </summary>
    public static bool ShouldRebaselineForLocationChange(bool hasCanonicalVoxels, bool overlapsModifier)
    {
        return hasCanonicalVoxels && overlapsModifier;
    }
}
