using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Items
{
    /// <summary>
    /// Qualidade/durabilidade rolada para um drop: a pendência é enfileirada antes de o jogo
    /// instanciar o item e aplicada em <c>ItemDrop.Awake</c>, quando o item já existe.
    /// Casa pelo nome do prefab (primeira pendência do mesmo tipo, em ordem de chegada);
    /// pendências com mais de 240 s são descartadas.
    /// </summary>
    internal static class DropPending
    {
        private sealed class Pending
        {
            public string Prefab;
            public float  Durability; // fração 0..1
            public int    Quality;
            public float  Time;
        }
        private static readonly List<Pending>
            Queue = new List<Pending>();

        public static void Enqueue(string prefabName, float durabilityFraction, int quality)
        {
            Queue.Add(new Pending { Prefab = prefabName, Durability = durabilityFraction,
                                           Quality = quality, Time = Time.time });
        }

        /// <summary>
        /// Aplica a pendência do próximo drop deste prefab no <paramref name="drop"/> (Awake):
        /// qualidade (<c>m_quality</c>, limitada ao máximo do item mais os níveis extras da config)
        /// e durabilidade máxima × fração; se este jogador é o dono, grava os dados no ZDO.
        /// </summary>
        internal static void Apply(ItemDrop drop)
        {
            // Returns before pruning, so expired entries stay queued until some drop with item
            // data wakes.
            if (Queue.Count == 0 || drop?.m_itemData == null) return;
            var now = Time.time;
            // Descarta pendências órfãs (mais de 240 s na fila).
            Queue.RemoveAll(p => now - p.Time > 240f);
            // Removes "(Clone)" so the instance name matches the prefab name that was queued.
            var name = drop.gameObject.name.Replace("(Clone)", "");
            // Pendings for the same prefab are consumed first-in first-out, so same-type drops can
            // receive each other's rolls.
            var idx  = Queue.FindIndex(p => p.Prefab == name);
            if (idx < 0) return;
            var pendente = Queue[idx];
            Queue.RemoveAt(idx);
            var item = drop.m_itemData;
            // Quality 1 or less leaves the game's quality; otherwise the value is capped, e.g. max
            // 4 plus 2 extra levels caps a roll of 9 at 6.
            if (pendente.Quality > 1)
                item.m_quality = Mathf.Min(pendente.Quality,
                    item.m_shared.m_maxQuality + Mathf.Max(0, Config.ModConfig.ExtraQualityLevels.Value));
            // durabilidade cheia (>= 0,999) mantém a do jogo
            if (pendente.Durability < 0.999f && item.m_shared.m_useDurability)
                item.m_durability = Mathf.Max(1f, item.GetMaxDurability() * Mathf.Clamp01(pendente.Durability));
            // Only the owner writes to the ZDO; other clients apply the values locally only.
            if (drop.m_nview != null && drop.m_nview.IsValid() && drop.m_nview.IsOwner())
                drop.Save();
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class ItemDrop_Awake_DropPendingPatch
    {
        private static void Postfix(ItemDrop __instance) => DropPending.Apply(__instance);
    }
}
