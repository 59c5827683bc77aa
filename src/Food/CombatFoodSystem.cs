/*
 * Manages the combat-meal status effect on the local player: one status prototype is built per
 * definition, applied when food is eaten, and its elapsed time is saved in the player's customData
 * under Chave as "prefab|seconds". On spawn Restaura reapplies the saved meal with its elapsed
 * time, unless it expired or was lost on death. AoMorrer runs before that respawn and either
 * stores the meal or clears it and sets _perdeuNaMorte, which the next Restaura consumes. Aplica
 * removes any existing meal before adding, and then saves and refreshes the maximum stats.
 * HungerSystem reads PodeComerCheio so a combat meal can be eaten at full satiety.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Food
{
    // Aplica, grava e restaura a refeicao de combate ativa do personagem local.
    internal static class CombatFoodSystem
    {
        /// <summary>
        /// Key in Player.m_customData; its value is the prefab name, '|', and the elapsed whole
        /// seconds.
        /// </summary>
        internal const string Chave = "mmo.comida";
        /// <summary>
        /// Category assigned to every meal status this class builds.
        /// </summary>
        private const string Categoria = "mmo_comida";
        /// <summary>
        /// One status instance per prefab, reused across applications until the config text
        /// changes.
        /// </summary>
        private static readonly Dictionary<string, SE_ComidaCombate> _prototipos = new Dictionary<string, SE_ComidaCombate>(StringComparer.Ordinal);
        private static string _tabelaDosPrototipos;
        /// <summary>
        /// Set by AoMorrer when an active meal was lost; the next Restaura clears the saved key and
        /// resets it.
        /// </summary>
        private static bool _perdeuNaMorte;
        /// <summary>
        /// The reflection lookup runs only once per session, even if the type is not found.
        /// </summary>
        private static bool _procurou;
        private static FieldInfo _semLapide;

        /// <summary>
        /// Returns the first combat meal among the status effects, or null without a player or
        /// SEMan.
        /// </summary>
        public static SE_ComidaCombate Ativo(Player p)
        {
            var seman = p != null ? p.GetSEMan() : null;
            if (seman == null) return null;
            foreach (var se in seman.GetStatusEffects())
                if (se is SE_ComidaCombate c) return c;
            return null;
        }

        /// <summary>
        /// In seconds with a floor of one minute: 30 gives 1800 and 0 gives 60.
        /// </summary>
        private static float Duracao { get { return Mathf.Max(1f, ModConfig.CombatFoodMinutes.Value) * 60f; } }

        /// <summary>Status cacheado por prefab; o cache e' descartado quando o texto da tabela muda.</summary>
        internal static SE_ComidaCombate Prototipo(DefComida d)
        {
            // Converts the config percentage to a fraction: 10 becomes 0.1.
            float F(Efeito e) { return d.Valor(e) / 100f; }

            var texto = ModConfig.CombatFoodTable.Value ?? "";
            // Compared against the raw config text, so an edit discards every prototype and
            // rebuilds them with the new values.
            if (!string.Equals(texto, _tabelaDosPrototipos))
            {
                _prototipos.Clear();
                _tabelaDosPrototipos = texto;
            }
            SE_ComidaCombate c;
            if (_prototipos.TryGetValue(d.Prefab, out c) && c != null)
            {
                // A cached prototype gets its duration refreshed, so changing only the minutes
                // setting needs no rebuild.
                c.m_ttl = Duracao;
                return c;
            }

            var se = ScriptableObject.CreateInstance<SE_ComidaCombate>();
            var item = ObjectDB.instance?.GetItemPrefab(d.Prefab)?.GetComponent<ItemDrop>()?.m_itemData;
            // Falls back to the prefab name when the item or localization is unavailable.
            var nome = item != null && Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : d.Prefab;
            se.name = "MMO_Comida_" + d.Prefab;
            se.m_name = "Refeição: " + nome;
            se.m_tooltip = CombatFood.Descricao(d, false);
            se.m_icon = item != null && item.m_shared.m_icons != null && item.m_shared.m_icons.Length != 0 ? item.m_shared.m_icons[0] : null;
            se.m_category = Categoria;
            se.m_ttl = Duracao;
            se.m_comida = d.Prefab;
            // The regen values are multipliers around 1, while the speed value and the custom
            // fields are additive fractions.
            se.m_healthRegenMultiplier = 1f + F(Efeito.RegenVida);
            se.m_staminaRegenMultiplier = 1f + F(Efeito.RegenStamina);
            se.m_eitrRegenMultiplier = 1f + F(Efeito.RegenEitr);
            se.m_speedModifier = F(Efeito.Velocidade);
            // Negated so a positive CustoAtaque lowers the stamina cost, matching the tooltip
            // line.
            se.m_attackStaminaUseModifier = -F(Efeito.CustoAtaque);
            se.m_danoFisico = F(Efeito.DanoFisico);
            se.m_danoMagico = F(Efeito.DanoMagico);
            se.m_danoFogo = F(Efeito.DanoFogo);
            se.m_danoGeral = F(Efeito.DanoGeral);
            se.m_atordoamento = F(Efeito.Atordoamento);
            se.m_rd = F(Efeito.RD);
            se.m_resFogo = F(Efeito.ResFogo);
            se.m_resGelo = F(Efeito.ResGelo);
            se.m_custoEitr = F(Efeito.CustoEitr);
            se.m_vidaMax = F(Efeito.VidaMax);
            se.m_staminaMax = F(Efeito.StaminaMax);
            se.m_eitrMax = F(Efeito.EitrMax);
            _prototipos[d.Prefab] = se;
            return se;
        }

        public static SE_ComidaCombate Aplica(Player p, DefComida d, float passado)
        {
            var seman = p?.GetSEMan();
            if (seman == null || d == null) return null;
            Remove(p);
            var s = seman.AddStatusEffect(Prototipo(d), true, 0, 0f) as SE_ComidaCombate;
            if (s != null && passado > 0f)
                s.m_time = Mathf.Clamp(passado, 0f, s.m_ttl - 1f);
            // Saves immediately so a crash or reload keeps the new meal, then recomputes the
            // maximum stats it scales.
            Grava(p);
            AtualizaMaximos(p);
            return s;
        }

        public static void Remove(Player p)
        {
            var seman = p?.GetSEMan();
            if (seman == null) return;
            // Matches are gathered first so the status list is not changed while it is being
            // enumerated.
            var remover = new List<StatusEffect>();
            foreach (var se in seman.GetStatusEffects())
                if (se is SE_ComidaCombate) remover.Add(se);
            foreach (var se in remover)
                seman.RemoveStatusEffect(se, true);
            if (remover.Count > 0) AtualizaMaximos(p);
        }

        private static void AtualizaMaximos(Player p)
        {
            // A forced food update with zero time recomputes the maximum health, stamina and eitr;
            // it runs only for the local player.
            if (p != null && p == Player.m_localPlayer) p.UpdateFood(0f, true);
        }

        public static bool PodeComerCheio(ItemDrop.ItemData item)
        {
            return CombatFood.Ligado && CombatFood.De(item) != null;
        }

        public static void AoComer(Player p, ItemDrop.ItemData item)
        {
            if (!CombatFood.Ligado || p == null || p != Player.m_localPlayer) return;
            var d = CombatFood.De(item);
            if (d == null) return;
            var anterior = Ativo(p);
            var s = Aplica(p, d, 0f);
            if (s == null) return;
            // The suffix appears only when a different meal was active; eating the same one just
            // renews its duration.
            var troca = anterior != null && anterior.m_comida != d.Prefab ? " (substituiu a anterior)" : "";
            p.Message(MessageHud.MessageType.TopLeft, string.Format("{0}: {1} min{2}", s.m_name, Mathf.RoundToInt(s.m_ttl / 60f), troca), 0, s.m_icon);
        }

        public static void AplicaMaximos(Player p, ref float hp, ref float stamina, ref float eitr)
        {
            if (p == null || !CombatFood.Ligado) return;
            var s = Ativo(p);
            if (s == null) return;
            // Scales the caller's values: 100 HP with m_vidaMax 0.1 becomes 110.
            hp *= 1f + s.m_vidaMax;
            stamina *= 1f + s.m_staminaMax;
            eitr *= 1f + s.m_eitrMax;
        }

        public static void Grava(Player p)
        {
            // Skipped for a dead player, so it never clears or overwrites what AoMorrer stored for
            // the respawn.
            if (p == null || p.m_customData == null || p.IsDead()) return;
            var s = Ativo(p);
            if (s != null)
            {
                p.m_customData[Chave] = s.m_comida + "|" + s.m_time.ToString("0", CultureInfo.InvariantCulture);
                return;
            }
            p.m_customData.Remove(Chave);
        }

        public static void Restaura(Player p)
        {
            if (!CombatFood.Ligado || p == null || p != Player.m_localPlayer || p.m_customData == null) return;
            if (_perdeuNaMorte)
            {
                _perdeuNaMorte = false;
                p.m_customData.Remove(Chave);
                return;
            }
            string valor;
            if (!p.m_customData.TryGetValue(Chave, out valor) || string.IsNullOrEmpty(valor)) return;
            var partes = valor.Split('|');
            // Split always yields at least one element, so partes[0] exists; unknown prefabs give
            // null and the key is removed.
            var d = CombatFood.De(partes[0]);
            float lido;
            // A missing or unreadable time counts as 0, restoring the full duration.
            var passado = partes.Length > 1 && float.TryParse(partes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lido) ? lido : 0f;
            // Saves with one second or less remaining are discarded: with 1800 s, a stored 1799 is
            // dropped.
            if (d == null || passado >= Duracao - 1f)
            {
                p.m_customData.Remove(Chave);
                return;
            }
            Aplica(p, d, passado);
            Plugin.Log.LogInfo(string.Format("[Comida] refeicao restaurada: {0}, {1:0.0} min restantes.", d.Prefab, (Duracao - passado) / 60f));
        }

        /// <summary>Na morte a refeicao se perde, salvo com CombatFoodLostOnDeath desligado ou na corrida mitica,
        /// quando fica gravada para o respawn.</summary>
        public static void AoMorrer(Player p)
        {
            if (p == null || p.m_customData == null) return;
            var s = Ativo(p);
            var corrida = NaCorridaMitica();
            // The meal is kept only when one is active and either the special run is on or losing
            // on death is disabled.
            if (s != null && (corrida || !ModConfig.CombatFoodLostOnDeath.Value))
            {
                _perdeuNaMorte = false;
                p.m_customData[Chave] = s.m_comida + "|" + s.m_time.ToString("0", CultureInfo.InvariantCulture);
                if (corrida)
                    Plugin.Log.LogInfo("[Comida] morte na corrida mitica: refeicao " + s.m_comida + " mantida.");
                return;
            }
            p.m_customData.Remove(Chave);
            // The flag is raised only when there was a meal to lose.
            _perdeuNaMorte = s != null;
        }

        internal static bool NaCorridaMitica()
        {
            if (!_procurou)
            {
                _procurou = true;
                var tipo = AccessTools.TypeByName("FenvelorMiticas.Corridas.Morte");
                _semLapide = tipo != null ? AccessTools.Field(tipo, "SemLapide") : null;
            }
            try
            {
                // The field is read as a static bool; a missing field gives false, and any read or
                // cast exception is caught and also gives false.
                return _semLapide != null && (bool)_semLapide.GetValue(null);
            }
            catch
            {
                return false;
            }
        }
    }
}
