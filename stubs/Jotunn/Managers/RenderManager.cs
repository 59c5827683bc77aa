// Stand-in for Jotunn's RenderManager (renders a prefab to an icon sprite). No renderer here: no icon.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        private static RenderManager _instance;
        public static RenderManager Instance => _instance ??= new RenderManager();

        /// <summary>The rotation of an isometric item icon.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        /// <summary>An icon of the prefab; null, as there is no renderer (callers keep their icon).</summary>
        public Sprite Render(GameObject target, Quaternion rotation) => null;
    }
}
