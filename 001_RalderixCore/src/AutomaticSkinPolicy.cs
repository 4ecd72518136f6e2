/*
 * Permits the pre-player reference only off a dedicated server and only for a nonzero reference.
 */
namespace Ralderix.Core
{
    public static class AutomaticSkinPolicy
    {
        public static bool CanUsePrePlayerReference(bool isDedicatedServer, bool referenceIsZero)
        {
            return !isDedicatedServer && !referenceIsZero;
        }
    }
}
