using System;
using System.Collections.Generic;
using ValheimMMO.Config;

namespace ValheimMMO.Merchant
{
    /// <summary>
    /// Lê a tabela de preços do mercador da config <c>MerchantPriceTable</c>:
    /// entradas <c>prefab=tier:ouro</c> separadas por vírgula, ponto-e-vírgula ou quebra de linha
    /// (linhas iniciadas por <c>#</c> são ignoradas). Cada prefab aparece uma vez, com tier (&gt; 0)
    /// e ouro (&gt; 0); repetições e entradas fora do formato são ignoradas com aviso no log.
    /// Prefab fora da tabela ⇒ <see cref="OuroDe"/> <c>= 0</c>.
    /// O parse é preguiçoso e refeito quando o valor do cfg muda.
    /// </summary>
    internal static class MerchantTable
    {
        internal struct Entrada { public string Prefab; public int Tier; public int Ouro; }

        private static List<Entrada> _tudo;       // cache do parse (tabela inteira)
        private static string _cru;               // cfg que originou o cache
        // Índice prefab → entrada da tabela. Volta vazio junto com _tudo (Invalidate).
        private static readonly Dictionary<string, Entrada> _porPrefab = new Dictionary<string, Entrada>(StringComparer.Ordinal);

        /// <summary>Descarta o cache para o próximo acesso refazer o parse a partir de ModConfig.MerchantPriceTable.</summary>
        internal static void Invalidate() { _tudo = null; _cru = null; _porPrefab.Clear(); }

        /// <summary>
        /// Reparses only when the cfg text differs from the one cached, so edits to
        /// MerchantPriceTable take effect on the next read without calling Invalidate.
        /// </summary>
        private static void Garante()
        {
            var cru = ModConfig.MerchantPriceTable.Value ?? "";
            // A null cfg value is treated as empty text, giving an empty table rather than a
            // crash.
            if (_tudo != null && cru == _cru) return;
            _cru = cru;
            _tudo = new List<Entrada>();
            // The index is rebuilt together with the list so both always describe the same cfg
            // text.
            _porPrefab.Clear();
            int total = 0, invalidas = 0;
            // separador: vírgula, ponto-e-vírgula ou quebra de linha
            foreach (var bruto in cru.Split(new[] { ',', ';', '\n', '\r' },
                                             StringSplitOptions.RemoveEmptyEntries))
            {
                var t = bruto.Trim();
                // Comment marks only count at the start of an entry; "a=1:2#x" fails the gold
                // parse and is counted as invalid instead.
                if (t.Length == 0 || t[0] == '#') continue; // em branco / comentário
                // Counts only non-blank, non-comment entries, so the warning's "x of y" ignores
                // comments.
                total++;
                int i = t.IndexOf('=');
                // Looks for the colon only after the equals sign; with no equals, i is -1 and the
                // search starts at 0, but i <= 0 then rejects it anyway.
                int j = t.IndexOf(':', i + 1);
                // Rejects a missing name ("=1:5"), a missing colon, or a colon before the equals.
                if (i <= 0 || j <= i) { invalidas++; continue; }
                var prefab = t.Substring(0, i).Trim();
                if (!int.TryParse(t.Substring(i + 1, j - i - 1).Trim(), out var tier)) { invalidas++; continue; }
                if (!int.TryParse(t.Substring(j + 1).Trim(), out var ouro)) { invalidas++; continue; }
                if (prefab.Length == 0 || tier <= 0 || ouro <= 0) { invalidas++; continue; }
                var entrada = new Entrada { Prefab = prefab, Tier = tier, Ouro = ouro };
                // The first occurrence wins; the later duplicate is skipped without counting as
                // invalid.
                if (_porPrefab.ContainsKey(prefab))
                {
                    Plugin.Log.LogWarning($"[Mercador] tabela: '{prefab}' aparece mais de uma vez; " +
                                          $"fica o tier {_porPrefab[prefab].Tier} e o segundo (tier {tier}) foi ignorado.");
                    continue;
                }
                _porPrefab[prefab] = entrada;
                _tudo.Add(entrada);
            }
            if (invalidas > 0)
                Plugin.Log.LogWarning($"[Mercador] tabela de precos: {invalidas} de {total} entrada(s) fora do formato " +
                                      "'prefab=tier:ouro' e foram ignoradas.");
            // The merchant count is the number of distinct tiers, e.g. tiers 1, 1, 3 give 2
            // merchants.
            Plugin.Log.LogInfo($"[Mercador] tabela de precos: {_tudo.Count} item(ns) em {ContaTiers()} mercador(es).");
        }

