/*
 * Holds the world-generation settings for the next and the current world, and keeps host and
 * clients in step through Steam lobby data. The host stages settings with SetPending and writes
 * them with Publish or PublishMapSize. Activate copies Pending into Active, after a client first
 * swaps in whatever the lobby holds, and starts the Building phase that CompleteGeneration or
 * CancelGeneration ends. ApplyMapSize and CaptureEffectiveSize move the map size between the lobby
 * and MapGenerator.
 */
using System;
using System.Globalization;
using HarmonyLib;
using Steamworks.Data;

namespace MuckReforged
{
    internal static class WorldGenerationRuntime
    {
        internal const string LobbyKey = "MRWorldGeneration";
        internal const string MapSizeKey = "MRMapSize";

        /// <summary>
        /// Until the first Activate, Active holds the legacy settings while Pending holds the
        /// Normal preset.
        /// </summary>
        internal static WorldGenerationSettings Active { get; private set; } = WorldGenerationSettings.Legacy();
        internal static WorldGenerationSettings Pending { get; private set; } = WorldGenerationSettings.Preset(WorldGenerationPresetKind.Normal);
        internal static bool Expanded { get; private set; }
        internal static bool Building { get; private set; }
        internal static bool Failed { get; private set; }
        internal static bool ConfigurationValid { get; private set; } = true;
        internal static int EffectiveMapSize { get; private set; } = 241;
        /// <summary>
        /// The area is measured against a 241-sample map. At 481 samples it is 480² / 240² = 4.
        /// </summary>
        internal static float EffectiveArea => (EffectiveMapSize - 1f) * (EffectiveMapSize - 1f) / (240f * 240f);

        internal static void SetPending(WorldGenerationSettings settings)
        {
            // A clone is stored so later edits to the caller's object leave Pending unchanged.
            // Null means legacy.
            Pending = (settings ?? WorldGenerationSettings.Legacy()).Clone();
        }

        internal static void Publish(Lobby lobby)
        {
            // With no lobby (id 0), nothing is written.
            if (lobby.Id.Value != 0) lobby.SetData(LobbyKey, Pending.Encode());
        }

        // Runs before any other GameManager.Awake patch: a client takes the host's published settings.
        internal static void Activate()
        {
            bool valid = true;
            if (RemoteHost(out Lobby lobby))
            {
                string data = lobby.GetData(LobbyKey);
                // A host that published nothing is treated as legacy.
                if (string.IsNullOrEmpty(data)) Pending = WorldGenerationSettings.Legacy();
                else if (WorldGenerationSettings.TryDecode(data, out WorldGenerationSettings published)) Pending = published;
                else valid = false;
            }
            Active = Pending.Clone();
            ConfigurationValid = valid && Active.IsValid();
            Expanded = Active.GeneratorVersion >= 1;
            Building = true;
            Failed = false;
            Plugin.Log.LogInfo("World generation: " + Active.Encode() + (ConfigurationValid ? "" : " (invalid)"));
        }

        internal static void CompleteGeneration(bool success)
        {
            Building = false;
            Failed = !success;
            if (!success) Plugin.Log.LogError("World generation failed; saving is blocked for this world.");
        }

        internal static void CancelGeneration() { Building = false; }

        internal static int SamplesForArea(int areaPercent)
        {
            // The percentage is clamped to 100–400. 100 gives 1 + 8 × 30 = 241, and 400 gives 30 ×
            // 2 = 60, so 481. 250 gives 47.43, rounded to 47, so 377. Every result is 1 plus a
            // multiple of 8.
            int percent = Math.Max(100, Math.Min(400, areaPercent));
            return 1 + 8 * (int)Math.Round(30d * Math.Sqrt(percent / 100d), MidpointRounding.AwayFromZero);
        }

        internal static void ApplyMapSize()
        {
            if (!RemoteHost(out Lobby lobby)) return;
            // NumberStyles.None accepts only plain digits, with no sign, spaces or separators. A
            // size outside 2 to BiggerMapCompatibility.MaximumMapSamples is refused.
            if (int.TryParse(lobby.GetData(MapSizeKey), NumberStyles.None, CultureInfo.InvariantCulture, out int size)
                && size >= 2 && size <= BiggerMapCompatibility.MaximumMapSamples) MapGenerator.mapChunkSize = size;
            else if (!BiggerMapCompatibility.IsLoaded) MapGenerator.mapChunkSize = 241;
        }

        /// <summary>
        /// The size is never below 2, so the (size − 1) term in EffectiveArea is at least 1.
        /// </summary>
        internal static void CaptureEffectiveSize() { EffectiveMapSize = Math.Max(2, MapGenerator.mapChunkSize); }

        internal static void PublishMapSize()
        {
            // Only a host in a lobby writes. It also republishes the pending generation settings.
            if (SteamManager.Instance == null || RemoteHost(out _)) return;
            Lobby lobby = SteamManager.Instance.currentLobby;
            if (lobby.Id.Value == 0) return;
            lobby.SetData(MapSizeKey, MapGenerator.mapChunkSize.ToString(CultureInfo.InvariantCulture));
            Publish(lobby);
        }

        static bool RemoteHost(out Lobby lobby)
        {
            lobby = default;
            if (SteamManager.Instance == null) return false;
            lobby = SteamManager.Instance.currentLobby;
            // A remote host means the player is in a lobby that someone else owns.
            return lobby.Id.Value != 0 && lobby.Owner.Id.Value != SteamManager.Instance.PlayerSteamId.Value;
        }
    }

    [HarmonyPatch(typeof(GameManager), nameof(GameManager.Awake))]
    [HarmonyPriority(Priority.First)]
    internal static class WorldGenerationActivationPatch
    {
        private static void Prefix() => WorldGenerationRuntime.Activate();
    }
}
