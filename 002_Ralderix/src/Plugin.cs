/*
 * Acts as the BepInEx entry point for the voxel terrain mod. Awake binds every config section,
 * copying most values into static mirror fields that other code reads, and only then applies the
 * Harmony patches. Because each mirror reads `.Value` once, editing the config file after load
 * does not reach it. The entries handed to `CarverTool.Register` are the exception, since they are
 * passed as live `ConfigEntry` objects. Update drives the per-frame work in a fixed order:
 * diagnostics ticks first, then the authority transport, then voxel zone streaming. Each group is
 * timed into its own `HitchMonitor` phase. OnDestroy flushes the logs and undoes the registration
 * and the patches.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using Ralderix.Core;
namespace Ralderix
{
	/// <summary>
	/// Jotunn rejects peers whose Ralderix version differs at the patch level, so clients and server
	/// must run matching builds.
	/// </summary>
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
	[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
	public class Plugin : BaseUnityPlugin
	{
		/// <summary>
		/// Doubles as the Harmony instance id, so `UnpatchSelf` in OnDestroy removes only the
		/// patches applied under this id.
		/// </summary>
		public const string PluginGuid = "com.modauthor.ralderix";
		public const string PluginName = "Ralderix";
		public const string PluginVersion = "0.1.6";

		/// <summary>
		/// Null until Awake runs, which is why other code calls it as `Plugin.Log?.`.
		/// </summary>
		internal static BepInEx.Logging.ManualLogSource Log;

		// --- Config mirrors ---
		internal static bool AutoSkinEnabled;
		/// <summary>
		/// Chebyshev radius in zones. A value of r covers a (2r+1)×(2r+1) square, so the default 2
		/// gives 5×5 zones and 0 gives only the player's zone.
		/// </summary>
		internal static int VoxelizationRadius;
		/// <summary>
		/// Milliseconds of main-thread meshing per frame. `ProcessPendingSkins` receives a start
		/// timestamp taken in Update, so the budget is measured against that timestamp.
		/// </summary>
		internal static float SkinBudgetMs;
		internal static bool AllowPickaxeVoxelization;
		internal static bool PickaxeYieldsStone;
		internal static bool AllowHoeVoxelization;
		internal static string UndergroundEnvName;
		internal static float UndergroundAmbientLift;
		internal static float UndergroundLightFadeDistance;
		internal static bool IslandCleanupEnabled;
		internal static string LootPrefabName;
		internal static int LootVoxelsPerItem;
		internal static string DespawnEffectName;
		// Tear chunk mirrors
		internal static string TearChunkMaterialSource;
		/// <summary>
		/// Read once at startup like the other mirrors. It only gates the standalone Carver's Tear,
		/// not the Hoe actions.
		/// </summary>
		internal static bool CarverUseStamina;
		internal static float TearRuggedness;
		internal static float TearChunkMassPerVoxel;
		internal static float TearChunkLifetimeSeconds;
		internal static float TearChunkTextureRepeatsPerMeter;
		internal static bool WeatherParticleCollisionEnabled;

		// Per-biome underground environment names, read from the bindings below.
		internal static Dictionary<Heightmap.Biome, string> UndergroundEnvByBiome;

		/// <summary>
		/// Null until Awake reaches the Harmony setup, hence the `?.` in OnDestroy.
		/// </summary>
		private Harmony _harmony;

		/// <summary>
		/// Log is assigned first so later steps can log. The config sections are bound before
		/// `PatchAll`, so the mirrors are already filled when the patches take effect.
		/// </summary>
		private void Awake()
		{
			Log = Logger;
			// Only subscribes to `PrefabManager.OnVanillaPrefabsAvailable`. The carrier prefab
			// itself is created later, when that event fires.
			Unity.AuthorityCarrierPrefab.Register();
			CreateGameBalanceSection();
			CreateVisualsSection();
			CreateHoeAndCarverSections();
			CreateDebugSection();
			CreateAboutSection();
			CreateNetworkSection();

			_harmony = new Harmony(PluginGuid);
			// Applies every Harmony-annotated patch class in this assembly under the GUID id.
			_harmony.PatchAll(typeof(Plugin).Assembly);
			Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
		}

		/// <summary>
		/// Reads both diagnostics values once and hands them to `NetTrafficMonitor`. Nothing here
		/// reacts to later edits.
		/// </summary>
		private void CreateNetworkSection()
		{
			bool enabled = Config.Bind("Diagnostics", "NetTrafficLogEnabled", false,
				"Log aggregate authority RPC, remaining ZDO, chunk-payload, and socket-queue traffic to VoxDiag/nettraffic.txt. Disabled by default.").Value;
			// `AcceptableValueRange` makes BepInEx clamp the stored value into 1–60 seconds, so a
			// config value of 0 becomes 1.
			float seconds = Config.Bind("Diagnostics", "NetTrafficLogPeriodSeconds", 5f,
				new ConfigDescription("Network traffic aggregation window in seconds.",
					new AcceptableValueRange<float>(1f, 60f))).Value;
			Unity.NetTrafficMonitor.Configure(enabled, seconds);
		}

		private void CreateGameBalanceSection()
		{
			LootPrefabName = Config.Bind("Game balance", "IslandLootPrefab", "Stone", "ItemDrop prefab spawned when a terrain island despawns. Empty disables island loot.").Value;
			// The default of 0 leaves island loot off even though `LootPrefabName` defaults to
			// Stone. Both must be set for loot to spawn.
			LootVoxelsPerItem = Config.Bind("Game balance", "IslandLootVoxelsPerItem", 0, "Despawned solid voxels per loot item (~15 = one pickaxe swing's worth of matter). 0 or negative disables island loot.").Value;
			AllowPickaxeVoxelization = Config.Bind("Game balance", "AllowPickaxeVoxelization", true, "Server setting: allow vanilla Pickaxe terrain swings to carve local 3D voxel geometry. Run/Shift plus left-click uses surface-only removal for that swing even when this is enabled. Off lowers only the contiguous solid surface above the swing and stops at the first air gap.").Value;
			PickaxeYieldsStone = Config.Bind("Game balance", "PickaxeYieldsStone", true, "Server setting: apply the canonical vanilla Pickaxe Stone drop chance and stack range for the equipped pickaxe after a swing commits a terrain change. Supports every registered vanilla or modded pickaxe and applies to both volumetric and Run/Shift surface-removal swings. Off keeps the effects but suppresses loot.").Value;
			// Like the two pickaxe flags above, this is described as a server setting. Here it is
			// only a local config value copied into a static field.
			AllowHoeVoxelization = Config.Bind("Game balance", "AllowHoeVoxelization", true, "Server setting: allow vanilla Hoe Level/Raise/Smooth actions to modify local 3D voxel geometry. Off uses contiguous heightfield-like columns; custom Carve/Add actions remain fully volumetric.").Value;
		}

		private void CreateVisualsSection()
		{
			// Serves as the fallback name whenever a per-biome entry in `UndergroundEnvByBiome` is
			// empty.
			UndergroundEnvName = Config.Bind("Visuals", "UndergroundEnvironment", "Caves", "Environment preset forced (with the vanilla cross-fade) while the player is underground on the voxel zone. Must match a name from EnvMan's environment list. Empty disables the underground environment switch.").Value;
			// Negative values darken below the preset. The default −0.5 sits halfway between the
			// preset ambience (0) and black (−1).
			UndergroundAmbientLift = Config.Bind("Visuals", "UndergroundAmbientLift", -0.5f,
				"Adjusts the configured preset's mean deep-cave ambience (-1 = black, 0 = preset, 1 = mid-grey). The target is time-of-day neutral; surface light fades toward it with air-path depth.").Value;
			UndergroundLightFadeDistance = Config.Bind("Visuals", "UndergroundLightFadeDistance", 30f,
				"Shortest air-path distance in metres from the player to a sky-open voxel at which surface ambient and directional light are fully removed (clamped to 2.01-30). The first 2 m retain surface lighting; default 30 gives cave mouths a long transition and keeps deep tunnels independent of time of day.").Value;
			// Binds the per-biome keys after the general underground name, so both live in the
			// same config file before Harmony patches run.
			UndergroundEnvByBiome = BindUndergroundEnvByBiome();
			DespawnEffectName = Config.Bind("Visuals", "IslandDespawnEffect", "vfx_RockDestroyed", "VFX prefab played at a despawned island's centroid. Must match a prefab name. Empty disables the effect.").Value;
			// Captured once into the mirror. Its description accordingly requires a restart.
			WeatherParticleCollisionEnabled = Config.Bind("Visuals", "WeatherParticleCollision", true, "Remove weather particles beneath voxel terrain roofs (all environments except the underground ambience env). Disable if rain filtering causes unacceptable particle CPU cost; visual precipitation can then pass through voxel ceilings. Restart required.").Value;
		}

		// One entry per biome; each default only matters on configs that don't yet contain it.
		private Dictionary<Heightmap.Biome, string> BindUndergroundEnvByBiome()
		{
			// Each initializer entry calls `BindBiomeEnv` in order, creating one
			// `UndergroundBiome` key per biome. A repeated biome key would make the collection
			// initializer throw.
			return new Dictionary<Heightmap.Biome, string>
			{
				{ Heightmap.Biome.Meadows, BindBiomeEnv(Heightmap.Biome.Meadows, "Caves") },
				{ Heightmap.Biome.Swamp, BindBiomeEnv(Heightmap.Biome.Swamp, "SunkenCrypt") },
				{ Heightmap.Biome.Mountain, BindBiomeEnv(Heightmap.Biome.Mountain, "Caves") },
				{ Heightmap.Biome.BlackForest, BindBiomeEnv(Heightmap.Biome.BlackForest, "Caves") },
				{ Heightmap.Biome.Plains, BindBiomeEnv(Heightmap.Biome.Plains, "Caves") },
				{ Heightmap.Biome.AshLands, BindBiomeEnv(Heightmap.Biome.AshLands, "InfectedMine") },
				{ Heightmap.Biome.DeepNorth, BindBiomeEnv(Heightmap.Biome.DeepNorth, "Caves") },
				{ Heightmap.Biome.Mistlands, BindBiomeEnv(Heightmap.Biome.Mistlands, "Caves") },
			};
		}

		/// <summary>
		/// The five entries kept as `ConfigEntry` objects instead of `.Value` are passed to
		/// `CarverTool.Register`. That lets the tool read and write them while playing, as their
		/// descriptions say the in-game wheel writes back. The remaining Carver values are one-time
		/// mirrors.
		/// </summary>
		private void CreateHoeAndCarverSections()
		{
			var carveRadius = Config.Bind("Hoe", "CarveRadius", 2.0f, "Hoe Carve mode's currently selected sphere radius in metres. Each Hoe level caps this value. Adjustable in-game with Run(Shift)+mouse wheel or the controller's normal piece-rotation controls; writes back here.");
			var addRadius = Config.Bind("Hoe", "AddRadius", 1.25f, "Hoe Add mode's currently selected fill-sphere radius in metres. Each Hoe level caps this value (the operation minimum is 1.25 m). Adjustable in-game with Run(Shift)+mouse wheel or the controller's normal piece-rotation controls; writes back here.");
			// The `AcceptableValueRange` keeps transparency within 0 (opaque) to 1 (invisible).
			var sphereTransparency = Config.Bind("Hoe", "SphereTransparency", 0.9f, new ConfigDescription("Transparency of the Hoe Carve/Add preview sphere (0 = opaque, 1 = invisible). Changes apply immediately.", new AcceptableValueRange<float>(0f, 1f)));

			var carverTearRadius = Config.Bind("Carver", "TearRadius", 2.0f, "Carver tool, Tear mode: sphere radius in meters (1-4; the cap keeps the chunk's convex-hull collider honest and its ZDO payload small). Adjustable in-game with Run(Shift)+mouse wheel or the controller's normal piece-rotation controls; writes back here.");
			var dragLaunchSpeed = Config.Bind("Carver", "TearLaunchSpeed", 40f, "Speed in m/s (1-100) a dragged chunk gets when shot forward with right-click.");
			TearChunkMaterialSource = Config.Bind("Carver", "TearChunkMaterialSource", "rock4_coast",
				"Prefab whose material supplies torn chunks' appearance (first MeshRenderer material). The default coast rock's Custom/StaticRock shader samples the chunk's box UVs cleanly (0.9.10 gate result); a Custom/Piece material degrades to an albedo-only clone (known residual white facets — avoid); any other shader is cloned unchanged. Falls back through built-in rock/stone candidates when the prefab is missing or has no material.").Value;
			CarverUseStamina = Config.Bind("Carver", "UseStamina", false, "Whether the standalone Carver's Tear action costs build stamina. Hoe Carve/Add actions use normal Hoe stamina and durability.").Value;
			TearRuggedness = Config.Bind("Carver", "TearRuggedness", 0.35f, "How rugged a torn chunk (and the hole it leaves) looks, as a fraction of the tear radius (0-0.8). Deterministic erosion noise: dents only ever bite INTO the sphere, so a rugged tear is slightly smaller than a smooth one. 0 = perfect sphere").Value;
			TearChunkMassPerVoxel = Config.Bind("Carver", "TearChunkMassPerVoxel", 25f, "Torn chunk mass in kg per solid voxel (1-1000; a voxel is 1 m³ at the default scale, so this is effectively density). Default puts the r=2 tear at ~750 kg — running into a chunk no longer shoves it (gate feedback); dragging is unaffected (the drag is velocity-driven).").Value;
			TearChunkLifetimeSeconds = Config.Bind("Carver", "TearChunkLifetimeSeconds", 600f, "Seconds until a torn chunk breaks down into an island (stone loot + dust). Counted in world time from the tear (grabbing a chunk restarts the clock) and persists across relogs (the ItemDrop despawn scheme); a chunk being dragged never expires. 0 = chunks persist forever (the pre-0.9.3 behavior).").Value;
			TearChunkTextureRepeatsPerMeter = Config.Bind("Carver", "TearChunkTextureRepeatsPerMeter", 0.1f, "Torn chunk texel density: box-UV texture repeats per meter (0.05-10). Default 0.1 stretches the rock texture across ~10 m (boulder scale); raise for a finer/busier pattern, lower toward 0.05 for an even larger one.").Value;

			// `HoeProgression` binds its own entries on the same config file.
			Unity.HoeProgression.Bind(Config);
			// Runs after `HoeProgression.Bind`, so its entries are already bound when the tool is
			// registered.
			Unity.CarverTool.Register(carveRadius, addRadius, sphereTransparency, carverTearRadius, dragLaunchSpeed);
		}

		private void CreateDebugSection()
		{
			// When false, zones are skinned only through the manual `voxel_skin`/`voxel_unskin`
			// commands.
			AutoSkinEnabled = Config.Bind("Debug", "AutoSkin", true, "Voxel-skin loaded zones around the player automatically (every zone within M6/VoxelizationRadius). Off = manual control via voxel_skin/voxel_unskin only.").Value;
			VoxelizationRadius = Config.Bind("Debug", "VoxelizationRadius", 2, "Radius in zones (Chebyshev) around the player within which every loaded zone gets the voxel skin. 2 = everything vanilla keeps loaded (5x5 zones, the default claim); 0 = only the player's zone. Zones beyond radius+1 unskin as you move away.").Value;
			SkinBudgetMs = Config.Bind("Debug", "SkinBudgetMs", 6f, "Per-frame main-thread budget (milliseconds) for meshing a newly skinned zone's bricks. A zone streams in over a handful of frames instead of one 40-60 ms hitch; it only becomes solid/diggable once fully meshed. Login-hold and voxel_skin skins ignore the budget (synchronous).").Value;
			IslandCleanupEnabled = Config.Bind("Debug", "IslandCleanup", true, "Structural integrity phase 1: digging can no longer leave floating terrain — a solid chunk that loses its connection to the ground (or to the zone border) despawns into stone loot and dust.").Value;
			// The `HitchMonitor` flag is passed by value once. Enabling it in the config later has
			// no effect until restart.
			Unity.HitchMonitor.Configure(Config.Bind("Debug", "HitchMonitor", false, "Log gameplay frames of at least 25 ms, including voxel phase timings, GC, streaming deltas, and player position. Writes buffered output to VoxDiag/hitches.txt. Disabled by default.").Value);
		}

		/// <summary>
		/// Binds empty string entries solely to host custom drawers. The descending `Order` values
		/// (100, 99, 98) give the three rows a fixed sequence, and each row is drawn by `DrawLink`.
		/// </summary>
		private void CreateAboutSection()
		{
			Config.Bind("About", "❤️ Patreon", "", new ConfigDescription("", null, new ConfigurationManagerAttributes { Order = 100, CustomDrawer = entry =>
				DrawLink("Support Ralderix on Patreon", "Open", "https://patreon.example/creator") }));

			Config.Bind("About", "☕ Ko-fi", "", new ConfigDescription("", null, new ConfigurationManagerAttributes { Order = 99, CustomDrawer = entry =>
				DrawLink("Buy me a coffee", "Open", "https://kofi.example/creator") }));

			Config.Bind("About", "💬 Discord", "", new ConfigDescription("", null, new ConfigurationManagerAttributes { Order = 98, CustomDrawer = entry =>
				DrawLink("Join the Discord", "Open", "https://discord.example/invite") }));
		}

		/// <summary>
		/// Lays out one IMGUI row. `FlexibleSpace` pushes the fixed 80-pixel button to the right
		/// edge. A click opens the URL with the system handler, and
		/// `BeginHorizontal`/`EndHorizontal` must stay paired.
		/// </summary>
		private static void DrawLink(string label, string buttonText, string url)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(label);
			GUILayout.FlexibleSpace();
			if (GUILayout.Button(buttonText, GUILayout.Width(80)))
				Application.OpenURL(url);
			GUILayout.EndHorizontal();
		}

		/// <summary>
		/// Both monitors tick before anything is timed, so the frame's phase samples belong to the
		/// current frame. Each `HitchMonitor.Now` is captured just before its group, and `Add`
		/// records the elapsed time under that phase.
		/// </summary>
		private void Update()
		{
			Unity.HitchMonitor.OnFrameTick();
			Unity.NetTrafficMonitor.OnFrameTick();
			var authority = Unity.HitchMonitor.Now;
			Unity.AuthorityTransportRuntime.Tick();
			Unity.HitchMonitor.Add(Unity.HitchMonitor.Phase.Authority, authority);

			var voxel = Unity.HitchMonitor.Now;
			// The timestamp is taken before the POI barrier and auto-skin calls. The skin budget
			// is therefore measured from this point, not from the start of `ProcessPendingSkins`.
			long tickStart = System.Diagnostics.Stopwatch.GetTimestamp();
			Unity.VoxelZone.ProcessPoiDepartureBarriers();
			// Auto-skin runs first so newly loaded zones join the budgeted queue before draining.
			Unity.VoxelZone.TryAutoSkin();
			Unity.VoxelZone.ProcessPendingSkins(tickStart);
			Unity.TerrainSimulationReadiness.Tick();
			Unity.UndergroundEnv.TryValidateConfiguredEnvironment();
			Unity.HitchMonitor.Add(Unity.HitchMonitor.Phase.Update, voxel);
		}

		/// <summary>
		/// Flushes the buffered diagnostics before teardown, then abandons the transport, removes
		/// the prefab hook, and unpatches.
		/// </summary>
		private void OnDestroy()
		{
			Unity.HitchMonitor.Flush();
			Unity.NetTrafficMonitor.Flush();
			Unity.AuthorityTransportRuntime.AbandonInstance();
			Unity.AuthorityCarrierPrefab.Unregister();
			_harmony?.UnpatchSelf();
		}

		/// <summary>
		/// Binds one key in the `UndergroundBiome` section named after the enum value. For example,
		/// Swamp becomes the key "Swamp" with default "SunkenCrypt".
		/// </summary>
		private string BindBiomeEnv(Heightmap.Biome biome, string defaultValue)
		{
			return Config.Bind("UndergroundBiome", biome.ToString(), defaultValue,
				"Environment faded to while the player is underground in the " + biome + " biome. " +
				"Empty = no per-biome override (falls back to [Underground] UndergroundEnvironment). Must match a name from EnvMan's environment list.").Value;
		}
	}
}
