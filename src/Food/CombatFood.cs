/*
 * Turns the combat-meal config text into a table of definitions keyed by prefab name, and formats
 * those definitions for item tooltips and status descriptions. Tabela is the single entry point to
 * the table and parses again only when the config string changes, so Eh and both De overloads
 * always see the current config. De for an inventory item looks it up by its drop prefab name, or
 * otherwise matches its shared data against the ObjectDB prefabs of every table entry, caching
 * that map. The presentation helpers map a rarity to a colour and display name and an effect to a
 * signed text line, and Descricao joins them into one block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Food
{
    // Comida de combate: cada item da tabela da config da um status de
    // combate ao ser comido — dano, defesa e utilidade. Valores em % por raridade,
    // tudo em uma config.
    internal sealed class DefComida
    {
        /// <summary>
        /// Key of the entry, taken from the text before '=', trimmed; parsing never stores an empty
        /// one.
        /// </summary>
        public string Prefab;
        /// <summary>
        /// Free text from between '=' and '|'; only the presentation helpers interpret it, and
        /// unknown values fall back to defaults.
        /// </summary>
        public string Raridade;
        /// <summary>
        /// Values are percentages as written in the config; if an entry lists the same effect
        /// twice, the later value wins.
        /// </summary>
        public readonly Dictionary<Efeito, float> Efeitos = new Dictionary<Efeito, float>();
        /// <summary>
        /// Missing effects read as 0, which Prototipo turns into a neutral fraction of 0.
        /// </summary>
        public float Valor(Efeito e) { float f; return Efeitos.TryGetValue(e, out f) ? f : 0f; }
    }
    internal static class CombatFood
    {
        /// <summary>
        /// Replaced wholesale on each reparse, so a new reference means a new table; De(ItemData)
        /// relies on that to detect changes.
        /// </summary>
        private static Dictionary<string, DefComida> _tabela = new Dictionary<string, DefComida>(StringComparer.Ordinal);
        /// <summary>
        /// Starts null, so the first Tabela read always parses, even when the config text is empty.
        /// </summary>
        private static string _lido;
        // SharedData -> definicao, reconstruido a cada troca da tabela/do ObjectDB.
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, DefComida> _porShared = new Dictionary<ItemDrop.ItemData.SharedData, DefComida>();
        /// <summary>
        /// Table and ObjectDB that _porShared was built from; either reference changing forces a
        /// rebuild.
        /// </summary>
        private static object _porSharedDe;
        private static ObjectDB _porSharedDb;

        /// <summary>
        /// Read from the config on every call, so toggling it takes effect immediately.
        /// </summary>
        public static bool Ligado { get { return ModConfig.CombatFoodEnabled.Value; } }

        /// <summary>Tabela parseada; so' re-parseia quando o texto da config muda.</summary>
        public static Dictionary<string, DefComida> Tabela
        {
            get
            {
                var texto = ModConfig.CombatFoodTable.Value ?? "";
                // Ordinal comparison of the whole string: any edit, even whitespace, triggers a
                // full reparse with warnings logged.
                if (!string.Equals(texto, _lido))
                {
                    _tabela = Le(texto, true);
                    _lido = texto;
                }
                return _tabela;
            }
        }

        /// <summary>Formato: `prefab=Raridade|Efeito:valor,Efeito:valor;...` (efeito e' o enum).</summary>
        internal static Dictionary<string, DefComida> Le(string texto, bool loga)
        {
            var tab = new Dictionary<string, DefComida>(StringComparer.Ordinal);
            // Example: "Foo=Raro|DanoFisico:10,RD:5" gives prefab "Foo", rarity "Raro" and effects
            // DanoFisico 10 and RD 5.
            foreach (var bloco in (texto ?? "").Split(';'))
            {
                var b = bloco.Trim();
                if (b.Length == 0) continue;
                var eq = b.IndexOf('=');
                var bar = b.IndexOf('|');
                // eq <= 0 rejects a missing '=' or an empty prefab; bar < eq rejects a missing '|'
                // (IndexOf gives -1) or a '|' placed before the '='.
                if (eq <= 0 || bar < eq)
                {
                    if (loga) Plugin.Log.LogWarning("[Comida] entrada invalida na config (esperado prefab=Raridade|Efeito:valor): '" + b + "'");
                    continue;
                }
                var d = new DefComida
                {
                    Prefab = b.Substring(0, eq).Trim(),
                    Raridade = b.Substring(eq + 1, bar - eq - 1).Trim()
                };
                foreach (var par in b.Substring(bar + 1).Split(','))
                {
                    var kv = par.Split(':');
                    Efeito e;
                    float v;
                    // Effect names ignore case, and Enum.TryParse also accepts numeric strings.
                    // Values use the invariant culture, so decimals need '.', since a ',' would
                    // split the pair.
                    if (kv.Length == 2 && Enum.TryParse(kv[0].Trim(), true, out e)
                        && float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        d.Efeitos[e] = v;
                    else if (par.Trim().Length > 0 && loga)
                        Plugin.Log.LogWarning("[Comida] efeito invalido em " + d.Prefab + ": '" + par.Trim() + "'");
                }
                // Entries without a prefab or without any valid effect are dropped without a
                // warning, and a repeated prefab overwrites the earlier entry.
                if (d.Prefab.Length > 0 && d.Efeitos.Count > 0)
                    tab[d.Prefab] = d;
            }
            return tab;
        }

        /// <summary>
        /// Both lookups go through Tabela, so they reparse first if the config changed.
        /// </summary>
        public static bool Eh(string prefab) { return !string.IsNullOrEmpty(prefab) && Tabela.ContainsKey(prefab); }
        public static DefComida De(string prefab) { DefComida d; return string.IsNullOrEmpty(prefab) || !Tabela.TryGetValue(prefab, out d) ? null : d; }

        /// <summary>Item real de comer: pelo nome do dropPrefab; sem ele, mapeia pelo m_shared contra os
        /// itens da tabela, cacheado e reconstruido so' quando a tabela ou o ObjectDB mudam.</summary>
        public static DefComida De(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // With a drop prefab, the name alone decides; an unknown name gives null with no
            // fallback to the shared-data map.
            if (item.m_dropPrefab != null) return De(item.m_dropPrefab.name);
            if (item.m_shared == null) return null;
            var tab = Tabela;
            if (!ReferenceEquals(_porSharedDe, tab) || !ReferenceEquals(_porSharedDb, ObjectDB.instance))
            {
                _porShared.Clear();
                _porSharedDe = tab;
                _porSharedDb = ObjectDB.instance;
                // With no ObjectDB, the map stays empty but _porSharedDb is recorded as null, so
                // it is rebuilt once an instance exists.
                if (ObjectDB.instance != null)
                    foreach (var kv in tab)
                    {
                        var prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                        // Prefabs missing from ObjectDB, or lacking an ItemDrop, are skipped, so
                        // items of those entries resolve only by drop prefab name.
                        var shared = prefab != null ? (prefab.GetComponent<ItemDrop>()?.m_itemData)?.m_shared : null;
                        if (shared != null) _porShared[shared] = kv.Value;
                    }
            }
            DefComida d;
            return _porShared.TryGetValue(item.m_shared, out d) ? d : null;
        }

        // ============================ Apresentação (tooltip / HUD do status) ============================

        public static string CorDaRaridade(string r)
        {
            // Trimmed and case-insensitive, with accented and unaccented spellings both accepted;
            // null or unknown rarities get the default colour.
            switch ((r ?? "").Trim().ToLowerInvariant())
            {
                case "raro": return "#4FA3FF";
                case "epico": case "épico": return "#B76CFF";
                case "lendario": case "lendário": return "#FF9F2E";
                case "lendario+": case "lendário+": return "#FF6A2E";
                case "mitico": case "mítico": return "#FF4F7A";
                default: return "#9AA0A6"; // comum
            }
        }

        public static string NomeDaRaridade(string r)
        {
            switch ((r ?? "").Trim().ToLowerInvariant())
            {
                case "raro": return "Raro";
                case "epico": case "épico": return "Épico";
                case "lendario": case "lendário": return "Lendário";
                case "lendario+": case "lendário+": return "Lendário+";
                case "mitico": case "mítico": return "Mítico";
                // Unknown rarities are shown as written, untrimmed; null becomes an empty string.
                default: return r ?? "";
            }
        }

        public static string Linha(Efeito e, float v)
        {
            var s = v >= 0f ? "+" : "−";
            // Magnitude only, with at most one decimal in the invariant culture: -12.34 becomes
            // "12.3", and the sign comes from s or from the case.
            var pct = Math.Abs(v).ToString("0.#", CultureInfo.InvariantCulture);
            switch (e)
            {
                case Efeito.DanoFisico: return s + pct + "% de dano físico";
                case Efeito.DanoMagico: return s + pct + "% de dano mágico";
                case Efeito.DanoFogo: return s + pct + "% de dano de fogo";
                case Efeito.DanoGeral: return s + pct + "% de todo dano";
                case Efeito.RegenVida: return s + pct + "% de regeneração de vida";
                case Efeito.RegenStamina: return s + pct + "% de regeneração de stamina";
                case Efeito.RegenEitr: return s + pct + "% de regeneração de eitr";
                case Efeito.VidaMax: return s + pct + "% de vida máxima";
                case Efeito.StaminaMax: return s + pct + "% de stamina máxima";
                case Efeito.EitrMax: return s + pct + "% de eitr máximo";
                case Efeito.Velocidade: return s + pct + "% de velocidade";
                // The cost effects are inverted: a positive value is shown as a reduction,
                // matching Prototipo, which treats positive as cheaper.
                case Efeito.CustoAtaque: return v >= 0f ? "−" + pct + "% de stamina por ataque" : "+" + pct + "% de stamina por ataque";
                case Efeito.CustoEitr: return v >= 0f ? "−" + pct + "% de eitr por ataque" : "+" + pct + "% de eitr por ataque";
                case Efeito.Atordoamento: return s + pct + "% de atordoamento";
                case Efeito.RD: return v >= 0f ? "−" + pct + "% de dano recebido" : "+" + pct + "% de dano recebido";
                // The resistance lines show a minus for positive values and a plus for negative ones.
                case Efeito.ResFogo: return v >= 0f ? "−" + pct + "% de dano de fogo recebido" : "+" + pct + "% de dano de fogo recebido";
                case Efeito.ResGelo: return v >= 0f ? "−" + pct + "% de dano de gelo recebido" : "+" + pct + "% de dano de gelo recebido";
                // Effects without a dedicated line show the enum name followed by the signed
                // percentage.
                default: return e + " " + s + pct + "%";
            }
        }

        /// <summary>Bloco multilinha (tooltip / descricao do status).</summary>
        public static string Descricao(DefComida d, bool comDuracao)
        {
            var sb = new StringBuilder();
            // Expects a non-null definition; effects are listed in the dictionary's enumeration
            // order.
            sb.Append("<color=" + CorDaRaridade(d.Raridade) + ">Refeição de combate · " + NomeDaRaridade(d.Raridade) + "</color>");
            foreach (var kv in d.Efeitos)
                sb.Append("\n<color=#8FD18F>" + Linha(kv.Key, kv.Value) + "</color>");
            // The minutes shown use the same floor of 1 as CombatFoodSystem.Duracao, so the
            // tooltip and the status agree.
            if (comDuracao)
                sb.AppendFormat("\n<color=#9AA0A6>Dura {0:0} min. Só uma refeição de combate por vez.</color>",
                    Math.Max(1f, ModConfig.CombatFoodMinutes.Value));
            return sb.ToString();
        }
    }
}
