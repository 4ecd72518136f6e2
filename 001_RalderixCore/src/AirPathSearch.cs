using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    /// <summary>
    /// Searches a bounded six-neighborhood graph for open sky from an air voxel.
    /// The caller's predicates decide which voxels are air and which reach open sky.
    /// </summary>
    public sealed class AirPathSearch
    {
        /// <summary>
        /// Up is tried first and down last. The returned distance is the same in any order, because
        /// breadth-first search dequeues every node at one depth before the next.
        /// </summary>
        private static readonly Int3[] Neighbors = new Int3[]
        {
            new Int3(0, 1, 0),
            new Int3(1, 0, 0),
            new Int3(-1, 0, 0),
            new Int3(0, 0, 1),
            new Int3(0, 0, -1),
            new Int3(0, -1, 0),
        };

        /// <summary>
        /// These are reused across calls, so one instance runs only one search at a time.
        /// </summary>
        private readonly Queue<SearchNode> _queue = new Queue<SearchNode>();
        private readonly HashSet<Int3> _visited = new HashSet<Int3>();

        /// <summary>
        /// Returns the shortest distance found within <paramref name="maxDistance"/>,
        /// or null when the route is sealed or the search is truncated.
        /// </summary>
        public int? FindDistanceToSky(
            Int3 start,
            int maxDistance,
            Func<Int3, bool> isAir,
            Func<Int3, bool> isSkyOpen)
        {
            if (maxDistance < 0)
            {
                throw new ArgumentOutOfRangeException("maxDistance");
            }

            if (isAir == null)
            {
                throw new ArgumentNullException("isAir");
            }

            if (isSkyOpen == null)
            {
                throw new ArgumentNullException("isSkyOpen");
            }

            _queue.Clear();
            _visited.Clear();
            // A start inside terrain yields null even when isSkyOpen would accept it.
            if (!isAir(start))
            {
                return null;
            }

            // Cells are marked visited before isAir is asked, so each non-air neighbour is probed
            // only once.
            _visited.Add(start);
            _queue.Enqueue(new SearchNode(start, 0));
            while (_queue.Count > 0)
            {
                SearchNode node = _queue.Dequeue();
                if (isSkyOpen(node.Position))
                {
                    return node.Distance;
                }

                // Nodes at maxDistance are still tested for sky but are not expanded. With
                // maxDistance 0, only the start is tested.
                if (node.Distance >= maxDistance)
                {
                    continue;
                }

                for (int n = 0; n < Neighbors.Length; n++)
                {
                    Int3 next = node.Position + Neighbors[n];
                    if (_visited.Add(next) && isAir(next))
                    {
                        _queue.Enqueue(new SearchNode(next, node.Distance + 1));
                    }
                }
            }

            return null;
        }

        private readonly struct SearchNode
        {
            internal SearchNode(Int3 position, int distance)
            {
                Position = position;
                Distance = distance;
            }

            internal Int3 Position { get; }

            internal int Distance { get; }
        }
    }
}
