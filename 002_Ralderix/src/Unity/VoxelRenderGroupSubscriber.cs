using UnityEngine;

namespace Ralderix.Unity {
    // Binds a MeshRenderer to a render group: the renderer is enabled or
    // disabled whenever the group reports a change.
    internal sealed class VoxelRenderGroupSubscriber : MonoBehaviour {
        private MeshRenderer _renderer;
        private RenderGroup _group;
        private bool _registered;

        /// <summary>
        /// The old group is unregistered before the swap, because Unregister uses the current
        /// _group.
        /// </summary>
        public RenderGroup Group {
            get { return _group; }
            set {
                Unregister();
                _group = value;
                Register();
            }
        }

        private void OnEnable() {
            Register();
        }

        // Start (not Awake): wait until Unity's Awake pass has completed
        // before consulting isActiveAndEnabled.
        private void Start() {
            Register();
        }

        private void OnDisable() {
            Unregister();
        }

        private void OnDestroy() {
            Unregister();
        }

        private void Register() {
            // OnEnable and Start can both call this, so the flag prevents a double registration.
            // Inactive objects wait until they are enabled.
            if (_registered || !isActiveAndEnabled) {
                return;
            }
            // The renderer is fetched lazily. Without a MeshRenderer the component never
            // registers.
            if (_renderer == null) {
                _renderer = GetComponent<MeshRenderer>();
                if (_renderer == null) {
                    return;
                }
            }
            // If Register returns false, the component is left unregistered and is retried on the
            // next Register call.
            _registered = RenderGroupSystem.Register(_group, OnGroupChanged);
        }

        private void Unregister() {
            if (!_registered) {
                return;
            }
            RenderGroupSystem.Unregister(_group, OnGroupChanged);
            _registered = false;
        }

        private void OnGroupChanged(bool shouldRender) {
            if (_renderer != null) {
                _renderer.enabled = shouldRender;
            }
        }
    }
}
