/*
 * Boots the mod when BepInEx loads it: Awake fills the shared static fields, reads settings from
 * the plugin's config file, applies every Harmony patch in the assembly, starts localization, then
 * attaches the feature components and static subsystems to the plugin's own GameObject. OnDestroy
 * stops localization again.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace MuckReforged
{
    [BepInPlugin(Guid, "Muck Reforged", "2.0.3")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// One string serves as both the BepInEx plugin ID and the Harmony instance ID, so the two
        /// stay in step.
        /// </summary>
        internal const string Guid = "muck.reforged";
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ReforgedSettings Settings;
        internal static bool ConnectedCavesSuspended;

        private void Awake()
        {
            // Instance, Log and Settings are set before patching and component setup, so code
            // running from those steps can already reach them.
            Instance = this;
            Log = Logger;
            Settings = new ReforgedSettings(Config);
            new Harmony(Guid).PatchAll();
            LocalizationService.Initialize();
            gameObject.AddComponent<ReforgedRuntime>();
            gameObject.AddComponent<ReplayableEventController>();
            gameObject.AddComponent<BloodMoonWarningOverlay>();
            gameObject.AddComponent<RunStatisticsOverlay>();
            gameObject.AddComponent<CharacterAppearanceController>();
            gameObject.AddComponent<SleepController>();
            gameObject.AddComponent<TerrainSafetyController>();
            gameObject.AddComponent<ThirdPersonController>();
            gameObject.AddComponent<VictoryContinuationController>();
            gameObject.AddComponent<LanguageSettingsOverlayHost>();
            gameObject.AddComponent<LodDistanceService>();
            gameObject.AddComponent<RainbowChestController>();
            gameObject.AddComponent<BiomeEquipmentController>();
            gameObject.AddComponent<EpicBattleTotemMapWatcher>();
            gameObject.AddComponent<ModListOverlay>();
            gameObject.AddComponent<WorldContractController>();
            gameObject.AddComponent<CustomizationAuditLauncher>();
            // This component is added only when its static Enabled flag is true.
            if (WorldExpansionVisualAudit.Enabled) gameObject.AddComponent<WorldExpansionVisualAudit>();
            UiMenuLabelAudit.Install(gameObject);
            ProximityVoice.Initialize(gameObject);
            FishingSystem.Initialize(gameObject);
            AquaticLife.Initialize(gameObject);
            FishermanTrader.Initialize(gameObject);
            RailTransport.Initialize(gameObject);
            CommunityWeapons.Initialize(gameObject);
            Log.LogInfo("Muck Reforged 2.0.3 loaded.");
        }

        /// <summary>
        /// Pairs with the Initialize call in Awake.
        /// </summary>
        private void OnDestroy() => LocalizationService.Shutdown();
    }
}
