using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.QuickUi
{
    /// <summary>Reduce other players' ability effects. Off by default. When on, a
    /// synced world effect that belongs to another player is muted as it is created,
    /// except telegraphs, warnings, markers and the mod's own objects. Characters,
    /// item drops, pieces, projectiles, damage areas and destructibles are never
    /// muted. Only on this computer.</summary>
    [HarmonyPatch]
    public static class OtherFx
    {
        private static ConfigEntry<bool> _on;
        /// <summary>
        /// Off until Bind has run.
        /// </summary>
        public static bool On => _on != null && _on.Value;
        public static int Hidden;

        /// <summary>Flips the setting.</summary>
        public static void Toggle()
        {
            if (_on != null) _on.Value = !_on.Value;
        }

        public static void Bind(ConfigFile config)
        {
            _on = config.Bind("Visuals", "ReduceOtherEffects", false,
                "Hide other players' ability effects, hit sparks and dust (your own effects, enemy and boss telegraphs and world event warnings always show). Only on this computer.");
        }

        /// <summary>Name fragments of objects that always stay visible.</summary>
        private static readonly string[] Keep =
        {
            "telegraph", "warning", "marker", "aoe", "ValheimMMO_"
        };

        /// <summary>Never mute what changes play: your own objects, the server's,
        /// anything on the host, and characters, loot, pieces or damage.</summary>
        public static bool ShouldHide(GameObject go, long owner)
        {
            // An owner of zero is never muted.
            if (!On || go == null || owner == 0 || ZNet.instance == null) return false;
            if (owner == ZNet.GetUID()) return false;                 // your own effects always show
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && owner == server.m_uid) return false;
            // On the host nothing is muted, whoever owns the object.
            if (ZNet.instance.IsServer()) return false;

            string name = go.name;
            foreach (string word in Keep)
            {
                // A case-blind substring match: "boss_AoE_ring" stays because of "aoe".
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }

            // The true argument searches inactive children too, so a disabled Character still
            // keeps the object visible.
            if (go.GetComponentInChildren<Character>(true) != null) return false;   // a mover
            if (go.GetComponentInChildren<ItemDrop>(true) != null) return false;    // your loot
            if (go.GetComponentInChildren<Piece>(true) != null) return false;       // part of the world
            if (go.GetComponentInChildren<Projectile>(true) != null) return false;
            if (go.GetComponentInChildren<Aoe>(true) != null) return false;         // damage
            if (go.GetComponentInChildren<IDestructible>(true) != null) return false;

            // An effect is something on a timer, with a sound, or named vfx_ or fx_, and it is
            // muted only if it also has particles or renderers to hide.
            bool effect = go.GetComponent<TimedDestruction>() != null
                          || go.GetComponent<ZSFX>() != null
                          || name.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)
                          || name.StartsWith("fx_", StringComparison.OrdinalIgnoreCase);
            return effect && (go.GetComponentInChildren<ParticleSystem>(true) != null
                              || go.GetComponentInChildren<Renderer>(true) != null);
        }

        /// <summary>Stops and clears the particles, hides the renderers and turns
        /// off the lights.</summary>
        public static void Mute(GameObject go)
        {
            // Clear(true) also removes particles already in the air, in children too; turning
            // emission off alone would leave them until they die. The object itself and its audio
            // are left alone.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = false;
                ps.Clear(true);
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }
            // Counts muted objects; it only grows.
            Hidden++;
        }

        /// <summary>Called for each networked object as it is created locally. The
        /// visual half only: the object keeps its ownership, so no authority changes.</summary>
        public static bool Apply(GameObject go, long owner)
        {
            if (!ShouldHide(go, owner)) return false;
            Mute(go);
            return true;
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        [HarmonyPostfix]
        private static void ZNetScene_CreateObject(ZDO zdo, GameObject __result)
        {
            // Checked here as well so the off case costs nothing per created object. Exceptions
            // are logged so one bad object cannot break object creation.
            if (!On || __result == null || zdo == null) return;
            try { Apply(__result, zdo.GetOwner()); }
            catch (Exception e) { Plugin.Log.LogWarning("ReduceOtherEffects: " + e.Message); }
        }

        /// <summary>True when no particle system emits and no renderer is enabled.</summary>
        public static bool ShowsNothing(GameObject go)
        {
            // Lights are not checked.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.emission.enabled) return false;
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r.enabled) return false;
            }
            return true;
        }
    }
}
