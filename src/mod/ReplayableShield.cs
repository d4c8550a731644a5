/*
 * Groups one shield's named values as plain mutable fields with no behaviour: material and handle
 * names with their amounts, station, tier, combat numbers, a color and the linked InventoryItem.
 */
using System.Xml.Serialization;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MuckReforged
{
    internal sealed class ReplayableShield
    {
        internal string Name;
        internal string MaterialName;
        internal string HandleName;
        internal string VisualSource;
        internal string Station;
        internal int Tier;
        internal int MaterialAmount;
        internal int HandleAmount;
        internal int BashDamage;
        internal float PassiveReduction;
        internal float SurgeChance;
        internal Color Color;
        internal InventoryItem Item;
    }
}
