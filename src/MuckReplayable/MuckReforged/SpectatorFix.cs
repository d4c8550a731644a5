/*
 * Keeps the enhanced spectator's target name, a clamped orbit distance and a short-lived caption.
 * SetTargetName records the name and keeps the caption visible for 0.25 s of unscaled time,
 * creating a persistent HUD object on its first call. The caption therefore shows only while calls
 * keep arriving. Select cycles by id through living, connected players other than the local one.
 */
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    // Target choice, orbit distance and the name/controls line of the enhanced spectator camera.
    static class SpectatorFix
    {
        const float MinOrbit = 2f, MaxOrbit = 20f;
        static float orbitDistance = 6f;
        static string targetName;
        static float shownUntil;
        static SpectatorHud hud;

        internal static bool RotationReady;

        internal static float OrbitDistance
        {
            get => orbitDistance;
            // The setter clamps to the range 2–20, so 25 is stored as 20.
            set => orbitDistance = Mathf.Clamp(value, MinOrbit, MaxOrbit);
        }

        internal static void SetTargetName(PlayerManager target)
        {
            // A null target switches the caption to the free-camera text.
            targetName = target != null ? target.username : null;
            shownUntil = Time.unscaledTime + 0.25f;
            if (hud == null)
            {
                GameObject host = new GameObject("Muck Reforged Spectator HUD");
                // The HUD object survives scene loads, so it is made once and reused.
                Object.DontDestroyOnLoad(host);
                hud = host.AddComponent<SpectatorHud>();
            }
        }

        internal static bool Valid(PlayerManager player)
        {
            // The local player is excluded only when a LocalClient instance exists.
            return player != null && !player.dead && !player.disconnected
                && (LocalClient.instance == null || player.id != LocalClient.instance.myId);
        }

        // The next valid player after currentId in the direction given, wrapping around.
        internal static PlayerManager Select(int currentId, int direction)
        {
            if (GameManager.players == null) return null;
            PlayerManager[] valid = GameManager.players.Values.Where(Valid).OrderBy(player => player.id).ToArray();
            if (valid.Length == 0) return null;
            // Forward takes the lowest id above currentId and wraps to the lowest overall. With
            // valid ids 2, 5 and 7 and currentId 7, forward gives 2 and backward gives 5.
            return direction >= 0
                ? valid.FirstOrDefault(player => player.id > currentId) ?? valid[0]
                : valid.LastOrDefault(player => player.id < currentId) ?? valid[valid.Length - 1];
        }

        sealed class SpectatorHud : MonoBehaviour
        {
            void OnGUI()
            {
                // Unscaled time keeps the timeout running while the game is paused or slowed.
                if (Time.unscaledTime > shownUntil || Plugin.Settings == null || !Plugin.Settings.EnableEnhancedSpectator.Value) return;
                ReforgedGuiTheme.Ensure();
                string text = targetName != null
                    ? LocalizationService.Ui("spectating", targetName) + "\n" + LocalizationService.Ui("spectator_follow_controls")
                    : LocalizationService.Ui("spectator_free_camera") + "\n" + LocalizationService.Ui("spectator_free_controls");
                // The width is capped at 560 and leaves 12 px on each side of narrow screens. The
                // label is centred 96 px above the bottom edge.
                float width = Mathf.Min(560f, Screen.width - 24f);
                GUI.Label(new Rect((Screen.width - width) * 0.5f, Screen.height - 96f, width, 64f), text, ReforgedGuiTheme.Hud);
            }
        }
    }
}
