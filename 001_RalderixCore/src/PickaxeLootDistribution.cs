using System;

namespace Ralderix.Core
{
    /// <summary>
    /// The yield chance of a pickaxe hit per consumed voxel, together with
    /// the largest stack the yield may form.
    /// </summary>
    internal readonly struct PickaxeLootDistribution
    {
        internal PickaxeLootDistribution(float chance, int maximumStack)
        {
            // Chance must lie in [0, 1], and stack sizes run from 1 to int.MaxValue - 1.
            if (!HeadlessZoneInput.IsFinite(chance) || chance < 0f || chance > 1f
                || maximumStack < 1 || maximumStack == int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(chance));
            Chance = chance;
            MaximumStack = maximumStack;
        }

        internal float Chance { get; }

        /// <summary>Largest legal nonzero size of this stack.</summary>
        internal int MaximumStack { get; }

        /// <summary>
        /// Evaluates the game-owned roll for exactly one consumed voxel. Callers
        /// supply a finite roll in [0,1].
        /// </summary>
        internal bool ShouldSpawn(float chanceRoll)
        {
            if (!HeadlessZoneInput.IsFinite(chanceRoll) || chanceRoll < 0f
                || chanceRoll > 1f)
                throw new ArgumentOutOfRangeException(nameof(chanceRoll));
            // Inclusive, so a chance of 0 still spawns on a roll of exactly 0, and a chance of 1
            // always spawns.
            return chanceRoll <= Chance;
        }
    }
}
