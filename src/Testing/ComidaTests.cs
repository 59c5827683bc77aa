/*
 * Runs the combat-food test cases through MmoTest, registered by Registrar under the "comida"
 * group. Most cases act on the local player: they clear any meal with Limpa, apply meals through
 * CombatFoodSystem, and compare stats or damage against a baseline taken before eating. Each case
 * cleans up in a finally block, so the player's meal is removed even when an assertion throws.
 * Cases that read the food table, the merchant lists or the config parser need no player.
 */
using System.Collections;
using HarmonyLib;
using ValheimMMO.Food;
using ValheimMMO.Progression;

namespace ValheimMMO.Testing
{
    /// <summary>Testes da comida de combate.</summary>
    internal static class ComidaTests
    {
        private const string G = "comida";

        /// <summary>
        /// Every case is an IEnumerator, so MmoTest can step it across frames. Most cases here only
        /// use yield break.
        /// </summary>
        internal static void Registrar()
        {
            MmoTest.Registrar(G, "as 18 comidas existem no jogo", (MmoTest.Caso)ComidasExistem);
            MmoTest.Registrar(G, "fora do mercador: nao vende nem compra", (MmoTest.Caso)ForaDoMercador);
            MmoTest.Registrar(G, "uma refeicao por vez; comida simples nao mexe", (MmoTest.Caso)UmaPorVez);
            MmoTest.Registrar(G, "dano causado: fisico, fogo e magico", (MmoTest.Caso)DanoCausado);
            MmoTest.Registrar(G, "dano recebido: reducao e berserker", (MmoTest.Caso)DanoRecebido);
            MmoTest.Registrar(G, "maximos, stamina por ataque e eitr", (MmoTest.Caso)MaximosECustos);
            MmoTest.Registrar(G, "relog mantem, morte tira, corrida mitica mantem", (MmoTest.Caso)Persistencia);
            MmoTest.Registrar(G, "barriga cheia so aceita refeicao de combate", (MmoTest.Caso)BarrigaCheia);
            MmoTest.Registrar(G, "config invalida e ignorada", (MmoTest.Caso)ConfigInvalida);
            MmoTest.Registrar(G, "descricao mostra os efeitos: mochila e tela de receitas", (MmoTest.Caso)Descricao);
        }

        private static Player Eu { get { return Player.m_localPlayer; } }

        /// <summary>
        /// Builds a one-item stack from the ObjectDB prefab named by prefab, or returns null when
        /// the prefab or its ItemDrop is missing. The test edits the result of Clone(), not the
        /// prefab's own m_itemData, and sets m_dropPrefab so the item carries its prefab the way an
        /// item in the world would.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab)
        {
            var pref = ObjectDB.instance?.GetItemPrefab(prefab);
            var drop = pref != null ? pref.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            var data = drop.m_itemData.Clone();
            data.m_dropPrefab = pref;
            data.m_stack = 1;
            return data;
        }

        /// <summary>
        /// Clears both the active combat-food effect and the saved "mmo.comida" key, so the next
        /// case starts without a meal and the relog path has nothing left to restore.
        /// </summary>
        private static void Limpa(Player p)
        {
            CombatFoodSystem.Remove(p);
            p.m_customData.Remove("mmo.comida");
        }

        /// <summary>
        /// Counts the SE_ComidaCombate entries among the player's status effects. UmaPorVez uses it
        /// to check that a second meal replaced the first rather than stacking on it.
        /// </summary>
        private static int QuantasAtivas(Player p)
        {
            int n = 0;
            foreach (var e in ((Character)p).GetSEMan().GetStatusEffects())
                if (e is SE_ComidaCombate) n++;
            return n;
        }

        private static IEnumerator ComidasExistem() // 1
        {
            var tabela = CombatFood.Tabela;
            // The default table is expected to hold exactly 18 entries. Every key must also
            // resolve to an ObjectDB prefab, and missing ones are listed in the failure message.
            MmoTest.Igual(18, tabela.Count, "18 comidas na tabela padrao");
            var faltando = new System.Collections.Generic.List<string>();
            foreach (var par in tabela)
                if (ObjectDB.instance.GetItemPrefab(par.Key) == null) faltando.Add(par.Key);
            MmoTest.Ok(faltando.Count == 0,
                faltando.Count == 0 ? "todos os prefabs existem" : "prefabs inexistentes: " + string.Join(", ", faltando));
            yield break;
        }

