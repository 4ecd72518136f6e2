using System;

namespace Ralderix.Core
{
    /// <summary>
    /// This is a mutable struct, so every copy keeps its own Count. Hold it in one variable and
    /// consume through that variable.
    /// </summary>
    internal struct AuthorityBaselineCandidateBudget
    {
        private readonly int _maximum;

        internal AuthorityBaselineCandidateBudget(int maximum)
        {
            if (maximum < 1)
            {
                throw new ArgumentOutOfRangeException("maximum");
            }

            _maximum = maximum;
            Count = 0;
        }

        internal int Count { get; private set; }

        internal bool TryConsume(bool terrainRelevant)
        {
            // Candidates that are not terrain-relevant pass without using any of the budget.
            if (!terrainRelevant)
            {
                return true;
            }

            if (Count >= _maximum)
            {
                return false;
            }

            Count++;
            return true;
        }
    }
}
