/*
 * Holds the world generator's options, clamps them into fixed ranges and round-trips them through
 * a compact text form. Encode writes the "wg1:" prefix and then twelve invariant-culture integers
 * in a fixed order. TryDecode accepts a string only when it parses to twelve integers, is already
 * normalised and re-encodes to exactly the same text. Signature hashes that encoding with SHA-256.
 * Legacy gives generator version 0 with biomes and caves off; Preset gives the current generator
 * with biomes and caves on.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MuckReforged
{
    public enum WorldGenerationPresetKind { Normal = 1 }

    [Serializable]
    public sealed class WorldGenerationSettings
    {
        /// <summary>
        /// Upper bound for GeneratorVersion in Normalized.
        /// </summary>
        public const int CurrentVersion = 3;
        const string Prefix = "wg1:";

        public int GeneratorVersion { get; set; }
        public int AreaPercent { get; set; } = 100;
        public bool EnableBiomes { get; set; }
        public int SnowPercent { get; set; }
        public int SwampPercent { get; set; }
        public int VolcanoPercent { get; set; }
        public bool EnableCaves { get; set; }
        public int CaveCount { get; set; } = 3;
        public int ResourceDensity { get; set; } = 100;
        public int EnemyDensity { get; set; } = 100;
        public int LandmarkDensity { get; set; } = 100;
        public int EventFrequency { get; set; } = 100;

        /// <summary>
        /// Version 0 with everything else at its property default.
        /// </summary>
        public static WorldGenerationSettings Legacy() { return new WorldGenerationSettings(); }

        public static WorldGenerationSettings Preset(int kind) { return Preset((WorldGenerationPresetKind)kind); }

        public static WorldGenerationSettings Preset(WorldGenerationPresetKind kind)
        {
            return new WorldGenerationSettings
            {
                GeneratorVersion = CurrentVersion, AreaPercent = 150, EnableBiomes = true, SnowPercent = 20, SwampPercent = 20, VolcanoPercent = 20,
                EnableCaves = true, CaveCount = 3
            };
        }

        /// <summary>
        /// Every property is an int or a bool, so the copy shares nothing with the original.
        /// </summary>
        public WorldGenerationSettings Clone() { return (WorldGenerationSettings)MemberwiseClone(); }

        public WorldGenerationSettings Normalized()
        {
            WorldGenerationSettings normalized = Clone();
            normalized.GeneratorVersion = Clamp(GeneratorVersion, 0, CurrentVersion);
            // 100 is both the minimum and the Legacy default.
            normalized.AreaPercent = Clamp(AreaPercent, 100, 400);
            normalized.SnowPercent = Clamp(SnowPercent, 0, 30);
            normalized.SwampPercent = Clamp(SwampPercent, 0, 30);
            normalized.VolcanoPercent = Clamp(VolcanoPercent, 0, 30);
            // Clamped even when caves are off, so the stored count stays in range either way.
            normalized.CaveCount = Clamp(CaveCount, 1, 6);
            normalized.ResourceDensity = Clamp(ResourceDensity, 50, 150);
            normalized.EnemyDensity = Clamp(EnemyDensity, 50, 150);
            normalized.LandmarkDensity = Clamp(LandmarkDensity, 50, 150);
            normalized.EventFrequency = Clamp(EventFrequency, 50, 150);
            return normalized;
        }

        /// <summary>
        /// True only when every field is already in range. For example, AreaPercent 450 encodes as
        /// 450 but normalises to 400, so the check fails.
        /// </summary>
        public bool IsValid() { return Encode() == Normalized().Encode(); }

        public string Encode()
        {
            // TryDecode reads the fields by index, so this order is part of the format.
            return Prefix + string.Join(",", new[] { GeneratorVersion, AreaPercent, EnableBiomes ? 1 : 0, SnowPercent, SwampPercent, VolcanoPercent,
                EnableCaves ? 1 : 0, CaveCount, ResourceDensity, EnemyDensity, LandmarkDensity, EventFrequency }
                .Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }

        public string Signature()
        {
            // Gives 64 lowercase hex characters.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("MR-generation|" + Encode()))).Replace("-", "").ToLowerInvariant();
        }

        public static bool TryDecode(string value, out WorldGenerationSettings settings)
        {
            settings = null;
            if (value == null || !value.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            string[] parts = value.Substring(Prefix.Length).Split(',');
            if (parts.Length != 12) return false;
            int[] fields = new int[12];
            // AllowLeadingSign admits a leading minus but rejects spaces and thousands separators.
            for (int i = 0; i < 12; i++)
                if (!int.TryParse(parts[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out fields[i])) return false;
            // Only 1 decodes as true. A flag written as 2 decodes as false, re-encodes as 0 and is
            // then rejected below.
            WorldGenerationSettings decoded = new WorldGenerationSettings
            {
                GeneratorVersion = fields[0], AreaPercent = fields[1], EnableBiomes = fields[2] == 1, SnowPercent = fields[3], SwampPercent = fields[4], VolcanoPercent = fields[5],
                EnableCaves = fields[6] == 1, CaveCount = fields[7], ResourceDensity = fields[8], EnemyDensity = fields[9], LandmarkDensity = fields[10], EventFrequency = fields[11]
            };
            // The exact re-encode match also rejects non-canonical numbers such as "+5" or "007".
            if (!decoded.IsValid() || decoded.Encode() != value) return false;
            settings = decoded;
            return true;
        }

        /// <summary>
        /// Inclusive on both ends.
        /// </summary>
        static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    }
}
