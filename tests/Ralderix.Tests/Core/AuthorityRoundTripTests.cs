/*
 * Runs terrain edits end to end in one process, with no network between the two sides. Each test
 * submits an intent through Run, which pumps the direct channel with a clock that the sink shares.
 * It then checks three things: the single result message, the server's committed state, and the
 * copy the client rebuilt from snapshots and deltas. The constructor's order matters: the sink
 * must point at the server transport before the engine is installed, and UseEngine needs _server
 * to exist. SetReady comes last, once everything is wired.
 */
using System.Collections.Generic;
using Ralderix.Core;
using Xunit;

namespace Ralderix.Tests.Core
{
    /// <summary>
    /// The host's own session, wired as AuthoritySessionRuntime.Begin wires it: an operation goes
    /// from the client transport over the direct channel to the server engine, is committed, and
    /// comes back to the client as a snapshot and then as deltas.
    /// </summary>
    public sealed class AuthorityRoundTripTests
    {
        /// <summary>
        /// One peer id plays the client, the direct channel's two ends and the owner half of every
        /// carrier id that the resolver and executor hand out.
        /// </summary>
        private const long Host = 7;

        /// <summary>Materialises zones from a flat baseline, as UnityAuthorityZoneResolver does.</summary>
        private sealed class Resolver : IAuthorityZoneResolver
        {
            private readonly ZoneAuthorityService _service;
            private readonly IAuthorityTransitionSink _sink;
            /// <summary>
            /// Carrier counter for new records. It advances on every creation attempt, even a
            /// failed one, so the first zone gets (7, 1) and the next (7, 2).
            /// </summary>
            private uint _nextCarrier = 1;
            /// <summary>
            /// Roughness passed to TestTerrain.Baseline. UseEngine sets it for each new resolver,
            /// and the rugged test uses 70.
            /// </summary>
            internal float Rough;

            internal Resolver(ZoneAuthorityService service, IAuthorityTransitionSink sink)
            {
                _service = service;
                _sink = sink;
            }

            /// <summary>
            /// When the service already holds both a record and a state, that state is returned
            /// unchanged. Otherwise the resolver builds a baseline, creates a virgin record if none
            /// exists, and materialises the zone. initializedNow is true only when this call
            /// created the record.
            /// </summary>
            public bool TryResolve(ZoneKey zone, out AuthorityZoneState state, out bool initializedNow,
                out AuthorityFailure failure)
            {
                initializedNow = false;
                bool hasRecord = _service.TryGetRecord(zone, out AuthorityZoneRecord record);
                if (hasRecord && _service.TryGetState(zone, out state))
                {
                    failure = AuthorityFailure.None;
                    return true;
                }
                // The same baseline feeds both record creation and materialisation, so it is built
                // once before either.
                HeadlessBaselineResult baseline = TestTerrain.Baseline(zone, rough: Rough);
                if (!hasRecord)
                {
                    if (!_service.TryCreateVirginRecord(zone, new AuthorityCarrierId(Host, _nextCarrier++),
                        baseline, out record, out failure))
                    {
                        // A failed creation returns false with a null state and the service's
                        // failure code, without materialising.
                        state = null;
                        return false;
                    }
                    initializedNow = true;
                }
                if (!_service.TryMaterialize(zone, baseline, out state, out failure,
                    out AuthorityZoneTransition transition)) return false;
                // Only an existing record that had no state reports its materialisation to the
                // sink here. A freshly created record skips the sink and signals through
                // initializedNow instead.
                if (!initializedNow) _sink.Committed(zone, transition, false);
                return true;
            }
        }

        /// <summary>Forwards commits to the server transport, as UnityAuthorityTransitionSink does.</summary>
        private sealed class Sink : IAuthorityTransitionSink
        {
            internal AuthorityServerTransport Server;
            /// <summary>
            /// Clock used to stamp the notifications. Run adds 10 to it before every pump, so
            /// notifications carry the time of the pump that caused them.
            /// </summary>
            internal long Now;

            /// <summary>
            /// A transition is forwarded only for a zone that was not just initialized and only
            /// when there is one. NotifyInitialized is sent on every call.
            /// </summary>
            public void Committed(ZoneKey zone, AuthorityZoneTransition transition, bool initializedNow)
            {
                if (!initializedNow && transition != null) Server.NotifyTransition(zone, transition, Now);
                Server.NotifyInitialized(zone, Now);
            }
        }

        private sealed class Executor : IAuthorityConsequenceExecutor
        {
            internal readonly List<AuthorityConsequence> Executed = new List<AuthorityConsequence>();

