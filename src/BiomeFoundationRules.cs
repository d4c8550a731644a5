/*
 * Computes where a rotated shelter footprint sits on terrain. WorldXZ turns local footprint
 * offsets into world coordinates, FloorTop lifts the floor above the highest ground sample, and
 * ContentsY picks the height for placed contents.
 */
using System;

namespace MuckReforged
{
    internal static class BiomeFoundationRules
    {
        internal const float HalfWidth = 6f;
        internal const float MinZ = -6f;
        internal const float MaxZ = 8f;
        internal const float DeckThickness = 0.3f;
        internal const float GroundClearance = 0.75f;

        /// <summary>
        /// Samples the ground at every whole-unit point of the local footprint, 13 lateral by 15
        /// deep (195 samples), matching HalfWidth, MinZ and MaxZ. It fails on any non-finite
        /// height. If the highest sample is 2, the floor top is 2.75.
        /// </summary>
        internal static float FloorTop(float centerX, float centerZ, float yaw, Func<float, float, float> ground)
        {
            if (ground == null) throw new ArgumentNullException("ground");
            float highest = float.NegativeInfinity;
            for (int depth = -6; depth <= 8; depth++)
            {
                for (int lateral = -6; lateral <= 6; lateral++)
                {
                    float x;
                    float z;
                    WorldXZ(centerX, centerZ, yaw, lateral, depth, out x, out z);
                    float value = ground(x, z);
                    if (!BiomeLayout.Finite(value)) throw new InvalidOperationException("Shelter foundation has no finite terrain backing.");
                    highest = Math.Max(highest, value);
                }
            }
            return highest + GroundClearance;
        }

        /// <summary>
        /// Rotates the local offset by yaw degrees about the centre. At yaw 90, cos is 0 and sin is
        /// 1, so local (0, 8) lands at (centerX + 8, centerZ).
        /// </summary>
        internal static void WorldXZ(float centerX, float centerZ, float yaw, float x, float z, out float worldX, out float worldZ)
        {
            double radians = yaw * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            worldX = centerX + (float)(x * cos + z * sin);
            worldZ = centerZ + (float)(z * cos - x * sin);
        }

        /// <summary>
        /// Type 0 rests on the floor and anything else on the ground, both raised 0.1; for example
        /// ContentsY(0, 1, 2.75) gives 2.85.
        /// </summary>
        internal static float ContentsY(int type, float groundY, float floorY)
        {
            return (type == 0 ? floorY : groundY) + 0.1f;
        }
    }
}
