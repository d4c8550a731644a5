using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MuckReforged
{
    internal sealed class RainbowChestController : MonoBehaviour
    {
        private void Update()
        {
            RainbowChestService.Tick();
        }
    }
    [HarmonyPatch(typeof(LootContainerInteract), "SetId")]
    internal static class RainbowChestIdentityPatch
    {
        /// <summary>
        /// Priority.Last lets Configure see the final chest state after other postfixes. It runs
        /// after both SetId and Start.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(LootContainerInteract __instance)
        {
            RainbowChestService.Configure(__instance);
        }
    }
    [HarmonyPatch(typeof(LootContainerInteract), "Start")]
    internal static class RainbowChestStartPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(LootContainerInteract __instance)
        {
            RainbowChestService.Configure(__instance);
        }
    }
    [HarmonyPatch(typeof(LootContainerInteract), "Interact")]
    internal static class RainbowChestInteractPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(LootContainerInteract __instance)
        {
            // Returning false skips the game's own Interact for marked chests, so they never open
            // as normal loot. Priority.First lets this run before other prefixes.
            if (__instance.GetComponent<RainbowChestMarker>() == null) return true;
            RainbowChestService.Request(__instance);
            return false;
        }
    }
    [HarmonyPatch(typeof(LootContainerInteract), "GetName")]
    internal static class RainbowChestNamePatch
    {
        /// <summary>
        /// Priority.Last lets this name override any other GetName postfix.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(LootContainerInteract __instance, ref string __result)
        {
            if (__instance.GetComponent<RainbowChestMarker>() != null)
                __result = "Rainbow Chest — Free To Start\n<size=75%>Random Cost: 0–All Your Gold | Choose 1 Of 5 | Preview or cancel</size>";
        }
    }
    [HarmonyPatch(typeof(Server), "InitializeServerPackets")]
    internal static class RainbowServerPackets
    {
        private static void Postfix()
        {
            Server.PacketHandlers[230] = RainbowChestService.ReceiveRequest;
        }
    }
    [HarmonyPatch(typeof(LocalClient), "InitializeClientData")]
    internal static class RainbowClientPackets
    {
        private static void Postfix()
        {
            // Client state is reset before the result handler is registered for the new session.
            RainbowChestService.ClientSessionChanged();
            ArtifactChoiceOverlay.Reset();
            LocalClient.packetHandlers[231] = RainbowChestService.ReceiveResult;
        }
    }
    [HarmonyPatch(typeof(GameManager), "Awake")]
    internal static class RainbowReset
    {
        private static void Prefix()
        {
            // As a prefix, this reset runs before GameManager's own Awake.
            RainbowChestService.Reset();
        }
    }
    internal sealed class RainbowPriceOverlay : MonoBehaviour
    {
        private static RainbowPriceOverlay instance;
        private int id;
        private int cost;
        private int wallet;
        private float started;
        private bool released;
        private InventoryUI ownerInventory;
        private LocalClient ownerClient;
        private int ownerPlayer;
        private ulong ownerHost;
        private ulong ownerSteam;
        private const string InputOwner = "rainbow-price";
        internal static bool Visible
        {
            get { return instance != null; }
        }
        internal static void Show(int id, int cost, int wallet)
        {
            // Only one preview may exist. The old one is released before the early return, so
            // nothing is left locked.
            Dismiss();
            if (!RainbowChestService.LocalAlive || ArtifactChoiceOverlay.Visible) return;
            instance = new GameObject("Rainbow Price Preview").AddComponent<RainbowPriceOverlay>();
            instance.id = id;
            instance.cost = cost;
            instance.wallet = wallet;
            instance.started = Time.unscaledTime;
            instance.gameObject.AddComponent<RainbowSlotAudio>().BeginPrice();
            instance.ownerInventory = InventoryUI.Instance;
            instance.ownerClient = LocalClient.instance;
            // The session identity is captured so OwnsPreview can close the preview after a
            // reconnect, player change or new inventory.
            instance.ownerPlayer = instance.ownerClient.myId;
            instance.ownerHost = instance.ownerClient.serverHost.Value;
            instance.ownerSteam = SteamManager.Instance == null ? 0 : SteamManager.Instance.PlayerSteamId.Value;
            UiOverlayInputBlocker.SetBlocked(925113, true);
            UiInputLock.Acquire(InputOwner);
        }
        internal static void Dismiss()
        {
            if (instance == null) return;
            // Clear the static first so Visible is false at once and OnDestroy's equality check
            // does nothing. Destroy is deferred to the end of the frame.
            RainbowPriceOverlay o = instance;
            instance = null;
            o.Release();
            Destroy(o.gameObject);
        }
        private bool OwnsPreview()
        {
            return ReferenceEquals(ownerClient, LocalClient.instance) && ownerClient != null &&
                   ownerPlayer == ownerClient.myId && ownerHost == ownerClient.serverHost.Value &&
                   ownerSteam == (SteamManager.Instance == null ? 0UL : SteamManager.Instance.PlayerSteamId.Value) &&
                   ownerInventory != null && ownerInventory == InventoryUI.Instance;
        }
        private void Release()
        {
            // Both Dismiss and OnDestroy call this. The flag keeps the blocker and lock from being
            // released twice.
            if (released) return;
            released = true;
            UiOverlayInputBlocker.SetBlocked(925113, false);
            UiInputLock.Release(InputOwner);
        }
        private void OnDestroy()
        {
            Release();
            if (instance == this) instance = null;
        }
        private void Update()
        {
            if (!RainbowChestService.LocalAlive || !OwnsPreview() ||
                Input.GetKeyDown(KeyCode.Escape))
            {
                Dismiss();
                return;
            }
            // Player input is forced off every frame while the preview is open.
            if (PlayerInput.Instance != null) PlayerInput.Instance.active = false;
        }
        private void OnGUI()
        {
            // After Dismiss this object can still get OnGUI calls until it is destroyed, so a
            // dismissed or replaced preview draws nothing.
            if (instance != this || released || !RainbowChestService.LocalAlive || !OwnsPreview()) return;
            ReforgedGuiTheme.Ensure();
            LocalizationService.ApplyGuiFont();
            GUI.depth = -2100;
            ReforgedGuiTheme.DrawDim();
            // The panel shrinks to keep a 12 px margin on each side of small screens.
            float width = Mathf.Min(620f, Screen.width - 24f);
            float height = Mathf.Min(360f, Screen.height - 24f);
            Rect panel = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            GUI.Box(panel, GUIContent.none, ReforgedGuiTheme.Window);
            float elapsed = Time.unscaledTime - started;
            bool stopped = elapsed >= RainbowSlotPresentation.PriceStop;
            RainbowSlotPresentation.Lamps(panel, elapsed);
            GUIStyle title = new GUIStyle(ReforgedGuiTheme.Heading) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            GUIStyle text = new GUIStyle(ReforgedGuiTheme.Label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            LocalizationService.ApplyGuiFont(title, text);
            GUI.Label(new Rect(panel.x + 16f, panel.y + 24f, width - 32f, 38f), LocalizationService.TranslateRuntime("RAINBOW CHEST"), title);
            // While rolling, the shown figures come from RollCost seeded by time and are for
            // display only. The real cost appears once the roll stops.
            int display = stopped ? cost : RainbowChestRules.RollCost(wallet, (uint)(elapsed * 17321f));
            GUI.Label(new Rect(panel.x + 16f, panel.y + 78f, width - 32f, 40f), display.ToString("N0") + " GOLD", title);
            GUI.Label(new Rect(panel.x + 16f, panel.y + 125f, width - 32f, 72f), LocalizationService.TranslateRuntime(stopped ? RainbowChestRules.GuaranteeText(cost) : "Rolling price… No gold has been spent."), text);
            GUI.Label(new Rect(panel.x + 16f, panel.y + 202f, width - 32f, 52f), LocalizationService.TranslateRuntime("Pick one type. Matching reels give bonus copies.\nNo charge before buying. Cancel keeps this price."), text);
            // GUI.enabled is saved here and restored below, so the buy conditions never disable
            // Cancel.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && stopped && !SaveCheckpointSafety.MutationsBlocked && RainbowChestService.Balance() >= cost;
            if (GUI.Button(new Rect(panel.x + 16f, panel.yMax - 64f, (width - 48f) / 2f, 44f), LocalizationService.TranslateRuntime("BUY & SPIN"), ReforgedGuiTheme.PrimaryButton))
            {
                // The id is copied so Dismiss can release the input lock before Accept runs.
                int accepted = id;
                Dismiss();
                RainbowChestService.Accept(accepted);
            }
            GUI.enabled = enabled;
            if (GUI.Button(new Rect(panel.x + 32f + (width - 48f) / 2f, panel.yMax - 64f, (width - 48f) / 2f, 44f), LocalizationService.TranslateRuntime("CANCEL"), ReforgedGuiTheme.Button)) Dismiss();
        }
    }
    internal static class RainbowSlotPresentation
    {
        internal const float PriceStop = 2.65f;
        internal const float Finish = 6.45f;
        /// <summary>
        /// Reels stop 0.65 s apart, from 3.4 s to 6.0 s. PriceStop (2.65) falls before the first
        /// stop and Finish (6.45) after the last.
        /// </summary>
        internal static float StopTime(int slot) { return 3.4f + slot * 0.65f; }
        internal static float Travel(float elapsed, int slot)
        {
            float t = Mathf.Clamp01(elapsed / StopTime(slot));
            // Cubic ease-out reaches exactly 27 + slot * 5 steps at StopTime(slot). Slot 0 travels
            // 27 steps in 3.4 s and slot 4 travels 47 steps in 6.0 s.
            return (27 + slot * 5) * (1f - Mathf.Pow(1f - t, 3f));
        }
        private static void Box(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }
        internal static void Lamps(Rect panel, float elapsed)
        {
            for (int i = 0; i < 22; i++)
            {
                Color color = Color.HSVToRGB(Mathf.Repeat(i / 22f + Mathf.Max(0f, elapsed) * 0.12f, 1f), 0.7f, 1f);
                // Every third lamp is lit, and the lit set steps 8 times per second. All lamps
                // stay dim outside the 0 to Finish window.
                color *= elapsed >= 0f && elapsed < Finish && i % 3 == (int)(elapsed * 8f) % 3 ? 1f : 0.48f;
                Box(new Rect(panel.x + 12f + i * (panel.width - 30f) / 22f, panel.y + 6f, 8f, 5f), color);
            }
        }
        internal static void Reel(Rect rect, Powerup[] pool, Powerup reward, int slot, float elapsed, bool idle, GUIStyle label)
        {
            float stopAt = StopTime(slot);
            float local = Mathf.Max(0f, elapsed);
            // An idle reel never shows as locked.
            bool locked = !idle && local >= stopAt;
            GUI.Box(rect, GUIContent.none, ReforgedGuiTheme.Window);
            GUI.Label(new Rect(rect.x + 8f, rect.y + 9f, rect.width - 16f, 25f), idle ? "REEL " + (slot + 1) : locked ? "LOCKED" : "SPINNING", label);
            Rect area = new Rect(rect.x + 10f, rect.y + 43f, rect.width - 20f, Mathf.Max(80f, rect.height - 91f));
            Box(area, new Color(0.035f, 0.025f, 0.022f));
            GUI.BeginGroup(area);
            // The icon is capped at 100 px, at 58% of the area width and at 39% of its height.
            // Pitch adds an 18 px gap between rows.
            float icon = Mathf.Min(100f, Mathf.Min(area.width * 0.58f, area.height * 0.39f));
            float pitch = icon + 18f;
            float travel = Travel(local, slot);
            int tick = Mathf.FloorToInt(travel);
            float fraction = travel - tick;
            int rewardIndex = Array.IndexOf(pool, reward);
            for (int offset = -2; offset <= 2; offset++)
            {
                // The double modulo keeps the index non-negative when the offset goes below zero.
                // At full travel (tick = 27 + slot * 5, fraction 0), the centre row (offset 0)
                // lands exactly on rewardIndex.
                int index = ((rewardIndex + tick - (27 + slot * 5) + offset) % pool.Length + pool.Length) % pool.Length;
                // Subtracting fraction scrolls the rows smoothly between whole ticks.
                Rect iconRect = new Rect((area.width - icon) / 2f, (area.height - icon) / 2f + (offset - fraction) * pitch, icon, icon);
                if (idle) GUI.Label(iconRect, "?", new GUIStyle(label) { fontSize = 48, alignment = TextAnchor.MiddleCenter });
                else
                {
                    Sprite sprite = pool[index].sprite;
                    if (sprite != null && sprite.texture != null)
                    {
                        Rect uv = sprite.textureRect;
                        // textureRect is in pixels. Dividing by the texture size gives the
                        // normalized UVs needed for sprites packed in an atlas.
                        GUI.DrawTextureWithTexCoords(iconRect, sprite.texture, new Rect(uv.x / sprite.texture.width, uv.y / sprite.texture.height, uv.width / sprite.texture.width, uv.height / sprite.texture.height));
                    }
                }
            }
            Color lockColor = locked ? new Color(0.95f, 0.78f, 0.26f) : new Color(0.6f, 0.42f, 0.18f);
            // The two lines sit half a pitch above and below centre, framing the row that lands on
            // the reward.
            Box(new Rect(0f, (area.height - pitch) / 2f, area.width, 2f), lockColor);
            Box(new Rect(0f, (area.height + pitch) / 2f, area.width, 2f), lockColor);
            GUI.EndGroup();
            GUI.Label(new Rect(rect.x + 8f, rect.yMax - 38f, rect.width - 16f, 30f), idle ? "?" : locked ? "✓" : "▼", label);
        }
    }
    internal sealed class RainbowSlotAudio : MonoBehaviour
    {
        internal int TickCount { get; private set; }
        internal int StopCount { get { return stops; } }
        internal bool Finished { get { return finished; } }
        private AudioSource source;
        private AudioClip tick;
        private AudioClip stop;
        private AudioClip coin;
        private AudioClip finish;
        private float started = -1f;
        private float nextTick;
        private int stops;
        private bool paid;
        private bool finished;
        private bool priceOnly;
        private void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = 0.45f;
            source.ignoreListenerVolume = false;
            tick = Make("Reel ratchet", 0.028f, 1350f, 80f, 0.25f);
            stop = Make("Reel stop", 0.140f, 280f, -160f, 0.32f);
            coin = Make("Price chime", 0.300f, 1200f, 400f, 0.04f);
            finish = Make("Reward ready", 0.600f, 660f, 660f, 0.015f);
        }
        private static AudioClip Make(string name, float duration, float frequency, float sweep, float noise)
        {
            // The output is mono at 22050 Hz. For example, the 0.028 s tick gives (int)617.4 = 617
            // samples.
            int count = (int)(22050f * duration);
            float[] data = new float[count];
            // The fixed seed makes the noise in each clip identical on every build.
            System.Random random = new System.Random(173);
            for (int i = 0; i < count; i++)
            {
                float time = i / 22050f, progress = time / duration;
                // This is the phase integral of a linear chirp: the pitch moves from frequency to
                // frequency + sweep over the clip.
                float phase = 2f * Mathf.PI * (frequency * time + sweep * time * time / (2f * duration));
                // A 4 ms attack ramp avoids a click at the start, then the sound decays
                // quadratically to zero at the end.
                float envelope = Mathf.Min(1f, time / 0.004f) * Mathf.Pow(1f - progress, 2f);
                data[i] = envelope * (0.38f * Mathf.Sin(phase) + noise * ((float)random.NextDouble() * 2f - 1f));
            }
            AudioClip clip = AudioClip.Create(name, count, 1, 22050, false);
            clip.SetData(data, 0);
            return clip;
        }
        internal void Begin()
        {
            priceOnly = false;
            source.Stop();
            started = Time.unscaledTime;
            // The first ratchet sounds 80 ms after the start.
            nextTick = 0.08f;
            stops = 0;
            TickCount = 0;
            paid = finished = false;
        }
        internal void BeginPrice()
        {
            Begin();
            priceOnly = true;
        }
        internal void End()
        {
            // A negative start time makes Update do nothing.
            started = -1f;
            source.Stop();
        }
        internal void ExportAuditPreview(string path)
        {
            if (!ArmorAuditMode.Enabled) return;
            // The buffer holds 7 s. Add drops samples past its end, so the finish clip (6.45 + 0.6
            // s) is cut short.
            float[] mix = new float[(int)(22050f * 7f)];
            for (float at = 0.08f; at < RainbowSlotPresentation.StopTime(4); at += Mathf.Lerp(0.05f, 0.19f, at / 6f)) Add(tick, at, Mathf.Lerp(0.8f, 0.25f, at / 5f), mix);
            Add(coin, RainbowSlotPresentation.PriceStop, 1, mix);
            for (int i = 0; i < 5; i++) Add(stop, RainbowSlotPresentation.StopTime(i), 1, mix);
            Add(finish, RainbowSlotPresentation.Finish, 1, mix);
            using (System.IO.BinaryWriter write = new System.IO.BinaryWriter(System.IO.File.Create(path)))
            {
                // The RIFF size is 36 header bytes plus the data bytes. BinaryWriter writes
                // little-endian, which WAV requires.
                write.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); write.Write(36 + mix.Length * 2);
                write.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); write.Write(16); write.Write((short)1); write.Write((short)1);
                // The byte rate is 22050 × 2 = 44100 and the block align is 2 bytes, for 16-bit
                // mono PCM.
                write.Write(22050); write.Write(44100); write.Write((short)2); write.Write((short)16);
                write.Write(System.Text.Encoding.ASCII.GetBytes("data")); write.Write(mix.Length * 2);
                // Values are clamped before scaling so loud overlaps saturate instead of wrapping
                // around in the short.
                foreach (float value in mix) write.Write((short)(Mathf.Clamp(value, -1f, 1f) * 32767f));
            }
        }
        private static void Add(AudioClip clip, float at, float gain, float[] mix)
        {
            float[] data = new float[clip.samples];
            clip.GetData(data, 0);
            int start = (int)(at * 22050f);
            // The 0.45 gain matches the live AudioSource volume.
            for (int i = 0; i < data.Length && i + start < mix.Length; i++) mix[i + start] += data[i] * gain * 0.45f;
        }
        private void Update()
        {
            if (started < 0f) return;
            float elapsed = Time.unscaledTime - started;
            if (priceOnly)
            {
                if (elapsed >= nextTick && elapsed < RainbowSlotPresentation.PriceStop)
                {
                    source.PlayOneShot(tick, 0.5f);
                    // Tick spacing widens from 0.05 s to 0.19 s as the price roll slows toward
                    // PriceStop.
                    nextTick = elapsed + Mathf.Lerp(0.05f, 0.19f, elapsed / RainbowSlotPresentation.PriceStop);
                }
                if (!paid && elapsed >= RainbowSlotPresentation.PriceStop)
                {
                    source.PlayOneShot(coin);
                    paid = true;
                }
                // The price preview plays only ticks and the coin, never reel stops or the finish
                // sound.
                return;
            }
            if (elapsed >= nextTick && elapsed < RainbowSlotPresentation.StopTime(4))
            {
                source.PlayOneShot(tick, Mathf.Lerp(0.8f, 0.25f, elapsed / 5f));
                TickCount++;
                // Lerp clamps at 1, so after 5 s ticks keep the 0.19 s spacing until the last reel
                // stops.
                nextTick = elapsed + Mathf.Lerp(0.05f, 0.19f, elapsed / 5f);
            }
            // A loop rather than an if, so a long frame still plays and counts every stop it
            // passed.
            while (stops < 5 && elapsed >= RainbowSlotPresentation.StopTime(stops))
            {
                source.PlayOneShot(stop);
                stops++;
            }
            if (!paid && elapsed >= RainbowSlotPresentation.PriceStop)
            {
                source.PlayOneShot(coin);
                paid = true;
            }
            if (!finished && elapsed >= RainbowSlotPresentation.Finish)
            {
                source.PlayOneShot(finish);
                finished = true;
            }
        }
        private void OnDestroy()
        {
            // Clips made with AudioClip.Create are not freed with the GameObject, so they are
            // destroyed here.
            foreach (AudioClip clip in new AudioClip[] { tick, stop, coin, finish })
                if (clip != null) Destroy(clip);
        }
    }
}
