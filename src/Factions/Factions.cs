/*
 * Tracks each player's faction (0 for none, 1 or 2) and each faction's score, and enforces faction
 * rules through Harmony patches. Choose writes the pick into the local character's custom data and
 * pushes it to the player's ZDO. Of reads the custom data for the local player and the ZDO for
 * everyone else, while a periodic Sync from UpdateStats keeps the ZDO current. Patches force PvP
 * on for faction members, drop damage between same-faction characters, tag hover names, and credit
 * the killer's faction when a player dies.
 */
using System;
using System.Globalization;
using HarmonyLib;
using ValheimMMO.Config;
using ValheimMMO.Social;

namespace ValheimMMO.Factions
{
    /// <summary>
    /// Faccao do jogador: guardada nos dados do personagem local e espelhada no ZDO para os outros clientes; placar por global key.
    /// </summary>
    internal static class Factions
    {
        public const string ZdoFaction = "mmo_faction";
        private const string Key = "mmo.faction";
        /// <summary>
        /// Last value Sync wrote to the ZDO; the initial -1 makes the first unforced Sync write.
        /// </summary>
        private static int _lastSynced = -1;

        public static bool Enabled
        {
            get { return ModConfig.FactionsEnabled.Value; }
        }

        public static string Name(int f)
        {
            switch (f)
            {
                case 2:
                    return ModConfig.FactionName2.Value;
                case 1:
                    return ModConfig.FactionName1.Value;
            }
            return "sem faccao";
        }

        public static string Color(int f)
        {
            switch (f)
            {
                case 2:
                    return ModConfig.FactionColor2.Value;
                case 1:
                    return ModConfig.FactionColor1.Value;
            }
            // Fallback colour for any value other than 1 or 2.
            return "9AA0A6";
        }

        public static string Tag(int f)
        {
            // Unaffiliated players get an empty tag, so callers can prefix it unconditionally.
            if (f <= 0)
            {
                return "";
            }
            return "<color=#" + Color(f) + ">[" + Name(f) + "]</color>";
        }

        public static int Of(Player p)
        {
            // With factions disabled, every player reads as unaffiliated, which turns off the
            // faction checks that depend on Of.
            if (p == null || !Enabled)
            {
                return 0;
            }
            // The local player reads its own saved value first, so its choice applies before the
            // ZDO is updated. A missing or unparsable entry falls through to the ZDO.
            if (p == Player.m_localPlayer && p.m_customData.TryGetValue(Key, out string v) && int.TryParse(v, out int f))
            {
                return f;
            }
            ZDO zdo = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            if (zdo == null)
            {
                return 0;
            }
            return zdo.GetInt(ZdoFaction, 0);
        }

        public static int Mine
        {
            get { return Of(Player.m_localPlayer); }
        }

        public static bool Choose(Player p, int f, out string reason)
        {
            reason = null;
            if (!Enabled)
            {
                reason = "Faccoes desligadas.";
                return false;
            }
            if (f < 1 || f > 2)
            {
                reason = "Faccao invalida.";
                return false;
            }
            // A player already in a faction cannot switch.
            if (Of(p) != 0)
            {
                reason = "Sua escolha e permanente.";
                return false;
            }
            p.m_customData[Key] = f.ToString(CultureInfo.InvariantCulture);
            // Forced so the ZDO changes immediately instead of at the next three-second sync.
            Sync(p, true);
            p.Message(MessageHud.MessageType.Center, "Voce jurou lealdade aos " + Name(f) + ". " + Name(3 - f) + " agora sao inimigos.");
            return true;
        }

        internal static void Sync(Player p, bool force)
        {
            // Only the owner of the player's network view writes its ZDO.
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner())
            {
                return;
            }
            int f = Of(p);
            // Skips the write only when nothing changed and the ZDO already holds the value, so a
            // ZDO that differs is rewritten even if _lastSynced matches.
            if (!force && f == _lastSynced && p.m_nview.GetZDO().GetInt(ZdoFaction, 0) == f)
            {
                return;
            }
            _lastSynced = f;
            p.m_nview.GetZDO().Set(ZdoFaction, f);
        }

