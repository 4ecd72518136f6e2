// Stand-in for Valheim's MonoUpdaters (the central updater that runs the simulation components each physics step); not the game's code.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

// The game's central updater: its FixedUpdate runs the per-step work of the simulation components.
public class MonoUpdaters : MonoBehaviour
{
    public static MonoUpdaters instance;
    public float m_secondTimer;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        float time = Time.time;
        foreach (Character character in Character.s_characters.ToArray()) if (character != null) character.CustomFixedUpdate(dt);
        foreach (ItemDrop item in ItemDrop.s_instances.ToArray()) if (item != null) item.CustomFixedUpdate(dt);
        foreach (Floating floating in Floating.s_instances.ToArray()) if (floating != null) floating.CustomFixedUpdate(dt);
        foreach (Fish fish in Fish.s_instances.ToArray()) if (fish != null) fish.CustomFixedUpdate(dt);
        foreach (StaticPhysics physics in StaticPhysics.s_instances.ToArray()) if (physics != null) physics.CustomFixedUpdate(dt);
        foreach (WearNTear wear in WearNTear.s_allInstances.ToArray()) if (wear != null) wear.UpdateWear(time);
        m_secondTimer += dt;
        if (m_secondTimer < 1f) return;
        m_secondTimer = 0f;
        foreach (Smelter smelter in Smelter.s_instances.ToArray()) if (smelter != null) smelter.UpdateSmelter();
        foreach (TombStone stone in TombStone.s_instances.ToArray()) if (stone != null) stone.PositionCheck();
        foreach (Fireplace fire in Fireplace.s_instances.ToArray()) if (fire != null) fire.CheckUnderTerrain();
    }

    // Tells a receiver the water level and the highest tar surface over the point.
    public static void ApplyLiquids(Component receiver, Vector3 point, Action<float, LiquidType, Component> setLiquidLevel)
    {
        WaterVolume volume = null;
        setLiquidLevel(Floating.GetWaterLevel(point, ref volume), LiquidType.Water, volume);
        float tar = -10000f;
        Component tarObject = null;
        foreach (LiquidVolume liquid in LiquidVolume.s_instances)
        {
            if (liquid == null || liquid.m_liquidType != LiquidType.Tar) continue;
            float surface = liquid.GetSurface(point);
            if (surface <= tar) continue;
            tar = surface;
            tarObject = liquid.GetComponentInChildren<LiquidSurface>(true);
        }
        setLiquidLevel(tar, LiquidType.Tar, tarObject);
    }

    public static float GroundHeight(Vector3 point) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : float.NegativeInfinity;
}
