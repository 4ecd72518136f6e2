/*
 * End-to-end tests against a live game host. They cover saving and restoring carved terrain
 * through authority carriers, the voxel_orphans console command, the guards that protect carriers
 * and saves, and a client's carve committed by the server. The tests drive the game through
 * console commands on the shared host fixture, then wait a number of frames for the result to
 * show. They read ground height by a downward raycast against the terrain layer, and they find a
 * zone's carrier ZDO through the authority record of that zone. Tests that restart the session or
 * save the world change state that later tests in the collection see.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ralderix.Core;
using Ralderix.Patches;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Job 9 (server authority and persistence, issues 10 and 19: a client process joined over the network) and job 19 (voxel_orphans), issue 10.</summary>
    [Collection("Host")]
    public sealed class AuthorityTests
    {
        /// <summary>
        /// The fixture is shared through the "Host" collection. xUnit runs the tests of one
        /// collection one after another, so they never race on the same session.
        /// </summary>
        private readonly HostFixture _host;

        public AuthorityTests(HostFixture host) => _host = host;

        [Fact]
        public void CarvedTerrainIsSavedIntoItsCarrierAndRestoredAfterRestart()
        {
            float before = CarveAt(-44f, 52f);
            // The carve counts as done once the ground under the spot drops more than 1 m.
            float carved = WaitForGround(-44f, 52f, y => y < before - 1f);
            Assert.True(carved < before - 1f, "the carve never reached the local terrain: " + before + " -> " + carved);
            ZDO carrier = Carrier(-44f, 52f);

            string saved = _host.Run("save");
            // The save reply must report the injection step.
            Assert.Contains("action=save-inject", saved);
            // The zone record is written into the carrier's value in the save only.
            Assert.Null(carrier.GetByteArray(TerrainCompPatches.VoxelDataHash));

            // The log count is taken before the restart, so LogSince reads only the messages from
            // the restart.
            int mark = _host.Session.LogCount;
            _host.Session.Stop();
            _host.Session.Start();
            // The restart must import at least one record and scrub a nonzero count.
            Assert.Matches(@"terrain authority imported [1-9]\d* record\(s\), scrubbed [1-9]", _host.Session.LogSince(mark));
            // After the restart, the live carrier still has no voxel value. The hole comes back
            // from the imported record.
            Assert.Null(Carrier(-44f, 52f).GetByteArray(TerrainCompPatches.VoxelDataHash));
            float restored = WaitForGround(-44f, 52f, y => y < before - 1f);
            Assert.True(restored < before - 1f, "the hole is gone after the restart: " + before + " -> " + restored);
            // The report line for zone (-1, 1), where the carve lies, must show a nonzero
            // canonical count.
            Assert.Matches(@"zone \(-1,1\) at [^\n]*canonical=[1-9]", _host.Run("voxel_report"));
        }

        [Fact]
        public void OrphansScanListsAnEmptyProxyAndRemoveDeletesIt()
        {
            // Proxies already present are taken from this first scan, so they are left out of the
            // count below.
            string scanBefore = _host.Run("voxel_orphans scan");
            _host.Run("spawn LocationProxy 2");
            // Only ids absent from the first scan are kept, once each. The spawn of 2 must show up
            // as exactly two removable proxies.
            var found = Regex.Matches(_host.Run("voxel_orphans scan"), @"\[removable\] location proxy (\S+) [^\n]*empty location hash")
                .Select(m => m.Groups[1].Value).Where(id => !scanBefore.Contains(id + " ")).Distinct().ToList();
            Assert.Equal(2, found.Count);

            Assert.Contains("queued removal of location proxy " + found[0], _host.Run("voxel_orphans remove " + found[0]));
            // A second removal of the same id reports that the proxy does not exist.
            Assert.Contains("does not exist", _host.Run("voxel_orphans remove " + found[0]));
            Assert.Contains("queued removal of ", _host.Run("voxel_orphans remove_all"));
            string scanAfter = _host.Run("voxel_orphans scan");
            Assert.DoesNotContain(found[0], scanAfter);
            Assert.DoesNotContain(found[1], scanAfter);
            // Remove without an id answers with the usage text.
            Assert.Contains("usage: voxel_orphans scan", _host.Run("voxel_orphans remove"));
        }

        [Fact]
        public void CarriersResistDestructionAndAStaleLiveValueAbortsTheSave()
        {
            CarveAt(44f, -52f);
            ZDO carrier = Carrier(44f, -52f);
            _host.Run("save");

            // Destruction of a carrier is refused and logged; removing one of its values is published.
            int mark = _host.Session.LogCount;
            // The destroy call is refused and logged, and the same object is still registered
            // under its id afterwards.
            ZDOMan.instance.DestroyZDO(carrier);
            Assert.Contains("refused destruction of authority carrier " + carrier.m_uid, _host.Session.LogSince(mark));
            Assert.Same(carrier, ZDOMan.instance.GetZDO(carrier.m_uid));
            // The key 7 is set and then removed to show that a removal bumps DataRevision by
            // exactly one.
            carrier.Set(7, 1);
            uint revision = carrier.DataRevision;
            Assert.True(carrier.RemoveInt(7));
            Assert.Equal(revision + 1, carrier.DataRevision);

            // A live voxel value outside every authority zone must not reach the world file.
            string db = Path.Combine(_host.SaveFolder, "worlds", HostFixture.WorldName + ".db");
            // The world file bytes are taken before the aborted save, so the test can show that
            // the file is left untouched.
            byte[] file = File.ReadAllBytes(db);
            // The stone at (3000, 3000) carries a voxel value while lying outside every authority
            // zone, and it is persistent so the save would include it.
            ZDO stray = ZDOMan.instance.CreateNewZDO(new Vector3(3000f, 0f, 3000f), "Stone".GetStableHashCode());
            stray.Persistent = true;
            stray.Set(TerrainCompPatches.VoxelDataHash, new byte[] { 1, 2, 3 });
            try
            {
                string aborted = _host.Run("save");
                Assert.Contains("[Center] !!! WORLD SAVE ABORTED !!!", aborted);
                Assert.Equal(file, File.ReadAllBytes(db));
            }
            finally
            {
                // The value is removed before the destroy, so the save at the end no longer finds
                // a stray voxel value.
                stray.RemoveByteArray(TerrainCompPatches.VoxelDataHash);
                ZDOMan.instance.DestroyZDO(stray);
            }
            // Once the stray value is gone, saving works again.
            Assert.DoesNotContain("ABORTED", _host.Run("save"));
        }

        [Fact]
        public void AClientsCarveIsCommittedByTheServerAndReachesTheClient()
        {
            const float X = -420f, Z = 400f;
            string zone = @"zone \(-7,6\) at [^\n]*";
            // The player stands 5 m toward +z from the spot and 2 m above the generated height.
            float height = WorldGenerator.instance.GetHeight(X, Z + 5f) + 2f;
            _host.Run("goto", X, height, Z + 5f);
            float before = WaitForGround(X, Z, y => !float.IsNaN(y));
            using HostClient client = _host.StartClient();
            Assert.Contains("voxel_orphans is available only on a running server world", client.Run("voxel_orphans scan", "voxel_orphans"));
            client.Run(string.Format(CultureInfo.InvariantCulture, "goto {0} {1} {2}", X, height, Z + 5f), "[Host] player at");
            // Before the carve, the client's report for zone (-7, 6) must show canonical=0 but at
            // least one view.
            ReportOnClient(client, zone + @"canonical=0 views=[1-9]\d* verts=\d+\n");
            client.Run(string.Format(CultureInfo.InvariantCulture, "look {0} {1} {2}", X, before, Z), "[Host] looking at");
            client.Run("voxel_carve 3", "");

            // The carve is issued on the client, but the ground is read on the host, which shows
            // that the server committed it.
            float carved = WaitForGround(X, Z, y => y < before - 1f);
            Assert.True(carved < before - 1f, "the server did not commit the client's carve: " + before + " -> " + carved);
            // The client's report then shows a nonzero canonical count, so the commit reached the
            // client.
            ReportOnClient(client, zone + "canonical=[1-9]");
        }

        // Runs voxel_report on the client until a line matches.
        private static void ReportOnClient(HostClient client, string pattern)
        {
            string report = "";
            // Up to 60 reports are run. The final Matches fails the test with the last report when
            // none matched.
            for (int i = 0; i < 60 && !Regex.IsMatch(report, pattern); i++) report = client.Run("voxel_report", "voxel_report:");
            Assert.Matches(pattern, report);
        }

        // Stands beside the spot, carves a sphere of radius 3 there and returns the ground height before.
        private float CarveAt(float x, float z)
        {
            float height = WorldGenerator.instance.GetHeight(x, z + 5f) + 2f;
            _host.Run("goto", x, height, z + 5f);
            // The wait ends once the ray hits ground, so the height returned is a real reading.
            float before = WaitForGround(x, z, y => !float.IsNaN(y));
            _host.Run("look", x, before, z);
            _host.Run("voxel_carve 3");
            return before;
        }

        private float WaitForGround(float x, float z, System.Func<float, bool> done)
        {
            float y = Ground(x, z);
            // At most 40 rounds of 15 frames, 600 frames in all. A NaN reading fails every
            // comparison with a height, so "y < before - 1" keeps waiting on a miss.
            for (int i = 0; i < 40 && !done(y); i++)
            {
                _host.Frames(15);
                y = Ground(x, z);
            }
            return y;
        }

        /// <summary>
        /// The ray is cast from y 300 down for 600 m against the terrain layer only. A miss returns
        /// NaN.
        /// </summary>
        private static float Ground(float x, float z) =>
            Physics.Raycast(new Vector3(x, 300f, z), Vector3.down, out RaycastHit hit, 600f, LayerMask.GetMask("terrain"))
                ? hit.point.y : float.NaN;

        private static ZDO Carrier(float x, float z)
        {
            Vector2i zone = ZoneSystem.GetZone(new Vector3(x, 0f, z)).ToVector2i();
            Assert.True(AuthoritySessionRuntime.Service.TryGetRecord(new ZoneKey(zone.x, zone.y), out AuthorityZoneRecord record),
                "no authority record for zone " + zone.x + "," + zone.y);
            // The carrier ZDOID is rebuilt from the user and id stored in the zone record.
            return ZDOMan.instance.GetZDO(new ZDOID(record.Carrier.UserId, record.Carrier.Id));
        }
    }
}
