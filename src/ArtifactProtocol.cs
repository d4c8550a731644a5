/*
 * Wires the artifact choice feature into networking and input: after the server and client build
 * their packet handler tables, extra entries route choice, offer and reply packets to
 * ArtifactChoiceService; native OtherInput.Update is skipped while the local player is alive and
 * an overlay is open or a rainbow chest is pending; offers reset on GameManager.Awake.
 */
using HarmonyLib;

namespace MuckReforged;

[HarmonyPatch(typeof(Server), nameof(Server.InitializeServerPackets))]
internal static class ArtifactChoicePacketRegistrationPatch
{
    private static void Postfix()
    {
        if (Server.PacketHandlers != null) Server.PacketHandlers[240] = ArtifactChoiceService.HandleChoicePacket;
    }
}

[HarmonyPatch(typeof(LocalClient), nameof(LocalClient.InitializeClientData))]
internal static class ArtifactChoiceClientPacketRegistrationPatch
{
    private static void Postfix()
    {
        if (LocalClient.packetHandlers == null) return;
        LocalClient.packetHandlers[270] = ArtifactChoiceService.ReceiveOffer;
        LocalClient.packetHandlers[271] = ArtifactChoiceService.ReceiveReply;
    }
}

[HarmonyPatch(typeof(OtherInput), "Update")]
internal static class ArtifactOverlayNativeInputPatch
{
    /// <summary>
    /// Returning false skips the vanilla input handling for that frame.
    /// </summary>
    private static bool Prefix() => !RainbowChestService.LocalAlive ||
        (!ArtifactChoiceOverlay.Visible && !RainbowPriceOverlay.Visible && RainbowChestService.Pending < 0);
}

[HarmonyPatch(typeof(GameManager), "Awake")]
internal static class ResetArtifactOffersPatch
{
    private static void Prefix() => ArtifactChoiceService.Reset();
}
