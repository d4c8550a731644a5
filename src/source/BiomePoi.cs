/*
 * Holds one biome landmark's planned entry, biome, variant type, position and scene objects, and
 * derives from them three consecutive ids and a display name picked by biome and type.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using Steamworks.ServerList;
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MuckReforged
{
    internal sealed class BiomePoi
    {
        internal WorldGenerationPlan.LandmarkEntry Plan;
        internal ExpansionBiome Biome;
        /// <summary>
        /// Type 0 selects each biome's first name; any other value selects the second.
        /// </summary>
        internal int Type;
        internal Vector3 Position;
        internal GameObject Root;
        internal Transform ShelterContents;
        internal float ShelterFloorY;
        internal BiomeEncounter Encounter;
        internal int ChestId { get { return Plan.Id; } }
        /// <summary>
        /// Ids run consecutively from the plan id: Id 40 gives chest 40, start 41, victory 42.
        /// </summary>
        internal int StartId { get { return Plan.Id + 1; } }
        internal int VictoryId { get { return Plan.Id + 2; } }
        internal string Name
        {
            get
            {
                if (Biome == ExpansionBiome.Snow)
                {
                    return Type == 0 ? "Ice Watch Refuge" : "Frozen Wolf Shrine";
                }

                // Any biome other than Snow or Swamp falls through to the basalt and obsidian
                // names.
                return Biome == ExpansionBiome.Swamp
                    ? (Type == 0 ? "Reed Fisher Lodge" : "Bog Altar")
                    : (Type == 0 ? "Basalt Caravan Forge" : "Obsidian Spire");
            }
        }
    }
}
