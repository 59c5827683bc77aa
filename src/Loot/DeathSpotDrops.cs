using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Loot
{
    // A creature's loot should appear where it died. A dying Character still writes its list
    // into the local ragdoll; the ragdoll flies off and comes to rest in the ground, and the
    // loot lands there, unreachable and hidden. Generating the list here and dropping it at the
    // death spot, with the CharacterDrop's own spawn offset, avoids that. Off: SaveLootList runs
    // as vanilla; CharacterDrop.OnDeath and its loot list are untouched either way.
    [HarmonyPatch]
    public static class DeathSpotDrops
    {
        private static ConfigEntry<bool> _on;
        public static int Dropped;

        public static void Bind(ConfigFile config)
        {
            _on = ServerConfig.Bind(config, "Loot", "DropAtDeathSpot", true,
                "A creature's loot appears where it died, not where its ragdoll ends up");
        }

        /// <summary>
        /// Low priority lets other prefixes on SaveLootList run first. If one of them has already
        /// skipped the original, this one steps aside too.
        /// </summary>
        [HarmonyPatch(typeof(Ragdoll), "SaveLootList")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool Ragdoll_SaveLootList(Ragdoll __instance, CharacterDrop characterDrop, bool __runOriginal)
        {
            if (!__runOriginal) return false; // an earlier patch already handled the spawn
            // Before Bind has run, _on is null and the patch counts as on.
            if ((_on != null && !_on.Value) || characterDrop == null || __instance == null) return true;
            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true; // another client's Character writes its own list

            // The list is rolled here, once per death, by the ragdoll's owner only.
            var list = characterDrop.GenerateDropList();
            // An empty roll still skips the original, so nothing is saved into the ragdoll.
            if (list.Count == 0) return false;
            // Where the creature died: its Character's centre point (without one, the ragdoll's
            // position raised by 0.75 m), plus the CharacterDrop's own spawn offset (transformed
            // from local to world space).
            var character = characterDrop.GetComponent<Character>();
            // For example, a spawn offset of (0, 1, 0) on an unrotated, unscaled creature lands
            // the loot 1 m above its centre point.
            var at = (character != null ? character.GetCenterPoint() : __instance.transform.position + Vector3.up * 0.75f)
                     + characterDrop.transform.TransformVector(characterDrop.m_spawnOffset);
            CharacterDrop.DropItems(list, at, 0.5f, characterDrop.m_cheated);
            Dropped += list.Count;
            // Skipping the original keeps the same list from also being saved into the ragdoll,
            // which would drop the loot twice.
            return false;
        }
    }
}
