using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Authored quarterstaff poles (CasterWeapons): the "quarterstaff" set of ItemModels, keyed by
    /// the staff's prefab. Null when a staff has none, and it keeps the built pole.
    /// </summary>
    public static class QuarterstaffModels
    {
        public const string Set = "quarterstaff";

        /// <summary>The staff's pole mesh, or null.</summary>
        public static Mesh Get(string prefab) => ItemModels.MeshOf(Set, prefab);

        /// <summary>The pole's material: <paramref name="original"/> wearing the pole's texture (or as it is), null without a pole.</summary>
        public static Material Material(string prefab, Material original) => ItemModels.MaterialOf(Set, prefab, original);
    }
}
