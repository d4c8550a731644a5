/*
 * Lets a classic-mode game go on after the dragon dies instead of ending. While the boat has not
 * left, a controller records the water height every frame. When Dragon.OnDestroy fires in a
 * qualifying state, the prefix skips the original. The host then sends that height to clients and
 * applies the continuation itself. Clients apply it when the packet reaches the handler registered
 * after client data initialization. Apply cancels the end screen, restores game state and water,
 * and drops the local player onto the island. The one-shot flag is cleared in GameManager.Awake.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

internal static class VictoryContinuation
{
    internal const int ContinuePacketId = 250;
    /// <summary>
    /// Looked up by reflection at load. If the overload isn't found, the ?.Invoke below sends
    /// nothing, while the host still applies the continuation locally.
    /// </summary>
    private static readonly MethodInfo SendAllExcept = AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new[] { typeof(int), typeof(Packet) });
    private static readonly FieldInfo BoatSinking = AccessTools.Field(typeof(Boat), "sinking");
    private static bool handled;
    internal static float OriginalWaterY { get; set; }

    internal static void Reset()
    {
        handled = false;
        OriginalWaterY = 0f;
    }

    internal static bool HandleDragonDestroyed(Dragon dragon)
    {
        // Every condition must hold: not yet handled, classic mode, boat already left, and state
        // still Playing. Otherwise false lets the original OnDestroy run.
        if (handled || dragon == null || GameManager.instance == null || GameManager.gameSettings == null || GameManager.gameSettings.gameMode != GameSettings.GameMode.Classic || !GameManager.instance.boatLeft || GameManager.state != GameManager.GameState.Playing) return false;
        // Set before any effects, so a later call in the same game returns false.
        handled = true;
        if (dragon.roar != null) UnityEngine.Object.Instantiate(dragon.roar, dragon.transform.position, Quaternion.identity);
        // Only the host sends the packet and chat message and applies directly. A client still
        // returns true, skipping the native ending, and waits for the packet.
        if (LocalClient.serverOwner)
        {
            using var packet = new Packet(ContinuePacketId);
            packet.Write(OriginalWaterY);
            SendAllExcept?.Invoke(null, new object[] { LocalClient.instance.myId, packet });
            Apply(OriginalWaterY);
            ServerSend.SendChatMessage(-1, "", "<color=orange>Victory! The island remains available for continued play.");
        }
        return true;
    }

    internal static void Receive(Packet packet)
    {
        // A malformed packet is logged as a warning and dropped rather than propagating to the
        // caller.
        try { Apply(packet.ReadFloat(true)); }
        catch (Exception exception) { Plugin.Log.LogWarning($"Rejected continue-after-victory packet: {exception.Message}"); }
    }

    private static void Apply(float waterY)
    {
        // Marks the victory as handled, so a later HandleDragonDestroyed call on this machine
        // returns false.
        handled = true;
        ReplayableAchievementService.RecordVictory();
        if (GameManager.instance == null) return;
        GameManager.instance.CancelInvoke("ShowEndScreen");
        GameManager.instance.boatLeft = false;
        GameManager.state = GameManager.GameState.Playing;
        if (GameManager.instance.gameoverUi != null) GameManager.instance.gameoverUi.SetActive(false);
        if (Boat.Instance != null) BoatSinking?.SetValue(Boat.Instance, false);
        if (World.Instance?.water != null) World.Instance.water.position = new Vector3(World.Instance.water.position.x, waterY, World.Instance.water.position.z);
        if (PlayerMovement.Instance != null)
        {
            var seed = LocalClient.instance?.myId ?? 0;
            // Spreads players on a 4-unit circle around the origin by client id: id 0 lands at (4,
            // 0), id 1 near (-2.02, 3.45).
            var offset = new Vector2(Mathf.Cos(seed * 2.1f), Mathf.Sin(seed * 2.1f)) * 4f;
            var origin = new Vector3(offset.x, 2000f, offset.y);
            var position = new Vector3(offset.x, 30f, offset.y);
            // Casts down from height 2000 for up to 4000 units against ground layers. On a hit the
            // player is placed 3 units above it, otherwise at height 30.
            if (Physics.Raycast(origin, Vector3.down, out var hit, 4000f, GameManager.instance.whatIsGround, QueryTriggerInteraction.Ignore)) position = hit.point + Vector3.up * 3f;
            PlayerMovement.Instance.transform.position = position;
            var body = PlayerMovement.Instance.GetRb();
            if (body != null)
            {
                // The rigidbody is moved as well, so it matches the transform and starts at rest.
                body.position = position;
                body.velocity = Vector3.zero;
            }
        }
        if (PlayerInput.Instance != null) PlayerInput.Instance.active = true;
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        AchievementManager.Instance?.CheckGameOverAchievements(-3);
        MusicController.Instance?.PlaySong(DayCycle.time > 0.5f ? MusicController.SongType.Day : MusicController.SongType.Night, true);
        ReforgedRuntime.Instance?.Notify(LocalizationService.Ui("ui_victory_continue"), 7f);
        // Only the host saves, into the configured slot clamped to 1–24.
        if (LocalClient.serverOwner) RunSaveService.SaveSlot(Mathf.Clamp(Plugin.Settings.ActiveSaveSlot.Value, 1, 24), false, false);
    }
}

internal sealed class VictoryContinuationController : MonoBehaviour
{
    void Update()
    {
        // Recorded only while boatLeft is false, so the value is the last water height seen before
        // the boat departed.
        if (World.Instance?.water != null && GameManager.instance != null && !GameManager.instance.boatLeft) VictoryContinuation.OriginalWaterY = World.Instance.water.position.y;
    }
}

/// <summary>
/// Native victory is started by Dragon.OnDestroy. In classic mode the flag is set
/// before the dragon is destroyed, while the boat has not yet left the island.
/// </summary>
[HarmonyPatch(typeof(Dragon), nameof(Dragon.OnDestroy))]
internal static class ContinueAfterDragonPatch
{
    static bool Prefix(Dragon __instance) => !VictoryContinuation.HandleDragonDestroyed(__instance);
}

[HarmonyPatch(typeof(LocalClient), nameof(LocalClient.InitializeClientData))]
internal static class VictoryContinuePacketPatch
{
    static void Postfix()
    {
        if (LocalClient.packetHandlers != null) LocalClient.packetHandlers[VictoryContinuation.ContinuePacketId] = VictoryContinuation.Receive;
    }
}

[HarmonyPatch(typeof(GameManager), nameof(GameManager.Awake))]
internal static class VictoryContinueResetPatch
{
    static void Prefix() => VictoryContinuation.Reset();
}
