using System;
using System.Collections.Generic;

namespace ValheimMMO.Server
{
    /// <summary>The registrar behind the shared walk: WorldIndex's bookkeeping without its
    /// walk.
    ///
    /// Membership is recorded ONCE per ZDO by id and prefab hash. Each declared set costs a
    /// dictionary read per change.</summary>
    public sealed class WorldBook<TId, TItem, TSet> where TSet : WorldSet<TId, TItem>
    {
        private readonly Func<TItem, TId> _idOf;
        private readonly Func<TItem, int> _prefabOf;
        private readonly Func<string, HashSet<int>, Func<TItem, bool>, TSet> _make;
        private readonly Dictionary<string, TSet> _byName = new Dictionary<string, TSet>();
        private readonly Dictionary<int, List<TSet>> _byPrefab = new Dictionary<int, List<TSet>>();
        private readonly List<TSet> _byTest = new List<TSet>();   // rare, and the answer is in the item

        private readonly List<TSet> _filling = new List<TSet>();
        public readonly List<TSet> All = new List<TSet>();

        public WorldBook(Func<TItem, TId> idOf, Func<TItem, int> prefabOf,
            Func<string, HashSet<int>, Func<TItem, bool>, TSet> make)
        {
            _idOf = idOf;
            _prefabOf = prefabOf;
            _make = make;
        }

        public TSet Declare(string name, IEnumerable<int> prefabs, Func<TItem, bool> match)
        {
            // Declaring by name is idempotent. The first declaration's prefabs or test stay.
            if (_byName.TryGetValue(name, out TSet existing)) return existing;
            // Copied, so later changes to the caller's collection do not alter routing.
            var hashes = prefabs != null ? new HashSet<int>(prefabs) : null;
            var set = _make(name, hashes, match);
            _byName[name] = set;
            All.Add(set);
            if (hashes != null)
            {
                foreach (int h in hashes)
                {
                    // One prefab hash may route to several sets.
                    if (!_byPrefab.TryGetValue(h, out var list)) _byPrefab[h] = list = new List<TSet>();
                    list.Add(set);
                }
            }
            else _byTest.Add(set);
            return set;
        }

        public bool HasUnfilled
        {
            // A set that is filling counts as covered, so no second walk begins for it.
            get { foreach (TSet s in All) if (!s.Ready && !s.Filling) return true; return false; }
        }
        public bool Any => All.Count > 0;

        /// <summary>Offer one ZDO to every set it belongs to. Returns the count added.</summary>
        public int Offer(TItem item) => Offer(item, fillingOnly: false);

        private int Offer(TItem item, bool fillingOnly)
        {
            int changed = 0;
            TId id = default;
            bool idKnown = false;
            // Skips computing the prefab when only test sets exist.
            if (_byPrefab.Count > 0 && _byPrefab.TryGetValue(_prefabOf(item), out var list))
                for (int i = 0; i < list.Count; i++)
                {
                    TSet s = list[i];
                    // Fill offers reach only filling sets. Ready sets get new ZDOs through Offer
                    // at creation.
                    if (fillingOnly && !s.Filling) continue;
                    // The id is read lazily, only once some set will take the item.
                    if (!idKnown) { id = _idOf(item); idKnown = true; }
                    if (s.Take(id, item)) changed++;
                }
            for (int i = 0; i < _byTest.Count; i++)
            {
                TSet s = _byTest[i];
                if (fillingOnly && !s.Filling) continue;
                if (!s.Match(item)) continue;
                if (!idKnown) { id = _idOf(item); idKnown = true; }
                if (s.Take(id, item)) changed++;
            }
            return changed;
        }

        public void Forget(TItem item)
        {
            TId id = _idOf(item);
            // Routed by the prefab the ZDO has now. A member whose prefab has changed since it
            // joined is not dropped from its prefab set here.
            if (_byPrefab.Count > 0 && _byPrefab.TryGetValue(_prefabOf(item), out var list))
                for (int i = 0; i < list.Count; i++) list[i].Drop(id, item);
            // Test sets drop without calling Match, since a destroyed object may no longer match.
            for (int i = 0; i < _byTest.Count; i++) _byTest[i].Drop(id, item);
        }

        /// <summary>Open the fill window for every set not already Ready, and return how
        /// many are filling. OfferFill then adds, Forget removes.
        /// Returns 0 when every set is Ready.</summary>
        public int BeginFill()
        {
            _filling.Clear();
            foreach (TSet s in All)
                if (!s.Ready) { s.Filling = true; _filling.Add(s); }
            return _filling.Count;
        }

        public void OfferFill(TItem item) => Offer(item, fillingOnly: true);

        /// <summary>Mark every filling set Ready and close the window.</summary>
        public void EndFill()
        {
            foreach (TSet s in _filling) { s.Filling = false; s.Ready = true; }
            _filling.Clear();
        }

        /// <summary>Close the window without marking Ready.</summary>
        public void AbortFill()
        {
            foreach (TSet s in _filling) s.Filling = false;
            _filling.Clear();
        }

        /// <summary>Forget every member and mark every set not Ready. The owner calls this
        /// on its own world-change boundary; the book has none of its own.</summary>
        public void Reset()
        {
            // AbortFill first, so no set stays Filling after a reset; HasUnfilled would otherwise
            // never refill it.
            AbortFill();
            foreach (TSet s in All) { s.Members.Clear(); s.Ready = false; }
        }
    }
}
