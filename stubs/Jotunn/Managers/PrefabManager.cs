// Stand-in for Jotunn's PrefabManager (custom prefabs, their registration in ZNetScene, the prefab cache, the vanilla-prefabs event); not Jotunn's code.
using System;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private GameObject _container;

        // Custom prefabs live under this inactive object, so they never wake.
        public GameObject PrefabContainer
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("_JotunnPrefabContainer");
                    _container.SetActive(false);
                }
                return _container;
            }
        }

        // Raised by the host once the vanilla prefabs exist (VanillaContent.Setup).
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // A new process: no handlers, no container (the host's StandInProcess.Reset).
        public static void StandInReset()
        {
            OnVanillaPrefabsAvailable = null;
            Instance._container = null;
        }

        // A placeholder cube prefab (MeshFilter, MeshRenderer, BoxCollider) with a persistent
        // ZNetView; null when a prefab of that name exists already.
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (Cache.GetPrefab<GameObject>(name) != null)
            {
                Debug.LogError("PrefabManager: a prefab named " + name + " exists already");
                return null;
            }
            GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.name = name;
            prefab.transform.SetParent(PrefabContainer.transform, false);
            if (addZNetView) prefab.AddComponent<ZNetView>().m_persistent = true;
            return prefab;
        }

        // A copy of the prefab, kept asleep under the container.
        public GameObject CreateClonedPrefab(string name, GameObject basePrefab)
        {
            bool active = basePrefab.activeSelf;
            basePrefab.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(basePrefab, Vector3.zero, Quaternion.identity);
            basePrefab.SetActive(active);
            clone.name = name;
            clone.transform.SetParent(PrefabContainer.transform, false);
            clone.SetActive(true);
            return clone;
        }

        // Registers the prefab in ZNetScene (now, or when the scene wakes).
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            if (!VanillaContent.Prefabs.Contains(prefab)) VanillaContent.Prefabs.Add(prefab);
            if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(prefab);
        }

        public static class Cache
        {
            // A prefab by name from the vanilla content and the registered prefabs; for a component
            // type, that component of the prefab.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                GameObject found = VanillaContent.FindPrefab(name);
                if (found == null) return null;
                if (typeof(T) == typeof(GameObject)) return found as T;
                if (typeof(Component).IsAssignableFrom(typeof(T))) return found.GetComponent(typeof(T)) as T;
                return null;
            }
        }
    }
}
