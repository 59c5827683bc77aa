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
                Color tint = IsTopEdge(vh, i, v.position.y) ? Top : Bottom; // upper half of the quad is the top edge
                Color32 old = v.color;
                // RGB is replaced, while alpha multiplies the vertex's existing alpha, so fades on
                // the graphic still apply.
                v.color = new Color(tint.r, tint.g, tint.b, tint.a * (old.a / 255f));
                vh.SetUIVertex(v, i);
            }
        }

        private static bool IsTopEdge(VertexHelper vh, int i, float y)
        {
            var q = default(UIVertex);
            int start = i - i % 4;
            int end = Mathf.Min(start + 4, vh.currentVertCount);
            float min = float.MaxValue, max = float.MinValue;
            for (int j = start; j < end; j++)
            {
                vh.PopulateUIVertex(ref q, j);
                min = Mathf.Min(min, q.position.y);
                max = Mathf.Max(max, q.position.y);
            }
            return y >= (min + max) * 0.5f;
        }
    }
}