        private static int ContaTiers()
        {
            var conj = new HashSet<int>();
            foreach (var e in _tudo) conj.Add(e.Tier);
            return conj.Count;
        }

        /// <summary>Entradas da tabela com <paramref name="tier"/> — o que o mercador vende.
        /// Com o ObjectDB disponível, acrescenta os itens Dual (<c>AdagasCruzadas_&lt;base&gt;_Dual</c>)
        /// cujo prefab base está na tabela com o mesmo tier, pelo ouro do prefab base.
        /// Sem ObjectDB, devolve só o que a tabela declara.</summary>
        internal static List<Entrada> Do(int tier)
        {
            Garante();
            var r = new List<Entrada>();
            // Table entries come first, in cfg order, then the Dual variants in ObjectDB order.
            foreach (var t in _tudo)
            {
                if (t.Tier == tier) r.Add(t);
            }
            // Variantes Dual cujo prefab base é do mesmo tier.
            var db = ObjectDB.instance;
            if (db != null)
            {
                // A Dual prefab that is also listed in the table keeps only its own table entry,
                // as in EntradaDe.
                foreach (var item in db.m_items)
                {
                    if (item == null) continue;
                    if (_porPrefab.ContainsKey(item.name)) continue;
                    var nome = FacaBase(item.name);
                    if (nome.Length == 0) continue;
                    if (!_porPrefab.TryGetValue(nome, out var faca) || faca.Tier != tier) continue;
                    // The variant inherits the base's gold, e.g. base=2:100 makes
                    // AdagasCruzadas_base_Dual cost 100 on merchant 2.
                    r.Add(new Entrada { Prefab = item.name, Tier = tier, Ouro = faca.Ouro });
                }
            }
            return r;
        }

        /// <summary>Todos os itens da tabela (qualquer tier). Read-only; quem precisa de lista própria monta a partir disso.</summary>
        internal static List<Entrada> Todas() { Garante(); return _tudo; }

        // ---- Adagas Cruzadas Duais ----
        /// <summary>Prefixo dos prefabs das variantes Dual.</summary>
        private const string PrefixoFaca = "AdagasCruzadas_";

        /// <summary>Se o prefab é uma variante Dual ("AdagasCruzadas_&lt;base&gt;_Dual"),
        /// devolve o nome do prefab base; do contrário, "".</summary>
        internal static string FacaBase(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            const string sufixo = "_Dual";
            if (!prefab.StartsWith(PrefixoFaca, StringComparison.Ordinal)) return "";
            if (!prefab.EndsWith(sufixo, StringComparison.Ordinal)) return "";
            // Middle length left after removing prefix and suffix; "AdagasCruzadas__Dual" leaves 0
            // and yields "".
            var miolo = prefab.Length - PrefixoFaca.Length - sufixo.Length;
            return miolo <= 0 ? "" : prefab.Substring(PrefixoFaca.Length, miolo);
        }

        /// <summary>Linha da tabela do prefab; para uma variante Dual fora da tabela, a linha do
        /// prefab base com o nome da variante.</summary>
        internal static bool EntradaDe(string prefab, out Entrada e)
        {
            Garante();
            e = default;
            if (string.IsNullOrEmpty(prefab)) return false;
            // Achado direto no índice por prefab.
            if (_porPrefab.TryGetValue(prefab, out e)) return true;
            // Segunda rota: variante Dual → tier e ouro do prefab base, com o nome da variante.
            var faca = FacaBase(prefab);
            if (faca.Length > 0 && _porPrefab.TryGetValue(faca, out var porTabela))
            {
                e = new Entrada { Prefab = prefab, Tier = porTabela.Tier, Ouro = porTabela.Ouro };
                return true;
            }
            return false;
        }

        /// <summary>Ouro do prefab na tabela, ou 0 se ele não está.</summary>
        internal static int OuroDe(string prefab)
            => EntradaDe(prefab, out var e) ? e.Ouro : 0;
    }
}
