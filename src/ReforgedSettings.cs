/*
 * Binds every Muck Reforged option to a BepInEx ConfigFile once, in the constructor, and exposes
 * the entries as readonly fields grouped by value type. Each Bind call gives a section, a key, a
 * default and a description. Where the description carries an AcceptableValueRange, BepInEx clamps
 * stored values into that range; entries bound with a plain string description get no range at
 * all. Two helpers bind the repeated shapes: eye angles under Character and balance multipliers
 * under Balance. Callers read each entry's Value; the class holds no other state.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MuckReforged
{
    internal sealed class ReforgedSettings
    {
        /// <summary>
        /// Feature switches and toggles; being readonly, each is assigned only by the constructor.
        /// </summary>
        internal readonly ConfigEntry<bool> EnableRunSaves, EnableLobbyBrowser, EnableModList, EnableEnhancedSpectator, HotbarFirstPickup, EnableCreativeOverhaul, EnableLod,
            EnableServerValidation, EnableNewMonsterTypes, EnableContentVariants, AmbientWeatherParticles, EnableExpandedIsland, ShowMapLandmarks, NightCorrectOverlays,
            BiomeSnowCaps, BiomeMossAshVariants, HandmadeModels, StructureTierMaterials, EnableTextureOverrides, PreserveVanillaArt, EnableDifficultyCurves;
        /// <summary>
        /// Of these, only ActiveSaveSlot and DetailedMapResolution are bound with a range; the
        /// server damage limits, the autosave interval and the day lengths accept any int.
        /// </summary>
        internal readonly ConfigEntry<int> ActiveSaveSlot, AutosaveSeconds, MaxClientMobDamage, MaxClientResourceDamage, DetailedMapResolution, EasyDayLength, NormalDayLength, GamerDayLength;
        /// <summary>
        /// The eye angles and the multipliers built by Scale are range-checked.
        /// ResourceDamageMultiplier and the three chest price caps are bound without a range.
        /// </summary>
        internal readonly ConfigEntry<float> LeftEyeYaw, LeftEyePitch, RightEyeYaw, RightEyePitch, LodDistanceMultiplier, LodTextureQuality, AimAssistAngle, SlideStaminaCost,
            EasyChestPriceCap, NormalChestPriceCap, GamerChestPriceCap, PlayerMoveSpeedMultiplier, StaminaDrainMultiplier, JumpStaminaMultiplier, HungerDrainMultiplier,
            StaminaRegenMultiplier, BuildDamageMultiplier, ResourceDamageMultiplier;
        /// <summary>
        /// Free text with no validation at this point, so whatever the user types is stored as
        /// given.
        /// </summary>
        internal readonly ConfigEntry<string> Language, SkinTone, HairColor, PantsColor;
        internal readonly ConfigEntry<KeyCode> ThirdPersonKey, RunStatisticsKey;

        /// <summary>
        /// Bind registers the key under its section with the given default, so keys here must not
        /// collide within one section.
        /// </summary>
        internal ReforgedSettings(ConfigFile c)
        {
            EnableRunSaves = c.Bind("Saves", "EnableRunSaves", true, "Save and restore runs in world slots.");
            // The upper bound comes from RunSaveService.MaxWorldSlots, so slots are numbered from
            // 1 and the range follows that constant.
            ActiveSaveSlot = c.Bind("Saves", "ActiveSaveSlot", 1, new ConfigDescription("World slot used by the next save.", new AcceptableValueRange<int>(1, RunSaveService.MaxWorldSlots)));
            // No range is attached, so BepInEx does not hold this value to the minimum the
            // description names.
            AutosaveSeconds = c.Bind("Saves", "AutosaveSeconds", 300, "Seconds between autosaves (at least 30).");
            EnableLobbyBrowser = c.Bind("Lobby", "EnableLobbyBrowser", true, "Show the lobby browser.");
            EnableModList = c.Bind("Interface", "EnableModList", true, "Show the mod list.");
            EnableEnhancedSpectator = c.Bind("Interface", "EnableEnhancedSpectator", true, "Orbit camera and target names while spectating.");
            HotbarFirstPickup = c.Bind("Interface", "HotbarFirstPickup", true, "Put picked-up items in the hotbar first.");
            Language = c.Bind("Interface", "Language", "auto", "Language code, or auto.");
            ThirdPersonKey = c.Bind("Interface", "ThirdPersonKey", KeyCode.B, "Toggles the third-person camera.");
            RunStatisticsKey = c.Bind("Interface", "RunStatisticsKey", KeyCode.F3, "Toggles the run statistics panel.");
            DetailedMapResolution = c.Bind("Interface", "DetailedMapResolution", 1024, new ConfigDescription("Detailed map texture size.", new AcceptableValueRange<int>(512, 2048)));
            ShowMapLandmarks = c.Bind("Interface", "ShowMapLandmarks", true, "Mark discovered landmarks on the map.");
            SkinTone = c.Bind("Character", "SkinTone", "olive", "olive, warm, tan, deep or #RRGGBB.");
            HairColor = c.Bind("Character", "HairColor", "#080503", "Hair colour, #RRGGBB.");
            PantsColor = c.Bind("Character", "PantsColor", "#371D0C", "Pants colour, #RRGGBB.");
            // Four entries bound through Eye, all defaulting to 0 degrees within -45 to 45.
            LeftEyeYaw = Eye(c, "LeftEyeYaw"); LeftEyePitch = Eye(c, "LeftEyePitch"); RightEyeYaw = Eye(c, "RightEyeYaw"); RightEyePitch = Eye(c, "RightEyePitch");
            EnableCreativeOverhaul = c.Bind("Gameplay", "EnableCreativeOverhaul", true, "Creative mode tools.");
            EnableNewMonsterTypes = c.Bind("Gameplay", "EnableNewMonsterTypes", true, "Spawn the new monster types.");
            EnableContentVariants = c.Bind("Gameplay", "EnableContentVariants", true, "Armoured and variant enemies.");
            EnableExpandedIsland = c.Bind("World", "EnableExpandedIsland", true, "Generate the expanded island.");
            EnableServerValidation = c.Bind("Server", "EnableServerValidation", true, "Validate client damage packets on the host.");
            MaxClientMobDamage = c.Bind("Server", "MaxClientMobDamage", 5000, "Highest damage a client may report against a mob.");
            MaxClientResourceDamage = c.Bind("Server", "MaxClientResourceDamage", 5000, "Highest damage a client may report against a resource.");
            // Filed under Server, not Gameplay, and limited to 0 through 25 degrees.
            AimAssistAngle = c.Bind("Server", "AimAssistAngle", 10f, new ConfigDescription("Aim tolerance in degrees.", new AcceptableValueRange<float>(0f, 25f)));
            SlideStaminaCost = c.Bind("Gameplay", "SlideStaminaCost", 10f, new ConfigDescription("Stamina a slide costs; 0 disables it.", new AcceptableValueRange<float>(0f, 25f)));
            EnableLod = c.Bind("Graphics", "EnableLod", true, "Distance-based level of detail.");
            // The default of 1 is also the lowest allowed value, so the setting can only stretch
            // LOD distances, up to double.
            LodDistanceMultiplier = c.Bind("Graphics", "LodDistanceMultiplier", 1f, new ConfigDescription("LOD distance scale.", new AcceptableValueRange<float>(1f, 2f)));
            LodTextureQuality = c.Bind("Graphics", "LodTextureQuality", 1f, new ConfigDescription("LOD texture quality.", new AcceptableValueRange<float>(0.75f, 1.25f)));
            AmbientWeatherParticles = c.Bind("Graphics", "AmbientWeatherParticles", true, "Biome weather particles.");
            NightCorrectOverlays = c.Bind("Graphics", "NightCorrectOverlays", true, "Darken biome overlays at night.");
            BiomeSnowCaps = c.Bind("Graphics", "BiomeSnowCaps", true, "Snow caps in the snow biome.");
            BiomeMossAshVariants = c.Bind("Graphics", "BiomeMossAshVariants", true, "Moss and ash material variants.");
            HandmadeModels = c.Bind("Graphics", "HandmadeModels", true, "Use the handmade models.");
            StructureTierMaterials = c.Bind("Graphics", "StructureTierMaterials", true, "Tier materials on upgraded structures.");
            EnableTextureOverrides = c.Bind("Graphics", "EnableTextureOverrides", true, "Load texture overrides.");
            PreserveVanillaArt = c.Bind("Graphics", "PreserveVanillaArt", false, "Keep the game's own art where an override exists.");
            EnableDifficultyCurves = c.Bind("Balance", "EnableDifficultyCurves", true, "Difficulty curves for chests, enemies and days.");
            EasyChestPriceCap = c.Bind("Balance", "EasyChestPriceCap", 150f, "Highest chest price on Easy.");
            NormalChestPriceCap = c.Bind("Balance", "NormalChestPriceCap", 200f, "Highest chest price on Normal.");
            GamerChestPriceCap = c.Bind("Balance", "GamerChestPriceCap", 250f, "Highest chest price on Gamer (Impossible: three times).");
            EasyDayLength = c.Bind("Balance", "EasyDayLength", 480, "Day length on Easy.");
            NormalDayLength = c.Bind("Balance", "NormalDayLength", 360, "Day length on Normal.");
            GamerDayLength = c.Bind("Balance", "GamerDayLength", 300, "Day length on Gamer and Impossible.");
            // Every range passed to Scale contains its default of 1. For BuildDamageMultiplier, 1
            // is the maximum, so that multiplier can only lower build damage.
            PlayerMoveSpeedMultiplier = Scale(c, "PlayerMoveSpeedMultiplier", 0.5f, 3f);
            StaminaDrainMultiplier = Scale(c, "StaminaDrainMultiplier", 0f, 2f);
            JumpStaminaMultiplier = Scale(c, "JumpStaminaMultiplier", 0f, 2f);
            HungerDrainMultiplier = Scale(c, "HungerDrainMultiplier", 0f, 2f);
            StaminaRegenMultiplier = Scale(c, "StaminaRegenMultiplier", 0.1f, 5f);
            BuildDamageMultiplier = Scale(c, "BuildDamageMultiplier", 0.05f, 1f);
            // Bound directly rather than through Scale, so it keeps the Balance section but gets
            // no range.
            ResourceDamageMultiplier = c.Bind("Balance", "ResourceDamageMultiplier", 1f, "Damage dealt to resources.");
        }

        /// <summary>
        /// Shared shape for the four eye angles: Character section, default 0, clamped to plus or
        /// minus 45 degrees.
        /// </summary>
        static ConfigEntry<float> Eye(ConfigFile c, string key) => c.Bind("Character", key, 0f, new ConfigDescription("Eye direction in degrees.", new AcceptableValueRange<float>(-45f, 45f)));
        /// <summary>
        /// Shared shape for balance multipliers: default 1 and a range supplied by the caller.
        /// </summary>
        static ConfigEntry<float> Scale(ConfigFile c, string key, float min, float max) => c.Bind("Balance", key, 1f, new ConfigDescription("Multiplier.", new AcceptableValueRange<float>(min, max)));
    }
}
