/*
 * Walks the ZDO manager's per-sector lists in order, calling a visitor for each non-null object
 * and stopping once a time budget is spent. The next Step resumes from the saved sector and
 * offset. Each Step that does work records its duration, so Frames, TotalMs and MaxSliceMs
 * describe the slices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;

namespace ValheimMMO.Server
{
    // Walks every object of the world, sector by sector, a budget at a time.
    public sealed class ZdoWalker
    {
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> SectorLists =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");

        /// <summary>
        /// The sector array is read once, when the walker is constructed, so ZDOMan.instance must
        /// exist at that point.
        /// </summary>
        private readonly List<ZDO>[] _sectors = SectorLists(ZDOMan.instance);
        private int _sector;
        private int _offset;
        public long Visited;
        public long Frames;
        public double MaxSliceMs;
        public double TotalMs;
        public bool Done;

        /// <summary>
        /// Counts whole sectors, not objects, so a few crowded sectors make progress move unevenly.
        /// </summary>
        public float Progress => _sectors.Length != 0 ? (float)_sector / _sectors.Length : 1f;

        // True once the whole world has been visited.
        public bool Step(double budgetMs, Action<ZDO> visit)
        {
            // Once finished, further Steps return true without recording a slice.
            if (Done)
            {
                return true;
            }
            Stopwatch sw = Stopwatch.StartNew();
            int count = 0;
            while (_sector < _sectors.Length)
            {
                List<ZDO> list = _sectors[_sector];
                if (list != null)
                {
                    while (_offset < list.Count)
                    {
                        ZDO z = list[_offset++];
                        if (z != null)
                        {
                            visit(z);
                            Visited++;
                        }
                        // The clock is read every 64 objects only.
                        if ((++count & 63) == 0 && sw.Elapsed.TotalMilliseconds > budgetMs)
                        {
                            Finish(sw);
                            return false;
                        }
                    }
                }
                // A null or finished sector moves the walk on, with the offset reset for the next
                // list.
                _sector++;
                _offset = 0;
            }
            Done = true;
            Finish(sw);
            return true;
        }

        private void Finish(Stopwatch sw)
        {
            double ms = sw.Elapsed.TotalMilliseconds;
            Frames++;
            TotalMs += ms;
            if (ms > MaxSliceMs)
            {
                MaxSliceMs = ms;
            }
        }
    }
}
