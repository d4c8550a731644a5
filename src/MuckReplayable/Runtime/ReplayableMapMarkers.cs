/*
 * This file puts player pings on the map and keeps player markers on it after death, greyed out
 * until respawn. MakePing is replaced so each spawned ping also gets a map marker, stored against
 * the ping in a weak table, and HidePing removes that marker again. UpdateMap is replaced so
 * player markers stay shown while their object is inactive. The kill and respawn postfixes switch
 * the marker tint.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged
{
    internal static class ReplayableMapMarkers
    {
        private sealed class Holder { internal Map.MapMarker Marker; }
        /// <summary>
        /// Keyed weakly by ping, so an entry is released once its ping is garbage-collected and
        /// needs no manual cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerPing, Holder> PingMarkers = new ConditionalWeakTable<PlayerPing, Holder>();

        /// <summary>
        /// Creates the holder on first use and overwrites any marker stored earlier.
        /// </summary>
        internal static void Set(PlayerPing ping, Map.MapMarker marker) { PingMarkers.GetOrCreateValue(ping).Marker = marker; }
        /// <summary>
        /// Returns null for a null ping, or for a ping made while no map existed.
        /// </summary>
        internal static Map.MapMarker Get(PlayerPing ping) { return ping != null && PingMarkers.TryGetValue(ping, out Holder holder) ? holder.Marker : null; }

        internal static void SetPlayerFade(int playerId, bool dead)
        {
            if (Map.Instance?.mapMarkers == null || GameManager.players == null) return;
            if (!GameManager.players.TryGetValue(playerId, out PlayerManager player) || player == null) return;
            foreach (var marker in Map.Instance.mapMarkers)
            {
                // Finds the player's marker by matching its world object to the player's
                // transform. Other marker types, and markers without an image object, are skipped.
                if (marker == null || marker.type != Map.MarkerType.Player || marker.worldObject != player.transform || marker.marker == null) continue;
                var image = marker.marker.GetComponent<RawImage>();
                // A dead player gets a translucent grey tint. Passing false restores plain white.
                if (image != null) image.color = dead ? new Color(0.55f, 0.55f, 0.55f, 0.42f) : Color.white;
            }
        }
    }

    [HarmonyPatch(typeof(PingController), "MakePing")]
    internal static class MapVisiblePingPatch
    {
        static bool Prefix(PingController __instance, Vector3 pos, string name, string pingedName)
        {
            // Does the original's work itself: spawns the ping prefab at the position and sets its
            // names, then adds a map marker.
            var go = UnityEngine.Object.Instantiate(__instance.pingPrefab, pos, Quaternion.identity);
            var ping = go.GetComponent<PlayerPing>();
            ping.SetPing(name, pingedName);
            if (Map.Instance != null)
            {
                // The marker follows the ping object's transform and is labelled with the pinger's
                // name at half size.
                ReplayableMapMarkers.Set(ping, Map.Instance.AddMarker(
                    go.transform,
                    Map.MarkerType.Ping,
                    null,
                    new Color(0f, 0.81f, 1f),
                    "<size=50%>" + name,
                    0.72f));
            }
            // Returning false skips the original MakePing, so the ping is not spawned twice.
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerPing), "HidePing")]
    internal static class RemoveMapPingPatch
    {
        static void Postfix(PlayerPing __instance)
        {
            var marker = ReplayableMapMarkers.Get(__instance);
            // Pings with no stored marker, such as those made while no map existed, are left
            // alone.
            if (marker != null && Map.Instance != null) Map.Instance.RemoveMarker(marker);
        }
    }

    [HarmonyPatch(typeof(Map), "UpdateMap")]
    internal static class KeepDeadPlayerMapPatch
    {
        /// <summary>
        /// A private Map method, resolved once here and invoked by reflection for each shown
        /// marker.
        /// </summary>
        private static readonly MethodInfo WorldToMap = AccessTools.Method(typeof(Map), "WorldPositionToMap");
        static bool Prefix(Map __instance)
        {
            // Player markers stay visible at their last known position even while
            // the player's GameObject is inactive.
            foreach (var marker in __instance.mapMarkers)
            {
                if (marker?.marker == null) continue;
                // Player markers only need a world object that is not null; other types also need
                // it to be active in the hierarchy. A destroyed Unity object compares equal to
                // null, which hides its marker.
                bool visible = marker.worldObject != null && (marker.type == Map.MarkerType.Player || marker.worldObject.gameObject.activeInHierarchy);
                marker.marker.gameObject.SetActive(visible);
                // An inactive transform keeps its last position, so a dead player's marker stays
                // where they fell.
                if (visible) marker.marker.localPosition = (Vector3)WorldToMap.Invoke(__instance, new object[] { marker.worldObject.position });
            }
            // Returning false skips the original UpdateMap.
            return false;
        }
    }

    [HarmonyPatch(typeof(GameManager), "KillPlayer")]
    internal static class FadeDeadMapPlayerPatch
    {
        /// <summary>
        /// The marker is greyed out but stays on the map because of the UpdateMap replacement.
        /// </summary>
        static void Postfix(int id) { ReplayableMapMarkers.SetPlayerFade(id, true); }
    }

    [HarmonyPatch(typeof(GameManager), "RespawnPlayer")]
    internal static class RestoreMapPlayerPatch
    {
        static void Postfix(int id) { ReplayableMapMarkers.SetPlayerFade(id, false); }
    }
}