            /// <summary>
            /// Records each consequence in order. Only a TearChunk gets a carrier id, (Host, 1000),
            /// which the tear test expects back in its zone result; every other kind returns the
            /// default id.
            /// </summary>
            public AuthorityCarrierId Execute(long peerId, ulong requestId, AuthorityConsequence consequence)
            {
                Executed.Add(consequence);
                return consequence.Kind == AuthorityConsequenceKind.TearChunk
                    ? new AuthorityCarrierId(Host, 1000)
                    : default;
            }
        }

        /// <summary>Installs snapshots and deltas into a field, as VoxelZone does.</summary>
        private sealed class Client : IAuthorityClientDeltaApplication
        {
            internal VoxelField Field;
            internal int Snapshots;
            internal int Deltas;

            /// <summary>
            /// Builds a new field from the snapshot instead of editing the old one: the floor
            /// first, then each brick's 16×16×16 densities copied voxel by voxel. A later snapshot
            /// therefore replaces the field completely.
            /// </summary>
            public bool TryApply(ZoneKey zone, ulong subscriptionId, AuthorityGeneration generation,
                ulong revision, AuthorityFullSnapshot snapshot)
            {
                var field = new VoxelField(snapshot.Baseline.Scale);
                field.SetFloor(snapshot.Field.Floor);
                foreach (VoxelSnapshotBrick brick in snapshot.Field.Bricks)
                {
                    // Shifting a brick coordinate left by 4 gives its first voxel, e.g. brick (2,
                    // 0, -1) starts at voxel (32, 0, -16).
                    Int3 o = new Int3(brick.Coordinate.X << 4, brick.Coordinate.Y << 4, brick.Coordinate.Z << 4);
                    for (int z = 0; z < 16; z++)
                        for (int y = 0; y < 16; y++)
                            for (int x = 0; x < 16; x++)
                                field.Set(new Int3(o.X + x, o.Y + y, o.Z + z), brick.Densities[Brick.Index(x, y, z)]);
                }
                Field = field;
                Snapshots++;
                return true;
            }

            /// <summary>
            /// A delta needs a field from an earlier snapshot. With none, or with a patch that
            /// fails verification, it returns false and Deltas stays unchanged. The snapshot
            /// argument is not used.
            /// </summary>
            public bool TryApplyDelta(ZoneKey zone, ulong subscriptionId, AuthorityGeneration generation,
                ulong revision, AuthorityFullSnapshot snapshot, VoxelSnapshotPatch patch)
            {
                if (Field == null || !Field.TryApplyVerifiedPatch(patch, out _)) return false;
                Deltas++;
                return true;
            }
        }

        private readonly ZoneAuthorityService _service = new ZoneAuthorityService();
        private readonly Sink _sink = new Sink();
        private readonly Executor _executor = new Executor();
        private readonly Client _application = new Client();
        private readonly AuthorityClientTransport _client;
        private readonly AuthorityDirectChannel _direct;
        private readonly AuthorityServerTransport _server;
        /// <summary>
        /// Zone (0, 0). The edge test shows its columns end at x = 31, with zone (1, 0) starting at
        /// 32.
        /// </summary>
        private static readonly ZoneKey Zone = new ZoneKey(0, 0);

        public AuthorityRoundTripTests()
        {
            _server = new AuthorityServerTransport(new ZoneAuthorityTransportSource(_service));
            _sink.Server = _server;
            // Installs the default engine: no island cleanup and a flat baseline.
            UseEngine(islandCleanup: false, rough: 0f);
            _client = new AuthorityClientTransport(Host, application: _application);
            _direct = new AuthorityDirectChannel(Host, Host, _server, _client);
            // Marks the service ready only after transport, sink, engine and channel are all
            // wired.
            _service.SetReady();
        }

        /// <summary>
        /// Replaces the server's handler with a new engine and a new resolver, so a test can change
        /// roughness or island cleanup before it subscribes or submits. Both engine and resolver
        /// share the one service and sink.
        /// </summary>
        private void UseEngine(bool islandCleanup, float rough)
        {
            _server.SetOperationHandler(new AuthorityServerOperationEngine(_service, new Resolver(_service, _sink) { Rough = rough },
                _executor, _sink, new AuthorityServerOperationConfig(64, 1f, 0.35f, true, islandCleanup, false, true, true, 64)));
        }

        /// <summary>
        /// Submits an intent at (x, 10, 0) with an upward normal. It then pumps four times,
        /// advancing the clock 10 each time, e.g. from 0 to 10, 20, 30 and 40. Exactly one result
        /// must be waiting after that, or Assert.Single fails the test.
        /// </summary>
        private OperationResultMessage Run(AuthorityOperationKind kind, float x, float radius, float raise = 0f)
        {
            _client.Submit(new TerrainOperationIntent(kind, new Float3(x, 10f, 0f), new Float3(0f, 1f, 0f),
                radius, 0f, 0f, raise));
            for (int i = 0; i < 4; i++)
            {
                _sink.Now += 10;
                _direct.Pump(_sink.Now);
            }
            IReadOnlyList<OperationResultMessage> results = _client.DrainOperationResults();
            Assert.Single(results);
            return results[0];
        }

