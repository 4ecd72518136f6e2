/*
 * Finds groups of voxel components that have lost support and clears them from the field.
 * Per-brick connectivity summaries are cached by brick coordinate. SyncSummaries drops cached
 * entries for bricks no longer stored and analyses new bricks, and InvalidateVoxels drops entries
 * for edited bricks so they are rebuilt on the next search. FindDetached turns each component of
 * each summary into a numbered node, floods outward from anchored nodes through matching face
 * contacts, and groups the unreached nodes into islands. Despawn then clears an island's voxels,
 * picks a spawn point and invalidates the bricks it touched.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core;

public sealed class IslandDetector
{
    /// <summary>
    /// Identifies one connected component inside one brick; an island is a list of these.
    /// </summary>
    public readonly struct NodeRef(Int3 brickCoord, BrickConnectivity.Component component)
    {
        public readonly Int3 BrickCoord = brickCoord;
        public readonly BrickConnectivity.Component Component = component;
    }

    public sealed class Island
    {
        public readonly List<NodeRef> Nodes = new();
        /// <summary>
        /// Sum of the VoxelCount of every node added to the island.
        /// </summary>
        public int VoxelCount;

        public Island()
        {
        }
    }

    public struct Stats
    {
        public int Bricks;
        /// <summary>
        /// Bricks newly analysed by the SyncSummaries call behind the latest FindDetached; bricks
        /// served from the cache are not counted.
        /// </summary>
        public int AnalyzedBricks;
        public int Nodes;
        public int AnchorNodes;
        public int DetachedNodes;
    }

    /// <summary>
    /// Node ids Start to Start+Count-1 all belong to one brick, so a neighbour lookup finds that
    /// brick's nodes without scanning.
    /// </summary>
    private readonly struct NodeRange(int start, int count)
    {
        public readonly int Start = start;
        public readonly int Count = count;
    }

    private readonly Dictionary<Int3, BrickConnectivity> _summaries = new();
    private readonly BrickConnectivity.Scratch _connectivityScratch = new();
    /// <summary>
    /// Parallel lists indexed by node id, holding the brick coordinate and the component of each
    /// node.
    /// </summary>
    private readonly List<Int3> _nodeCoords = new();
    private readonly List<BrickConnectivity.Component> _nodeComponents = new();
    private readonly Dictionary<Int3, NodeRange> _brickNodes = new();
    private readonly Queue<int> _queue = new();
    private readonly List<int> _detachedIds = new();
    private readonly List<Island> _islands = new();
    private readonly List<Int3> _despawnVoxels = new();
    private readonly List<Int3> _despawnLocals = new();
    private readonly List<Int3> _staleSummaries = new();
    /// <summary>
    /// Created once in the constructor and reused by every Sort call instead of converting the
    /// method group each time.
    /// </summary>
    private readonly Comparison<int> _compareNodeIds;
    /// <summary>
    /// Visited flags for the anchor flood and the island grouping; they grow on demand, and only
    /// the first nodeCount entries are cleared and used.
    /// </summary>
    private bool[] _reached = Array.Empty<bool>();
    private bool[] _grouped = Array.Empty<bool>();

    public IslandDetector()
    {
        _compareNodeIds = CompareNodeIds;
    }

    public Stats LastStats { get; private set; }
    public int CachedSummaryCount => _summaries.Count;

    public void InvalidateVoxels(in VoxelBounds changed)
    {
        // Empty bounds invalidate nothing.
        if (!changed.Any)
            return;
        // Removes each cached summary from the brick holding Min to the brick holding Max,
        // inclusive on every axis, so each is re-analysed on the next SyncSummaries.
        var first = VoxelField.BrickCoord(changed.Min);
        var last = VoxelField.BrickCoord(changed.Max);
        for (int z = first.Z; z <= last.Z; z++)
        for (int y = first.Y; y <= last.Y; y++)
        for (int x = first.X; x <= last.X; x++)
            _summaries.Remove(new Int3(x, y, z));
    }

    /// <summary>
    /// Returns the islands, ordered by brick coordinate, that reach neither the
    /// fixed floor nor the footprint border. Components of several bricks that
    /// touch across a face form one island.
    /// </summary>
    public List<Island> FindDetached(VoxelField field, ColumnRect footprint)
    {
        // Must run first: it refreshes the cache and resets LastStats to the analysed count that
        // the stats below carry forward.
        SyncSummaries(field, footprint);
        int nodeCount = 0;
        _nodeCoords.Clear();
        _nodeComponents.Clear();
        _brickNodes.Clear();
        // Node ids follow the dictionary's enumeration order, so each brick's nodes get
        // consecutive ids. Bricks with no components get no range entry and are never visited as
        // neighbours.
        foreach (var pair in _summaries)
        {
            var components = pair.Value.Components;
            if (components.Count == 0)
                continue;
            int first = _nodeCoords.Count;
            for (int i = 0; i < components.Count; i++)
            {
                _nodeCoords.Add(pair.Key);
                _nodeComponents.Add(components[i]);
                nodeCount++;
            }
            _brickNodes.Add(pair.Key, new NodeRange(first, components.Count));
        }

        EnsureLength(ref _reached, nodeCount);
        Array.Clear(_reached, 0, nodeCount);
        _queue.Clear();
        int anchors = 0;
        for (int nodeId = 0; nodeId < nodeCount; nodeId++)
        {
            // A node anchors when its component is flagged as touching the border or sits against
            // solid floor; each anchor is marked reached and counted once.
            if (_nodeComponents[nodeId].TouchesBorder
                || IsBedrockAdjacent(field, _nodeCoords[nodeId], _nodeComponents[nodeId]))
            {
                _reached[nodeId] = true;
                anchors++;
                _queue.Enqueue(nodeId);
            }
        }
        // Breadth-first flood. VisitNeighbors marks a node before enqueuing it, so each node is
        // queued at most once.
        while (_queue.Count > 0)
        {
            int nodeId = _queue.Dequeue();
            VisitNeighbors(_nodeCoords[nodeId], _nodeComponents[nodeId], _reached);
        }

        _detachedIds.Clear();
        for (int nodeId = 0; nodeId < nodeCount; nodeId++)
            if (!_reached[nodeId])
                _detachedIds.Add(nodeId);
        // Sorting by brick coordinate (Z, then Y, then X) and then by node id makes the island
        // order independent of dictionary order.
        _detachedIds.Sort(_compareNodeIds);

        _islands.Clear();
        EnsureLength(ref _grouped, nodeCount);
        Array.Clear(_grouped, 0, nodeCount);
        // Each detached id not yet grouped seeds a new island; its flood marks every node it
        // collects in _grouped, so later seeds already taken are skipped.
        foreach (int start in _detachedIds)
        {
            if (_grouped[start])
                continue;
            var island = new Island();
            _grouped[start] = true;
            _queue.Enqueue(start);
            while (_queue.Count > 0)
            {
                int nodeId = _queue.Dequeue();
                island.Nodes.Add(new NodeRef(_nodeCoords[nodeId], _nodeComponents[nodeId]));
                island.VoxelCount += _nodeComponents[nodeId].VoxelCount;
                VisitNeighbors(_nodeCoords[nodeId], _nodeComponents[nodeId], _grouped);
            }
            _islands.Add(island);
        }

        // AnalyzedBricks is copied from the value SyncSummaries just stored.
        LastStats = new Stats
        {
            Bricks = _summaries.Count,
            AnalyzedBricks = LastStats.AnalyzedBricks,
            Nodes = nodeCount,
            AnchorNodes = anchors,
            DetachedNodes = _detachedIds.Count,
        };
        // The same list instance is cleared and refilled by every call, so callers must finish
        // with it before the next FindDetached.
        return _islands;
    }

    /// <summary>
    /// Clears every voxel of the island and returns the changed bounds. The
    /// spawn point is the removed voxel nearest to the mean of all removed
    /// voxels.
    /// </summary>
    public VoxelBounds Despawn(VoxelField field, Island island, out Float3 spawnPointVoxels)
    {
        var changed = default(VoxelBounds);
        double sumX = 0d, sumY = 0d, sumZ = 0d;
        _despawnVoxels.Clear();
        _despawnLocals.Clear();
        foreach (var node in island.Nodes)
        {
            // Every brick of the island must still be stored; if the field drops one between
            // FindDetached and Despawn, this exception is raised.
            if (!field.TryGetBrick(node.BrickCoord, out var brick))
                throw new InvalidOperationException(
                    $"despawn brick {node.BrickCoord} is no longer stored — the field changed since FindDetached");
            _despawnLocals.Clear();
            // Rebuilds the component's voxel list from its seed, in brick-local coordinates.
            BrickConnectivity.CollectComponent(brick, node.Component.SeedLocal, _despawnLocals, _connectivityScratch);
            // Brick origin in voxels is the coordinate times 16. For example, brick X -2 gives ox
            // -32, so local X 5 becomes world X -27.
            int ox = node.BrickCoord.X << 4;
            int oy = node.BrickCoord.Y << 4;
            int oz = node.BrickCoord.Z << 4;
            foreach (var local in _despawnLocals)
            {
                var voxel = new Int3(ox + local.X, oy + local.Y, oz + local.Z);
                field.Set(voxel, 127);
                changed.Include(voxel);
                _despawnVoxels.Add(voxel);
                sumX += voxel.X;
                sumY += voxel.Y;
                sumZ += voxel.Z;
            }
        }

        // Stays default when the island had no voxels.
        spawnPointVoxels = default;
        if (_despawnVoxels.Count > 0)
        {
            var mean = new Float3(
                (float)(sumX / _despawnVoxels.Count),
                (float)(sumY / _despawnVoxels.Count),
                (float)(sumZ / _despawnVoxels.Count));
            float best = float.MaxValue;
            foreach (var voxel in _despawnVoxels)
            {
                float d = (new Float3(voxel.X, voxel.Y, voxel.Z) - mean).Length();
                // Strict less-than keeps the first voxel, in collection order, when distances tie.
                if (d < best)
                {
                    best = d;
                    spawnPointVoxels = new Float3(voxel.X, voxel.Y, voxel.Z);
                }
            }
        }

        // Drops the summaries of the edited bricks so the next FindDetached re-analyses them.
        InvalidateVoxels(changed);
        return changed;
    }

    private void SyncSummaries(VoxelField field, ColumnRect footprint)
    {
        int analyzed = 0;
        _staleSummaries.Clear();
        // Stale keys are collected first because the dictionary cannot be modified while it is
        // enumerated.
        foreach (var pair in _summaries)
            if (!field.TryGetBrick(pair.Key, out _))
                _staleSummaries.Add(pair.Key);
        foreach (var key in _staleSummaries)
            _summaries.Remove(key);
        foreach (var pair in field.Bricks)
        {
            if (_summaries.ContainsKey(pair.Key))
                continue;
            _summaries.Add(pair.Key,
                BrickConnectivity.Analyze(pair.Value, pair.Key, footprint, _connectivityScratch));
            analyzed++;
        }
        // Every other stat is reset to zero here; FindDetached fills them in afterwards.
        LastStats = new Stats { AnalyzedBricks = analyzed };
    }

    private void VisitNeighbors(Int3 coord, BrickConnectivity.Component comp, bool[] visited)
    {
        // Face order matches FaceOffset: 0 and 1 are -X and +X, 2 and 3 are -Y and +Y, 4 and 5 are
        // -Z and +Z, as the switch in IsBedrockAdjacent shows.
        for (int face = 0; face < 6; face++)
        {
            if (!comp.HasFaceContact(face))
                continue;
            // A neighbour brick that is not cached or has no nodes has no range, so that face adds
            // nothing.
            if (!_brickNodes.TryGetValue(coord + BrickConnectivity.FaceOffset[face], out var range))
                continue;
            for (int offset = 0; offset < range.Count; offset++)
            {
                int nodeId = range.Start + offset;
                // Only components whose face masks overlap across this face join; other components
                // in the same neighbour brick are left alone.
                if (!visited[nodeId]
                    && BrickConnectivity.FaceMasksOverlap(comp, face, _nodeComponents[nodeId]))
                {
                    visited[nodeId] = true;
                    _queue.Enqueue(nodeId);
                }
            }
        }
    }

    /// A component is grounded when one of its face voxels borders an unstored
    /// brick below the fixed floor and the neighbouring voxel there is solid.
    private bool IsBedrockAdjacent(VoxelField field, Int3 coord, BrickConnectivity.Component comp)
    {
        var floor = field.Floor;
        int baseX = coord.X << 4;
        int baseY = coord.Y << 4;
        int baseZ = coord.Z << 4;
        for (int face = 0; face < 6; face++)
        {
            // Lowest world y of the neighbouring voxel layer: one below the brick for face 2, one
            // above its top for face 3, otherwise the brick's base.
            int worldFloorY = face switch
            {
                2 => baseY - 1,
                3 => baseY + 16,
                _ => baseY,
            };
            // A face is tested only if that layer starts below floor.Y, the component touches the
            // face, and no brick is stored beyond it. For example, baseY -16 with floor.Y 0 passes
            // for face 2, whose layer is at -17.
            if (worldFloorY >= floor.Y
                || !comp.HasFaceContact(face)
                || field.TryGetBrick(coord + BrickConnectivity.FaceOffset[face], out _))
                continue;
            for (int word = 0; word < 4; word++)
            {
                // Each face mask spans four 64-bit words, which is 256 bits for a 16 by 16 face.
                ulong bits = comp.FaceMasks[face * 4 + word];
                while (bits != 0)
                {
                    // Maps the bit position to in-face coordinates: bit 37 of word 1 gives pos
                    // 101, so a is 5 and b is 6. The next line clears that lowest set bit.
                    int pos = (word << 6) + TrailingZeroCount(bits);
                    bits &= bits - 1;
                    int a = pos & 15;
                    int b = pos >> 4;
                    int worldX, worldY, worldZ;
                    // Maps (a, b) to the voxel one step outside the brick, beyond the face.
                    switch (face)
                    {
                        case 0:
                            worldX = baseX - 1; worldY = baseY + a; worldZ = baseZ + b; break;
                        case 1:
                            worldX = baseX + 16; worldY = baseY + a; worldZ = baseZ + b; break;
                        case 2:
                            worldX = baseX + a; worldY = baseY - 1; worldZ = baseZ + b; break;
                        case 3:
                            worldX = baseX + a; worldY = baseY + 16; worldZ = baseZ + b; break;
                        case 4:
                            worldX = baseX + a; worldY = baseY + b; worldZ = baseZ - 1; break;
                        default:
                            worldX = baseX + a; worldY = baseY + b; worldZ = baseZ + 16; break;
                    }
                    if (floor.IsSolid(worldX, worldY, worldZ))
                        return true;
                }
            }
        }
        return false;
    }

    private static int CompareCoords(Int3 a, Int3 b)
    {
        if (a.Z != b.Z) return a.Z.CompareTo(b.Z);
        if (a.Y != b.Y) return a.Y.CompareTo(b.Y);
        return a.X.CompareTo(b.X);
    }

    private int CompareNodeIds(int a, int b)
    {
        int order = CompareCoords(_nodeCoords[a], _nodeCoords[b]);
        // Ties within one brick fall back to node id, so the sort is a total order.
        return order == 0 ? a.CompareTo(b) : order;
    }

    private static void EnsureLength(ref bool[] values, int count)
    {
        // Only grows the array; a larger existing array is kept, and callers clear the prefix they
        // use.
        if (values.Length < count)
            values = new bool[count];
    }

    private static int TrailingZeroCount(ulong value)
    {
        int n = 0;
        // Never returns for zero, so the caller may only pass a nonzero word; it is called only
        // inside the bits != 0 loop.
        while ((value & 1UL) == 0)
        {
            value >>= 1;
            n++;
        }
        return n;
    }
}
