/*
 * Draws a UI Graphic as a filled circle whose radius is half the rect's shorter side, built from a
 * centre vertex and a ring of rim vertices joined as a fan. SetUv changes which part of the
 * texture is mapped and marks the mesh for rebuilding.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.Map
{
    /// <summary>
    /// A filled disc drawn as a triangle fan, textured through <see cref="Uv"/>.
    /// </summary>
    public sealed class DiscMap : Graphic
    {
        public Texture Tex;

        const int Segments = 56;

        public override Texture mainTexture
        {
            get
            {
                if (Tex != null) return Tex;
                if (material != null && material.mainTexture != null) return material.mainTexture;
                return s_WhiteTexture;
            }
        }

        /// <summary>
        /// Which part of the texture the disc shows. The UVs change, the shape does not.
        /// </summary>
        public Rect Uv = new Rect(0, 0, 1, 1);

        public void SetUv(Rect uv)
        {
            // Near-equal rects return early, so repeated calls with the same Uv do not rebuild the
            // mesh.
            if (Mathf.Abs(uv.x - Uv.x) < 1e-7f && Mathf.Abs(uv.y - Uv.y) < 1e-7f
                && Mathf.Abs(uv.width - Uv.width) < 1e-7f && Mathf.Abs(uv.height - Uv.height) < 1e-7f) return;
            Uv = uv;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            Rect r = rectTransform.rect;
            Vector2 c = r.center;
            float rad = Mathf.Min(r.width, r.height) / 2f;

            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            v.position = c;
            v.uv0 = Uv.center;
            vh.AddVert(v);

            // Running to Segments gives 57 rim vertices, the last repeating the first, so the
            // final triangle closes without wrapping indices.
            for (int i = 0; i <= Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                v.position = c + dir * rad;
                // Rim UVs trace the ellipse inscribed in Uv.
                v.uv0 = new Vector2(Uv.center.x + dir.x * Uv.width * 0.5f, Uv.center.y + dir.y * Uv.height * 0.5f);
                vh.AddVert(v);
            }

            // Rim vertex i sits at index i, so triangle 56 uses indices 56 and 57.
            for (int i = 1; i <= Segments; i++)
                vh.AddTriangle(0, i + 1, i);
        }
    }
}
