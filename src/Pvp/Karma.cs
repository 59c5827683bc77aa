using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Factions;

namespace ValheimMMO.Pvp
{
    /// <summary>
    /// Karma e justiça: a partir do limiar de KARMA o jogador vira
    /// <b>procurado</b>: o mercador recusa negócio e o portal da cidade o rejeita.
    ///
    /// Karma sobe com cada jogador morto e desce sozinho com o tempo e com
    /// monstros abatidos. O valor mora no <i>player profile</i> (m_customData) e
    /// é sincronizado para um ZDO no próprio avatar, para que os outros clientes
    /// enxerguem quem é procurado.
    /// </summary>
    internal static class Karma
    {
        private const string Key = "mmo.karma";
        /// <summary>Chave do ZDO que transporta o karma da pessoa para quem a vê.</summary>
        public const string ZdoKey = "mmo_karma";
        private const string RpcKill = "ValheimMMO_KarmaKill";

        private static float _syncTimer;
        private static float _lastSynced = -1f;
        private static float _lastPlayerAttackTime;
        private static ZDOID _lastPlayerAttacker = ZDOID.None;

        /// <summary>
        /// Karma conhecido de <paramref name="p"/> — o próprio (leitura viva) ou o
        /// de outro jogador, pelo ZDO. 0 se desconhecido.
        /// </summary>
        public static float Of(Player p)
        {
            if (p == null) return 0f;
            if (p == Player.m_localPlayer) return Local(p);

            ZNetView nv = p.m_nview;
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return zdo == null ? 0f : zdo.GetFloat(ZdoKey, 0f);
        }

        /// <summary>
        /// Karma do próprio jogador, lido do profile (autoritativo, incluindo os
        /// instantes em que o ZDO do avatar ainda não foi lido).
        /// </summary>
        public static float Local(Player p)
        {
            if (p.m_customData.TryGetValue(Key, out string v)
                && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float k))
                return k;
            return 0f;
        }

        public static bool IsWanted(Player p)
            => ModConfig.PvpEnabled.Value && Of(p) >= ModConfig.WantedThreshold.Value;

        public static bool IsOutlaw(Player p)
            => ModConfig.PvpEnabled.Value && Of(p) >= ModConfig.OutlawThreshold.Value;

        public static string StatusName(float k)
        {
            if (k >= ModConfig.OutlawThreshold.Value) return "Fora da lei";
            if (k >= ModConfig.WantedThreshold.Value) return "Procurado";
            return "Limpo";
        }

        /// <summary>Define o karma do próprio <paramref name="p"/> e sincroniza.</summary>
        public static void Set(Player p, float value, bool announce = true)
        {
            if (p == null) return;

            float before = Local(p);
            value = Mathf.Clamp(value, 0f, ModConfig.KarmaMax.Value);
            p.m_customData[Key] = value.ToString("R", CultureInfo.InvariantCulture);
            Sync(p, force: true);

            if (!announce) return;
            bool was = before >= ModConfig.WantedThreshold.Value;
            bool now = value >= ModConfig.WantedThreshold.Value;
            if (!was && now)
                p.Message(MessageHud.MessageType.Center,
                    "Voce agora e PROCURADO. Guardas vao atacar e as cidades fecham para voce.");
            else if (was && !now)
                p.Message(MessageHud.MessageType.Center, "Seu nome foi limpo.");
        }

        public static void Add(Player p, float delta, bool announce = true)
        {
            Set(p, Local(p) + delta, announce);
        }

        private static void Sync(Player p, bool force)
        {
            ZNetView nv = p.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            float k = Local(p);
            if (!force && Mathf.Abs(k - _lastSynced) < 0.05f && nv.GetZDO().GetFloat(ZdoKey, -1f) == _lastSynced) return;

            nv.GetZDO().Set(ZdoKey, k);
            _lastSynced = k;
        }

        /// <summary>Decaimento passivo do karma com o tempo; o ZDO é sincronizado a cada 2 s.</summary>
        internal static void Tick(Player p, float dt)
        {
            if (!ModConfig.PvpEnabled.Value || p == null) return;

            float k = Local(p);
            if (k > 0f)
            {
                float decay = ModConfig.KarmaDecayPerMinute.Value / 60f * dt;
                float next = Mathf.Max(0f, k - decay);
                if (next != k)
                {
                    bool was = k >= ModConfig.WantedThreshold.Value;
                    p.m_customData[Key] = next.ToString("R", CultureInfo.InvariantCulture);
                    if (was && next < ModConfig.WantedThreshold.Value)
                        p.Message(MessageHud.MessageType.Center, "Seu nome foi limpo.");
                }
            }

            _syncTimer += dt;
            if (_syncTimer >= 2f)
            {
                _syncTimer = 0f;
                Sync(p, force: false);
            }
        }

