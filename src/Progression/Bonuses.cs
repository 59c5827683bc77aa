using System.Collections.Generic;
using HarmonyLib;
using ValheimMMO.Config;
using UnityEngine;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// Bônus que vêm da equipação de itens (armadura, armas e escudos). O MMO empresta
    /// parte da força do item para o jogador — isso é uma <b>propriedade do sistema</b>,
    /// não do item.
    ///
    /// São calculados on-the-fly a partir dos stats reais do item (qualidade inclusa),
    /// para que subir a arma ou a armadura suba os atributos automaticamente. Nenhum
    /// prefab é modificado.
    /// </summary>
    public static class ItemBonuses
    {
        /// <summary>Se o sistema está ligado na configuração.</summary>
        public static bool Enabled => ModConfig.ItemBonusesEnabled.Value;

        /// <summary>
        /// Bônus de um item equipado, por atributo (índice = Attr). Capacete, peitoral
        /// e calças dão o atributo de <see cref="ArmorAttribute"/>; capas dão
        /// Condicionamento; escudos dão Vitalidade; armas mágicas dão Espírito e as
        /// demais armas dão Resistência. Outros itens não compõem.
        /// </summary>
        public static int[] For(ItemDrop.ItemData item)
        {
            if (item != null)
                return For(item, item.m_quality, item.m_worldLevel);
            return new int[AttrInfo.Count];
        }

        /// <summary>
        /// Bônus de um item com a qualidade e o nível de mundo informados — usado
        /// pelo tooltip para mostrar o item na qualidade exibida.
        /// </summary>
        public static int[] For(ItemDrop.ItemData item, int quality, float worldLevel)
        {
            int[] result = new int[AttrInfo.Count];
            if (!Enabled || item?.m_shared == null) return result;

            ItemDrop.ItemData.SharedData s = item.m_shared;
            quality = Mathf.Max(1, quality);

            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                {
                    // A própria armadura do item, escalada pela qualidade, também empresta força.
                    float armor = item.GetArmor(quality, worldLevel);
                    Add(result, ArmorAttribute(s), armor * ModConfig.ArmorToAttribute.Value);
                    break;
                }
                case ItemDrop.ItemData.ItemType.Shoulder:
                {
                    // Capas entregam Condicionamento.
                    float armor = item.GetArmor(quality, worldLevel);
                    Add(result, Attr.Conditioning, armor * ModConfig.ArmorToAttribute.Value);
                    break;
                }
                case ItemDrop.ItemData.ItemType.Shield:
                {
                    // A qualidade que já escala o bloqueio também escala o bônus.
                    float block = item.GetBlockPower(quality, 0f);
                    Add(result, Attr.Vitality, block * ModConfig.BlockToAttribute.Value);
                    break;
                }
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                {
                    bool magic = s.m_skillType == Skills.SkillType.ElementalMagic ||
                                 s.m_skillType == Skills.SkillType.BloodMagic;
                    if (magic)
                    {
                        // Arma mágica: o poder vem da config (base + por qualidade), não do
                        // m_damages, e entrega Espírito.
                        float staff = ModConfig.MagicStaffBase.Value
                                    + ModConfig.MagicStaffPerQuality.Value * (quality - 1);
                        Add(result, Attr.Spirit, staff);
                    }
                    else
                    {
                        float dmgMod = s.m_skillType == Skills.SkillType.Bows || s.m_skillType == Skills.SkillType.Crossbows
                            ? ModConfig.RangedDamageToAttribute.Value
                            : ModConfig.MeleeDamageToAttribute.Value;
                        float damage = item.GetDamage(quality, worldLevel).GetTotalDamage();
                        Add(result, Attr.Endurance, damage * dmgMod);
                    }
                    break;
                }
            }

            return result;
        }

        private static void Add(int[] result, Attr attr, float value)
        {
            int v = Mathf.RoundToInt(value);
            if (v > 0) result[(int)attr] += v;
        }

        /// <summary>
        /// Atributo que um item de armadura entrega: robes mágicos (eitr regen) dão
        /// Espírito; armaduras pesadas (modificador de movimento até o limiar da
        /// config) dão Vitalidade; as demais, Resistência.
        /// </summary>
        public static Attr ArmorAttribute(ItemDrop.ItemData.SharedData shared)
        {
            if (shared.m_eitrRegenModifier > 0f) return Attr.Spirit;
            if (shared.m_movementModifier <= ModConfig.HeavyArmorMovementThreshold.Value) return Attr.Vitality;
            return Attr.Endurance;
        }

        /// <summary>Somatório dos bônus de todos os itens equipados de um personagem.</summary>
        public static int[] TotalEquipped(Humanoid humanoid)
        {
            int[] result = new int[AttrInfo.Count];
            if (!Enabled || humanoid == null) return result;

            Inventory inv = humanoid.GetInventory();
            if (inv == null) return result;

            foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
            {
                int[] part = For(item);
                for (int i = 0; i < result.Length; i++) result[i] += part[i];
            }
            return result;
        }

        /// <summary>Verdadeiro se algum bônus é diferente de zero.</summary>
        public static bool Any(int[] bonuses)
        {
            if (bonuses == null) return false;
            foreach (int b in bonuses) if (b != 0) return true;
            return false;
        }

        /// <summary>Descreve os bônus não-zero com sigla (VIT/RES/ESP), para tooltips.</summary>
        public static string Describe(int[] bonuses, bool shortNames = true)
        {
            var parts = new List<string>();
            for (int i = 0; i < bonuses.Length; i++)
            {
                if (bonuses[i] == 0) continue;
                Attr a = (Attr)i;
                parts.Add($"+{bonuses[i]} {(shortNames ? AttrInfo.Short(a) : AttrInfo.DisplayName(a))}");
            }
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Mostra, no tooltip de qualquer item equipável, quanto ele entrega em atributos.
    /// O patch é genérico (inventário, baú, loja, crafting): cobre tudo que abre o
    /// tooltip do item.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class ItemData_GetTooltip_Patch
    {
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel, ref string __result)
        {
            if (!ModConfig.ShowItemBonusTooltip.Value || !ItemBonuses.Enabled) return;

            int[] bonuses = ItemBonuses.For(item, qualityLevel, worldLevel);
            if (!ItemBonuses.Any(bonuses)) return;

            var sb = new System.Text.StringBuilder(__result);
            sb.Append("\n");
            for (int i = 0; i < bonuses.Length; i++)
            {
                if (bonuses[i] == 0) continue;
                Attr a = (Attr)i;
                sb.Append($"\n{AttrInfo.DisplayName(a)}: <color=orange>+{bonuses[i]}</color>");
            }
            __result = sb.ToString();
        }
    }

    /// <summary>
    /// Ao equipar ou desequipar, o jogador local reavalia vida, stamina, eitr e
    /// carry weight máximos.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class Humanoid_EquipItem_Patch
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (!__result) return;
            RefreshIfLocal(__instance);
        }

        internal static void RefreshIfLocal(Humanoid humanoid)
        {
            if (humanoid is Player player && player == Player.m_localPlayer)
                player.UpdateFood(0f, true); // reavalia maxHealth, maxStamina/Eitr e carry weight
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class Humanoid_UnequipItem_Patch
    {
        private static void Postfix(Humanoid __instance)
        {
            Humanoid_EquipItem_Patch.RefreshIfLocal(__instance);
        }
    }

    /// <summary>O carry weight maximo do jogador recebe o bônus de carga do progresso.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    internal static class Player_GetMaxCarryWeight_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            PlayerProgress prog = PlayerProgress.Get(__instance);
            if (prog == null) return;
            __result += prog.CarryBonusKg(__instance);
        }
    }
}
