/*
 * Measures how long the plugin's own work takes in each frame and writes a log line when a frame
 * runs over 25 ms. It also writes a summary every 10 seconds of unscaled time. Callers take a
 * timestamp from Now and pass it to Add, or pass an already measured delta to AddTicks, to charge
 * Stopwatch ticks to a Phase slot. RecordDeferredEnqueue counts deferred enqueue sizes by origin.
 * OnFrameTick closes out everything gathered since its previous call: it folds the frame tallies
 * into window totals and may log a hitch line and a summary. It then clears the per-frame arrays
 * and snapshots GC and world counts, which the next hitch line reports as deltas. Lines are
 * buffered and appended to hitches.txt by Flush.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Ralderix.Unity
{
    // Hitch diagnostics: which armed Ralderix phase owns a frame spike?
    //
    // Why this harness exists:
    // Unity's frame timer includes the game's PhysX and Mono work before and
    // after our code. We must not claim the whole frame time as ours, but we can
    // attribute our phases internally by measuring only our own delimited work.
    //
    // Invariant: when disabled, each hook is one static branch and allocates
    // nothing. Heightmaps/NetObjects/items describe whole-world content.
    internal static class HitchMonitor
    {
        // Frames above this are hitches for the diagnostic. At 60 fps a vblank
        // overrun of one extra frame is already 32 ms, so anything under this is
        // normal pacing jitter rather than a localizable spike.
        internal const float ThresholdMs = 25f;

        // One stopwatch owns all instrumentation so every denominator shares one
        // clock base. Longs cannot wrap over any plausible game session.
        private static readonly long[] s_frameTicks = new long[PhaseCount];
        /// <summary>
        /// Window totals grow only from frames that RecordCompletedFrame accepts. Ticks from frames
        /// with no local player or a near-zero time scale are discarded by the next clear.
        /// </summary>
        private static readonly long[] s_windowTicks = new long[PhaseCount];
        // Names indexed by Phase.
        private static readonly string[] s_phaseNames = {
            "update", "authority", "authorityApply", "authorityServer", "authorityResolve", "authorityTransition",
            "authorityClone", "authorityMutation", "authoritySnapshot", "authorityPersistence", "authorityPublication",
            "activate", "mesh", "brickGen", "brickPublish", "brickSample", "brickNets", "brickClip", "brickValidate",
            "complete", "completeViews", "completeEnvelope", "completeEnvelopeRestore", "completeEnvelopeBorder",
            "completeEnvelopeApply", "completeSupport", "completeVanilla", "completeNeighbors",
            "unskin", "regen", "restore", "poke", "pokeBricks", "pokeEnvelope", "pokeApply", "pokeGrass", "diag",
            "itemMotion", "itemMotionReady"
        };

        // Small by-origin tally of deferred enqueues, kept beside the timer table.
        internal enum EnqueueOrigin { Neighbor = 0, Heights = 1, Authority = 2 }
        /// <summary>
        /// Per-frame entry counts indexed by EnqueueOrigin, cleared on every OnFrameTick after
        /// being folded into s_windowEnqueued.
        /// </summary>
        private static readonly int[] s_frameEnqueued = new int[EnqueueOriginCount];
        private static readonly int[] s_windowEnqueued = new int[EnqueueOriginCount];
        /// <summary>
        /// Must equal the number of EnqueueOrigin members, because the loops and clears use it as
        /// the array length.
        /// </summary>
        private const int EnqueueOriginCount = 3;

        /// <summary>
        /// Each value is an index into s_frameTicks, s_windowTicks and s_phaseNames, so the values
        /// stay contiguous from 0.
        /// </summary>
        internal enum Phase
        {
            Update = 0,
            Authority = 1,
            AuthorityApply = 2,
            AuthorityServer = 3,
            AuthorityResolve = 4,
            AuthorityTransition = 5,
            AuthorityClone = 6,
            AuthorityMutation = 7,
            AuthoritySnapshot = 8,
            AuthorityPersistence = 9,
            AuthorityPublication = 10,
            Activate = 11,
            Mesh = 12,
            BrickGen = 13,
            BrickPublish = 14,
            BrickSample = 15,
            BrickNets = 16,
            BrickClip = 17,
            BrickValidate = 18,
            Complete = 19,
            CompleteViews = 20,
            CompleteEnvelope = 21,
            CompleteEnvelopeRestore = 22,
            CompleteEnvelopeBorder = 23,
            CompleteEnvelopeApply = 24,
            CompleteSupport = 25,
            CompleteVanilla = 26,
            CompleteNeighbors = 27,
            Unskin = 28,
            Regen = 29,
            Restore = 30,
            Poke = 31,
            PokeBricks = 32,
            PokeEnvelope = 33,
            PokeApply = 34,
            PokeGrass = 35,
            Diag = 36,
            ItemMotion = 37,
            ItemMotionReady = 38,
        }
        /// <summary>
        /// Sizes the tick arrays and bounds the breakdown loop. Adding a phase means updating the
        /// enum, the name array and this count together.
        /// </summary>
        private const int PhaseCount = 39;

        private const float SummaryPeriodSeconds = 10f;
        /// <summary>
        /// Once the buffer reaches this many lines, Append flushes right away instead of waiting
        /// for the next summary.
        /// </summary>
        private const int FlushPendingLimit = 50;

        private static bool s_enabled;
        /// <summary>
        /// While false, the next OnFrameTick only starts the window and takes baseline snapshots,
        /// because there is no earlier snapshot to diff against.
        /// </summary>
        private static bool s_initialized;
        private static float s_windowStart;
        private static int s_frames;
        private static float s_frameMsSum;
        private static float s_frameMsMax;
        private static int s_hitches;
        /// <summary>
        /// GC collection counts from the previous tick. A hitch line prints the difference per
        /// generation.
        /// </summary>
        private static int s_gc0;
        private static int s_gc1;
        private static int s_gc2;
        private static int s_frameEnqueueCalls;
        private static int s_windowEnqueueCalls;
        private static int s_frameZeroEnqueues;
        private static int s_windowZeroEnqueues;
        /// <summary>
        /// World counts from the previous tick, used for the hmapsD, netObjD and itemsD deltas.
        /// </summary>
        private static int s_lastHeightmaps;
        private static int s_lastNetObjects;
        private static int s_lastItems;
        private static int s_windowItemsMax;
        /// <summary>
        /// Keeps crossedZone false on the first recorded frame, when s_lastPlayerZone has no
        /// meaningful value yet.
        /// </summary>
        private static bool s_hasPlayerZone;
        private static Vector2i s_lastPlayerZone;
        private static readonly List<string> s_pendingLines = new List<string>();

        private static string DirectoryPath
        {
            get { return Path.Combine(Paths.ConfigPath, "VoxDiag"); }
        }

        internal static long Now
        {
            // Returns 0 when disabled, so instrumented call sites skip the timestamp query. Add
            // ignores the start value in that state.
            get { return s_enabled ? Stopwatch.GetTimestamp() : 0; }
        }

        internal static void Configure(bool enabled)
        {
            s_enabled = enabled;
            // Clearing this makes the next OnFrameTick re-baseline instead of logging a delta
            // against stale snapshots.
            s_initialized = false;
            Array.Clear(s_frameTicks, 0, PhaseCount);
            Array.Clear(s_windowTicks, 0, PhaseCount);
            Array.Clear(s_frameEnqueued, 0, EnqueueOriginCount);
            Array.Clear(s_windowEnqueued, 0, EnqueueOriginCount);
            s_frameEnqueueCalls = s_windowEnqueueCalls = 0;
            s_frameZeroEnqueues = s_windowZeroEnqueues = 0;
            s_frames = 0;
            s_frameMsSum = s_frameMsMax = 0f;
            s_hitches = 0;
            s_lastItems = 0;
            s_windowItemsMax = 0;
            s_hasPlayerZone = false;
        }

        internal static void Add(Phase phase, long startTimestamp)
        {
            if (!s_enabled)
                return;
            // Repeated calls for the same phase within one frame add up. The result is in
            // Stopwatch ticks, which PhaseBreakdown converts to milliseconds.
            s_frameTicks[(int)phase] += Stopwatch.GetTimestamp() - startTimestamp;
        }

        // Charges an already measured tick delta to a phase.
        internal static void AddTicks(Phase phase, long elapsedTicks)
        {
            if (s_enabled) s_frameTicks[(int)phase] += elapsedTicks;
        }

        // Records the number of entries accepted by one deferred enqueue; zero-sized
        // enqueues are counted separately.
        internal static void RecordDeferredEnqueue(EnqueueOrigin origin, int added)
        {
            if (!s_enabled) return;
            s_frameEnqueued[(int)origin] += added;
            ++s_frameEnqueueCalls;
            // A zero-sized call still counts in calls, so zero/calls gives the share of enqueues
            // that added nothing.
            if (added == 0) ++s_frameZeroEnqueues;
        }

        private static void AccumulateEnqueueWindow()
        {
            // Runs on every tick after the first, whether or not RecordCompletedFrame kept the
            // frame.
            for (int i = 0; i < EnqueueOriginCount; ++i) s_windowEnqueued[i] += s_frameEnqueued[i];
            s_windowEnqueueCalls += s_frameEnqueueCalls;
            s_windowZeroEnqueues += s_frameZeroEnqueues;
        }

        private static void ClearFrameEnqueues()
        {
            Array.Clear(s_frameEnqueued, 0, EnqueueOriginCount);
            s_frameEnqueueCalls = 0;
            s_frameZeroEnqueues = 0;
        }

        internal static void OnFrameTick()
        {
            if (!s_enabled)
                return;
            // Times the monitor's own work. The total is written to the Diag slot after the clear,
            // so it appears in the next frame's breakdown.
            long selfBegin = Stopwatch.GetTimestamp();
            int gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1), gc2 = GC.CollectionCount(2);
            int heightmaps = Heightmap.s_heightmaps.Count;
            // Reads 0 while there is no ZNetScene instance.
            int netObjects = ZNetScene.instance != null ? ZNetScene.instance.m_instances.Count : 0;
            // The list is whole-world. Log-only, no gameplay read.
            int items = ItemDrop.s_instances.Count;

            if (!s_initialized)
            {
                s_initialized = true;
                s_windowStart = Time.unscaledTime;
            }
            else
            {
                // Order matters here. The closing frame is recorded and its enqueues are folded in
                // before the summary check, so the summary includes that frame.
                RecordCompletedFrame(gc0, gc1, gc2, heightmaps, netObjects, items);
                AccumulateEnqueueWindow();
                WriteSummaryIfDue();
            }

            // Clearing comes after recording. The current counts then become the baseline for the
            // next frame's deltas.
            Array.Clear(s_frameTicks, 0, PhaseCount);
            ClearFrameEnqueues();
            s_gc0 = gc0;
            s_gc1 = gc1;
            s_gc2 = gc2;
            s_lastHeightmaps = heightmaps;
            s_lastNetObjects = netObjects;
            s_lastItems = items;
            // Written after the clear, so this is the only nonzero slot when the next frame
            // starts.
            s_frameTicks[(int)Phase.Diag] = Stopwatch.GetTimestamp() - selfBegin;
        }

        private static void RecordCompletedFrame(
            int gc0,
            int gc1,
            int gc2,
            int heightmaps,
            int netObjects,
            int items)
        {
            Player player = Player.m_localPlayer;
            // Frames with no local player, or while the game is paused, are left out of frame
            // counts, averages and phase totals.
            if (player == null || Time.timeScale <= 0.01f) return;

            // For example, an unscaledDeltaTime of 0.031 gives 31 ms. That is at least
            // ThresholdMs, so it counts as a hitch.
            float frameMs = Time.unscaledDeltaTime * 1000f;
            Vector2i zone = ZoneSystem.GetZone(player.transform.position).ToVector2i();
            // Compares with the zone of the last recorded frame, not the last tick, because
            // skipped frames do not update it.
            bool crossedZone = s_hasPlayerZone && (zone.x != s_lastPlayerZone.x || zone.y != s_lastPlayerZone.y);
            s_lastPlayerZone = zone;
            s_hasPlayerZone = true;

            ++s_frames;
            s_frameMsSum += frameMs;
            s_frameMsMax = Mathf.Max(s_frameMsMax, frameMs);
            s_windowItemsMax = Mathf.Max(s_windowItemsMax, items);
            for (int i = 0; i < PhaseCount; i++)
                s_windowTicks[i] += s_frameTicks[i];
            // Frames under the threshold still count toward avg, max and the window phase totals.
            // Only hitch frames get their own line.
            if (frameMs < ThresholdMs) return;

            ++s_hitches;
            // Every D field and the gc triple are differences from the previous tick's snapshot.
            // For example, gc=1/0/0 means one gen-0 collection since then.
            Append(
                "hitch frame=" + frameMs.ToString("F1") + "ms ours=(" + PhaseBreakdown(s_frameTicks) + ") " +
                "gc=" + (gc0 - s_gc0) + "/" + (gc1 - s_gc1) + "/" + (gc2 - s_gc2) + " " +
                "zones=" + VoxelZone.ActiveZoneCount + " pending=" + VoxelZone.PendingZoneCount + " " +
                "hmapsD=" + (heightmaps - s_lastHeightmaps) + " " +
                "netObjD=" + (netObjects - s_lastNetObjects) + " " +
                "items=" + items + " itemsD=" + (items - s_lastItems) + " " +
                EnqueueBreakdown(s_frameEnqueued, s_frameZeroEnqueues, s_frameEnqueueCalls) + " " +
                DeferredQueueBreakdown() + " " +
                "zone=(" + zone.x + "," + zone.y + ") " +
                "crossedZone=" + (crossedZone ? "yes" : "no") + " " +
                "pos=" + player.transform.position);
        }

        private static void WriteSummaryIfDue()
        {
            // The window is measured in unscaled time, so pausing does not stretch it.
            if (Time.unscaledTime - s_windowStart < SummaryPeriodSeconds)
                return;

            // If no frame was recorded in the window, for example with no player the whole time,
            // no summary is written, but the counters still reset below.
            if (s_frames > 0)
            {
                Append(
                    "summary frames=" + s_frames + " avg=" + (s_frameMsSum / s_frames).ToString("F1") + "ms " +
                    "max=" + s_frameMsMax.ToString("F1") + "ms hitches=" + s_hitches + " " +
                    "itemsMax=" + s_windowItemsMax + " " +
                    EnqueueBreakdown(s_windowEnqueued, s_windowZeroEnqueues, s_windowEnqueueCalls) + " " +
                    DeferredQueueBreakdown() + " " +
                    "ours=(" + PhaseBreakdown(s_windowTicks) + ")");
            }

            s_windowStart = Time.unscaledTime;
            s_frames = 0;
            s_frameMsSum = s_frameMsMax = 0f;
            s_hitches = 0;
            s_windowItemsMax = 0;
            Array.Clear(s_windowTicks, 0, PhaseCount);
            Array.Clear(s_windowEnqueued, 0, EnqueueOriginCount);
            s_windowEnqueueCalls = s_windowZeroEnqueues = 0;
            // Flushes at every window end, so lines reach the file at least about every 10
            // seconds.
            Flush();
        }

        private static string PhaseBreakdown(long[] ticks)
        {
            StringBuilder b = new StringBuilder(512);
            for (int i = 0; i < PhaseCount; ++i)
            {
                if (i > 0) b.Append(' ');
                b.Append(s_phaseNames[i]).Append('=');
                // Converts ticks to milliseconds. For example, 25,000 ticks at a Frequency of
                // 10,000,000 prints 2.5.
                b.Append((ticks[i] * 1000.0 / Stopwatch.Frequency).ToString("F1"));
            }
            return b.ToString();
        }

        private static string EnqueueBreakdown(int[] enqueued, int zero, int calls)
        {
            // Stable names keep the numeric line self-describing.
            StringBuilder b = new StringBuilder(96);
            // Produces text such as enq=(neighbor=4 heights=0 authority=1 zero=2 calls=5).
            b.Append("enq=(neighbor=").Append(enqueued[(int)EnqueueOrigin.Neighbor])
                .Append(" heights=").Append(enqueued[(int)EnqueueOrigin.Heights])
                .Append(" authority=").Append(enqueued[(int)EnqueueOrigin.Authority])
                .Append(" zero=").Append(zero)
                .Append(" calls=").Append(calls).Append(')');
            return b.ToString();
        }

        private static string DeferredQueueBreakdown()
        {
            int bricks, entries, envelopes;
            // Queue depths are read at the moment of logging, not summed over the frame or window.
            VoxelZone.DeferredQueueDepth(out bricks, out entries, out envelopes);
            StringBuilder b = new StringBuilder(48);
            b.Append("q=(bricks=").Append(bricks).Append(" entries=").Append(entries)
                .Append(" env=").Append(envelopes).Append(')');
            return b.ToString();
        }

        private static void Append(string line)
        {
            Plugin.Log.LogInfo("[hitch] " + line);
            // Only the file copy gets a local wall-clock prefix. The BepInEx log line gets the
            // [hitch] tag instead.
            s_pendingLines.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + line);
            if (s_pendingLines.Count >= FlushPendingLimit)
                Flush();
        }

        internal static void Flush()
        {
            if (s_pendingLines.Count == 0)
                return;
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                // AppendAllLines creates hitches.txt if it is missing and otherwise adds to the
                // end.
                File.AppendAllLines(Path.Combine(DirectoryPath, "hitches.txt"), s_pendingLines);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("hitch monitor could not write diagnostics: " + e.Message);
            }
            // The buffer is cleared even after a failed write, so those lines are dropped rather
            // than retried and the list stays bounded.
            s_pendingLines.Clear();
        }
    }
}
