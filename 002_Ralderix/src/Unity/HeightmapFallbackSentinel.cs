/*
 * Calls VoxelZone.NotifyHeightmapDestroyed with the key passed to Initialize when this component
 * is destroyed; without a prior Initialize call, nothing is reported.
 */
using UnityEngine;

namespace Ralderix.Unity {
    internal sealed class HeightmapFallbackSentinel : MonoBehaviour {
        private Vector2i _key;
        private bool _initialized;

        internal void Initialize(Vector2i key) {
            _key = key;
            _initialized = true;
        }

        private void OnDestroy() {
            if (_initialized) {
                VoxelZone.NotifyHeightmapDestroyed(_key);
            }
        }
    }
}
