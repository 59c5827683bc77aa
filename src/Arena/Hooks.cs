/*
 * Hooks Valheim through Harmony patches to drive the arena and enforce its rules. ZNet.Update
 * ticks ArenaBout with the frame delta, and Game.Start clears and registers arena state. Local
 * spawns and deaths notify ArenaBout. Traders tagged as the herald open ArenaUI instead of
 * trading. Other patches use ArenaSystem.Dentro, SemPenalidade and Espectador to filter player
 * damage, drop death penalties, and block consumables and building. Portals flagged "mmo_arena"
 * move the local player between the gallery and the tower front.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Arena
{
    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_ArenaBoutPatch
    {
        /// <summary>
        /// Runs after every ZNet.Update, handing ArenaBout the same frame delta the game used.
        /// </summary>
        private static void Postfix()
        {
            ArenaBout.ServerTick(Time.deltaTime);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_ArenaBoutPatch
    {
        private static void Postfix()
        {
            // Runs on every Game.Start, which is also when a new world loads. The two clearing
            // calls come first so that Register runs last.
            ArenaBout.LimpaMemoria();
            ArenaSystem.LimpaFichas();
            ArenaBout.Register();
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_ArenaBoutPatch
    {
        private static void Postfix(Player __instance)
        {
            // OnSpawned also runs here for other players' characters, so only the local player's
            // spawn reaches ArenaBout.
            if (__instance == null || __instance != Player.m_localPlayer)
                return;
            ArenaBout.ChecaVolta();
            ArenaBout.DrenaPendentes();
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_ArenaBoutPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;
            // Prefix, so AvisaMorte runs before the game's own death handling, and only while the
            // local player has a nonzero MinhaLuta.
            if (!ArenaSystem.Enabled || ArenaBout.MinhaLuta == 0)
                return;
            ArenaBout.AvisaMorte();
        }
    }

    [HarmonyPatch(typeof(Trader), "Start")]
    internal static class Trader_Start_ArenaPatch
    {
        private static void Postfix(Trader __instance)
        {
            // Renames every trader whose ZDO role is the herald's, including ones loaded from a
            // save, so they show Nome rather than the prefab's name.
            if (ArenaNpc.EhArauto(__instance))
                __instance.m_name = ArenaNpc.Nome;
        }
    }

    [HarmonyPatch(typeof(Trader), "Interact")]
    internal static class Trader_Interact_ArenaPatch
    {
        private static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Hold presses, a disabled arena and ordinary traders all fall through to the normal
            // Trader.Interact.
            if (hold || !ArenaSystem.Enabled || !ArenaNpc.EhArauto(__instance))
                return true;
            Player p = character as Player;
            if (p == null || p != Player.m_localPlayer)
                return true;
            ArenaUI.Open();
            __result = false;
            // Skips the original interaction (no trade window) and reports false as its result.
            return false;
        }
    }

    // Morte na arena nao deixa lapide: os itens ficam com o jogador.
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class Player_CreateTombStone_ArenaPatch
    {
        private static bool Prefix(Player __instance)
        {
            // Returning false skips CreateTombStone entirely, so the inventory is never moved into
            // a grave; this only happens when SemPenalidade holds.
            if (__instance == null || !ArenaSystem.SemPenalidade(__instance))
                return true;
            Plugin.Log.LogInfo("[Arena] " + __instance.GetPlayerName() + " caiu na arena; itens ficam com ele (sem lapide).");
            __instance.Message(MessageHud.MessageType.Center, "Na arena voce nao perde nada.");
            return false;
        }
    }

    // Dano entre jogadores: quem esta de um lado da borda nao acerta o outro,
    // e espectadores nao batem nem apanham.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_ArenaSpectatorPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (!ArenaSystem.Enabled || hit == null || __instance == null)
                return true;
            Character atacante = hit.GetAttacker();
            if (atacante == null || atacante == __instance)
                return true;
            // Self-hits, creatures and damage without an attacker are untouched; only
            // player-versus-player hits are filtered.
            if (!(__instance is Player) || !(atacante is Player))
                return true;
            bool alvoDentro = ArenaSystem.Dentro(__instance.transform.position);
            bool atacanteDentro = ArenaSystem.Dentro(atacante.transform.position);
            if (!alvoDentro && !atacanteDentro)
                return true;
            // Outcomes: both players outside passes, exactly one inside is blocked, and both
            // inside passes unless either is an Espectador. For example, a player inside hitting
            // one outside returns false, so RPC_Damage never applies the hit.
            if (alvoDentro != atacanteDentro)
                return false;
            if (ArenaSystem.Espectador(__instance) || ArenaSystem.Espectador(atacante))
                return false;
            return true;
        }
    }

    // Zerar o tempo desde a morte evita a perda de habilidades na arena.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_ArenaSkillsPatch
    {
        private static void Prefix(Player __instance)
        {
            // Only the client that owns this player's ZNetView changes the field, and only when
            // SemPenalidade holds.
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner())
                return;
            if (!ArenaSystem.SemPenalidade(__instance))
                return;
            __instance.m_timeSinceDeath = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), "IsPVPEnabled")]
    internal static class Player_IsPVPEnabled_ArenaPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            // Can only switch PvP on, never off: a true result or a disabled arena is left as is,
            // and EhLutador forces true.
            if (__result || !ArenaSystem.Enabled)
                return;
            if (ArenaBout.EhLutador(__instance))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class Player_ConsumeItem_ArenaPatch
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            // Blocking needs all three conditions: arena enabled, ArenaBlockConsumables on, and
            // the player Dentro.
            if (!ArenaSystem.Enabled || !ModConfig.ArenaBlockConsumables.Value)
                return true;
            if (__instance == null || !ArenaSystem.Dentro(__instance))
                return true;
            __instance.Message(MessageHud.MessageType.Center, "Na arena nao se usa pocao nem comida.");
            // A false result tells the caller nothing was consumed, so the item stays in the
            // inventory.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class Player_TryPlacePiece_ArenaPatch
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            // Unlike ConsumeItem, this check does not look at ArenaSystem.Enabled, only at Dentro.
            if (__instance == null || !ArenaSystem.Dentro(__instance))
                return true;
            __instance.Message(MessageHud.MessageType.Center, "Nao e possivel construir na arena.");
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Minimap_Update_ArenaPatch
    {
        private static void Postfix()
        {
            // Minimap.Update runs once per client frame, so this drives ArenaClimate's client
            // timing.
            ArenaClimate.ClientTick(Time.deltaTime);
        }
    }

    // Portais marcados como da arena levam para a galeria (vindo de baixo)
    // ou de volta para a frente da torre (vindo de cima).
    [HarmonyPatch(typeof(TeleportWorld), "Interact")]
    internal static class TeleportWorld_Interact_ArenaPatch
    {
        private static bool Prefix(TeleportWorld __instance, Humanoid human, ref bool __result)
        {
            if (!ArenaSystem.Enabled || __instance == null)
                return true;
            Player p = human as Player;
            if (p == null || p != Player.m_localPlayer)
                return true;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Only portals whose ZDO carries the bool "mmo_arena" are handled; every other portal
            // keeps vanilla behaviour.
            if (zdo == null || !zdo.GetBool("mmo_arena", false))
                return true;
            // Set before the readiness check, so both exits below report the interaction as not
            // done.
            __result = false;
            // Both Galeria and Founded must succeed, even though each trip uses only one of them.
            if (!ArenaSystem.Galeria(out Vector3 galeria) || !ArenaSystem.Founded(out Vector3 torre))
            {
                p.Message(MessageHud.MessageType.Center, "A torre ainda nao esta pronta.");
                return false;
            }
            // Direction depends only on the portal's height. For example, a portal at y 30 sends
            // the player to galeria plus 0.6 up facing +x; a portal at y 3150 sends them to torre
            // plus (0, 0.6, -4.5) facing -z.
            bool subindo = __instance.transform.position.y < 3100f;
            Vector3 destino = subindo ? galeria + Vector3.up * 0.6f : torre + new Vector3(0f, 0.6f, -4.5f);
            p.TeleportTo(destino, Quaternion.LookRotation(subindo ? Vector3.right : Vector3.back), true);
            return false;
        }
    }

    // No alto da torre, a zona da arena conta como pronta para objetos comuns.
    [HarmonyPatch(typeof(ZoneSystem), "IsZoneReadyForType")]
    internal static class ZoneSystem_IsZoneReadyForType_ArenaPatch
    {
        private static bool Prefix(Vector2s zoneID, ZDO.ObjectType objectType, ref bool __result)
        {
            // Only Default objects are affected; other object types keep the normal readiness
            // check.
            if (objectType != ZDO.ObjectType.Default)
                return true;
            Player p = Player.m_localPlayer;
            if (p == null || p.transform.position.y < 3100f)
                return true;
            if (!ArenaSystem.Dentro(p) || !ArenaSystem.Caixa(out Bounds caixa))
                return true;
            // The box centre is flattened to y 0 before GetZone, so only the zone under the arena
            // box is reported ready; other zones run the original method.
            if (ZoneSystem.GetZone(new Vector3(caixa.center.x, 0f, caixa.center.z)) != zoneID)
                return true;
            __result = true;
            return false;
        }
    }
}