        /// <summary>
        /// Matar monstro reduz o karma do jogador local, em proporção à vida
        /// máxima da presa; um chefe vale cinco vezes mais.
        /// </summary>
        internal static void OnMonsterKill(float victimMaxHp, bool boss)
        {
            Player p = Player.m_localPlayer;
            if (!ModConfig.PvpEnabled.Value || p == null) return;
            if (Local(p) <= 0f) return;

            float gain = ModConfig.KarmaMonsterFactor.Value
                       * Mathf.Pow(Mathf.Max(1f, victimMaxHp), 0.6f)
                       * (boss ? 5f : 1f);
            Add(p, -gain, true);
        }

        /// <summary>Registra a RPC do crédito de assassinato.</summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string, float, int>(RpcKill, OnKillCredit);
        }

        /// <summary>
        /// Morte de jogador, no cliente dono da vítima. A vítima perde karma e o
        /// crédito do abate é enviado ao cliente do assassino.
        /// Suicídio, morte sem atacante jogador, bots e inimigos de facção em
        /// guerra não contam.
        /// </summary>
        internal static void OnPlayerDied(Player victim)
        {
            if (!ModConfig.PvpEnabled.Value || victim == null) return;
            if (FactionBots.IsBot(victim)) return;

            // Abate por bot ou por inimigo de facção em guerra não conta.
            Player killer = victim.m_lastHit?.GetAttacker() as Player;
            if (killer != null && (FactionBots.IsBot(killer) || Factions.Factions.AtWar(victim, killer)))
                return;

            float wasKarma = Local(victim);
            if (wasKarma > 0f) Add(victim, -ModConfig.KarmaDeathLoss.Value, false);

            // Quem matou: o atacante do último golpe de jogador ou, na falta dele,
            // o último jogador que a atingiu há menos de 15 s.
            ZDOID killerZdo = ZDOID.None;
            HitData lastHit = victim.m_lastHit;
            if (lastHit != null && lastHit.m_hitType == HitData.HitType.PlayerHit
                && !lastHit.m_attacker.IsNone())
                killerZdo = lastHit.m_attacker;
            else if (!_lastPlayerAttacker.IsNone()
                && Time.time - _lastPlayerAttackTime < 15f)
                killerZdo = _lastPlayerAttacker;
            Plugin.Log.LogInfo($"[Karma] {victim.GetPlayerName()} morreu; " +
                               $"tipo do golpe {lastHit?.m_hitType.ToString() ?? "nenhum"}, " +
                               $"assassino {killerZdo}.");
            if (killerZdo.IsNone() || killerZdo == victim.GetZDOID()) return;

            long killerUid = killerZdo.UserID;
            long victimUid = victim.GetZDOID().UserID;
            int factionOf = Factions.Factions.Of(victim);

            if (killerUid == victimUid)
            {
                OnKillCredit(0, victim.GetPlayerName(), wasKarma, factionOf); // cliente local
                return;
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(killerUid, RpcKill,
                victim.GetPlayerName(), wasKarma, factionOf);
        }

        /// <summary>
        /// Anota o autor de um golpe de jogador recebido pelo jogador local, para
        /// o caso de a morte acontecer sem um <c>m_lastHit</c> de jogador.
        /// </summary>
        internal static void RecordPlayerHit(Character victim, HitData hit)
        {
            if (victim == null || hit == null || victim != Player.m_localPlayer) return;
            if (hit.m_hitType != HitData.HitType.PlayerHit || hit.m_attacker.IsNone()) return;
            if (hit.m_attacker == victim.GetZDOID()) return;
            Player attacker = hit.GetAttacker() as Player;
            if (attacker != null && (FactionBots.IsBot(attacker) || Factions.Factions.AtWar(victim as Player, attacker))) return;

            _lastPlayerAttacker = hit.m_attacker;
            _lastPlayerAttackTime = Time.time;
        }

        /// <summary>
        /// Crédito do assassinato, no cliente do assassino (ou local ali mesmo).
        /// Matar um procurado rende recompensa em moedas; matar alguém limpo
        /// soma karma.
        /// </summary>
        private static void OnKillCredit(long sender, string victimName, float victimKarma, int victimFaction)
        {
            Player p = Player.m_localPlayer;
            Plugin.Log.LogInfo($"[Karma] credito de abate recebido: vitima {victimName} " +
                $"(karma {victimKarma:0}, faccao {victimFaction}), de {sender}.");
            if (p == null || !ModConfig.PvpEnabled.Value) return;

            // Abate de membro de outra facção não gera karma.
            int mine = Factions.Factions.Of(p);
            if (mine > 0 && victimFaction > 0 && mine != victimFaction)
            {
                Plugin.Log.LogInfo($"[Karma] {victimName} era da faccao inimiga: sem karma.");
                return;
            }

            if (victimKarma >= ModConfig.WantedThreshold.Value)
            {
                int bounty = Mathf.RoundToInt(victimKarma * ModConfig.BountyPerKarma.Value);
                if (bounty > 0)
                    Progression.KillXpNetwork.GiveGoldPublic(p, bounty,
                        $"Recompensa por {victimName}: {bounty} moedas");
                return;
            }

            Add(p, ModConfig.KarmaPerKill.Value);
            p.Message(MessageHud.MessageType.TopLeft,
                $"Assassinato de {victimName}: +{ModConfig.KarmaPerKill.Value:0} karma");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCharacterStats))]
    internal static class InventoryGui_UpdateCharacterStats_PvpPatch
    {
        /// <summary>
        /// Com PvP sempre ligado, mantém o toggle de PvP do inventário marcado
        /// e travado toda vez que o inventário repinta.
        /// </summary>
        private static void Prefix(InventoryGui __instance)
        {
            if (ModConfig.PvpAlwaysOn.Value && __instance.m_pvp != null && !__instance.m_pvp.isOn)
                __instance.m_pvp.SetIsOnWithoutNotify(true);
        }

        private static void Postfix(InventoryGui __instance)
        {
            if (ModConfig.PvpAlwaysOn.Value && __instance.m_pvp != null)
                __instance.m_pvp.interactable = false;
        }
    }

    /// <summary>Anota quem golpeou o jogador local, para atribuir a morte depois.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class Character_RPC_Damage_KarmaPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner())
                return;
            Karma.RecordPlayerHit(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class Player_OnDeath_KarmaPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner())
            {
                return;
            }
            Karma.OnPlayerDied(__instance);
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class Game_Start_KarmaPatch
    {
        private static void Postfix() => Karma.Register();
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
    internal static class Player_UpdateStats_KarmaPatch
    {
        private static void Postfix(Player __instance, float dt)
        {
            if (__instance == Player.m_localPlayer) Karma.Tick(__instance, dt);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    [HarmonyPriority(Priority.Low)]
    internal static class Player_GetHoverName_KarmaPatch
    {
        /// <summary>Marca o jogador procurado na própria etiqueta do nome.</summary>
        private static void Postfix(Player __instance, ref string __result)
        {
            if (!ModConfig.PvpEnabled.Value || !Karma.IsWanted(__instance)) return;
            __result = $"<color=#E04A3A>☠ {__result}</color>";
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
    internal static class StoreGui_Show_KarmaPatch
    {
        /// <summary>O mercador da cidade recusa negócio com procurado.</summary>
        private static bool Prefix(Trader trader)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Karma.IsWanted(p)) return true;
            if (!Merchant.MerchantSpawner.IsMerchant(trader)) return true;

            p.Message(MessageHud.MessageType.Center, "O mercador nao negocia com procurados.");
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class TeleportWorld_Teleport_KarmaPatch
    {
        /// <summary>Procurado não usa o portal da cidade para escapar da justiça.</summary>
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            if (player == null || !Karma.IsWanted(player)) return true;

            ZNetView nv = __instance.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null || !zdo.GetBool("mmo_city_portal", false)) return true;

            player.Message(MessageHud.MessageType.Center,
                "O portal da cidade rejeita procurados.");
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.IsPVPEnabled))]
    internal static class Player_IsPVPEnabled_AlwaysOnPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (!__result && ModConfig.PvpAlwaysOn.Value)
                __result = true;
        }
    }

    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
    internal static class EnemyHud_TestShow_StealthPatch
    {
        /// <summary>Agachado, outro jogador não mostra a barra de nome.</summary>
        private static void Postfix(Character c, ref bool __result)
        {
            if (!__result || !ModConfig.StealthHidesName.Value) return;
            if (c is Player cp && cp != Player.m_localPlayer && cp.IsCrouching())
                __result = false;
        }
    }
}
