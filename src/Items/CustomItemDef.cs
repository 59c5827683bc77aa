using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Items
{
    /// <summary>
    /// Definição de um item customizado lido da config: prefab, nome, descrição, item de origem,
    /// ícone, efeito e quantidade, além de pilha máxima, peso, preço e se é consumido ao usar.
    /// </summary>
    internal sealed class CustomItemDef
    {
        /// <summary>
        /// Amount has no default and starts at 0 unless the config sets it.
        /// </summary>
        public string Prefab, Name, Description, Source, IconFrom, Effect; public float Amount;
        /// <summary>
        /// Defaults used when the config entry leaves these fields out.
        /// </summary>
        public int    MaxStack = 10; public float Weight = 0.3f; public int Price = 50; public bool Consumed = true;
    }
}