        public static bool AtWar(Player a, Player b)
        {
            int fa = Of(a);
            int fb = Of(b);
            // Unaffiliated players are never at war: factions 1 and 2 give true, 1 and 0 give
            // false.
            return fa > 0 && fb > 0 && fa != fb;
        }

        public static bool SameFaction(Player a, Player b)
        {
            int fa = Of(a);
            int fb = Of(b);
            return fa > 0 && fa == fb;
        }

        private static string ScoreKey(int f)
        {
            return "mmo_fscore_" + f;
        }

        public static int Score(int f)
        {
            if (ZoneSystem.instance == null)
            {
                return 0;
            }
            // The score is the value of a global key, e.g. "mmo_fscore_1 7"; a missing or
            // unparsable value reads as 0.
            if (!ZoneSystem.instance.GetGlobalKey(ScoreKey(f), out string v) || !int.TryParse(v, out int n))
            {
                return 0;
            }
            return n;
        }

        public static void AddScore(int f, int n)
        {
            if (f < 1 || f > 2 || ZoneSystem.instance == null)
            {
                return;
            }
            int current = Score(f);
            // Read-modify-write: a score of 7 plus 2 stores "mmo_fscore_1 9".
            ZoneSystem.instance.SetGlobalKey(ScoreKey(f) + " " + (current + n));
        }
    }

    [HarmonyPatch(typeof(Player), "IsPVPEnabled")]
    internal static class Player_IsPVPEnabled_FactionPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            // This can only turn PvP on; a player who already enabled PvP keeps it.
            if (!__result && Factions.Enabled && Factions.Of(__instance) > 0)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_FactionPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null)
            {
                return true;
            }
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker == __instance)
            {
                return true;
            }
            if (__instance == Player.m_localPlayer)
            {
                Player other = attacker as Player;
                // Members of the local player's group cannot damage it. This check comes before
                // the factions switch, so it holds even with factions off; bots are excluded.
                if (other != null && !FactionBots.IsBot(other) && Group.IsMember(other.GetZDOID().UserID))
                {
                    return false;
                }
            }
            if (!Factions.Enabled)
            {
                return true;
            }
            int victim = FactionBots.AnyFaction(__instance);
            int source = FactionBots.AnyFaction(attacker);
            // Returning false drops the hit. Example: victim faction 1 and attacker 1 drops it,
            // while attacker 2 or victim 0 lets it through.
            return victim <= 0 || victim != source;
        }
    }

    [HarmonyPatch(typeof(Player), "GetHoverName")]
    [HarmonyPriority(Priority.High)]
    internal static class Player_GetHoverName_FactionPatch
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            if (!Factions.Enabled)
            {
                return;
            }
            int f = Factions.Of(__instance);
            if (f > 0)
            {
                __result = Factions.Tag(f) + " " + __result;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
    internal static class Player_UpdateStats_FactionPatch
    {
        private static float _t;

        private static void Postfix(Player __instance, float dt)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            _t += dt;
            // Syncs at most once per three seconds of accumulated dt.
            if (_t < 3f)
            {
                return;
            }
            _t = 0f;
            Factions.Sync(__instance, false);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_FactionScorePatch
    {
        private static void Prefix(Player __instance)
        {
            // Only the owner of the dying player's view runs this, so the score is added once
            // instead of by every client.
            if (!Factions.Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner())
            {
                return;
            }
            int killer = FactionBots.AnyFaction(__instance.m_lastHit?.GetAttacker());
            int victim = Factions.Of(__instance);
            // Awards two points to the killer's faction only for a kill across factions.
            if (killer > 0 && victim > 0 && killer != victim)
            {
                Factions.AddScore(killer, 2);
            }
        }
    }
}
