// Stand-in for Valheim's SoftReferenceableAssets (assets loaded by id on demand); not the game's code.
using System.Collections.Generic;

namespace SoftReferenceableAssets
{
    public enum LoadResult
    {
        Success,
        NotFound,
    }

    public struct AssetID
    {
        public uint m_value;

        public AssetID(uint value) { m_value = value; }

        public bool IsValid => m_value != 0u;

        public override string ToString() => m_value.ToString("X8");
    }

    /// <summary>
    /// The assets that soft references can reach, with a load count per asset: an asset is
    /// available through its references only while it is loaded.
    /// </summary>
    public static class AssetRegistry
    {
        static readonly Dictionary<uint, UnityEngine.Object> s_assets = new Dictionary<uint, UnityEngine.Object>();
        static readonly Dictionary<uint, int> s_loadCounts = new Dictionary<uint, int>();
        static uint s_next = 1u;

        public static AssetID Register(UnityEngine.Object asset)
        {
            foreach (KeyValuePair<uint, UnityEngine.Object> entry in s_assets)
                if (ReferenceEquals(entry.Value, asset)) return new AssetID(entry.Key);
            uint id = s_next++;
            s_assets[id] = asset;
            return new AssetID(id);
        }

        public static bool IsRegistered(AssetID id) => id.IsValid && s_assets.ContainsKey(id.m_value);

        public static LoadResult Load(AssetID id)
        {
            if (!IsRegistered(id) || s_assets[id.m_value] == null) return LoadResult.NotFound;
            s_loadCounts.TryGetValue(id.m_value, out int count);
            s_loadCounts[id.m_value] = count + 1;
            return LoadResult.Success;
        }

        public static void Release(AssetID id)
        {
            if (s_loadCounts.TryGetValue(id.m_value, out int count) && count > 0)
                s_loadCounts[id.m_value] = count - 1;
        }

        public static UnityEngine.Object GetLoaded(AssetID id)
        {
            return s_loadCounts.TryGetValue(id.m_value, out int count) && count > 0 ? s_assets[id.m_value] : null;
        }
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;

        public SoftReference(AssetID assetID) { m_assetID = assetID; }

        public bool IsValid => AssetRegistry.IsRegistered(m_assetID);

        public T Asset => AssetRegistry.GetLoaded(m_assetID) as T;

        public LoadResult Load() => AssetRegistry.Load(m_assetID);

        public void Release() => AssetRegistry.Release(m_assetID);

        public override string ToString() => m_assetID.ToString();
    }
}