        /// <summary>
        /// The client agrees with the server only when its zone is Ready and both the revision and
        /// the snapshot digest equal the server state's.
        /// </summary>
        private void AssertClientMatchesServer()
        {
            Assert.True(_service.TryGetState(Zone, out AuthorityZoneState state));
            Assert.True(_client.TryGetZone(Zone, out AuthorityClientZone zone));
            Assert.Equal(AuthorityClientZonePhase.Ready, zone.Phase);
            Assert.Equal(state.Revision, zone.Revision);
            Assert.Equal(state.SnapshotDigest, zone.Snapshot.Digest);
        }

        /// <summary>
        /// Subscribing and pumping once before any edit makes the client hold the zone as confirmed
        /// uninitialized. The first carve then creates the zone, and the client receives it as
        /// exactly one snapshot. The carve at (0, 10) with radius 3 empties (0, 8, 0), which is 2
        /// from the centre. It leaves (0, 5, 0), which is 5 below, and (6, 8, 0), about 6.3 away,
        /// solid.
        /// </summary>
        [Fact]
        public void FirstCarveInitializesTheZoneAndReachesTheSubscribedClientAsASnapshot()
        {
            _client.Subscribe(Zone);
            _direct.Pump(1);
            Assert.True(_client.TryGetZone(Zone, out AuthorityClientZone zone));
            Assert.True(zone.ServerConfirmedUninitialized);

            OperationResultMessage result = Run(AuthorityOperationKind.Carve, 0f, 3f);

            Assert.Equal(OperationOverallStatus.Committed, result.Status);
            Assert.Equal(ZoneOperationStatus.Committed, Assert.Single(result.Zones).Status);
            AssertClientMatchesServer();
            Assert.Equal(1, _application.Snapshots);
            Assert.False(TestTerrain.Solid(_application.Field, 0, 8, 0));
            Assert.True(TestTerrain.Solid(_application.Field, 0, 5, 0));
            Assert.True(TestTerrain.Solid(_application.Field, 6, 8, 0));
        }

        /// <summary>
        /// The first carve arrives as the only snapshot, and the next two commits arrive as deltas.
        /// Carving at x = 10 with radius 2 empties (10, 9, 0). Adding at x = 0 with radius 3
        /// refills (0, 9, 0), which the first carve had emptied.
        /// </summary>
        [Fact]
        public void LaterEditsReachTheReadyClientAsDeltas()
        {
            _client.Subscribe(Zone);
            Run(AuthorityOperationKind.Carve, 0f, 3f);

            Run(AuthorityOperationKind.Carve, 10f, 2f);
            Run(AuthorityOperationKind.Add, 0f, 3f);

            AssertClientMatchesServer();
            Assert.Equal(1, _application.Snapshots);
            Assert.Equal(2, _application.Deltas);
            Assert.False(TestTerrain.Solid(_application.Field, 10, 9, 0));
            Assert.True(TestTerrain.Solid(_application.Field, 0, 9, 0));
        }

        [Fact]
        public void ARuggedZoneArrivesOverSeveralSnapshotPages()
        {
            // The engine is switched before subscribing, so the snapshot the client receives comes
            // from the rugged baseline.
            UseEngine(islandCleanup: false, rough: 70f);
            _client.Subscribe(Zone);
            Run(AuthorityOperationKind.Carve, 0f, 3f);

            AssertClientMatchesServer();
            Assert.True(_service.TryGetState(Zone, out AuthorityZoneState state));
            Assert.True(AuthorityFullSnapshotCodec.TryWrite(state.BaselineDocument, state.FullDocument, out byte[] raw));
            // Compresses under a 16 MiB limit (1 << 24), then checks that the packed snapshot is
            // over 49152 bytes.
            Assert.True(BoundedGzip.TryCompress(raw, 1 << 24, out byte[] packed));
            Assert.True(packed.Length > 49152);
        }

        /// <summary>
        /// Runs with no subscription. A carve at x = 31.5 with radius 3 reaches both column 31 of
        /// zone (0, 0) and column 32 of zone (1, 0). The result lists the two zones in that order,
        /// both committed.
        /// </summary>
        [Fact]
        public void AnEditAcrossAZoneEdgeCommitsInBothZones()
        {
            OperationResultMessage result = Run(AuthorityOperationKind.Carve, 31.5f, 3f);

            Assert.Equal(OperationOverallStatus.Committed, result.Status);
            Assert.Equal(new[] { new ZoneKey(0, 0), new ZoneKey(1, 0) },
                new[] { result.Zones[0].Zone, result.Zones[1].Zone });
            Assert.All(result.Zones, z => Assert.Equal(ZoneOperationStatus.Committed, z.Status));
            Assert.True(_service.TryGetState(new ZoneKey(1, 0), out AuthorityZoneState east));
            Assert.False(TestTerrain.Solid(east.Voxels, 32, 9, 0));
            Assert.True(_service.TryGetState(Zone, out AuthorityZoneState west));
            Assert.False(TestTerrain.Solid(west.Voxels, 31, 9, 0));
        }

