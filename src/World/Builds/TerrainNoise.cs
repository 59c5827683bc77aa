using UnityEngine;

namespace ValheimMMO.World.Builds
{
    // The wall's wobble, pure: one low octave for the wall's own swells plus a
    // faint high frequency.
    public static class TerrainNoise
    {
        /// <summary>
        /// Noise stays within about -1..1, so the wobble stays within about ±0.18, over periods of
        /// 9 and 3.3.
        /// </summary>
        public static float Wobble(float x, float z)
            => Noise(x / 9f + 3.7f, z / 9f - 1.9f) * 0.14f
             + Noise(x / 3.3f, z / 3.3f + 5.2f) * 0.04f;

        static float Noise(float x, float z)
            => Octave(x, z) * 0.7f + Octave(x * 2.03f + 17.3f, z * 2.03f - 9.1f) * 0.3f;

        static float Octave(float x, float z)
        {
            int x0 = Mathf.FloorToInt(x), z0 = Mathf.FloorToInt(z);
            float fx = x - x0, fz = z - z0;
            // Smoothstep weights have zero slope at cell edges, so cells join without creases.
            float u = fx * fx * (3f - 2f * fx), v = fz * fz * (3f - 2f * fz);
            float a = Hash(x0, z0), b = Hash(x0 + 1, z0), c = Hash(x0, z0 + 1), d = Hash(x0 + 1, z0 + 1);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        // Integer hash with 32-bit wraparound and logical shifts.
        static float Hash(int x, int z)
        {
            int h = x * 374761393 + z * 668265263;
            // The uint casts make the shifts logical; overflow wraps in the default unchecked
            // context.
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // The low 24 bits over 8388607 span 0 to 2, so the result runs from -1 to just above
            // 1.
            return (float)(uint)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 8388607f - 1f;
        }
    }
}
