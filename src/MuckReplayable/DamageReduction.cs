/*
 * Adds armor and milk reductions into one percentage, limited by a cap that is itself clamped to
 * 0–100.
 */
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static class DamageReductionRules
    {
        internal static float Percent(float armor, float milk, float cap)
        {
            // Example: armor 60, milk 50 and cap 150 give 100; negative sums give 0.
            return Mathf.Clamp(armor + milk, 0f, Mathf.Clamp(cap, 0f, 100f));
        }
    }
}