        private static IEnumerator ForaDoMercador() // 2
        {
            var tabela = CombatFood.Tabela;
            // Checks merchant tiers 1 through 8 with a second argument of 0f. Any stock entry
            // whose prefab name is a key of the food table counts as a meal on sale.
            for (int tier = 1; tier <= 8; tier++)
            {
                var vende = new System.Collections.Generic.List<string>();
                foreach (var item in Merchant.MerchantItems.ListFor(tier, 0f))
                    if (item?.m_prefab != null && tabela.ContainsKey(item.m_prefab.gameObject.name))
                        vende.Add(item.m_prefab.gameObject.name);
                MmoTest.Ok(vende.Count == 0, vende.Count == 0
                    ? "tier " + tier + ": nenhuma refeicao a venda"
                    : "tier " + tier + " vende: " + string.Join(", ", vende));
            }
            // nem o CanSell da Vender aceita uma refeicao, em qualquer tier
            foreach (var par in tabela)
            {
                var data = Item(par.Key);
                // A meal the Vender tab would accept records its own failure here. The summary
                // line below is recorded as passing unconditionally, so it only marks the end of
                // the loop.
                if (data != null && Merchant.MerchantSellUI.CanSell(data))
                    MmoTest.Ok(false, par.Key + " aparece na aba Vender");
            }
            MmoTest.Ok(true, "nenhuma refeicao na aba Vender");

            // Acts as a control: plain cooked meat must still be sellable, so the exclusion cannot
            // pass just because CanSell rejects everything.
            var simples = Item("CookedMeat");
            MmoTest.Ok(simples != null && Merchant.MerchantSellUI.CanSell(simples),
                "carne assada (comida simples) continua vendavel");
            yield break;
        }

        private static IEnumerator UmaPorVez() // 3
        {
            var p = Eu;
            // Fails and stops before the try block when there is no local player, so Limpa is
            // never called on null.
            if (p == null) { MmoTest.Ok(false, "personagem ativo"); yield break; }
            Limpa(p);
            try
            {
                CombatFoodSystem.AoComer(p, Item("LoxPie"));
                MmoTest.Igual("LoxPie", CombatFoodSystem.Ativo(p)?.m_comida, "torta de Lox aplicada");

                CombatFoodSystem.AoComer(p, Item("PiquantPie"));
                MmoTest.Igual("PiquantPie", CombatFoodSystem.Ativo(p)?.m_comida, "torta picante substituiu");
                MmoTest.Igual(1, QuantasAtivas(p), "so uma refeicao ativa");

                // Eating plain food must leave the combat meal untouched: the active meal is still
                // PiquantPie afterwards.
                CombatFoodSystem.AoComer(p, Item("CookedMeat"));
                MmoTest.Igual("PiquantPie", CombatFoodSystem.Ativo(p)?.m_comida,
                    "comida simples nao mexeu");

                var se = CombatFoodSystem.Ativo(p);
                // 1800 s is 30 minutes. The 1 s tolerance allows for time that passes between
                // eating and the check.
                MmoTest.Perto(1800f, se != null ? se.m_ttl : 0f, 1f, "dura 30 minutos");
                MmoTest.Ok(se != null && se.m_icon != null, "status com o icone da comida");
            }
            finally { Limpa(p); }
        }

        /// <summary>
        /// Builds a hit with only slash and fire damage set, so each case can track those two types
        /// on their own.
        /// </summary>
        private static HitData Golpe(float corte, float fogo)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = corte;
            hit.m_damage.m_fire = fogo;
            return hit;
        }

        private static IEnumerator DanoCausado() // 4
        {
            var p = Eu;
            if (p == null) { MmoTest.Ok(false, "personagem ativo"); yield break; }
            Limpa(p);
            try
            {
                // This baseline is taken with no meal active, so status effects already on the
                // player are counted into corte0 and fogo0. The meal checks then compare only the
                // relative change.
                var semMexer = Golpe(100f, 100f);
                ((Character)p).GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref semMexer);
                float corte0 = semMexer.m_damage.m_slash, fogo0 = semMexer.m_damage.m_fire;

                CombatFoodSystem.AoComer(p, Item("LoxPie"));
                var lox = Golpe(100f, 100f);
                ((Character)p).GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref lox);
                // With 100 slash the expected value is corte0 × 1.05. Fire must stay at fogo0, so
                // the Lox bonus must not spill into elemental damage.
                MmoTest.Perto(corte0 * 1.05f, lox.m_damage.m_slash, 0.01f, "torta de Lox: +5% no corte");
                MmoTest.Perto(fogo0, lox.m_damage.m_fire, 0.01f, "torta de Lox: fogo igual");

