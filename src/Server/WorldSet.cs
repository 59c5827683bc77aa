using System;
using System.Collections.Generic;

namespace ValheimMMO.Server
{
    /// <summary>A maintained, queryable set of world objects, chosen by prefab hash or by test.</summary>
    public class WorldSet<TId, TItem>
    {
        public readonly string Name;

        /// <summary>Null when the set is chosen by test: every prefab is a candidate and
        /// Match decides.</summary>
        internal readonly HashSet<int> Prefabs;
        /// <summary>
        /// Null for prefab sets; WorldBook calls it only for sets declared without prefabs.
        /// </summary>
        internal readonly Func<TItem, bool> Match;

        /// <summary>False until a fill walk has covered the whole world since the last reset.</summary>
        public bool Ready { get; internal set; }

        /// <summary>
        /// True only between BeginFill and EndFill or AbortFill; OfferFill reaches only these sets.
        /// </summary>
        internal bool Filling;

        /// <summary>Members by id. Never a reference to the object: the engine recycles it.</summary>
        internal readonly HashSet<TId> Members = new HashSet<TId>();

        /// <summary>
        /// Raised synchronously, and only when membership really changes, so each id raises Added
        /// once until it is removed.
        /// </summary>
        public event Action<TItem> Added;
        public event Action<TItem> Removed;

        public WorldSet(string name, HashSet<int> prefabs, Func<TItem, bool> match)
        {
            Name = name;
            Prefabs = prefabs;
            Match = match;
        }

        public int Count => Members.Count;
        public bool Contains(TId id) => Members.Contains(id);
        public IEnumerable<TId> Ids => Members;
        /// <summary>
        /// A copy, so the caller may change the set while iterating it.
        /// </summary>
        public List<TId> IdsNow() => new List<TId>(Members);

        public string Kind => Prefabs != null ? "prefab" : "test";

        internal bool Take(TId id, TItem item)
        {
            // A duplicate id returns false and raises nothing.
            if (!Members.Add(id)) return false;
            Added?.Invoke(item);
            return true;
        }

        internal bool Drop(TId id, TItem item)
        {
            // An id that is not a member returns false and raises nothing.
            if (!Members.Remove(id)) return false;
            Removed?.Invoke(item);
            return true;
        }

        /// <summary>Sweep-time removal: the ZDO is already gone, so there is nothing to hand to
        /// Removed and nothing may be read from the object -- it may have no prefab hash at all.</summary>
        internal bool Prune(TId id) => Members.Remove(id);
    }
}
