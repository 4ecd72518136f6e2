/*
 * Accumulates per-window counts and byte totals for four network metrics, samples the largest peer
 * send queue every frame, and appends one summary line per active window to a text file under the
 * BepInEx config folder. Configure resets all state and, when enabled, queues and flushes a header
 * line. Traffic hooks then call Add, and OnFrameTick is called once per frame. The first tick
 * after Configure only stamps the window start. Later ticks sample queues; once the period elapses
 * they write the window if anything happened, clear the window counters and flush. Lines wait in a
 * memory list and reach disk at window edges, on Configure, or once fifty are pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Ralderix.Unity
{
    /// <summary>
    /// Opt-in traffic and ZNetSocket send-queue accounting. Nothing is recorded or written while
    /// the monitor is disabled. The recorder runs on the game thread.
    /// </summary>
    internal static class NetTrafficMonitor
    {
        /// <summary>
        /// Each value is cast to an index into the per-metric arrays, so members must stay in the
        /// range 0 to MetricCount-1 in declaration order.
        /// </summary>
        internal enum Metric
        {
            AuthorityOut,
            AuthorityIn,
            ChunkWrite,
            ZdoDataOut,
        }

        /// <summary>
        /// Sizes every per-metric array and bounds the loops in HasActivity and ResetWindow, so it
        /// must match the number of Metric members.
        /// </summary>
        private const int MetricCount = 4;
        // Do not block the game loop for I/O: writes happen at the periodic window edge,
        // or earlier when a stall burst fills this memory-only buffer.
        private const int FlushPendingLimit = 50;
        /// <summary>
        /// 8 * 1024 = 8192 bytes; a frame sample whose largest peer queue is above this counts as
        /// stalled.
        /// </summary>
        private const int SendQueueStallBytes = 8 * 1024;

        internal static bool Enabled
        {
            get { return s_enabled; }
        }

        private static bool s_enabled;
        /// <summary>
        /// Configure clamps this to between 1 and 60 seconds.
        /// </summary>
        private static float s_periodSeconds = 5f;
        private static float s_windowStart;
        private static bool s_initialized;
        private static readonly int[] s_count = new int[MetricCount];
        private static readonly long[] s_bytes = new long[MetricCount];
        private static readonly int[] s_max = new int[MetricCount];
        private static readonly long[] s_rawBytes = new long[MetricCount];
        private static readonly long[] s_bricks = new long[MetricCount];
        /// <summary>
        /// Session totals survive window resets; only Configure zeroes them.
        /// </summary>
        private static long s_sessionOut;
        private static long s_sessionIn;
        private static int s_queueSamples;
        private static int s_queueMax;
        private static long s_queueTotal;
        private static int s_queueStallSamples;
        /// <summary>
        /// Starts true so that the &amp;= in SampleSendQueues leaves it true only if every sample
        /// in the window stalled.
        /// </summary>
        private static bool s_queueAlwaysStalled = true;
        private static readonly List<string> s_pendingLines = new List<string>();

        private static string DirectoryPath
        {
            get { return Path.Combine(Paths.ConfigPath, "VoxDiag"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(DirectoryPath, "nettraffic.txt"); }
        }

        internal static void Configure(bool enabled, float periodSeconds)
        {
            s_enabled = enabled;
            // For example, 0.5 becomes 1 and 120 becomes 60.
            s_periodSeconds = Mathf.Clamp(periodSeconds, 1f, 60f);
            // Makes the next OnFrameTick restart window timing instead of measuring from a stale
            // start time.
            s_initialized = false;
            s_sessionOut = 0;
            s_sessionIn = 0;
            ResetWindow();
            if (s_enabled)
            {
                // Resolved only for the log message below.
                string path = Path.GetFullPath(FilePath);
                s_pendingLines.Add(DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff] ") +
                    string.Format("network traffic logging enabled; period={0:F1}s", s_periodSeconds));
                Flush();
                Plugin.Log.LogInfo("Network traffic logging enabled: " + path);
            }
        }

        internal static void Add(Metric metric, int bytes, int rawBytes = 0, int bricks = 0)
        {
            if (!s_enabled)
            {
                return;
            }
            int i = (int)metric;
            // Negative sizes add nothing to the byte totals, but the call still increments the
            // count.
            int positive = Math.Max(0, bytes);
            s_count[i]++;
            s_bytes[i] += positive;
            s_max[i] = Math.Max(s_max[i], positive);
            s_rawBytes[i] += Math.Max(0, rawBytes);
            s_bricks[i] += Math.Max(0, bricks);
            if (IsInbound(metric))
            {
                s_sessionIn += positive;
            }
            else
            {
                // Every metric other than AuthorityIn, including ChunkWrite, adds to the outbound
                // session total.
                s_sessionOut += positive;
            }
        }

        internal static void OnFrameTick()
        {
            if (!s_enabled)
            {
                return;
            }
            if (!s_initialized)
            {
                s_initialized = true;
                s_windowStart = Time.unscaledTime;
                // This first tick takes no queue sample.
                return;
            }
            SampleSendQueues();
            // Keeps a large backlog from waiting for the window edge.
            if (s_pendingLines.Count >= FlushPendingLimit)
            {
                Flush();
            }
            // Unscaled time keeps pauses or time-scale changes from stretching or shrinking the
            // window.
            float elapsed = Time.unscaledTime - s_windowStart;
            if (elapsed < s_periodSeconds)
            {
                return;
            }
            // Idle windows write nothing but are still reset below; session totals keep
            // accumulating.
            if (HasActivity())
            {
                WriteWindow(elapsed);
            }
            s_windowStart = Time.unscaledTime;
            ResetWindow();
            Flush();
        }

        private static void WriteWindow(float elapsed)
        {
            // Peer count as of the write, not averaged over the window.
            int peers = ZNet.instance != null ? ZNet.instance.GetPeers().Count : 0;
            StringBuilder line = new StringBuilder(512);
            line.Append("window=").Append(elapsed.ToString("F1")).Append("s peers=").Append(peers);
            // The raw and brick options are left at false here, so those totals are collected but
            // not printed.
            AppendMetric(line, "authorityOut", Metric.AuthorityOut);
            AppendMetric(line, "authorityIn", Metric.AuthorityIn);
            AppendMetric(line, "chunkW", Metric.ChunkWrite);
            AppendMetric(line, "zdoDataOut", Metric.ZdoDataOut);
            if (s_queueSamples > 0)
            {
                // Integer division; for example, a total of 30000 over 4 samples gives 7500,
                // printed as 7.3KB.
                line.Append(" | sendQueue avg=").Append(FormatBytes(s_queueTotal / s_queueSamples));
                line.Append(" max=").Append(FormatBytes(s_queueMax));
                line.Append(" stalled=").Append(s_queueStallSamples).Append('/').Append(s_queueSamples);
                line.Append(" fullWindowStall=").Append(s_queueAlwaysStalled ? "yes" : "no");
            }
            line.Append(" | session out=").Append(FormatBytes(s_sessionOut));
            line.Append(" in=").Append(FormatBytes(s_sessionIn));

            string text = line.ToString();
            Plugin.Log.LogInfo("[nettraffic] " + text);
            s_pendingLines.Add(DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff] ") + text);
            if (s_pendingLines.Count >= FlushPendingLimit)
            {
                Flush();
            }
        }

        private static void SampleSendQueues()
        {
            if (ZNet.instance == null)
            {
                return;
            }
            int max = 0;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Null peers or sockets are skipped; with no usable peers the sample still counts,
                // with a size of 0.
                if (peer?.m_socket != null)
                {
                    max = Math.Max(max, peer.m_socket.GetSendQueueSize());
                }
            }
            s_queueSamples++;
            s_queueMax = Math.Max(s_queueMax, max);
            s_queueTotal += max;
            bool stalled = max > SendQueueStallBytes;
            if (stalled)
            {
                s_queueStallSamples++;
            }
            s_queueAlwaysStalled &= stalled;
        }

        private static void AppendMetric(StringBuilder line, string name, Metric metric, bool includeRaw = false, bool includeBricks = false)
        {
            int i = (int)metric;
            line.Append(" | ").Append(name).Append(" n=").Append(s_count[i]);
            line.Append(" b=").Append(FormatBytes(s_bytes[i]));
            line.Append(" max=").Append(FormatBytes(s_max[i]));
            if (includeRaw && s_rawBytes[i] > 0)
            {
                line.Append(" raw=").Append(FormatBytes(s_rawBytes[i]));
            }
            if (includeBricks)
            {
                line.Append(" bricks=").Append(s_bricks[i]);
            }
        }

        private static bool IsInbound(Metric metric)
        {
            return metric == Metric.AuthorityIn;
        }

        private static bool HasActivity()
        {
            for (int i = 0; i < MetricCount; i++)
            {
                if (s_count[i] > 0)
                {
                    return true;
                }
            }
            // A window with no Add calls is still written if any frame saw a nonzero send queue.
            return s_queueMax > 0;
        }

        private static string FormatBytes(long bytes)
        {
            // For example, 1536 prints as 1.5KB and 1048576 as 1.0MB.
            if (bytes >= 1024 * 1024)
            {
                return (bytes / (1024.0 * 1024.0)).ToString("F1") + "MB";
            }
            if (bytes >= 1024)
            {
                return (bytes / 1024.0).ToString("F1") + "KB";
            }
            return bytes + "B";
        }

        private static void ResetWindow()
        {
            Array.Clear(s_count, 0, MetricCount);
            Array.Clear(s_bytes, 0, MetricCount);
            Array.Clear(s_max, 0, MetricCount);
            Array.Clear(s_rawBytes, 0, MetricCount);
            Array.Clear(s_bricks, 0, MetricCount);
            s_queueSamples = 0;
            s_queueMax = 0;
            s_queueTotal = 0;
            s_queueStallSamples = 0;
            s_queueAlwaysStalled = true;
        }

        internal static void Flush()
        {
            if (s_pendingLines.Count == 0)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                // AppendAllLines creates the file if it does not exist yet.
                File.AppendAllLines(FilePath, s_pendingLines);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("network traffic monitor could not write diagnostics: " + e.Message);
            }
            // Cleared even after a failed write, so the buffer cannot grow without bound; those
            // lines are dropped.
            s_pendingLines.Clear();
        }
    }
}