        /// <summary>
        /// The zone result carries the carrier id that the executor returned, and the executor saw
        /// exactly one TearChunk with at least one voxel.
        /// </summary>
        [Fact]
        public void ATearCommitsAndHandsItsFragmentToTheExecutor()
        {
            OperationResultMessage result = Run(AuthorityOperationKind.Tear, 0f, 2f);

            ZoneOperationResult zone = Assert.Single(result.Zones);
            Assert.Equal(ZoneOperationStatus.Committed, zone.Status);
            Assert.Equal(new AuthorityCarrierId(Host, 1000), zone.Consequence);
            AuthorityConsequence tear = Assert.Single(_executor.Executed);
            Assert.Equal(AuthorityConsequenceKind.TearChunk, tear.Kind);
            Assert.True(tear.VoxelCount > 0);
        }

        /// <summary>
        /// A Raise with raise -1 and radius 1.5 lowers the top of column (0, 0) below 9.5 and
        /// yields exactly one PickaxeLoot consequence.
        /// </summary>
        [Fact]
        public void APickaxeLowersTheColumnsAndDropsItsLootOnce()
        {
            OperationResultMessage result = Run(AuthorityOperationKind.Raise, 0f, 1.5f, raise: -1f);

            Assert.Equal(OperationOverallStatus.Committed, result.Status);
            Assert.True(_service.TryGetState(Zone, out AuthorityZoneState state));
            Assert.True(TestTerrain.Top(state.Voxels, 0, 0) < 9.5f);
            Assert.Equal(AuthorityConsequenceKind.PickaxeLoot, Assert.Single(_executor.Executed).Kind);
        }

        /// <summary>
        /// Adds a radius-2 sphere at y = 15, which spans roughly y 13 to 17, above ground that
        /// stays solid at y = 9. With cleanup on, that material is gone after the commit and is
        /// reported as one IslandLoot near its height. Here a single pump at clock 1 already yields
        /// the result.
        /// </summary>
        [Fact]
        public void WithIslandCleanupFloatingMaterialDespawnsIntoLoot()
        {
            UseEngine(islandCleanup: true, rough: 0f);
            _client.Submit(new TerrainOperationIntent(AuthorityOperationKind.Add, new Float3(0f, 15f, 0f),
                new Float3(0f, 1f, 0f), 2f, 0f, 0f));
            _direct.Pump(1);

            Assert.Equal(OperationOverallStatus.Committed, Assert.Single(_client.DrainOperationResults()).Status);
            AuthorityConsequence loot = Assert.Single(_executor.Executed);
            Assert.Equal(AuthorityConsequenceKind.IslandLoot, loot.Kind);
            Assert.True(loot.VoxelCount > 10);
            Assert.InRange(loot.WorldPosition.Y, 13f, 18f);
            Assert.True(_service.TryGetState(Zone, out AuthorityZoneState state));
            Assert.False(TestTerrain.Solid(state.Voxels, 0, 15, 0));
            Assert.True(TestTerrain.Solid(state.Voxels, 0, 9, 0));
        }

        /// <summary>
        /// Copies the record's saved bytes, imports them into a new service under the same carrier,
        /// and materialises against the same baseline. The carved voxel is still empty afterwards,
        /// so the saved value carries the edit.
        /// </summary>
        [Fact]
        public void ACommittedEditSurvivesSaveAndImport()
        {
            Run(AuthorityOperationKind.Carve, 0f, 3f);
            Assert.True(_service.TryGetRecord(Zone, out AuthorityZoneRecord record));
            byte[] saved = record.CopyPersistenceValue();

            var restarted = new ZoneAuthorityService();
            Assert.True(AuthorityPersistenceImporter.TryImport(restarted,
                new[] { new AuthorityPersistenceValue(Zone, record.Carrier, saved) }, out string failure), failure);
            restarted.SetReady();
            Assert.True(restarted.TryMaterialize(Zone, TestTerrain.Baseline(Zone), out AuthorityZoneState state, out _));

            Assert.False(TestTerrain.Solid(state.Voxels, 0, 8, 0));
            Assert.True(TestTerrain.Solid(state.Voxels, 6, 8, 0));
        }
    }
}
