/*
 * Holds the fixed cosmetic definitions plus a separate staff aura, and looks them up by id. It
 * also converts a wearer's chosen ids to and from a comma-separated string. Lookups scan the
 * public list, so the staff aura is reachable only through GetForRig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Cosmetics
{
    /// Cosmetic attachments. Wings are vanilla winged meshes fitted to the Spine2 bone and
    /// flapped each frame, an aura hangs a particle system on the rig, a trail sheds particles
    /// in world space as the player moves.
    public static class CosmeticCatalog
    {
        /// <summary>
        /// Get matches ids with FirstOrDefault, so a repeated id resolves only to its first entry.
        /// Kind picks the part class, and Slot decides which entries displace each other in Clean.
        /// </summary>
        public static readonly List<CosmeticDef> All = new List<CosmeticDef>
        {
            new CosmeticDef
            {
                // For wings, WingPart clones the scene prefab named here and Align applies
                // SpineEuler on top of the torso rotation. A Tint other than white is written into
                // each material's _Color.
                Id = "valkyrie_wings", Name = "Valkyrie Wings", Icon = "Feathers",
                Slot = CosmeticSlot.Back, Source = CosmeticSource.Earned, Kind = CosmeticKind.Wings,
                Description = "The dusk-coloured wings of Odin's Valkyries: deep blue feathers tipped with crimson.",
                Prefab = "Valkyrie", SpineEuler = new Vector3(0f, 180f, 0f), Tint = new Color(1.8f, 1.8f, 1.9f),
            },
            new CosmeticDef
            {
                Id = "ashen_wings", Name = "Ashen Wings", Icon = "TrophyFallenValkyrie",
                Slot = CosmeticSlot.Back, Source = CosmeticSource.Earned, Kind = CosmeticKind.Wings,
                Description = "Smouldering wings of a fallen Valkyrie from the Ashlands.",
                Prefab = "FallenValkyrie", SpineEuler = Vector3.zero, Tint = new Color(1.5f, 1.15f, 1.05f),
            },
            new CosmeticDef
            {
                Id = "gilded_aura", Name = "Gilded Aura", Icon = "Coins",
                Slot = CosmeticSlot.Aura, Source = CosmeticSource.Earned, Kind = CosmeticKind.Aura,
                Description = "Golden motes drift up and around you.",
                ColorA = new Color(1f, 0.84f, 0.42f, 0.9f), ColorB = new Color(1f, 0.66f, 0.22f, 0.8f),
            },
            new CosmeticDef
            {
                Id = "moonlit_aura", Name = "Moonlit Aura", Icon = "Wisp",
                Slot = CosmeticSlot.Aura, Source = CosmeticSource.Earned, Kind = CosmeticKind.Aura,
                Description = "Pale silver light circles you like moonlight on the sea.",
                ColorA = new Color(0.85f, 0.88f, 1f, 0.85f), ColorB = new Color(0.7f, 0.62f, 1f, 0.75f),
            },
            new CosmeticDef
            {
                Id = "feather_trail", Name = "Feather Trail", Icon = "Feathers",
                Slot = CosmeticSlot.Trail, Source = CosmeticSource.Earned, Kind = CosmeticKind.Trail,
                Description = "White feathers drift behind you as you travel.",
                ColorA = Color.white, ColorB = new Color(0.92f, 0.9f, 0.86f, 1f),
            },
            new CosmeticDef
            {
                Id = "saga_trail", Name = "Wayfarer's Trail", Icon = "Feathers",
                Slot = CosmeticSlot.Trail, Source = CosmeticSource.Earned, Kind = CosmeticKind.Trail,
                Description = "Golden feathers mark the road of a hero with a long Saga (a Saga reward: 15 Saga points).",
                ColorA = new Color(1f, 0.86f, 0.45f, 1f), ColorB = new Color(0.95f, 0.7f, 0.3f, 1f),
            },
            new CosmeticDef
            {
                Id = "saga_mantle", Name = "Saga Mantle", Icon = "TrophyFallenValkyrie",
                Slot = CosmeticSlot.Back, Source = CosmeticSource.Earned, Kind = CosmeticKind.Wings,
                Description = "A banner-like mantle of gold and crimson feathers (a Saga reward: 40 Saga points).",
                Prefab = "Valkyrie", SpineEuler = new Vector3(0f, 180f, 0f), Tint = new Color(2.2f, 1.6f, 0.9f),
            },
        };

        /// <summary>
        /// It is kept out of All, so Get, Clean and anything iterating the list never see it.
        /// AuraPart compares against its Id to switch to the wider, denser ring.
        /// </summary>
        public static readonly CosmeticDef GmAura = new CosmeticDef
        {
            Id = "gm_aura", Name = "Staff Aura", Icon = "Ruby", Slot = CosmeticSlot.Aura,
            Source = CosmeticSource.Earned, Kind = CosmeticKind.Aura,
            Description = "Worn by game masters only.",
            ColorA = new Color(1f, 0.12f, 0.08f, 0.95f), ColorB = new Color(1f, 0.95f, 0.9f, 0.9f),
        };

        /// <summary>
        /// Returns GmAura for its id and otherwise falls back to the list lookup, which yields null
        /// for unknown ids.
        /// </summary>
        public static CosmeticDef GetForRig(string id) => id == GmAura.Id ? GmAura : Get(id);

        /// <summary>
        /// A null id returns null directly; any other id is found by a linear scan of All.
        /// </summary>
        public static CosmeticDef Get(string id) => id == null ? null : All.FirstOrDefault(d => d.Id == id);

        public static string SlotName(CosmeticSlot slot)
        {
            // Anything that is not Aura or Back, including Trail, reads as Trail.
            switch (slot)
            {
                case CosmeticSlot.Aura: return "Aura";
                case CosmeticSlot.Back: return "Back";
                default: return "Trail";
            }
        }

        // ---- saved set helpers ----

        public static string Clean(IEnumerable<string> ids)
        {
            var bySlot = new Dictionary<CosmeticSlot, string>();
            // A null sequence is treated as empty and yields an empty string.
            foreach (var id in ids ?? Enumerable.Empty<string>())
            {
                var def = Get(id);
                // Unknown ids are dropped, and a later id for an occupied slot overwrites the
                // earlier one. For example, valkyrie_wings, gilded_aura, ashen_wings keeps
                // ashen_wings and gilded_aura.
                if (def != null) bySlot[def.Slot] = def.Id;
            }
            // Output is ordered by the slot enum's value rather than input order, so the same
            // choices always save as the same string.
            return string.Join(",", bySlot.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray());
        }

        /// <summary>
        /// Null or empty gives an empty array, and RemoveEmptyEntries drops blanks, so a,,b splits
        /// into two ids. Entries are neither trimmed nor checked against the catalog.
        /// </summary>
        public static string[] Split(string csv) => string.IsNullOrEmpty(csv)
            ? new string[0]
            : csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
