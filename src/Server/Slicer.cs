using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Runs an iterator in time-sliced steps on the calling thread.
    /// </summary>
    public static class Slicer
    {
        /// <summary>
        /// Runs steps until the iterator is done or the step or time budget is spent. Returns true
        /// when the iterator finished. At least one step always runs. More steps follow while the
        /// time spent stays within the budget in ms.
        /// </summary>
        public static bool Advance(IEnumerator<int> steps, int maxSteps, double budgetMs)
        {
            var sw = Stopwatch.StartNew();
            // maxSteps of zero or less still runs one step.
            for (int i = 0; i < Math.Max(1, maxSteps); i++)
            {
                // Time is checked only before steps after the first, so one long step can exceed
                // the budget.
                if (i > 0 && sw.Elapsed.TotalMilliseconds >= budgetMs) return false;
                if (!steps.MoveNext()) return true;
            }
            // When the step limit is hit, the result is false even if nothing is left, and the
            // next call finds the end.
            return false;
        }
    }
}
