/*
 * Supplies the networked prefab that identifies authority terrain changes. Once vanilla prefabs
 * exist, an empty Jotunn prefab is created, stripped of its collider and mesh components, and
 * marked persistent, so its ZDO carries identity only. `TryGet` exposes that prefab.
 * `UnityAuthorityClientApplication` forwards authority snapshots and deltas to `VoxelZone`,
 * recording each call's duration under the `AuthorityApply` hitch phase.
 */
using Jotunn.Managers;
using UnityEngine;
using Ralderix.Core;

namespace Ralderix.Unity
{
	/// <summary>Tiny networked prefab whose ZDO identifies authority terrain changes.</summary>
	internal static class AuthorityCarrierPrefab
	{
		internal const string Name = "Ralderix_AuthorityCarrier";
		private static GameObject s_prefab;

		/// <summary>
		/// Uses the stable string hash so every peer computes the same prefab hash for the name.
		/// </summary>
		internal static int Hash => Name.GetStableHashCode();

		internal static void Register()
		{
			PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefab;
		}

		internal static void Unregister()
		{
			PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefab;
		}

		/// <summary>
		/// Returns false before registration has run, or when the stored prefab is gone or lacks a
		/// `ZNetView`.
		/// </summary>
		internal static bool TryGet(out GameObject prefab)
		{
			prefab = s_prefab;
			return prefab != null && prefab.GetComponent<ZNetView>() != null;
		}

		private static void RegisterPrefab()
		{
			// Unsubscribes first, so the prefab is created at most once even if the event fires
			// again.
			Unregister();
			var prefab = PrefabManager.Instance.CreateEmptyPrefab(Name, true);
			if (prefab == null) { Plugin.Log?.LogError("authority carrier registration failed"); return; }
			Object.DestroyImmediate(prefab.GetComponent<BoxCollider>());
			Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
			Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
			// A persistent `ZNetView` keeps the carrier's ZDO saved with the world.
			prefab.GetComponent<ZNetView>().m_persistent = true;
			PrefabManager.Instance.AddPrefab(prefab);
			s_prefab = prefab;
			Plugin.Log?.LogInfo("registered authority carrier " + Name);
		}
	}

	/// <summary>Applies authority snapshots and deltas to voxel zones, timing each apply.</summary>
	internal sealed class UnityAuthorityClientApplication : IAuthorityClientDeltaApplication, IAuthorityClientApplication
	{
		public bool TryApply(ZoneKey zone, ulong subscriptionId,
			AuthorityGeneration generation, ulong revision, AuthorityFullSnapshot snapshot)
		{
			// The `finally` records the apply time even when `TryApplyAuthoritySnapshot` throws.
			var started = HitchMonitor.Now;
			try { return VoxelZone.TryApplyAuthoritySnapshot(zone, subscriptionId, generation, revision, snapshot); }
			finally { HitchMonitor.Add(HitchMonitor.Phase.AuthorityApply, started); }
		}

		public bool TryApplyDelta(ZoneKey zone, ulong subscriptionId,
			AuthorityGeneration generation, ulong revision, AuthorityFullSnapshot snapshot, VoxelSnapshotPatch patch)
		{
			var started = HitchMonitor.Now;
			try { return VoxelZone.TryApplyAuthorityDelta(zone, subscriptionId, generation, revision, snapshot, patch); }
			finally { HitchMonitor.Add(HitchMonitor.Phase.AuthorityApply, started); }
		}
	}
}
