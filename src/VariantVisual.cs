/*
 * Restyles a mob a frame after it spawns. Initialize stores a variant kind, tint and speed
 * multiplier, and Start later applies them to the Mob on the same object. Every variant gets the
 * speed change and a tint. Deer and boar are rescaled, and the goblin rider gets a shrunken,
 * tinted clone of a goblin mob mounted on its back.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Concurrent;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using Steamworks;
using System.Diagnostics.Contracts;

namespace MuckReforged;

internal sealed class VariantVisual : MonoBehaviour {
    private VariantKind kind;
    private Color tint;
    private float speedMultiplier;

    internal void Initialize(VariantKind value, Color color, float speed) {
        kind = value;
        tint = color;
        speedMultiplier = speed;
    }

    /// <summary>
    /// Defers everything by one frame, so Initialize called in the same frame as AddComponent is
    /// still seen; ends quietly without a Mob.
    /// </summary>
    private System.Collections.IEnumerator Start() {
        yield return null;
        Mob mob = GetComponent<Mob>();
        if (mob == null) yield break;
        if (mob.agent != null) mob.SetSpeed(speedMultiplier);
        TintRenderers(gameObject, tint);
        if (kind == VariantKind.GoblinRider) AttachGoblinRider();
        if (kind == VariantKind.ForestDeer) {
            // Multiplies the current scale, e.g. unit scale becomes 0.88 wide, 1.15 tall, 0.90
            // deep.
            transform.localScale = Vector3.Scale(transform.localScale, new Vector3(0.88f, 1.15f, 0.90f));
        }
        if (kind == VariantKind.WildBoar) {
            transform.localScale = Vector3.Scale(transform.localScale, new Vector3(0.90f, 0.72f, 1.05f));
        }
    }

    private void AttachGoblinRider() {
        if (MobSpawner.Instance?.allMobs == null) return;
        // Takes the first non-boss type whose name contains "goblin" in any case; null names count
        // as empty.
        MobType type = MobSpawner.Instance.allMobs.FirstOrDefault(t => t != null && !t.boss &&
            ((t.name ?? string.Empty).IndexOf("goblin", StringComparison.OrdinalIgnoreCase) >= 0));
        if (type?.mobPrefab == null) return;
        GameObject riderObject = VisualCloneFactory.Instantiate(type.mobPrefab, transform, "Reforged Goblin Rider Visual");
        if (riderObject == null) return;
        // Local to the parent mob: 1.25 up, slightly back.
        riderObject.transform.localPosition = new Vector3(0f, 1.25f, -0.05f);
        riderObject.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
        riderObject.transform.localScale = Vector3.one * 0.62f;
        VisualCloneFactory.PrepareRider(riderObject);
        TintRenderers(riderObject, new Color(0.85f, 0.65f, 0.38f));
    }

    private static void TintRenderers(GameObject root, Color color) {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) {
            foreach (Material material in renderer.materials) {
                if (material == null || !material.HasProperty("_Color")) continue;
                // Moves 48% toward the tinted colour, e.g. channel 1 with tint 0.5 gives 1 + (0.5
                // − 1) × 0.48 = 0.76.
                material.color = Color.Lerp(material.color, material.color * color, 0.48f);
                // Only tints with a channel above 0.9 glow; the rider's 0.85 never does.
                if (material.HasProperty("_EmissionColor") && color.maxColorComponent > 0.9f) material.SetColor("_EmissionColor", color * 0.35f);
            }
        }
    }
}
