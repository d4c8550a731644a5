/*
 * Maps a difficulty and day to enemy health and damage multipliers and a chest price cap. Each
 * multiplier follows a quadratic in the day up to day 20, then grows linearly from the day-20
 * value at a per-difficulty rate, and the Impossible index reuses the Gamer values tripled.
 */
using UnityEngine;

namespace MuckReforged;

internal static class BalanceCurves
{
    // Reforged uses the vanilla GameSettings.Difficulty enum. Keep
    // compatibility with official difficulties 0-2 and use the reserved
    // Impossible index (3) for Replayable.
    internal const int ImpossibleValue = 3;

    internal static bool IsImpossible(GameSettings.Difficulty difficulty) => difficulty == (GameSettings.Difficulty)ImpossibleValue;
    /// <summary>
    /// Example: Normal at day 30 takes the day-20 value 1.05 + 2.8 + 1.92 = 5.77 and scales it by 1
    /// + 0.025 × 10, giving about 7.21.
    /// </summary>
    internal static float EnemyHealth(GameSettings.Difficulty difficulty, int day)
    {
        if (IsImpossible(difficulty)) return 3f * EnemyHealth(GameSettings.Difficulty.Gamer, day);
        // Negative days clamp to 0; the Impossible branch returns before this line but recurses
        // with Gamer, so its day is clamped too.
        day = Mathf.Max(0, day);
            if (day > 20)
            {
                return EnemyHealthBeforeSoftCap(difficulty, 20) * (1f + PostTwentyGrowth(difficulty) * (day - 20));
            }
        return EnemyHealthBeforeSoftCap(difficulty, day);
    }
    internal static float EnemyDamage(GameSettings.Difficulty difficulty, int day)
    {
        if (IsImpossible(difficulty)) return 3f * EnemyDamage(GameSettings.Difficulty.Gamer, day);
        day = Mathf.Max(0, day);
            if (day > 20)
            {
                return EnemyDamageBeforeSoftCap(difficulty, 20) * (1f + PostTwentyGrowth(difficulty) * (day - 20));
            }
        return EnemyDamageBeforeSoftCap(difficulty, day);
    }
    internal static float ChestPriceCap(GameSettings.Difficulty difficulty)
    {
        // Easy and Gamer read their own settings, and every other value, Normal included, uses the
        // normal cap.
        if (IsImpossible(difficulty)) return Plugin.Settings.GamerChestPriceCap.Value * 3f;
        return difficulty switch
        {
            GameSettings.Difficulty.Easy => Plugin.Settings.EasyChestPriceCap.Value,
            GameSettings.Difficulty.Gamer => Plugin.Settings.GamerChestPriceCap.Value,
            _ => Plugin.Settings.NormalChestPriceCap.Value,
        };
    }
    private static float EnemyHealthBeforeSoftCap(GameSettings.Difficulty difficulty, int day)
    {
        float x = day;
        // Any difficulty other than Easy or Gamer falls to the default, normal curve.
        return difficulty switch
        {
            GameSettings.Difficulty.Easy => 0.9f + 0.1f * x + 0.0015f * x * x,
            GameSettings.Difficulty.Gamer => 1.3f + 0.22f * x + 0.013f * x * x,
            _ => 1.05f + 0.14f * x + 0.0048f * x * x,
        };
    }
    private static float EnemyDamageBeforeSoftCap(GameSettings.Difficulty difficulty, int day)
    {
        float x = day;
        return difficulty switch
        {
            GameSettings.Difficulty.Easy => 0.4f + 0.07f * x + 0.00075f * x * x,
            GameSettings.Difficulty.Gamer => 1.65f + 0.2f * x + 0.016f * x * x,
            _ => 0.9f + 0.12f * x + 0.005f * x * x,
        };
    }
    /// <summary>
    /// Fraction of the day-20 value added per day past 20; for example, Easy damage at day 25 is
    /// 2.1 × 1.075 ≈ 2.26.
    /// </summary>
    private static float PostTwentyGrowth(GameSettings.Difficulty difficulty) => difficulty switch
    {
        GameSettings.Difficulty.Easy => 0.015f,
        GameSettings.Difficulty.Gamer => 0.035f,
        _ => 0.025f
    };
}
