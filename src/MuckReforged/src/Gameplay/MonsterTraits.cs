/*
 * Holds a fixed table of fifteen monster abilities and answers whether a point falls inside one
 * ability's area. Get picks a trait by biome and role from consecutive blocks of five. Contains
 * takes a point as an offset from the ability's origin, plus a facing direction and a pulse index,
 * and tests it against the trait's shape. Traits have only readonly fields and are never changed
 * after construction.
 */
using System;

namespace MuckReforged
{
    internal sealed class MonsterTrait
    {
        internal readonly int Id;
        internal readonly string Title;
        internal readonly string TextureNote;
        internal readonly MonsterTraitEffect Effect;
        internal readonly MonsterTraitShape Shape;
        internal readonly float Radius;
        internal readonly float Windup;
        internal readonly float Cooldown;
        internal readonly float Interval;
        internal readonly float Slow;
        internal readonly float Duration;
        internal readonly float Rush;
        internal readonly int Pulses;
        internal readonly int Damage;
        internal readonly bool Targeted;
        internal readonly MonsterTraitMovement Movement;

        internal MonsterTrait(int id, string title, string texture,
            MonsterTraitEffect effect, MonsterTraitShape shape, float radius,
            float windup, float cooldown, bool targeted = false, int pulses = 1,
            float interval = 1f, float slow = 1f, float duration = 0f, int damage = 0,
            MonsterTraitMovement movement = MonsterTraitMovement.None,
            float rush = 1f)
        {
            Id = id;
            Title = title;
            TextureNote = texture;
            Effect = effect;
            Shape = shape;
            Radius = radius;
            Windup = windup;
            Cooldown = cooldown;
            Targeted = targeted;
            Pulses = pulses;
            Interval = interval;
            Slow = slow;
            Duration = duration;
            Damage = damage;
            Movement = movement;
            Rush = rush;
        }

        /// <summary>
        /// Seconds from the start of the windup until the last pulse, plus a fixed tail of 0.45.
        /// For example, Lingering snow squall: 2 + (3 − 1) × 1 + 0.45 = 4.45.
        /// </summary>
        internal float Lifetime => Windup + (Pulses - 1) * Interval + 0.45f;
    }

    internal static class BiomeMonsterTraits
    {
        /// <summary>
        /// Entries are grouped five per biome, in role order, because Get indexes them by position
        /// rather than by Id. Positional arguments after cooldown follow the constructor's order:
        /// targeted, pulses, interval, slow, duration, damage.
        /// </summary>
        private static readonly MonsterTrait[] All =
        {
            new MonsterTrait(1, "Rime pack howl", "Frost-matted fur", MonsterTraitEffect.PackHaste, MonsterTraitShape.Circle, 8f, 1.6f, 16f, slow: 1f, duration: 4f),
            new MonsterTrait(2, "Ice mark", "Chalk-white frost smears", MonsterTraitEffect.Slow, MonsterTraitShape.Circle, 2.5f, 1.5f, 13f, true, 1, 1f, 0.75f, 2f),
            new MonsterTrait(3, "Frontal icebreaker", "Frost crust on exposed stone", MonsterTraitEffect.Slow, MonsterTraitShape.Cone, 5.5f, 2.2f, 17f, slow: 0.6f, duration: 2.5f),
            new MonsterTrait(4, "Snowbound lunge", "Swept wind-scuff streaks", MonsterTraitEffect.Slow, MonsterTraitShape.Circle, 2.8f, 1.3f, 13f, true, 1, 1f, 0.8f, 1.5f, movement: MonsterTraitMovement.Advance, rush: 1.5f),
            new MonsterTrait(5, "Lingering snow squall", "Snow freckles and frost bands", MonsterTraitEffect.Slow, MonsterTraitShape.Circle, 5f, 2f, 20f, true, 3, 1f, 0.8f, 1.15f),
            new MonsterTrait(6, "Mire howl", "Mud-splashed fur with lichen", MonsterTraitEffect.Slow, MonsterTraitShape.Circle, 4f, 1.5f, 14f, slow: 0.7f, duration: 2f),
            new MonsterTrait(7, "Venom mark", "Ochre wart spots and green mottling", MonsterTraitEffect.Poison, MonsterTraitShape.Circle, 2.5f, 1.6f, 15f, true, 1, 1f, 1f, 3.1f, 4),
            new MonsterTrait(8, "Moss-covered brute", "Moss patches on native stone", MonsterTraitEffect.None, MonsterTraitShape.Circle, 0f, 0f, 0f),
            new MonsterTrait(9, "Mudskitter retreat", "Silt smears and muddy bands", MonsterTraitEffect.Slow, MonsterTraitShape.Circle, 3f, 1.3f, 14f, slow: 0.65f, duration: 2f, movement: MonsterTraitMovement.Retreat, rush: 1.45f),
            new MonsterTrait(10, "Spore cloud", "Fungal speckles and lichen pocks", MonsterTraitEffect.Poison, MonsterTraitShape.Circle, 4.5f, 2f, 20f, true, 3, 1f, 1f, 2.1f, 3),
            new MonsterTrait(11, "Cinder hunt", "Singed fur and pale ash dust", MonsterTraitEffect.Burn, MonsterTraitShape.Lane, 1.5f, 1.5f, 14f, false, 1, 1f, 1f, 1.8f, 3, movement: MonsterTraitMovement.Advance, rush: 1.4f),
            new MonsterTrait(12, "Ash snare", "Ash-gray smears and soot freckles", MonsterTraitEffect.Slow, MonsterTraitShape.Circle, 2.8f, 1.6f, 15f, true, 1, 1f, 0.85f, 3f),
            new MonsterTrait(13, "Vent slam", "Ash-scuffed basalt and heat stains", MonsterTraitEffect.Blast, MonsterTraitShape.Circle, 3.5f, 2.3f, 18f, false, 1, 1f, 1f, 0f, 8),
            new MonsterTrait(14, "Scorching footsteps", "Long charcoal scorch streaks", MonsterTraitEffect.Burn, MonsterTraitShape.Steps, 1.6f, 1.5f, 18f, false, 3, 0.65f, 1f, 1.8f, 4, movement: MonsterTraitMovement.Advance, rush: 1.35f),
            new MonsterTrait(15, "Triple eruption", "Ash speckles and muted heat spots", MonsterTraitEffect.Blast, MonsterTraitShape.Triple, 2.4f, 2.2f, 21f, true, 3, 0.8f, 1f, 0f, 8),
        };

