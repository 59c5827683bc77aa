using System;
using System.Collections.Generic;

namespace ValheimMMO.Server
{
    /// <summary>Members are held by id, not by reference. A ZDO can survive in a list after the
    /// engine destroys it, and then every read through it returns stale data with no warning.
    /// Reading an id is the check that it still exists.</summary>
    public sealed class ZdoSet : WorldSet<ZDOID, ZDO>
    {
        public ZdoSet(string name, HashSet<int> prefabs, Func<ZDO, bool> match)
            : base(name, prefabs, match) { }

        /// <summary>Every member that still exists, into a buffer the caller keeps;
        /// disposals are pruned as the walk passes. No per-call allocation: this runs
        /// from Update. Returns the count.</summary>
        public int Live(List<ZDO> into)
        {
            into.Clear();
            // Created only when something is gone, so a pass with no disposals allocates nothing.
            List<ZDOID> gone = null;
            foreach (ZDOID id in Members)
            {
                // With no ZDOMan every member counts as gone and is pruned.
                ZDO z = ZDOMan.instance?.GetZDO(id);
                if (z != null && z.IsValid()) into.Add(z);
                else (gone ?? (gone = new List<ZDOID>())).Add(id);
            }
            // Pruned after the loop because removing from Members during its enumeration would
            // throw. Prune raises no Removed event.
            if (gone != null)
                foreach (ZDOID id in gone) Prune(id);
            return into.Count;
        }

        public List<ZDO> LiveNow()
        {
            // Unlike Live, this allocates a new list on every call.
            var list = new List<ZDO>(Members.Count);
            Live(list);
            return list;
        }
    }
}
