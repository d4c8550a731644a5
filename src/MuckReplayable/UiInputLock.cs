using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged {
internal static class UiInputLock {
	static readonly HashSet<string> Owners = new HashSet<string>(StringComparer.Ordinal);
	static PlayerInput capturedInput;
	static bool inputWasActive;
	static int releasedFrame = -1;

	internal static event Action ForceClose;
	internal static bool Any => Owners.Count > 0;
	internal static bool IsHeld(string owner) => owner != null && Owners.Contains(owner);
	// Also true on the release frame, so the key press that closed an overlay does not reach vanilla input.
	internal static bool BlocksVanillaInput => Owners.Count > 0 || releasedFrame == Time.frameCount;

	internal static void Acquire(string owner) {
		if (string.IsNullOrEmpty(owner)) return;
		bool firstOwner = Owners.Add(owner) && Owners.Count == 1;
		if (firstOwner) {
			capturedInput = PlayerInput.Instance;
			inputWasActive = capturedInput != null && capturedInput.active;
		}
		Enforce();
	}

	internal static void Release(string owner) {
		if (owner == null || !Owners.Remove(owner) || Owners.Count > 0) return;
		releasedFrame = Time.frameCount;
		if (capturedInput != null && capturedInput == PlayerInput.Instance) capturedInput.active = inputWasActive;
		capturedInput = null;
		ApplyDefaultCursor();
	}

	// While any owner holds the lock, reassert the disabled input and free cursor.
	internal static void Tick() {
		if (Owners.Count > 0) Enforce();
	}

	static void Enforce() {
		var input = PlayerInput.Instance;
		if (input != null) {
			if (input != capturedInput) { capturedInput = input; inputWasActive = input.active; }
			input.active = false;
		}
		Cursor.lockState = CursorLockMode.None;
		Cursor.visible = true;
	}

	// A new Muck session must not inherit a plugin's stale "open" flag or vanilla mouse ownership.
	internal static void OnSceneLoaded() {
		Owners.Clear();
		capturedInput = null;
		try { ForceClose?.Invoke(); } catch (Exception error) { Plugin.Log?.LogWarning("Overlay scene cleanup failed: " + error.Message); }
		Owners.Clear();
		if (GameManager.instance == null) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
	}

	internal static void ApplyDefaultCursor() {
		if (Owners.Count > 0) { Enforce(); return; }
		bool free = GameManager.instance == null || GameManager.state != GameManager.GameState.Playing
			|| PlayerInput.Instance == null || !PlayerInput.Instance.active || VanillaUiOpen();
		Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
		Cursor.visible = free;
	}

	internal static bool VanillaUiOpen() {
		var input = OtherInput.Instance;
		if (input == null) return false;
		try { return input.paused || input.OtherUiActive() || input.IsAnyMenuOpen(); }
		catch { return true; } // menu containers may not exist yet
	}

	internal static bool ChatTyping => ChatBox.Instance != null && ChatBox.Instance.typing;
}

[HarmonyPatch(typeof(OtherInput), "Update")]
static class UiInputLockOtherInputPatch {
	static bool Prefix() { return !UiInputLock.BlocksVanillaInput; }
}

// While our overlay owns input, suppress the vanilla chat UI path; active chat typing
// remains untouched so an in-progress chat message is not lost.
[HarmonyPatch(typeof(ChatBox), "UserInput")]
static class UiInputLockChatPatch {
	static bool Prefix(ChatBox __instance) { return !UiInputLock.BlocksVanillaInput || (__instance != null && __instance.typing); }
}

[HarmonyPatch(typeof(Hotbar), "Update")]
static class UiInputLockHotbarPatch {
	static bool Prefix() { return !UiInputLock.BlocksVanillaInput; }
}
}
