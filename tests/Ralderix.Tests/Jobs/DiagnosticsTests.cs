/*
 * Exercises two diagnostic outputs through the running host: the voxel_meshdebug capture written
 * under the config folder, and the traffic summary that NetTrafficMonitor writes both to the
 * session log and to a file. The mesh test first waits in StandOnSkin until the zone is
 * voxel-skinned, then reads the capture folder out of the command's reply and checks its files.
 * The traffic test switches the monitor on, connects a client so authority messages flow, and in
 * finally restores the monitor from the plug-in's own config values.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Job 18 (issue 16): voxel_meshdebug's capture and the traffic log.</summary>
    [Collection("Host")]
    public sealed class DiagnosticsTests
    {
        private readonly HostFixture _host;

        public DiagnosticsTests(HostFixture host) => _host = host;

        [Fact]
        public void MeshDebugWritesItsCaptureOfSkinnedTerrain()
        {
            const float X = -200f, Z = -180f;
            float ground = StandOnSkin(X, Z);
            _host.Run("look", X, ground, Z);
            string said = _host.Run("voxel_meshdebug 50");
            // The reply names the capture folder relative to the config path, with either kind of
            // slash.
            Match capture = Regex.Match(said, @"voxel_meshdebug: [^\n]*; send (Ralderix-Seams[/\\]seam-\S+)");
            Assert.True(capture.Success, said);
            string folder = Path.Combine(Paths.ConfigPath, capture.Groups[1].Value);
            // The radius of 50 is clamped to 12; the capture holds the voxel bricks around the aim.
            string report = File.ReadAllText(Path.Combine(folder, "report.txt"));
            // At least one mesh must have been written.
            Assert.Matches(@"radius=12 meshes=[1-9]", report);
            Assert.Contains("name='zone(", report);
            foreach (string name in new[] { "meshes.obj", "vertices.tsv", "material-boundaries.tsv" })
                Assert.True(File.Exists(Path.Combine(folder, name)), name);

            // Aimed 500 m over the ground, the crosshair meets no terrain and the command must
            // refuse.
            _host.Run("look", X, ground + 500f, Z);
            Assert.Contains("no terrain under the crosshair", _host.Run("voxel_meshdebug"));
        }

        [Fact]
        public void TrafficLogCountsAClientsAuthorityMessages()
        {
            string folder = Path.Combine(Paths.ConfigPath, "VoxDiag");
            // Both switches are off by default, so neither log has been written.
            Assert.False(File.Exists(Path.Combine(folder, "hitches.txt")) || File.Exists(Path.Combine(folder, "nettraffic.txt")));
            ConfigFile config = _host.Session.Plugin.Config;
            try
            {
                NetTrafficMonitor.Configure(true, 1f);
                // The current log length, so LogSince reads only the lines this test caused.
                int mark = _host.Session.LogCount;
                // The client subscribes to its zones: requests come in, snapshots go out.
                using (HostClient client = _host.StartClient())
                {
                    // Waits for a summary line showing one peer with nonzero authority messages in
                    // both directions.
                    _host.Until(() => Regex.IsMatch(_host.Session.LogSince(mark), @"\[nettraffic\] window=[^\n]*peers=1 \| authorityOut n=[1-9][^|]*\| authorityIn n=[1-9]"));
                }
                // The same summary is cut out again, without its prefix, to compare with the file.
                string line = Regex.Match(_host.Session.LogSince(mark), @"\[nettraffic\] (window=[^\n]*peers=1 \| authorityOut n=[1-9][^|]*\| authorityIn n=[1-9][^\n]*)").Groups[1].Value;
                Assert.Matches(@"chunkW n=\d+ [^|]*\| zdoDataOut n=[1-9]\d* [^|]*\| sendQueue avg=", line);
                // The file must hold exactly the line the log printed.
                Assert.Contains(line, File.ReadAllText(Path.Combine(folder, "nettraffic.txt")));
            }
            finally
            {
                // Puts the monitor back to the configured switch and period, undoing the forced
                // switch-on.
                NetTrafficMonitor.Configure((bool)config["Diagnostics", "NetTrafficLogEnabled"].BoxedValue,
                    (float)config["Diagnostics", "NetTrafficLogPeriodSeconds"].BoxedValue);
            }
        }

        // Stands beside the spot until its zone is voxel-skinned; returns the generator's ground height there.
        private float StandOnSkin(float x, float z)
        {
            float ground = WorldGenerator.instance.GetHeight(x, z);
            // The player stands 4 m off the spot and 2 m up, not on it.
            _host.Run("goto", x, ground + 2f, z + 4f);
            Vector2i zone = ZoneSystem.GetZone(new Vector3(x, 0f, z)).ToVector2i();
            // Skinned means the zone is active in VoxelZone and the heightmap collider at the spot
            // has been turned off.
            _host.Until(() => VoxelZone.HasActiveZone(zone) && !Heightmap.FindHeightmap(new Vector3(x, 0f, z)).m_collider.enabled);
            return ground;
        }
    }
}
