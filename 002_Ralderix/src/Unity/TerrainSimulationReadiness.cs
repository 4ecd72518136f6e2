/*
 * Decides whether terrain simulation may run by checking the state of every zone that a padded
 * footprint touches, and it keeps a Wait record for each zone that refuses. A record logs its
 * start, each state change, a single warning after 30 seconds, and its release. Tick rechecks held
 * zones about once a second, so releases happen even if no caller asks again. Reset drops all
 * records, and Tick calls it when the zone system or network instance is missing.
 */
using System.Collections.Generic;
using UnityEngine;
using Ralderix.Core;

namespace Ralderix.Unity;

internal static class TerrainSimulationReadiness
{
    private const float WarningAfterSeconds = 30f;
    private const float PollIntervalSeconds = 1f;

    /// <summary>
    /// An entry exists only while its zone is not ready.
    /// </summary>
    private static readonly Dictionary<Vector2i, Wait> s_waits = new();
    private static readonly List<Vector2i> s_pollZones = new();
    private static float s_nextPoll;

    private sealed class Wait
    {
        internal TerrainSimulationState State;
        internal float Since;
        internal string Operation;
        internal bool Warned;
    }

    internal static bool CanSimulate(Vector3 position, string operation)
    {
        // A zero-size Bounds is still padded by the collision margin, so a point near a border can
        // span two zones.
        return CanSimulate(new Bounds(position, Vector3.zero), operation);
    }

    internal static bool CanSimulate(Bounds bounds, string operation)
    {
        Vector3 extents = bounds.extents;
        Float3 footprint = TerrainSimulationPolicy.ExpandCollisionExtents(
            new Float3(extents.x, extents.y, extents.z), VoxelZone.CollisionSamplingMargin);
        bounds.extents = new Vector3(footprint.X, footprint.Y, footprint.Z);
        // Both the game's zone grid and the VoxelZone probe grid are mapped, and the loops below
        // walk the smallest range covering both.
        Vector2i zoneMin = ZoneSystem.GetZone(bounds.min).ToVector2i();
        Vector2i zoneMax = ZoneSystem.GetZone(bounds.max).ToVector2i();
        Vector2i probeMin = VoxelZone.ProbeZone(bounds.min);
        Vector2i probeMax = VoxelZone.ProbeZone(bounds.max);
        bool ready = true;

        // Every candidate is checked even after an earlier zone rejects it,
        // so a wait never hides an independent blocker in another zone.
        for (int cellZ = Mathf.Min(zoneMin.y, probeMin.y);
             cellZ <= Mathf.Max(zoneMax.y, probeMax.y); ++cellZ)
        {
            for (int cellX = Mathf.Min(zoneMin.x, probeMin.x);
                 cellX <= Mathf.Max(zoneMax.x, probeMax.x); ++cellX)
            {
                ready &= CanSimulateZone(new Vector2i(cellX, cellZ), operation);
            }
        }
        return ready;
    }

    private static bool CanSimulateZone(Vector2i cell, string operation)
    {
        TerrainSimulationState state = VoxelZone.SimulationStateIn(cell);
        bool ready = TerrainSimulationPolicy.CanSimulate(state);
        // A ready zone with no record costs nothing. A record is created on the first refusal and
        // removed on the first success.
        if (!s_waits.TryGetValue(cell, out Wait wait))
        {
            if (ready)
            {
                return true;
            }

            wait = new Wait
            {
                State = state,
                Since = Time.realtimeSinceStartup,
                Operation = operation
            };
            s_waits.Add(cell, wait);
            Plugin.Log.LogDebug($"terrain readiness zone=({cell.x},{cell.y}) held: {state}; first={operation}");
            return false;
        }

        float elapsed = Time.realtimeSinceStartup - wait.Since;
        if (ready)
        {
            string message =
                $"terrain readiness zone=({cell.x},{cell.y}) released: {state}; " +
                $"wait={elapsed:F1}s; first={wait.Operation}";
            // A release that follows a warning is logged at info level, so the warning has a
            // visible counterpart.
            if (wait.Warned)
                Plugin.Log.LogInfo(message);
            else
                Plugin.Log.LogDebug(message);
            s_waits.Remove(cell);
            return true;
        }

        if (wait.State != state)
        {
            Plugin.Log.LogDebug(
                $"terrain readiness zone=({cell.x},{cell.y}) {wait.State} -> {state}; " +
                $"wait={elapsed:F1}s; first={wait.Operation}");
            wait.State = state;
        }
        // Warned latches, so each wait warns only once however long it lasts.
        if (!wait.Warned && elapsed >= WarningAfterSeconds)
        {
            wait.Warned = true;
            Plugin.Log.LogWarning(
                $"terrain readiness zone=({cell.x},{cell.y}) still held: {state}; " +
                $"wait={elapsed:F1}s; first={wait.Operation}; waiting without unsafe timeout fallback");
        }
        return false;
    }

    internal static void Tick()
    {
        if (!ZoneSystem.instance || !ZNet.instance)
        {
            Reset();
            return;
        }
        if (s_waits.Count == 0 || Time.realtimeSinceStartup < s_nextPoll)
            return;

        s_nextPoll = Time.realtimeSinceStartup + PollIntervalSeconds;
        s_pollZones.Clear();
        // The keys are copied first because CanSimulateZone removes released zones from s_waits,
        // which would break enumerating the dictionary directly.
        s_pollZones.AddRange(s_waits.Keys);
        foreach (Vector2i cell in s_pollZones)
            CanSimulateZone(cell, s_waits[cell].Operation);
    }

    internal static void Reset()
    {
        s_waits.Clear();
        s_pollZones.Clear();
        s_nextPoll = 0f;
    }
}