        internal static MonsterTrait Get(ExpansionBiome biome, BiomeMonsterRole role)
        {
            // Biome values are taken to start at 1. For example, biome 3 with role 2 gives (3 − 1)
            // × 5 + 2 = 12, which is the Vent slam entry. A biome or role outside the table throws
            // instead of wrapping around.
            int index = ((int)biome - 1) * 5 + (int)role;
            if (index < 0 || index >= All.Length)
                throw new ArgumentOutOfRangeException(nameof(biome));
            return All[index];
        }

        internal static bool Contains(MonsterTrait trait, float x, float z, float forwardX, float forwardZ, int pulse)
        {
            // A trait with no effect, such as Moss-covered brute, never hits anything, whatever
            // its shape.
            if (trait == null || trait.Effect == MonsterTraitEffect.None) return false;
            // NaN or infinite inputs, and a pulse outside 0 to Pulses − 1, count as a miss rather
            // than an error.
            if (!Finite(x) || !Finite(z) || !Finite(forwardX) || !Finite(forwardZ)
                || pulse < 0 || pulse >= trait.Pulses) return false;
            float mag = (float)Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            // A facing too short to normalize falls back to +Z, so the shape tests below always
            // get a unit vector.
            if (mag < 0.01f) { forwardX = 0f; forwardZ = 1f; }
            else { forwardX /= mag; forwardZ /= mag; }
            // ahead is the distance along the facing and side is the sideways offset. Together
            // they place the point in the ability's own frame.
            float ahead = x * forwardX + z * forwardZ;
            float side = x * forwardZ - z * forwardX;
            // A lane is a rectangle from the origin to 8 units ahead, with half-width Radius. It
            // ignores the pulse index.
            if (trait.Shape == MonsterTraitShape.Lane) return ahead >= 0f && ahead <= 8f && Math.Abs(side) <= trait.Radius;
            // Each step pulse moves the circle 2.5 units further forward, so pulse 2 is centred 5
            // units ahead.
            if (trait.Shape == MonsterTraitShape.Steps) ahead -= pulse * 2.5f;
            // Triple pulses 0, 1 and 2 move the circle sideways by −4, 0 and +4, making three
            // circles side by side.
            if (trait.Shape == MonsterTraitShape.Triple) side -= (pulse - 1) * 4f;
            float distanceSquared = side * side + ahead * ahead;
            // A cone is the circle limited to directions whose forward part is at least
            // 0.6427875757217407 of their length. Points within 0.1 of the origin always count, so
            // the direction is never measured at zero length.
            return distanceSquared <= trait.Radius * trait.Radius
                && (trait.Shape != MonsterTraitShape.Cone || distanceSquared < 0.01f
                    || ahead >= Math.Sqrt(distanceSquared) * 0.6427875757217407);
        }

        /// <summary>
        /// True only for ordinary numbers, so NaN and both infinities fail.
        /// </summary>
        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
