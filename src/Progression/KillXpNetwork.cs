using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Progression
{
    // XP por abate, com distribuicao para quem ENCOSTOU no mob (sem depender de adjacencia:
    // funciona no arrasto do mobile).
    // Dono do inimigo: registra quem acertou cada inimigo (Character.RPC_Damage) e, ao morrer,
    // manda o XP via RPC routed (Everybody) com a lista dos ZDOIDs que acertaram.
    // Cada cliente premia so' os jogadores locais que estao na lista.
    internal static class KillXpNetwork
    {
        private const string RpcName = "ValheimMMO_KillXp";

        // Quem encostou em cada inimigo nesta sessao (apaga ao processar o abate).
        private static readonly ConditionalWeakTable<Character, HashSet<ZDOID>> Contributors
            = new ConditionalWeakTable<Character, HashSet<ZDOID>>();

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnKillXp);
            Plugin.Log.LogInfo("RPC de XP registrado.");
        }

        // Registra o jogador que causou dano ao inimigo.
        internal static void RecordHit(Character victim, HitData hit)
        {
            if (victim == null || hit == null) return;
            // Players (PvP) NAO geram XP; bots de faccao contam como inimigos.
            if (victim.IsPlayer() && !ValheimMMO.Factions.FactionBots.IsBot(victim)) return;
            if (hit.m_attacker.IsNone()) return; // sem atacante, sem premiação
            var attacker = hit.GetAttacker();
            if (!(attacker is Player)) return; // só dano de jogador
            if (hit.GetTotalDamage() <= 0f) return;
            Contributors.GetOrCreateValue(victim).Add(hit.m_attacker);
        }

        // Inimigo morreu: envia o XP a todos.
        internal static void BroadcastKill(Character victim)
        {
            if (victim == null || ZRoutedRpc.instance == null) return;
            bool hasContrib = Contributors.TryGetValue(victim, out var set) && set.Count > 0;

            // Sem a exigencia de dano proprio, quem estiver perto tambem recebe.
            bool allowNearby = !ValheimMMO.Config.ModConfig.XpRequiresOwnDamage.Value;
            if (!hasContrib && !allowNearby) { Contributors.Remove(victim); return; }

            long xp = LevelCurve.XpForKill(victim);
            // Taxa global de XP.
            xp = (long)(xp * ValheimMMO.Config.ModConfig.XpGlobalRate.Value);
            if (xp <= 0L) { Contributors.Remove(victim); return; }

            var pkg = new ZPackage();
            pkg.Write(xp);
            pkg.Write(victim.m_name ?? "");
            pkg.Write(victim.transform.position);
            pkg.Write(allowNearby); // modo "quem esta perto tambem recebe" — checado na distribuicao
            pkg.Write(hasContrib ? set.Count : 0);
            if (hasContrib)
                foreach (var zdoid in set) pkg.Write(zdoid);

            // Prefab sem "(Clone)", id do boss de dungeon, ouro (chefe mundial/cacada),
            // dungeon do boss e tipo do abate.
            pkg.Write(victim.gameObject.name.Replace("(Clone)", ""));
            pkg.Write(Dungeons.DungeonBosses.IsDungeonBoss(victim, out var dBossTier) ? dBossTier.Id : 0);
            bool isW = Dungeons.WorldBoss.IsWorldBoss(victim, out var wbDef);
            bool isHunt = Hunts.HuntSystem.IsHunt(victim, out int huntTier);
            pkg.Write(isW ? Dungeons.WorldBoss.GoldFor(wbDef) : (isHunt ? Hunts.HuntSystem.GoldFor(huntTier) : 0));
            pkg.Write(dBossTier != null ? victim.m_nview.GetZDO().GetZDOID("mmo_dboss_dungeon") : ZDOID.None);
            pkg.Write(dBossTier != null ? 1 : (isW ? 2 : (isHunt ? 3 : 0))); // 1=dboss, 2=wboss, 3=hunt

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, pkg);
            Contributors.Remove(victim);
        }

        private static void OnKillXp(long sender, ZPackage pkg)
        {
            var local = Player.m_localPlayer;
            if (local == null || pkg == null) return;

            long xp = pkg.ReadLong();
            string victimName = pkg.ReadString();
            Vector3 victimPos = pkg.ReadVector3();
            bool allowNearby = pkg.ReadBool();
            int n = pkg.ReadInt();

            var me = local.GetZDOID();
            bool contributor = false;
            var contrib = new List<ZDOID>(n);
            for (int i = 0; i < n; i++)
            {
                var zdoid = pkg.ReadZDOID();
                contrib.Add(zdoid);
                if (zdoid == me) contributor = true;
            }

            // Campos opcionais no fim do pacote: pacotes antigos sem eles caem como None/0.
            string bossPrefab = pkg.ReadString();
            int dungeonBossId = pkg.ReadInt();
            int gold = pkg.ReadInt();
            ZDOID bossDungeonTid = pkg.GetPos() < pkg.Size() ? pkg.ReadZDOID() : ZDOID.None;
            int bossKind = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0; // 0 none, 1 dboss, 2 wboss, 3 hunt

            float radius = Mathf.Max(1f, ModConfig.XpNearbyRadius.Value);
            bool nearby = Vector3.Distance(local.transform.position, victimPos) <= radius;
            // Sem exigencia de dano: quem estiver perto conta como contribuidor.
            if (!contributor && allowNearby) contributor = nearby;
            // Grupo (Social.Group): membro perto recebe uma fracao do XP se alguem do grupo acertou.
            if (!contributor && nearby && ValheimMMO.Config.ModConfig.GroupEnabled.Value
                && ValheimMMO.Social.Group.AnyMemberAmong(contrib))
            {
                contributor = true;
                xp = (long)(xp * Mathf.Clamp(ValheimMMO.Config.ModConfig.GroupXpShare.Value, 0.05f, 2f));
            }
            if (!contributor) return;
            if (dungeonBossId > 0 && !bossDungeonTid.IsNone())
            {
                // Trava de loot do boss de dungeon por jogador.
                if (Dungeons.DungeonLoot.IsLocked(local, bossDungeonTid))
                {
                    local.Message(MessageHud.MessageType.Center, "Voce ja derrotou o boss desta dungeon hoje (sem XP nem recompensa).");
                    return;
                }
                Dungeons.DungeonLoot.Lock(local, bossDungeonTid);
            }
            // Cacada: multiplicador de XP.
            if (bossKind == 3) xp = (long)(xp * Mathf.Max(1f, ValheimMMO.Config.ModConfig.HuntXpMultiplier.Value));
            Award(local, xp, victimName);
            // Quest de matar: 100% client-side (o estado da quest esta no cliente do jogador).
            Quests.QuestSystem.OnKill(bossPrefab, dungeonBossId);
            Titles.Add("kills");
            // Abate por tipo (customdata) — base dos titulos "Matador de Trolls"/"Flagelo dos
            // Draugr". Chave = prefab do abatido
            // (ex.: "kills_Troll", "kills_Draugr", "kills_Draugr_Elite", "kills_Draugr_Ranged").
            if (!string.IsNullOrEmpty(bossPrefab)) Titles.Add("kills_" + bossPrefab);
            if (bossKind == 1) Titles.Add("dbosses");
            else if (bossKind == 2) Titles.Add("wbosses");
            else if (bossKind == 3) Titles.Add("hunts");
            // Ouro de chefe mundial/cacada.
            if (gold > 0) GiveGold(local, gold, null);
            Pvp.Karma.OnMonsterKill(Mathf.Pow(Mathf.Max(1f, xp / Mathf.Max(0.1f, ModConfig.XpKillFactor.Value * ModConfig.XpGlobalRate.Value)), 4f / 3f), dungeonBossId > 0 || gold > 0);
        }

        public static void GiveGoldPublic(Player player, int amount, string message)
        {
            GiveGold(player, amount, message);
        }

        // Adiciona no inventario (dropa no chao se nao couber) e avisa o total.
        private static void GiveGold(Player player, int amount, string message = null)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
            if (prefab == null) return;
            var inv = player.GetInventory();
            int maxStack = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            int remaining = amount;
            while (remaining > 0)
            {
                int stack = Mathf.Min(maxStack, remaining);
                var added = inv.AddItem(prefab.gameObject.name, stack, prefab.m_itemData.m_quality, prefab.m_itemData.m_variant, 0L, "");
                if (added == null)
                {
                    CharacterDrop.DropItems(new List<KeyValuePair<GameObject, int>>
                    {
                        new KeyValuePair<GameObject, int>(prefab.gameObject, remaining)
                    }, player.transform.position + Vector3.up, 0.3f, false);
                    break;
                }
                remaining -= stack;
            }
            player.Message(MessageHud.MessageType.Center,
                message ?? ("Recompensa do chefe mundial: " + amount + " moedas"));
        }

        internal static void Award(Player player, long xp, string victimName)
        {
            var state = PlayerProgress.Get(player);
            if (state == null || xp <= 0L) return;

            int oldLevel = state.Level;
            int gained = state.AddXp(xp, player); // pontos ficam PENDENTES (precisa ativar no Painel)
            string suffix = string.IsNullOrEmpty(victimName) ? "" : "  (" + Localization.instance.Localize(victimName) + ")";

            if (gained > 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    "Level " + state.Level + "!  +" + (gained * ModConfig.PointsPerLevel.Value) + " pontos");
                Plugin.Log.LogInfo("Level up: " + oldLevel + " -> " + state.Level + " (" + state + ")");
            }
            else if (ModConfig.ShowXpGainMessages.Value)
            {
                player.Message(MessageHud.MessageType.TopLeft, "+" + xp + " XP" + suffix);
            }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_RegisterRpcPatch
    {
        private static void Postfix() { KillXpNetwork.Register(); }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_TrackPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            KillXpNetwork.RecordHit(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class Character_OnDeath_XpPatch
    {
        private static void Prefix(Character __instance)
        {
            // Players NAO geram XP.
            if (__instance == null || (__instance.IsPlayer() && !ValheimMMO.Factions.FactionBots.IsBot(__instance))) return;
            // So o dono envia.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            KillXpNetwork.BroadcastKill(__instance);
        }
    }
}
