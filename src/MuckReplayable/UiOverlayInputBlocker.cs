/*
 * Counts integer owners that need world input blocked. While any owner remains, a full-screen
 * raycast catcher is active and each event system's focus is moved onto it. Each event system's
 * prior selection and navigation setting are saved once and restored when the last owner leaves.
 * Synchronize also runs before every EventSystem update through the patch below.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MuckReforged {
// A nearly transparent, topmost screen-space canvas catches pointer events outside the
// overlays, so clicks do not reach the world while any overlay is open.
static class UiOverlayInputBlocker {
	/// <summary>
	/// Adding the same id twice has no extra effect, and removing an absent id does nothing.
	/// </summary>
	static readonly HashSet<int> Owners = new HashSet<int>();
	static GameObject root;
	static readonly Dictionary<EventSystem, FocusState> Focus = new Dictionary<EventSystem, FocusState>();

	sealed class FocusState {
		internal GameObject Selection;
		internal bool Navigation;
	}

	internal static void SetBlocked(int owner, bool blocked) {
		if (blocked) Owners.Add(owner); else Owners.Remove(owner);
		if (Owners.Count > 0) Ensure();
		if (root != null) root.SetActive(Owners.Count > 0);
		if (Owners.Count == 0) {
			// The last overlay is gone: restore each event system's prior selection and navigation state.
			foreach (var entry in Focus) {
				var events = entry.Key;
				// Skips event systems that have been destroyed since their state was saved.
				if (events == null) continue;
				events.sendNavigationEvents = entry.Value.Navigation;
				var previous = entry.Value.Selection;
				// The old selection comes back only if nothing else took focus and it is still
				// active; otherwise a selection left on the blocker is cleared.
				if ((events.currentSelectedGameObject == null || events.currentSelectedGameObject == root)
					&& previous != null && previous.activeInHierarchy) events.SetSelectedGameObject(previous);
				else if (events.currentSelectedGameObject == root) events.SetSelectedGameObject(null);
			}
			// Clearing the saved state makes the next block capture fresh state.
			Focus.Clear();
			return;
		}
		Synchronize(EventSystem.current);
	}

	// Takes keyboard focus and navigation away from background controls while an overlay is open.
	internal static void Synchronize(EventSystem events) {
		if (Owners.Count == 0 || events == null) return;
		Ensure();
		root.SetActive(true);
		// State is saved only the first time an event system is seen, so later calls do not
		// overwrite it with the blocker's selection.
		if (!Focus.ContainsKey(events)) Focus.Add(events, new FocusState { Selection = events.currentSelectedGameObject, Navigation = events.sendNavigationEvents });
		events.sendNavigationEvents = false;
		// Skips the call while the event system is already changing its selection.
		if (!events.alreadySelecting && events.currentSelectedGameObject != root) events.SetSelectedGameObject(root);
	}

	static void Ensure() {
		if (root != null) return;
		root = new GameObject("Muck Replayable Overlay Input Blocker", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(Image));
		Object.DontDestroyOnLoad(root);
		var canvas = root.GetComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.overrideSorting = true;
		// The maximum sorting order puts this canvas above other overlay canvases.
		canvas.sortingOrder = short.MaxValue;
		var scaler = root.GetComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920f, 1080f);
		scaler.matchWidthOrHeight = 0.5f;
		var image = root.GetComponent<Image>();
		// The alpha of 0.001 keeps the image nearly invisible while it still receives raycasts,
		// and the anchors stretch it over the whole screen.
		image.color = new Color(0f, 0f, 0f, 0.001f);
		image.raycastTarget = true;
		var rect = root.transform as RectTransform;
		rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
		// The blocker starts inactive; SetBlocked and Synchronize turn it on.
		root.SetActive(false);
	}
}

[HarmonyPatch(typeof(EventSystem), "Update")]
static class OverlayEventSystemInputPatch {
	/// <summary>
	/// Runs before every update, so new event systems and any lost focus are reclaimed each frame.
	/// </summary>
	static void Prefix(EventSystem __instance) { UiOverlayInputBlocker.Synchronize(__instance); }
}
}
