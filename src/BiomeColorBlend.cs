/*
 * Turns the current BiomeLayout into smooth per-point biome weights and colours. Grid computes one
 * weight vector per layout cell, with components for owners 0 to 3 (plains, snow, swamp, volcano),
 * and caches it until the layout object changes or Reset clears it. Weights interpolates that grid
 * bilinearly at a world point. Grass mixes biome grass colours with the given native grass by
 * those weights. Surface builds a rock/ground overlay colour whose alpha grows with how much of
 * the point is not plains.
 */
using UnityEngine;

namespace MuckReforged
{
    // Smooth (plains, snow, swamp, volcano) weights over the current biome layout, and the colours blended from them.
    internal static class BiomeColorBlend
    {
        const int Radius = 3;
        static readonly Vector4 Plains = new Vector4(1f, 0f, 0f, 0f);
        static readonly Color SnowGrass = new Color(.80f, .88f, .90f), SwampGrass = new Color(.30f, .42f, .18f), VolcanoGrass = new Color(.36f, .28f, .20f);
        static readonly Color SnowGround = new Color(.88f, .93f, .97f), SnowRock = new Color(.62f, .68f, .74f);
        static readonly Color MossGround = new Color(.27f, .36f, .16f), MossRock = new Color(.26f, .28f, .22f);
        static readonly Color BasaltGround = new Color(.24f, .20f, .18f), BasaltRock = new Color(.15f, .13f, .13f);
        static BiomeLayout cachedLayout;
        static Vector4[] cached;

        internal static Vector4 Weights(Vector3 point)
        {
            BiomeLayout layout = BiomeExpansion.Layout;
            // Points with no layout, non-finite coordinates, or height at or below water + 0.6 are
            // pure plains. Writing the test as !(y > …) also sends a NaN y to plains.
            if (layout == null || !(point.y > layout.Water + .6f) || !BiomeLayout.Finite(point.x) || !BiomeLayout.Finite(point.z)) return Plains;
            float gx = (point.x - layout.MinX) / layout.StepX, gz = (point.z - layout.MinZ) / layout.StepZ;
            // Half a cell of margin is allowed around the grid; points beyond it are plains.
            if (gx < -.5f || gz < -.5f || gx > layout.Width - .5f || gz > layout.Depth - .5f) return Plains;
            Vector4[] grid = Grid(layout);
            gx = Mathf.Clamp(gx, 0f, layout.Width - 1f); gz = Mathf.Clamp(gz, 0f, layout.Depth - 1f);
            // Capping x at Width-2 and z at Depth-2 keeps i+1 and i+Width+1 inside the array. At
            // the last column tx becomes 1, so the right neighbour counts fully. For example,
            // Width 10 and gx 9 give x=8, tx=1. This needs Width and Depth of at least 2.
            int x = Mathf.Min((int)gx, layout.Width - 2), z = Mathf.Min((int)gz, layout.Depth - 2), i = z * layout.Width + x;
            float tx = gx - x, tz = gz - z;
            Vector4 low = Lerp(grid[i], grid[i + 1], tx), high = Lerp(grid[i + layout.Width], grid[i + layout.Width + 1], tx);
            return Lerp(low, high, tz);
        }

        internal static Color Grass(Vector3 point, Color nativeGrass)
        {
            Vector4 w = Weights(point);
            // Each grid vector sums to 1 and interpolation keeps that, so the colour is a weighted
            // average. Only the alpha is copied back from the native grass.
            Color color = nativeGrass * w.x + SnowGrass * w.y + SwampGrass * w.z + VolcanoGrass * w.w;
            color.a = nativeGrass.a;
            return color;
        }

        // The alpha is the overlay opacity over the native terrain: none on pure plains.
        internal static Color Surface(Vector3 point, Color grass, float normalY, float variation)
        {
            Vector4 w = Weights(point);
            float biome = w.y + w.z + w.w;
            // Near-pure plains returns the grass colour with zero alpha, so no overlay shows.
            if (w.x > .999f || biome <= 0f) return new Color(grass.r, grass.g, grass.b, 0f);
            // normalY at or below 0.55 gives rock and 0.9 or more gives ground; for example, 0.725
            // gives flat = 0.5.
            float flat = Mathf.Clamp01((normalY - .55f) / .35f);
            // Dividing by biome rescales the non-plains weights to sum to 1, so a partial plains
            // share fades the overlay through alpha rather than darkening it. variation scales the
            // brightness.
            Color color = (Color.Lerp(SnowRock, SnowGround, flat) * w.y + Color.Lerp(MossRock, MossGround, flat) * w.z
                + Color.Lerp(BasaltRock, BasaltGround, flat) * w.w) * (variation / biome);
            // A biome share of about 0.87 or more is fully opaque; a share of 0.4 gives alpha
            // 0.46.
            color.a = Mathf.Clamp01(biome * 1.15f);
            return color;
        }

        internal static void Reset()
        {
            cachedLayout = null;
            cached = null;
        }

        static Vector4 Lerp(Vector4 a, Vector4 b, float t) { return a + (b - a) * t; }

        // Per-cell weights: a tent-filtered average of the owning biomes within three cells.
        static Vector4[] Grid(BiomeLayout layout)
        {
            // The cache matches by reference, so any new layout object is rebuilt.
            if (cachedLayout == layout && cached != null) return cached;
            int width = layout.Width, depth = layout.Depth;
            Vector4[] grid = new Vector4[width * depth];
            float[] sum = new float[4];
            for (int z = 0; z < depth; z++) for (int x = 0; x < width; x++)
            {
                sum[0] = sum[1] = sum[2] = sum[3] = 0f;
                float total = 0f;
                for (int dz = -Radius; dz <= Radius; dz++) for (int dx = -Radius; dx <= Radius; dx++)
                {
                    int nx = x + dx, nz = z + dz;
                    if (nx < 0 || nz < 0 || nx >= width || nz >= depth) continue;
                    // Tent weight: the centre cell gets 4×4 = 16, a cell one step away on one axis
                    // gets 3×4 = 12, and a corner three steps away on both axes gets 1.
                    float weight = (Radius + 1 - Mathf.Abs(dx)) * (Radius + 1 - Mathf.Abs(dz));
                    sum[layout.Owners[nz * width + nx]] += weight;
                    total += weight;
                }
                // Near the edges only in-grid neighbours count. total is never zero because the
                // centre cell is always included.
                grid[z * width + x] = new Vector4(sum[0] / total, sum[1] / total, sum[2] / total, sum[3] / total);
            }
            cachedLayout = layout;
            cached = grid;
            return grid;
        }
    }
}
