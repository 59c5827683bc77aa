using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>Vertical vertex gradient on a text or image: each quad's top edge takes Top, its bottom edge
    /// Bottom, with alpha multiplied by the vertex's own. BaseMeshEffect so it stacks with any other effect.</summary>
    public sealed class TextGradient : BaseMeshEffect
    {
        public Color Top = Color.white;
        public Color Bottom = Color.white;

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var v = default(UIVertex);
            int count = vh.currentVertCount;
            for (int i = 0; i < count; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                // Assumes four vertices per quad, as text and image meshes produce.
                Color tint = (i % 4 < 2) ? Top : Bottom; // quad order: 0,1 top edge — 2,3 bottom edge
                Color32 old = v.color;
                // RGB is replaced, while alpha multiplies the vertex's existing alpha, so fades on
                // the graphic still apply.
                v.color = new Color(tint.r, tint.g, tint.b, tint.a * (old.a / 255f));
                vh.SetUIVertex(v, i);
            }
        }
    }
}
