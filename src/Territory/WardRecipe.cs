/*
 * Replaces the material cost of the ward prefabs with a list parsed from a config string, and
 * keeps each prefab's first-seen list so it can be put back. Tick is polled and calls Apply only
 * when the config text or the ZNetScene has changed since the last success. Describe parses the
 * same string to show it to players and leaves the prefabs alone.
 */
using BepInEx.Configuration;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Territory
{
    /// <summary>
    /// What a ward costs in materials: the configured item:amount list, set as the requirements of
    /// every ward prefab.
    /// </summary>
    public static class WardRecipe
    {
        static ConfigEntry<string> _recipe;
        static string _applied;
        static ZNetScene _appliedTo;
        /// <summary>
        /// Each ward piece's requirements as they were before the first overwrite; later applies
        /// never replace these entries.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Piece, Piece.Requirement[]> _vanilla = new System.Collections.Generic.Dictionary<Piece, Piece.Requirement[]>();

        public static void Bind(ConfigFile config)
        {
            _recipe = ServerConfig.Bind(config, "Building", "WardRecipe", "Wood:10,Stone:6,Resin:4",
                "What a ward costs: item:amount, comma separated (Valheim's: FineWood:5,SurtlingCore:1)");
        }

        // Idempotent: re-applies only when the config changed (or after a world reload builds a new
        // ZNetScene with the vanilla prefab).
        public static void Tick()
        {
            if (_recipe == null || (ZNetScene.instance == null) || ObjectDB.instance == null) return;
            // A world reload creates a new ZNetScene holding untouched prefabs, so the recipe is
            // applied again even when the text is unchanged.
            if (ReferenceEquals(_appliedTo, ZNetScene.instance) && _applied == _recipe.Value) return;
            // If Apply finds no ward prefab it returns false and leaves the state unset, so the
            // next Tick tries again.
            if (Apply(_recipe.Value))
            {
                _appliedTo = ZNetScene.instance;
                _applied = _recipe.Value;
            }
        }

        public static string Describe()
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var t in (_recipe?.Value ?? "").Split(','))
            {
                var kv = t.Split(':');
                // Entries that lack exactly one colon, or whose amount is not a positive integer,
                // are skipped: "Wood:10,Stone,Resin:0" yields only "10 Wood".
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out var amount) || amount <= 0) continue;
                var item = ObjectDB.instance?.GetItemPrefab(kv[0].Trim())?.GetComponent<ItemDrop>();
                var name = item != null && Localization.instance != null
                    ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : kv[0].Trim();
                parts.Add($"{amount} {name}");
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "Valheim's own ward cost";
        }

        static bool Apply(string recipe)
        {
            var reqs = new System.Collections.Generic.List<Piece.Requirement>();
            foreach (var t in (recipe ?? "").Split(','))
            {
                var kv = t.Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out var amount) || amount <= 0) continue;
                var item = ObjectDB.instance.GetItemPrefab(kv[0].Trim())?.GetComponent<ItemDrop>();
                if (item == null) { Plugin.Log.LogWarning("WardRecipe: no item '" + kv[0].Trim() + "'"); continue; }
                // The m_recover flag marks the material as returned when the piece is removed.
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            }
            if (reqs.Count == 0)
            {
                foreach (var prefab in Access.WardPrefabs)
                {
                    var piece = ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Piece>();
                    // Only pieces recorded by an earlier successful apply can be restored; any
                    // other piece keeps its current requirements.
                    if (piece != null && _vanilla.TryGetValue(piece, out var vanilla)) piece.m_resources = vanilla;
                }
                Plugin.Log.LogWarning("WardRecipe '" + recipe + "' has no valid items: Valheim's cost is kept");
                // Returning true stores this text as applied, so the warning is not logged again
                // on every tick.
                return true;   // a typo mustn't make the ward free
            }

            var done = false;
            foreach (var prefab in Access.WardPrefabs)
            {
                var piece = ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Piece>();
                if (piece == null) continue;
                if (!_vanilla.ContainsKey(piece)) _vanilla[piece] = piece.m_resources;
                piece.m_resources = reqs.ToArray();
                done = true;
            }
            if (done) Plugin.Log.LogInfo("Ward cost: " + string.Join(", ", reqs.Select(r => $"{r.m_amount} {r.m_resItem.name}")));
            return done;
        }
    }
}
