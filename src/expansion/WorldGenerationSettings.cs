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

        public WorldGenerationSettings Clone() { return (WorldGenerationSettings)MemberwiseClone(); }

        public WorldGenerationSettings Normalized()
        {
            WorldGenerationSettings s = Clone();
            s.GeneratorVersion = Clamp(GeneratorVersion, 0, CurrentVersion);
            s.AreaPercent = Clamp(AreaPercent, 100, 400);
            s.SnowPercent = Clamp(SnowPercent, 0, 30);
            s.SwampPercent = Clamp(SwampPercent, 0, 30);
            s.VolcanoPercent = Clamp(VolcanoPercent, 0, 30);
            s.CaveCount = Clamp(CaveCount, 1, 6);
            s.ResourceDensity = Clamp(ResourceDensity, 50, 150);
            s.EnemyDensity = Clamp(EnemyDensity, 50, 150);
            s.LandmarkDensity = Clamp(LandmarkDensity, 50, 150);
            s.EventFrequency = Clamp(EventFrequency, 50, 150);
            return s;
        }

        public bool IsValid() { return Encode() == Normalized().Encode(); }

        public string Encode()
        {
            return Prefix + string.Join(",", new[] { GeneratorVersion, AreaPercent, EnableBiomes ? 1 : 0, SnowPercent, SwampPercent, VolcanoPercent,
                EnableCaves ? 1 : 0, CaveCount, ResourceDensity, EnemyDensity, LandmarkDensity, EventFrequency }
                .Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }

        public string Signature()
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("MR-generation|" + Encode()))).Replace("-", "").ToLowerInvariant();
        }

        public static bool TryDecode(string value, out WorldGenerationSettings settings)
        {
            settings = null;
            if (value == null || !value.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            string[] parts = value.Substring(Prefix.Length).Split(',');
            if (parts.Length != 12) return false;
            int[] v = new int[12];
            for (int i = 0; i < 12; i++)
                if (!int.TryParse(parts[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v[i])) return false;
            WorldGenerationSettings decoded = new WorldGenerationSettings
            {
                GeneratorVersion = v[0], AreaPercent = v[1], EnableBiomes = v[2] == 1, SnowPercent = v[3], SwampPercent = v[4], VolcanoPercent = v[5],
                EnableCaves = v[6] == 1, CaveCount = v[7], ResourceDensity = v[8], EnemyDensity = v[9], LandmarkDensity = v[10], EventFrequency = v[11]
            };
            if (!decoded.IsValid() || decoded.Encode() != value) return false;
            settings = decoded;
            return true;
        }

        static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    }
}
