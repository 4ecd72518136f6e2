using UnityEngine;
using Ralderix.Unity;

namespace Ralderix
{
	/// <summary>
	/// Cross-mod point queries against voxel terrain.
	/// </summary>
	public static class RalderixApi
	{
		/// <summary>Whether solid voxel terrain exists above a world-space position.</summary>
		public static bool HasSolidAbove(Vector3 globalCoord) => VoxelZone.HasSolidAbove(globalCoord);

		/// <summary>Whether solid voxel terrain exists in the column at a world-space position between two global heights.</summary>
		public static bool HasSolidInColumn(Vector3 globalCoord, float globalYFirst, float globalYLast) =>
			VoxelZone.HasSolidInColumn(globalCoord, globalYFirst, globalYLast);
	}
}
