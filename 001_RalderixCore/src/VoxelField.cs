/*
 * Stores a signed density field in sparse bricks of 16 voxels per axis, keyed by brick coordinate.
 * Any brick not in the map reads as the background that the floor rule implies, and writes create
 * a brick only when they differ from it. Writes, patches and compaction report changed brick keys
 * to two independent tracking sets, which callers open and close with matching Begin and End
 * calls. Column queries combine the stored bricks with the floor rule, using the min and max
 * stored brick Y to skip empty spans. Snapshot documents hold sorted, immutable brick copies,
 * write them in a fixed layout and hash them with SHA-256 into a digest type compared over all of
 * its bytes.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    /// <summary>
    /// A block-sparse signed density field with voxel-grid coordinates.
    /// Bricks absent from the map have an implied uniform fill (the
    /// background): empty above the floor level, solid at and below it.
    /// </summary>
    public sealed class VoxelField : IVoxelSource
    {
        private readonly float voxelSize;
        /// <summary>
        /// Holds only bricks that differ from the background when created; a key that is absent
        /// means the background fill, not zero.
        /// </summary>
        private readonly Dictionary<Int3, Brick> bricks = new Dictionary<Int3, Brick>();
        /// <summary>
        /// Filled only while BeginBrickTracking is active; the same set is handed out by
        /// EndBrickTracking and cleared by the next Begin.
        /// </summary>
        private readonly HashSet<Int3> trackedBricks = new HashSet<Int3>();
        /// <summary>
        /// The commit-tracking counterpart of trackedBricks, filled and cleared on its own flags,
        /// so the two sets can hold different keys.
        /// </summary>
        private readonly HashSet<Int3> commitTrackedBricks = new HashSet<Int3>();
        private bool trackingBricks;
        private bool commitTrackingBricks;
        /// <summary>
        /// Sentinels int.MaxValue and int.MinValue mean that no brick has ever been stored; both
        /// bounds only widen as bricks are added, and removals leave them as they are, so they may
        /// span Y levels that no longer hold bricks.
        /// </summary>
        private int minBrickY = int.MaxValue;
        private int maxBrickY = int.MinValue;

        public float VoxelSize { get { return this.voxelSize; } }
        public SolidFloorRule Floor { get; private set; } = SolidFloorRule.None;

        public VoxelField(float voxelSize = 1f)
        {
            this.voxelSize = voxelSize;
        }

        /// <summary>
        /// Copies floor, Y bounds and bricks but not the tracking flags or sets, so the clone
        /// starts with tracking off. Each brick comes from ShareForCopyOnWrite and is observed by
        /// the new field, so its change callbacks record into the clone's own sets.
        /// </summary>
        private VoxelField(VoxelField source)
        {
            if (source.trackingBricks) {
                throw new InvalidOperationException("a voxel field cannot be cloned while brick tracking is active");
            }
            this.voxelSize = source.voxelSize;
            this.Floor = source.Floor;
            this.minBrickY = source.minBrickY;
            this.maxBrickY = source.maxBrickY;
            foreach (KeyValuePair<Int3, Brick> pair in source.bricks) {
                Brick shared = pair.Value.ShareForCopyOnWrite();
                this.ObserveBrick(pair.Key, shared);
                this.bricks.Add(pair.Key, shared);
            }
        }

        internal VoxelField DeepClone()
        {
            return new VoxelField(this);
        }

        /// <summary>
        /// Swaps in another field's contents in place, so holders of this instance see the new
        /// state. Voxel size must match, because brick keys and local coordinates depend on it, and
        /// no tracking may be open on either field.
        /// </summary>
        internal void ReplaceWith(VoxelField source)
        {
            if (source == null) {
                throw new ArgumentNullException("source");
            }
            if (this.trackingBricks || this.commitTrackingBricks ||
                source.trackingBricks || source.commitTrackingBricks) {
                throw new InvalidOperationException("a voxel field cannot be replaced while brick tracking is active");
            }
            if (this.voxelSize != source.voxelSize) {
                throw new InvalidOperationException("replacement field voxel size does not match");
            }
            // Clearing first drops bricks that the source lacks; those keys then read as
            // background under the copied floor.
            this.bricks.Clear();
            this.Floor = source.Floor;
            this.minBrickY = source.minBrickY;
            this.maxBrickY = source.maxBrickY;
            foreach (KeyValuePair<Int3, Brick> pair in source.bricks) {
                Brick shared = pair.Value.ShareForCopyOnWrite();
                this.ObserveBrick(pair.Key, shared);
                this.bricks.Add(pair.Key, shared);
            }
        }

        public int BrickCount { get { return this.bricks.Count; } }

        /// <summary>
        /// The arithmetic shift floors toward negative infinity, so voxel (-1, 17, 33) lands in
        /// brick (-1, 1, 2), and LocalCoord gives (15, 1, 1) for it, not a negative index.
        /// </summary>
        public static Int3 BrickCoord(Int3 voxel)
        {
            return new Int3(voxel.X >> 4, voxel.Y >> 4, voxel.Z >> 4);
        }

        public static Int3 LocalCoord(Int3 voxel)
        {
            return new Int3(voxel.X & 15, voxel.Y & 15, voxel.Z & 15);
        }

        public void SetFloor(SolidFloorRule floor)
        {
            this.Floor = floor;
        }

        /// <summary>
        /// Solid floor voxels read -127 and all others 127, which is the value a missing brick
        /// reports for that voxel.
        /// </summary>
        public sbyte Background(Int3 voxel)
        {
            return this.Floor.IsSolid(voxel.X, voxel.Y, voxel.Z) ? (sbyte)-127 : (sbyte)127;
        }

        public sbyte Get(Int3 voxel)
        {
            Brick brick;
            if (this.bricks.TryGetValue(BrickCoord(voxel), out brick)) {
                Int3 local = LocalCoord(voxel);
                return brick.Get(local.X, local.Y, local.Z);
            }
            return this.Background(voxel);
        }

        /// <summary>
        /// Voxel (-1, 17, 33) holding value v writes brick (-1, 1, 2) at local (15, 1, 1). A brick
        /// is created, filled with the background, observed and added to the Y bounds before the
        /// write.
        /// </summary>
        public void Set(Int3 voxel, sbyte value)
        {
            Int3 key = BrickCoord(voxel);
            Brick brick;
            if (!this.bricks.TryGetValue(key, out brick)) {
                // Storing the background is a no-op: a missing brick already
                // reports it through Get, and must stay missing so that
                // Bricks keeps enumerating only nonempty storage.
                if (value == this.Background(voxel)) {
                    return;
                }
                // The new brick starts as the exact background of its region, so voxels not
                // written here keep reading as they did before the brick existed.
                brick = this.CreateBrickWithBackground(key);
                this.ObserveBrick(key, brick);
                this.bricks[key] = brick;
                if (key.Y < this.minBrickY) { this.minBrickY = key.Y; }
                if (key.Y > this.maxBrickY) { this.maxBrickY = key.Y; }
            }
            Int3 local = LocalCoord(voxel);
            // The key is tracked only when the stored value actually changes, so rewriting an
            // equal value leaves the tracking sets untouched.
            if (brick.Get(local.X, local.Y, local.Z) != value) {
                this.TrackBrick(key);
            }
            brick.Set(local.X, local.Y, local.Z, value);
        }

        /// <summary>
        /// Both sets are HashSets, so a brick changed many times during one tracking span appears
        /// once.
        /// </summary>
        private void TrackBrick(Int3 key)
        {
            if (this.trackingBricks) {
                this.trackedBricks.Add(key);
            }
            if (this.commitTrackingBricks) {
                this.commitTrackedBricks.Add(key);
            }
        }

        private void ObserveBrick(Int3 key, Brick brick)
        {
            // The callback records this field's key in whichever tracking sets are open when the
            // brick invokes it, so changes made on the brick object itself are tracked as well as
            // those made through Set.
            brick.ObserveChanges(() => this.TrackBrick(key));
        }

        /// <summary>
        /// Records the distinct keys of the bricks changed by subsequent
        /// writes, until the matching <see cref="EndBrickTracking"/> call.
        /// </summary>
        public void BeginBrickTracking()
        {
            if (this.trackingBricks) {
                throw new InvalidOperationException("brick tracking is already active");
            }
            // Clearing here, rather than in End, keeps the set returned by the last End valid
            // until tracking starts again.
            this.trackedBricks.Clear();
            this.trackingBricks = true;
        }

        public IReadOnlyCollection<Int3> EndBrickTracking()
        {
            if (!this.trackingBricks) {
                throw new InvalidOperationException("brick tracking is not active");
            }
            this.trackingBricks = false;
            // Returns the live internal set, not a copy; callers that keep it past the next
            // BeginBrickTracking will see it emptied.
            return this.trackedBricks;
        }

        /// <summary>
        /// Commit-submission-only variant of the tracking API above. Both
        /// flags may be active simultaneously; neither observes the other.
        /// </summary>
        internal void BeginCommitBrickTracking()
        {
            if (this.commitTrackingBricks) {
                throw new InvalidOperationException("commit brick tracking is already active");
            }
            // Independent of trackedBricks: opening or closing one kind of tracking never touches
            // the other's flag or set.
            this.commitTrackedBricks.Clear();
            this.commitTrackingBricks = true;
        }

        internal IReadOnlyCollection<Int3> EndCommitBrickTracking()
        {
            if (!this.commitTrackingBricks) {
                throw new InvalidOperationException("commit brick tracking is not active");
            }
            this.commitTrackingBricks = false;
            return this.commitTrackedBricks;
        }

        /// <summary>
        /// Whether the field holds at least one solid voxel at (x, z) in
        /// [yFirst, yLast] considering the floor rule and every stored
        /// brick.
        /// </summary>
        public bool HasSolidInColumn(int x, int z, int yFirst, int yLast)
        {
            if (yFirst > yLast) {
                return false;
            }
            // The XZ test alone; the floor adds solid voxels only in this rectangle, and only
            // below Floor.Y.
            bool floorColumn = x >= this.Floor.X0 && x <= this.Floor.X1
                && z >= this.Floor.Z0 && z <= this.Floor.Z1;
            // A minBrickY still at int.MaxValue means that no brick was ever stored, so the floor
            // predicate answers for the whole span.
            if (this.minBrickY == int.MaxValue) {
                // No bricks: only the floor can be solid.
                return floorColumn && yFirst < this.Floor.Y;
            }
            // Below the lowest stored brick the column is absent entirely,
            // where solidity depends on the floor alone. The predicate is
            // monotonic in y (solid iff y < Floor.Y), so one check on the
            // lowest voxel settles the whole span.
            int lowestBrickBottom = this.minBrickY << 4;
            // With minBrickY 1 the bricks start at y 16; a query from y -5 in a floor column with
            // Floor.Y 0 returns true at once, and otherwise the span is clipped to start at 16.
            if (yFirst < lowestBrickBottom) {
                if (floorColumn && yFirst < this.Floor.Y) {
                    return true;
                }
                yFirst = lowestBrickBottom;
            }
            // Above the highest stored brick only the floor can be solid,
            // up to its top voxel.
            int ceiling = this.MaxStoredVoxelY;
            // A Floor.Y of int.MinValue is skipped, which also keeps Floor.Y - 1 from wrapping to
            // int.MaxValue.
            if (floorColumn && this.Floor.Y != int.MinValue) {
                ceiling = Math.Max(ceiling, this.Floor.Y - 1);
            }
            yLast = Math.Min(yLast, ceiling);
            if (yFirst > yLast) {
                return false;
            }
            // The column maps to one brick in X and Z, so the loop below walks only Y levels of
            // bricks, checking at most 16 voxels per brick.
            int bx = x >> 4;
            int bz = z >> 4;
            int lx = x & 15;
            int lz = z & 15;
            int bottom = yFirst >> 4;
            int top = yLast >> 4;
            for (int by = bottom; by <= top; by++) {
                int brickBottom = by << 4;
                int y0 = Math.Max(yFirst, brickBottom);
                Brick stored;
                if (this.bricks.TryGetValue(new Int3(bx, by, bz), out stored)) {
                    // A homogeneous brick answers with its single Fill value, with no per-voxel
                    // reads.
                    if (stored.IsHomogeneous) {
                        if (Density.IsInside(stored.Fill)) {
                            return true;
                        }
                        continue;
                    }
                    int y1 = Math.Min(yLast, brickBottom + 15);
                    for (int yy = y0; yy <= y1; yy++) {
                        if (Density.IsInside(stored.Get(lx, yy & 15, lz))) {
                            return true;
                        }
                    }
                } else if (this.Floor.IsSolid(x, y0, z)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the column of (x, z) holds a solid voxel at <paramref name="yFirst"/>
        /// or anywhere above it, considering the floor rule and every
        /// stored brick.
        /// </summary>
        public bool HasSolidAbove(int x, int z, int yFirst)
        {
            // The upper bound is at least yFirst, so with no stored bricks the call still checks
            // yFirst itself; HasSolidInColumn raises the ceiling to the floor's top voxel where
            // the floor applies.
            return this.HasSolidInColumn(x, z, yFirst, Math.Max(yFirst, this.MaxStoredVoxelY));
        }

        /// <summary>
        /// The top voxel Y of the highest stored brick, for example maxBrickY 2 gives 47, or
        /// int.MinValue when nothing was ever stored.
        /// </summary>
        private int MaxStoredVoxelY
        {
            get
            {
                return this.maxBrickY == int.MinValue
                    ? int.MinValue
                    : (this.maxBrickY << 4) + 15;
            }
        }

        /// <summary>
        /// Highest solid voxel at (x, z) not below <paramref name="yLo"/>,
        /// considering the floor rule and the stored bricks of the column,
        /// or <see cref="int.MinValue"/> when there is none.
        /// </summary>
        public int SolidScanCeiling(int x, int z, int yLo)
        {
            // The floor candidate is its top solid voxel Floor.Y - 1, kept only when it is at
            // least yLo and (x, z) lies inside the floor rectangle.
            int floor = this.Floor.Y != int.MinValue && this.Floor.Y - 1 >= yLo
                && x >= this.Floor.X0 && x <= this.Floor.X1
                && z >= this.Floor.Z0 && z <= this.Floor.Z1
                ? this.Floor.Y - 1 : int.MinValue;
            // A stored brick overrides the floor rule, so the floor's top solid voxel lies in the
            // highest missing brick at or below Floor.Y - 1.
            while (floor != int.MinValue && this.bricks.ContainsKey(new Int3(x >> 4, floor >> 4, z >> 4))) {
                // Steps to the top voxel of the brick below: with Floor.Y 40 the candidate 39 sits
                // in brick 2 (32 to 47); if that brick is stored, the candidate becomes 31, in
                // brick 1.
                floor = (floor & ~15) - 1;
                if (floor < yLo) floor = int.MinValue;
            }
            // With no stored bricks, the floor candidate is the whole answer.
            if (this.maxBrickY == int.MinValue) {
                return floor;
            }
            int bx = x >> 4;
            int bz = z >> 4;
            int lx = x & 15;
            int lz = z & 15;
            // Scans stored bricks from the top down, stopping at minBrickY or at the brick that
            // holds yLo, and skips missing Y levels in this column.
            for (int by = this.maxBrickY; by >= this.minBrickY && by >= (yLo >> 4); by--) {
                Brick stored;
                if (!this.bricks.TryGetValue(new Int3(bx, by, bz), out stored)) {
                    continue;
                }
                int brickBottom = by << 4;
                // Walks down from local 15, so the first inside voxel found is the highest one in
                // this brick; a brick with none at (x, z) passes to the next lower brick.
                for (int local = 15; local >= 0; local--) {
                    if (!Density.IsInside(stored.Get(lx, local, lz))) {
                        continue;
                    }
                    int y = brickBottom + local;
                    // A stored solid voxel at or below the floor candidate cannot raise the
                    // answer, so the floor candidate wins in that case.
                    if (y < yLo || y <= floor) {
                        // Everything lower is below yLo or already floor
                        // covered, so the floor value stands.
                        return floor;
                    }
                    return y;
                }
            }
            return floor;
        }

        /// <summary>
        /// Exposes the live dictionary as key and brick pairs; callers can reach and change the
        /// Brick objects, whose changes the observers still track.
        /// </summary>
        public IEnumerable<KeyValuePair<Int3, Brick>> Bricks { get { return this.bricks; } }

        public bool TryGetBrick(Int3 brickCoord, out Brick brick)
        {
            return this.bricks.TryGetValue(brickCoord, out brick);
        }

        /// <summary>
        /// Works in two passes: the first checks that every removed key exists and builds the new
        /// bricks, returning false with the field unchanged on failure; only the second pass
        /// changes the floor and the map.
        /// </summary>
        internal bool TryApplyVerifiedPatch(VoxelSnapshotPatch patch, out VoxelBounds changed)
        {
            changed = default(VoxelBounds);
            if (patch == null) {
                return false;
            }
            // New Brick objects are built before any change, so a throw in Brick.FromDensities
            // also leaves the field as it was.
            var newBricks = new List<KeyValuePair<Int3, Brick>>(patch.UpsertedBricks.Count);
            foreach (Int3 removed in patch.RemovedBricks) {
                if (!this.bricks.ContainsKey(removed)) {
                    return false;
                }
                IncludeBrick(ref changed, removed);
            }
            foreach (VoxelSnapshotBrick brick in patch.UpsertedBricks) {
                Brick owned = Brick.FromDensities(brick.UnsafeDensities);
                newBricks.Add(new KeyValuePair<Int3, Brick>(brick.Coordinate, owned));
                IncludeBrick(ref changed, brick.Coordinate);
            }
            // A floor change marks the span of both floor rules as changed
            // without scanning the target voxel volume.
            SolidFloorRule oldFloor = this.Floor;
            if (!oldFloor.Equals(patch.TargetFloor)) {
                // Old floor Y 0 over X 0 to 63 and new floor Y 8 over X 0 to 31 mark X 0 to 63 and
                // Y 0 to 8, joined with the Z spans of both rules.
                changed.Include(new Int3(
                    Math.Min(oldFloor.X0, patch.TargetFloor.X0),
                    Math.Min(oldFloor.Y, patch.TargetFloor.Y),
                    Math.Min(oldFloor.Z0, patch.TargetFloor.Z0)));
                changed.Include(new Int3(
                    Math.Max(oldFloor.X1, patch.TargetFloor.X1),
                    Math.Max(oldFloor.Y, patch.TargetFloor.Y),
                    Math.Max(oldFloor.Z1, patch.TargetFloor.Z1)));
            }
            // The floor is set before the bricks change, and missing bricks read as background
            // under the new floor.
            this.Floor = patch.TargetFloor;
            // Removals run before upserts, so a key that is both removed and upserted ends up
            // holding the upserted brick.
            foreach (Int3 removed in patch.RemovedBricks) {
                this.TrackBrick(removed);
                this.bricks.Remove(removed);
            }
            // Each upserted brick is tracked even if its contents equal what was stored, and it
            // widens the Y bounds.
            foreach (KeyValuePair<Int3, Brick> pair in newBricks) {
                this.ObserveBrick(pair.Key, pair.Value);
                this.TrackBrick(pair.Key);
                this.bricks[pair.Key] = pair.Value;
                this.minBrickY = Math.Min(this.minBrickY, pair.Key.Y);
                this.maxBrickY = Math.Max(this.maxBrickY, pair.Key.Y);
            }
            return true;
        }

        /// <summary>
        /// Brick (1, -1, 0) covers voxels (16, -16, 0) to (31, -1, 15), and both corners are added
        /// to the bounds.
        /// </summary>
        private static void IncludeBrick(ref VoxelBounds bounds, Int3 coordinate)
        {
            int minX = coordinate.X << 4;
            int minY = coordinate.Y << 4;
            int minZ = coordinate.Z << 4;
            bounds.Include(new Int3(minX, minY, minZ));
            bounds.Include(new Int3(minX + 15, minY + 15, minZ + 15));
        }

        /// <summary>
        /// Drops bricks that collapsed back to a uniform value equal to the
        /// background they track, so deleting solid voxels shrinks the field
        /// instead of leaving dead bricks until a full rebuild.
        /// </summary>
        public void Compact()
        {
            // Keys to drop are collected first because the dictionary cannot be changed during its
            // own enumeration.
            var removed = new List<Int3>();
            foreach (KeyValuePair<Int3, Brick> pair in this.bricks) {
                sbyte fill;
                // TryCollapse runs on every brick, before the background test; a brick that
                // collapses but whose region has mixed background, or a different fill, stays
                // stored.
                if (pair.Value.TryCollapse() && this.TryGetUniformBackground(pair.Key, out fill)
                    && pair.Value.Fill == fill) {
                    removed.Add(pair.Key);
                }
            }
            // Each dropped key is tracked, since its reads now come from the background rather
            // than from storage.
            foreach (Int3 key in removed) {
                this.TrackBrick(key);
                this.bricks.Remove(key);
            }
        }

        /// <summary>
        /// Removes bricks named by the caller when they still describe
        /// unchanged uniform background.
        /// </summary>
        public void Compact(IEnumerable<Int3> candidates)
        {
            // Keys not in the map are skipped, so a duplicate candidate does nothing after the
            // first removal.
            foreach (Int3 key in candidates) {
                Brick brick;
                sbyte fill;
                if (this.bricks.TryGetValue(key, out brick)
                    && brick.TryCollapse()
                    && this.TryGetUniformBackground(key, out fill)
                    && brick.Fill == fill) {
                    this.TrackBrick(key);
                    this.bricks.Remove(key);
                }
            }
        }

        /// <summary>
        /// Builds a brick that matches what Get reported for its region before it existed, so
        /// creating it changes no visible voxel.
        /// </summary>
        private Brick CreateBrickWithBackground(Int3 key)
        {
            sbyte fill;
            if (this.TryGetUniformBackground(key, out fill)) {
                return new Brick(fill);
            }
            // A region with mixed background starts all empty and sets each floor voxel to -127,
            // one IsSolid call per voxel, 4096 in all.
            var brick = new Brick((sbyte)127); // above the floor level
            int minX = key.X << 4;
            int minY = key.Y << 4;
            int minZ = key.Z << 4;
            for (int lz = 0; lz < 16; lz++) {
                for (int ly = 0; ly < 16; ly++) {
                    for (int lx = 0; lx < 16; lx++) {
                        if (this.Floor.IsSolid(minX + lx, minY + ly, minZ + lz)) {
                            brick.Set(lx, ly, lz, -127);
                        }
                    }
                }
            }
            return brick;
        }

        /// <summary>
        /// Gives one fill when the floor rule is uniform over the brick's 16 by 16 by 16 region,
        /// and false when the region is mixed.
        /// </summary>
        private bool TryGetUniformBackground(Int3 key, out sbyte fill)
        {
            int minX = key.X << 4;
            int minY = key.Y << 4;
            int minZ = key.Z << 4;
            int maxX = minX + 15;
            int maxY = minY + 15;
            int maxZ = minZ + 15;
            // The bottom layer minY is the lowest Y of the brick; if even it is not below Floor.Y,
            // or the XZ footprint misses the floor rectangle, no voxel is solid.
            bool topSolid = minY < this.Floor.Y;
            bool topCovers = maxX >= this.Floor.X0 && minX <= this.Floor.X1 && maxZ >= this.Floor.Z0 && minZ <= this.Floor.Z1;
            if (!topSolid || !topCovers) {
                fill = 127;
                return true;
            }
            // All solid needs the top layer maxY below Floor.Y and the footprint wholly inside the
            // rectangle; with Floor.Y 8, brick Y -1 (voxels -16 to -1) qualifies, while brick Y 0
            // (voxels 0 to 15) is mixed.
            bool bottomSolid = maxY < this.Floor.Y;
            bool bottomCovers = minX >= this.Floor.X0 && maxX <= this.Floor.X1 && minZ >= this.Floor.Z0 && maxZ <= this.Floor.Z1;
            if (bottomSolid && bottomCovers) {
                fill = -127;
                return true;
            }
            fill = 0;
            return false;
        }
    }

    /// <summary>Exact immutable copy of one stored voxel brick.</summary>
    public sealed class VoxelSnapshotBrick
    {
        /// <summary>
        /// Exactly 4096 values, checked at construction and never written afterwards by this class.
        /// </summary>
        private readonly sbyte[] _densities;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<sbyte> _densityView;

        public VoxelSnapshotBrick(Int3 coordinate, sbyte[] densities)
            : this(coordinate, densities, false)
        {
        }

        /// <summary>
        /// With takeOwnership the caller's array is kept as is, so the caller must not change it
        /// later; the public constructor always copies.
        /// </summary>
        internal VoxelSnapshotBrick(Int3 coordinate, sbyte[] densities, bool takeOwnership)
        {
            if (!VoxelBlob.IsSafeBrickCoord(coordinate)) {
                throw new ArgumentOutOfRangeException("coordinate");
            }
            if (densities == null || densities.Length != 4096) {
                throw new ArgumentException(string.Format(
                    "a snapshot brick must contain exactly {0} densities", 4096), "densities");
            }
            this.Coordinate = coordinate;
            this._densities = takeOwnership ? densities : (sbyte[])densities.Clone();
            this._densityView = Array.AsReadOnly(this._densities);
        }

        public Int3 Coordinate { get; }
        public IReadOnlyList<sbyte> Densities { get { return this._densityView; } }

        /// <summary>
        /// The backing array itself, used where a copy would be wasted: building patch bricks,
        /// writing runs and hashing.
        /// </summary>
        internal sbyte[] UnsafeDensities { get { return this._densities; } }
    }

    /// <summary>
    /// Immutable voxel snapshot with a lazily computed digest.
    /// </summary>
    public class VoxelSnapshotDocument
    {
        /// <summary>
        /// 32 bytes, used only with 128 bytes per brick as the starting capacity of the output
        /// stream, which still grows as needed.
        /// </summary>
        private const int HeaderBytes = 4 + sizeof(int) + 5 * sizeof(int) + sizeof(int);
        private readonly List<VoxelSnapshotBrick> _bricks;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<VoxelSnapshotBrick> _brickView;
        /// <summary>
        /// Null until Digest is first read, then cached; the document does not change afterwards,
        /// so the cached value stays correct.
        /// </summary>
        private VoxelSnapshotDigest _digest;

        internal VoxelSnapshotDocument(SolidFloorRule floor, int sequence,
            List<VoxelSnapshotBrick> bricks)
        {
            this.Floor = floor;
            this.Sequence = sequence;
            this._bricks = bricks;
            this._brickView = bricks.AsReadOnly();
        }

        public SolidFloorRule Floor { get; }
        public int Sequence { get; }
        public IReadOnlyList<VoxelSnapshotBrick> Bricks { get { return this._brickView; } }
        public VoxelSnapshotDigest Digest { get { return this._digest ?? (this._digest = ComputeDigest(this.Floor, this.Sequence, this._bricks)); } }

        /// <summary>
        /// Fails on a negative sequence, a null sequence or brick, more than
        /// VoxelBlob.MaxBrickCount bricks, or two bricks with the same coordinate. The bricks are
        /// kept as given, without copying.
        /// </summary>
        public static bool TryCreate(SolidFloorRule floor, int sequence,
            IEnumerable<VoxelSnapshotBrick> bricks, out VoxelSnapshotDocument document)
        {
            document = null;
            if (sequence < 0 || bricks == null) {
                return false;
            }
            var ownedBricks = new List<VoxelSnapshotBrick>();
            foreach (VoxelSnapshotBrick brick in bricks) {
                if (brick == null || ownedBricks.Count >= VoxelBlob.MaxBrickCount) {
                    return false;
                }
                ownedBricks.Add(brick);
            }
            // Sorting by CompareZyx gives one brick order for any input order, so equal contents
            // write and hash the same.
            ownedBricks.Sort((left, right) => VoxelBlob.CompareZyx(left.Coordinate, right.Coordinate));
            // After sorting, equal coordinates are neighbours, so one pass over adjacent pairs
            // finds every duplicate.
            for (int i = 1; i < ownedBricks.Count; i++) {
                if (ownedBricks[i - 1].Coordinate.Equals(ownedBricks[i].Coordinate)) {
                    return false;
                }
            }
            document = new VoxelSnapshotDocument(floor, sequence, ownedBricks);
            return true;
        }

        public static bool TryRead(byte[] raw, out VoxelSnapshotDocument document)
        {
            VoxelBlobData decoded;
            bool ok = VoxelBlob.TryRead(raw, out decoded);
            // The decoded value is assigned whether or not decoding succeeded; callers should go
            // by the returned flag.
            document = decoded;
            return ok;
        }

        public byte[] WriteCanonical()
        {
            using (var destination = new System.IO.MemoryStream(HeaderBytes + this._bricks.Count * 128)) {
                this.WriteCanonical(destination);
                return destination.ToArray();
            }
        }

        internal void WriteCanonical(System.IO.Stream destination)
        {
            if (destination == null) {
                throw new ArgumentNullException("destination");
            }
            // leaveOpen is true so the caller's stream stays open after the writer is disposed;
            // the field order here is the layout that readers must follow.
            using (var writer = new System.IO.BinaryWriter(destination, System.Text.Encoding.UTF8, true)) {
                writer.Write(VoxelBlob.Version);
                writer.Write(this.Floor.Y);
                writer.Write(this.Floor.X0);
                writer.Write(this.Floor.X1);
                writer.Write(this.Floor.Z0);
                writer.Write(this.Floor.Z1);
                writer.Write(this.Sequence);
                writer.Write(this._bricks.Count);
                foreach (VoxelSnapshotBrick brick in this._bricks) {
                    writer.Write(brick.Coordinate.X);
                    writer.Write(brick.Coordinate.Y);
                    writer.Write(brick.Coordinate.Z);
                    VoxelBlob.WriteRuns(writer, brick.UnsafeDensities);
                }
                writer.Flush();
            }
        }

        private static VoxelSnapshotDigest ComputeDigest(SolidFloorRule floor, int sequence,
            IReadOnlyList<VoxelSnapshotBrick> bricks)
        {
            // SHA-256 is fed through a CryptoStream that writes into Stream.Null, so the bytes are
            // hashed and never stored.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var digest = new System.Security.Cryptography.CryptoStream(
                System.IO.Stream.Null, sha, System.Security.Cryptography.CryptoStreamMode.Write))
            using (var writer = new System.IO.BinaryWriter(digest, System.Text.Encoding.UTF8, true)) {
                // The digest input has its own tag and format number and stores each brick's raw
                // densities, not the runs that WriteCanonical writes, so a digest is not a hash of
                // the canonical bytes.
                writer.Write(new byte[] { (byte)'V', (byte)'T', (byte)'S', (byte)'D' });
                writer.Write(1);
                writer.Write(floor.Y);
                writer.Write(floor.X0);
                writer.Write(floor.X1);
                writer.Write(floor.Z0);
                writer.Write(floor.Z1);
                writer.Write(sequence);
                writer.Write(bricks.Count);
                var payload = new byte[4096];
                foreach (VoxelSnapshotBrick brick in bricks) {
                    writer.Write(brick.Coordinate.X);
                    writer.Write(brick.Coordinate.Y);
                    writer.Write(brick.Coordinate.Z);
                    // BlockCopy copies the sbyte bits to bytes unchanged; the 4096 length matches
                    // every brick, so one buffer serves them all.
                    Buffer.BlockCopy(brick.UnsafeDensities, 0, payload, 0, payload.Length);
                    writer.Write(payload);
                }
                writer.Flush();
                // The writer is flushed and then FlushFinalBlock completes the hash; sha.Hash is
                // only ready after that.
                digest.FlushFinalBlock();
                return new VoxelSnapshotDigest(sha.Hash);
            }
        }
    }

    /// <summary>
    /// A 32-byte SHA-256 value that copies its bytes on the way in and on the way out, so outside
    /// arrays can never change it.
    /// </summary>
    public sealed class VoxelSnapshotDigest : IEquatable<VoxelSnapshotDigest>
    {
        public const int Size = 32;
        private readonly byte[] _bytes;

        public VoxelSnapshotDigest(byte[] bytes)
        {
            if (bytes == null || bytes.Length != Size) {
                throw new ArgumentException(string.Format("a snapshot digest must be {0} bytes", Size), "bytes");
            }
            this._bytes = (byte[])bytes.Clone();
        }

        public byte[] ToArray() { return (byte[])this._bytes.Clone(); }

        public bool Equals(VoxelSnapshotDigest other)
        {
            if (other == null) {
                return false;
            }
            // Every byte pair is compared and the differences are OR-ed together, so the loop runs
            // all 32 steps wherever the first difference lies.
            int difference = 0;
            for (int i = 0; i < Size; i++) {
                difference |= this._bytes[i] ^ other._bytes[i];
            }
            return difference == 0;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as VoxelSnapshotDigest);
        }

        public override int GetHashCode()
        {
            // Packs the first four bytes little-endian into an int; equal digests share all bytes,
            // so they hash the same.
            return this._bytes[0] | (this._bytes[1] << 8) | (this._bytes[2] << 16) | (this._bytes[3] << 24);
        }

        public override string ToString()
        {
            // BitConverter gives uppercase hex pairs joined by dashes; removing the dashes leaves
            // 64 hex characters.
            return BitConverter.ToString(this._bytes).Replace("-", "");
        }
    }
}
