/*
 * Declares network packet ids, enums for mob variants, traits, biomes, landmarks, contracts and
 * accessories, a plain struct of save-slot fields, and two static flag holders. Nothing here holds
 * logic; the enums take implicit integer values from zero, and the flags are static booleans.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MuckReforged
{
    // === MpPackets ===
    internal static class MpPackets
    {
        /// <summary>
        /// Four consecutive ids, 270 through 273; each must stay distinct from any other packet id
        /// the receiver tells apart.
        /// </summary>
        internal const int ArtifactOffer = 270;
        internal const int ArtifactChoiceReply = 271;
        internal const int StructureResult = 272;
        internal const int ContractProgress = 273;
    }
internal enum VariantKind {
        /// <summary>
        /// None is 0, so an unassigned VariantKind field defaults to None.
        /// </summary>
        None, GoblinShaman, GoblinRider, AlphaWolf, CrystalGolem, ForestDeer, WildBoar, EclipseBoss }

internal enum ReforgedMobKind {
        GoblinRider, CaveStalker, BombGoblin, StormShaman, CrystalGolem,
        PrimeGolem, Golitah, EmberWyvern, GoldenGoblin, AncientWarden }

internal enum MonsterTraitEffect {
    None, PackHaste, Slow, Poison, Burn, Blast }

internal enum MonsterTraitMovement {
    None, Advance, Retreat }

internal enum MonsterTraitShape {
    Circle, Cone, Lane, Steps, Triple, Single }

internal enum BiomeMonsterRole {
    Wolf, Goblin, Golem, Dave, Caster }
internal enum CaveBuildState {
    Disabled, Building, Passed, Failed }
/// <summary>
/// Being a struct, default(RunSaveSummary) has Exists false, zero numbers and null strings.
/// </summary>
internal struct RunSaveSummary {
    internal int Slot;
    internal bool Exists;
    internal string WorldName;
    internal int Day;
    internal int Seed;
    internal int Difficulty;
    internal int GameMode;
    internal float TotalTime;
    internal int ModifierMask;
    /// <summary>
    /// Nothing here keeps the Timestamp text in step with these ticks.
    /// </summary>
    internal long TimestampTicks;
    internal string Timestamp;
}

internal enum WorldLandmarkKind {
        FrozenShrine, IceWatchtower, SunkenHut, BogAltar, LavaForge, ObsidianSpire }

internal enum WorldContractKind {
        KillWeak, GatherCoalIron, GatherFirWood, CompleteTotem,
        KillModerate, GatherAdamantite, GatherOakWood, CompleteEpicTotem,
        KillHard, GatherObamium, GatherDarkOakWood }

internal enum ExpansionBiome {
        Temperate, Snow, Swamp, Volcano }

internal enum AccessorySlot {
    Ring, Necklace }

internal enum AccessoryEffect {
    Strength, Haste, Swiftness, Defense,
    Deflection, Fortune }

/// <summary>
/// Same members in the same order as ExpansionBiome, so an integer cast between the two maps each
/// biome to its namesake.
/// </summary>
internal enum WorldPlanBiome {
        Temperate, Snow, Swamp, Volcano }
internal static class CaveMovementWaterContext
{
    /// <summary>
    /// ThreadStatic gives each thread its own copy, starting false.
    /// </summary>
    [ThreadStatic]
    internal static bool Active;
}

internal static class CaveSpawnContext
{
    /// <summary>
    /// Unlike Active above, one value is shared by every thread.
    /// </summary>
    internal static bool RelocatingGroundMob;
}
}
