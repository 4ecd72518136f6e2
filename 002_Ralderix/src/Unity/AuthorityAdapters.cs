/*
 * Converts a game object ID into the core carrier ID type, and tests that a float is neither NaN
 * nor infinite.
 */
using Ralderix.Core;

namespace Ralderix.Unity
{
    internal static class AuthorityAdapters
    {
        internal static AuthorityCarrierId ToCarrierId(ZDOID id)
        {
            return new AuthorityCarrierId(id.UserID, id.ID);
        }

        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
