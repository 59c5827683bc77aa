using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Raids
{
    /// <summary>
    /// Harmony patches on vanilla Character for mobs that carry a raid tag.
    /// </summary>
    [HarmonyPatch]
    internal static class RaidMobPatches
    {
        /// <summary>Depth counter for Character.ApplyDamage - the phase gate only applies while a hit is landing.</summary>
        private static int _inDamage;

        /// <summary>Attaches the raid component to every tagged non-player character.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        [HarmonyPostfix]
        private static void Character_Awake(Character __instance)
        {
            // Players are never given the raid component, even when tagged.
            if (!__instance.IsPlayer() && RaidMob.IsTagged(__instance)) RaidMob.Attach(__instance);
        }

        /// <summary>Reports the synced raid health, when there is one, as the mob's base max health.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Character_GetMaxHealthBase(Character __instance, ref float __result)
        {
            // Runs last so the synced value overrides whatever earlier postfixes returned.
            if (__instance.IsPlayer()) return;
            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            float synced = nview.GetZDO().GetFloat("ValheimMMO.RaidHealth", 0f);
            // A missing or zero value keeps the vanilla base health.
            if (synced > 0f) __result = synced;
        }

        /// <summary>
        /// The finalizer runs even when ApplyDamage throws, so the depth counter cannot stay raised
        /// and gate later SetHealth calls made outside a hit.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        [HarmonyPrefix]
        private static void Character_ApplyDamage_Enter() => _inDamage++;
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        [HarmonyFinalizer]
        private static void Character_ApplyDamage_Leave() { if (_inDamage > 0) _inDamage--; }

        /// <summary>
        /// The boss phase gate: while a hit is landing, the owner clamps the incoming health value
        /// against the current phase's gate.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
        [HarmonyPrefix]
        private static void Character_SetHealth(Character __instance, ref float health)
        {
            // Outside ApplyDamage the counter is zero, so heals, loads and other direct SetHealth
            // calls pass through ungated.
            if (_inDamage == 0 || __instance == null || __instance.IsPlayer()) return;
            var raidMob = __instance.GetComponent<RaidMob>();
            if (raidMob == null || raidMob.Boss == null || !raidMob.IsOwnerHere) return;
            // Only the owning client clamps, so a hit is gated once and not against stale state on
            // other peers.
            health = RaidMob.Gate(health, __instance.GetHealth(), __instance.GetMaxHealth(), raidMob.PhaseGate());
        }

        /// <summary>Lets a raid mob react to the hits it lands.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void Character_Damage(Character __instance, HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            // Only mob attackers are considered; hits from players are skipped.
            if (attacker == null || attacker.IsPlayer()) return;
            RaidMob raidMob = attacker.GetComponent<RaidMob>();
            if (raidMob != null) raidMob.OnHitting(__instance, hit);
        }

        /// <summary>Reports a raid mob's death from the client that owns it.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        [HarmonyPrefix]
        private static void Character_OnDeath(Character __instance)
        {
            var raidMob = __instance.GetComponent<RaidMob>();
            if (raidMob == null || raidMob.Raid == null) return;
            // the owner alone reports
            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Bosses report "kill"; other kinds report "died:" followed by the kind.
            RaidServer.Report(raidMob.Raid.id, raidMob.Copy, raidMob.Id,
                raidMob.Kind == "boss" ? "kill" : "died:" + raidMob.Kind, nview.GetZDO().m_uid);
        }
    }

    /// <summary>
    /// The boss telegraphs: banners, danger rings and target marks sent as effects by the server,
    /// cast bars written to the boss's ZDO, and the HUD line for the boss frame.
    /// </summary>
    public static class Telegraphs
    {
        /// <summary>The recent telegraph notes, capped at 60.</summary>
        public static readonly List<string> Log = new List<string>();
        private static bool Server => ZNet.instance != null && ZNet.instance.IsServer();

        private static void Note(string line)
        {
            Log.Add(line);
            // The oldest note is dropped first once the list passes 60.
            if (Log.Count > 60) Log.RemoveAt(0);
        }

        // ---------------- boss telegraphs ----------------

        public static void Banner(RaidMob boss, string text)
        {
            Note("banner|" + text);
            // Notes are logged on every side, but the effect is sent only from the server.
            if (Server) ValheimMMO.World.BossMechanics.Send(new ValheimMMO.World.BossMechanics.FxMsg
                { Kind = "banner", At = boss.transform.position, Text = text, Color = new Color(1f, 0.55f, 0.2f) },
                boss.transform.position, 0L);
        }

        public static void Ring(RaidMob boss, Vector3 at, float radius, float seconds)
        {
            Note("ring|" + radius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            if (Server) ValheimMMO.World.BossMechanics.Send(new ValheimMMO.World.BossMechanics.FxMsg
                { Kind = "ring", At = at, Radius = radius, Seconds = seconds, Color = new Color(1f, 0.3f, 0.1f) }, at, 0L);
        }

        public static void Mark(RaidMob boss, Player target, float radius, float seconds)
        {
            var tNview = target != null ? target.GetComponent<ZNetView>() : null;
            Note("mark|" + (target != null ? target.GetPlayerName() : ""));
            // the ring rides at the TARGET's position so it coils around THEM
            if (Server && tNview != null && tNview.IsValid()) ValheimMMO.World.BossMechanics.Send(new ValheimMMO.World.BossMechanics.FxMsg
                { Kind = "mark", At = target.transform.position, Radius = radius, Seconds = seconds,
                  Color = new Color(1f, 0.4f, 0.1f), Target = tNview.GetZDO().m_uid }, target.transform.position, 0L);
        }

        /// <summary>A cast telegraph the HUD reads as a bar.</summary>
        public static void Cast(RaidMob boss, string name, float seconds)
        {
            Note("cast|" + name);
            var nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            // The end time is absolute network time, falling back to local Time.time when ZNet is
            // absent, so every client can compute the remaining bar.
            double until = (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) + seconds;
            nview.GetZDO().Set("ValheimMMO.MechCast", string.Join("|", name ?? "",
                until.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), "0"));
        }

        public static void EndCast(RaidMob boss)
        {
            var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // An already empty cast is left alone, which skips a needless ZDO write.
            if (nview != null && nview.IsValid() && nview.IsOwner() && nview.GetZDO().GetString("ValheimMMO.MechCast", "").Length > 0) // the owner only
                nview.GetZDO().Set("ValheimMMO.MechCast", "");
        }

        /// <summary>HUD: the boss's phase and enrage timer for the boss frame.</summary>
        public static string FrameLine(Character c)
        {
            var nview = c != null ? c.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) return null;
            var zdo = nview.GetZDO();
            string tag = zdo.GetString("ValheimMMO.RaidMob", "");
            if (tag.Length == 0) return null; // only raid mobs carry tags
            string[] parts = tag.Split('|');
            // Index 0 picks the raid definition, index 2 the boss within it, and index 3 must read
            // "boss".
            if (parts.Length < 4 || parts[3] != "boss") return null;
            var def = RaidDefs.Get(parts[0])?.Boss(parts[2]);
            long engaged = zdo.GetLong("ValheimMMO.RaidEngaged", 0L);
            if (def == null || engaged <= 0) return null;
            // The stored phase is zero-based; the frame shows it one-based.
            int phase = zdo.GetInt("ValheimMMO.RaidPhase", 0) + 1;
            // A single-phase boss shows no phase counter.
            string phaseTag = def.phases.Count > 1 ? $"Phase {phase}/{def.phases.Count}  " : "";
            if (zdo.GetBool("ValheimMMO.RaidEnraged", false)) return $"<color=#ff9a3c>{phaseTag}</color><color=#ff4a3a><b>ENRAGED</b></color>";
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            // Engaged is stored in milliseconds and now is in seconds. With enrageSeconds 300,
            // engaged 100000 and now 250, left is 300 - 150 = 150, shown as "Enrage 2:30"; past
            // the limit it stays at 0.
            int left = Mathf.Max(0, Mathf.CeilToInt((float)(def.enrageSeconds - (now - engaged / 1000.0))));

            // Red at 30 seconds or less, amber at 60 or less.
            string color = left <= 30 ? "#ff4a3a" : left <= 60 ? "#ffb347" : "#e8d8b0";
            return $"<color=#ff9a3c>{phaseTag}</color><color={color}>Enrage {left / 60}:{left % 60:00}</color>";
        }
    }
}