                CombatFoodSystem.AoComer(p, Item("Eyescream"));
                var magia = Golpe(0f, 100f);
                ((Character)p).GetSEMan().ModifyAttack(Skills.SkillType.ElementalMagic, ref magia);
                // The fire-only hit uses the ElementalMagic skill and expects fogo0 × 1.10. The
                // sword hit afterwards must stay at corte0, so the bonus depends on the skill
                // type, not on the damage type.
                MmoTest.Perto(fogo0 * 1.10f, magia.m_damage.m_fire, 0.01f, "sorvetolho: +10% no ataque de magia");
                var semMagia = Golpe(100f, 0f);
                ((Character)p).GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref semMagia);
                MmoTest.Perto(corte0, semMagia.m_damage.m_slash, 0.01f, "sorvetolho: espada igual");

                CombatFoodSystem.AoComer(p, Item("MisthareSupreme"));
                var atord = Golpe(100f, 0f);
                // The stagger multiplier is set to 1 first, so the expected 1.10 is an absolute
                // value rather than a ratio.
                atord.m_staggerMultiplier = 1f;
                ((Character)p).GetSEMan().ModifyAttack(Skills.SkillType.Swords, ref atord);
                MmoTest.Perto(1.10f, atord.m_staggerMultiplier, 0.001f, "lebre suprema: +10% de atordoamento");
            }
            finally { Limpa(p); }
        }

        private static IEnumerator DanoRecebido() // 5
        {
            var p = Eu;
            if (p == null) { MmoTest.Ok(false, "personagem ativo"); yield break; }
            Limpa(p);
            try
            {
                var semMexer = Golpe(100f, 100f);
                ((Character)p).GetSEMan().OnDamaged(semMexer, null);
                float corte0 = semMexer.m_damage.m_slash;

                CombatFoodSystem.AoComer(p, Item("MashedMeat"));
                var dano = Golpe(100f, 0f);
                ((Character)p).GetSEMan().OnDamaged(dano, null);
                // Mashed meat expects corte0 × 0.85. Piquant pie below expects corte0 × 1.05, a
                // penalty on damage taken.
                MmoTest.Perto(corte0 * 0.85f, dano.m_damage.m_slash, 0.01f, "pure de carne: recebe 15% a menos");

                CombatFoodSystem.AoComer(p, Item("PiquantPie"));
                var picante = Golpe(100f, 0f);
                ((Character)p).GetSEMan().OnDamaged(picante, null);
                MmoTest.Perto(corte0 * 1.05f, picante.m_damage.m_slash, 0.01f, "torta picante: recebe 5% a mais");

                CombatFoodSystem.AoComer(p, Item("ScorchingMedley"));
                var fogo = Golpe(0f, 100f);
                ((Character)p).GetSEMan().OnDamaged(fogo, null);
                // The expected value is absolute: 100 fire × 0.85 = 85, then 85 × 0.95 = 80.75.
                // This only holds if nothing else on the player changes incoming fire damage.
                MmoTest.Perto(80.75f, fogo.m_damage.m_fire, 0.01f,
                    "mistura escaldante: fogo -15% e depois -5%");
            }
            finally { Limpa(p); }
        }

        private static IEnumerator MaximosECustos() // 6
        {
            var p = Eu;
            var prog = PlayerProgress.Get(p);
            if (p == null || prog == null) { MmoTest.Ok(false, "personagem ativo"); yield break; }
            Limpa(p);
            try
            {
                // Reads health, stamina and eitr from the progression formula before the meal, to
                // compare against after eating.
                prog.ComputeStats(p, out var h0, out var s0, out var e0);

                CombatFoodSystem.AoComer(p, Item("MashedMeat"));
                prog.ComputeStats(p, out var h1, out var s1, out var e1);
                MmoTest.Perto(h0 * 1.10f, h1, 0.05f, "pure de carne: +10% de vida maxima");
                // Checks that the player's actual max health follows the computed value within
                // 0.5, not just the formula.
                MmoTest.Perto(h1, ((Character)p).GetMaxHealth(), 0.5f,
                    "a vida maxima do personagem acompanha");

                Limpa(p);
                prog.ComputeStats(p, out var h2, out var s2, out var e2);
                MmoTest.Perto(h0, h2, 0.05f, "sem refeicao a vida maxima volta");

                CombatFoodSystem.AoComer(p, Item("WolfMeatSkewer"));
                float stamina = 100f;
                ((Character)p).GetSEMan().ModifyAttackStaminaUsage(100f, ref stamina, true);
                MmoTest.Perto(95f, stamina, 0.01f, "espetinho: 5% menos stamina por ataque");

                var cajado = Item("StaffFireball");
                // The staff's eitr cost is read before and after eating the aspic. It must be
                // above zero and then fall to 90% of that value.
                float eitr0 = cajado.m_shared.m_attack.GetAttackEitr(p, cajado);
                CombatFoodSystem.AoComer(p, Item("SeekerAspic"));
                float eitr1 = cajado.m_shared.m_attack.GetAttackEitr(p, cajado);
                MmoTest.Ok(eitr0 > 0f, "cajado gasta eitr (" + eitr0.ToString("0.0") + ")");
                MmoTest.Perto(eitr0 * 0.9f, eitr1, 0.01f, "geleia de buscador: 10% menos eitr");
            }
            finally { Limpa(p); p.UpdateFood(0f, true); }
        }

        private static IEnumerator Persistencia() // 7
        {
            var p = Eu;
            if (p == null) { MmoTest.Ok(false, "personagem ativo"); yield break; }
            Limpa(p);
            try
            {
                const float passado = 600f;
                // Applies the meal as if 600 s had already passed. The relog check later expects
                // m_time to come back near that value.
                MmoTest.Ok(CombatFoodSystem.Aplica(p, CombatFood.De("LoxPie"), passado) != null,
                    "refeicao aplicada com 10 min passados");

                var pkg = new ZPackage();
                p.Save(pkg);
                // The saved value must start with the prefab name and a '|'. It is kept in valor
                // so the relog and death steps can write it back.
                MmoTest.Ok(p.m_customData.TryGetValue("mmo.comida", out var valor)
                    && valor.StartsWith("LoxPie|"), "gravado no personagem (" + valor + ")");

                // relog: o estado e relido do personagem
                CombatFoodSystem.Remove(p);
                // The key is written back after Remove, so Restaura reads exactly what Save
                // produced, whatever Remove did to it.
                p.m_customData["mmo.comida"] = valor;
                CombatFoodSystem.Restaura(p);
                var depois = CombatFoodSystem.Ativo(p);
                MmoTest.Igual("LoxPie", depois?.m_comida, "relog: refeicao restaurada");
                MmoTest.Perto(passado, depois != null ? depois.m_time : 0f, 2f,
                    "relog: com o tempo que ja tinha passado");

                // morte: chave apagada antes do restore
                CombatFoodSystem.AoMorrer(p);
                MmoTest.Ok(!p.m_customData.ContainsKey("mmo.comida"), "morte: chave apagada");
                // Writes the old value back after death, so the next check proves death blocks the
                // restore even when the key is present again.
                p.m_customData["mmo.comida"] = valor;   // simula a copia que escapou
                CombatFoodSystem.Remove(p);
                CombatFoodSystem.Restaura(p);
                MmoTest.Ok(CombatFoodSystem.Ativo(p) == null, "morte: nao volta nem com o perfil antigo");

                // corrida mitica
                var morteType = AccessTools.TypeByName("MayheimMiticas.Corridas.Morte");
                // The optional Miticas type and its static SemLapide field are found by
                // reflection. If either is missing, the case ends with a note, and the finally
                // block still runs Limpa.
                var flag = morteType != null ? AccessTools.Field(morteType, "SemLapide") : null;
                if (flag == null)
                {
                    MmoTest.Nota("Miticas ausente: caso da corrida mitica pulado.");
                    yield break;
                }
                CombatFoodSystem.Aplica(p, CombatFood.De("LoxPie"), 60f);
                // The static flag's old value is saved and put back in a finally block, so an
                // exception in AoMorrer cannot leave the flag set for other code.
                bool antes = (bool)flag.GetValue(null);
                flag.SetValue(null, true);
                try { CombatFoodSystem.AoMorrer(p); }
                finally { flag.SetValue(null, antes); }
                MmoTest.Ok(p.m_customData.ContainsKey("mmo.comida"),
                    "corrida mitica: chave mantida na morte");
                CombatFoodSystem.Remove(p);
                CombatFoodSystem.Restaura(p);
                MmoTest.Igual("LoxPie", CombatFoodSystem.Ativo(p)?.m_comida,
                    "corrida mitica: refeicao volta ao renascer");
            }
            finally { Limpa(p); }
        }

        private static IEnumerator BarrigaCheia() // 8
        {
            var p = Eu;
            var prog = PlayerProgress.Get(p);
            if (p == null || prog == null) { MmoTest.Ok(false, "personagem ativo"); yield break; }
            // Satiety is saved and restored in finally, because the case forces it to
            // HungerSystem.Max.
            float fome = prog.Satiety;
            try
            {
                prog.Satiety = Hunger.HungerSystem.Max;
                MmoTest.Ok(Hunger.HungerSystem.CanEatNow(p, Item("LoxPie"), false),
                    "cheio: refeicao de combate pode");
                MmoTest.Ok(!Hunger.HungerSystem.CanEatNow(p, Item("CookedMeat"), false),
                    "cheio: comida simples nao pode");
            }
            finally { prog.Satiety = fome; }
            yield break;
        }

        private static IEnumerator ConfigInvalida() // 9
        {
            // Entries are separated by ';', each written as name=rarity|effect:value with effects
            // separated by commas. The test expects four entries to be dropped: Foo for its
            // unknown effect, Bar for having no '=', and Baz for its non-numeric value, while only
            // DanoFisico:5 survives from LoxPie.
            var tabela = CombatFood.Le(
                "Foo=Raro|Inexistente:5;Bar;Baz=Raro|DanoFisico:x;LoxPie=Raro|DanoFisico:5,Nada:3", false);
            MmoTest.Igual(1, tabela.Count, "so a entrada valida ficou");
            MmoTest.Ok(tabela.TryGetValue("LoxPie", out var lox) && lox.Efeitos.Count == 1
                && UnityEngine.Mathf.Approximately(lox.Valor(Efeito.DanoFisico), 5f),
                "torta de Lox com o efeito valido");
            yield break;
        }

        private static IEnumerator Descricao() // 10
        {
            // o item-modelo da tabela de receitas nao tem prefab e vem como dados brutos
            var modelo = ObjectDB.instance.GetItemPrefab("Salad").GetComponent<ItemDrop>().m_itemData;
            // The recipe-screen template may have no drop prefab, so the check below clears it on
            // purpose. CombatFood.De must then still recognise the item as Salad from its data.
            MmoTest.Ok(modelo.m_dropPrefab == null || modelo.m_dropPrefab.name == "Salad",
                "item-modelo da receita");
            var bruto = modelo.Clone();
            bruto.m_dropPrefab = null;
            MmoTest.Igual("Salad", CombatFood.De(bruto)?.Prefab,
                "reconhecida sem m_dropPrefab");
            // The third argument is true for the recipe-screen tooltip and false for the inventory
            // tooltip below. Both must show the combat-meal label and the effect text.
            var texto = ItemDrop.ItemData.GetTooltip(bruto, 1, true, 0f, -1, false);
            MmoTest.Ok(texto.Contains("Refeição de combate") && texto.Contains("velocidade"),
                "tela de receitas mostra raridade e efeitos");

            var lox = Item("LoxPie");
            var mochila = ItemDrop.ItemData.GetTooltip(lox, 1, false, 0f, -1, false);
            MmoTest.Ok(mochila.Contains("Refeição de combate") && mochila.Contains("dano físico"),
                "mochila mostra raridade e efeitos");
            MmoTest.Ok(CombatFood.De(Item("CookedMeat")) == null, "comida simples sem refeicao");
            yield break;
        }
    }
}
