/*
 * Holds a joining client's world still while the host's state arrives. Begin pauses time, blocks
 * UI input and sets the checkpoint freeze flag. TryQueue then buffers incoming updates in a
 * bounded replay queue. Complete replays them in order and starts the game, while Fail logs the
 * error, leaves the world without a checkpoint and ends the session. Each entry point ties itself
 * to the GameManager and session generation captured by Begin, so a transition that has been
 * superseded is reset instead of applied.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static class SaveLateJoinGate
    {
        internal static bool Active { get; private set; }
        /// <summary>
        /// False once the GameManager instance or the session generation differs from what Begin
        /// captured.
        /// </summary>
        internal static bool Current =>
            Active && world != null && world == GameManager.instance &&
            generation == RunSaveService.SessionGeneration;
        private static GameManager world;
        private static int generation;
        private static float previousTimeScale;
        /// <summary>
        /// One key shared by the pause and overlay blocker calls, so Reset releases exactly what
        /// Begin set.
        /// </summary>
        private const int Blocker = 925258;
        private static readonly SaveReplayQueue updates = new SaveReplayQueue();

        internal static void Begin()
        {
            // Refuses to nest with another late join or with an active checkpoint.
            if (Active || SaveCheckpointSafety.Active)
                throw new InvalidOperationException("Another world transition is active.");
            world = GameManager.instance;
            if (world == null) throw new InvalidOperationException(
                "Late-join world is not initialized.");
            generation = RunSaveService.SessionGeneration;
            SaveCheckpointSafety.InstallWrappers();
            Active = true;
            // Saved so Reset can restore the scale that was in effect before the freeze.
            previousTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            SaveUiInputPause.SetPaused(Blocker, true);
            GameManager.state = GameManager.GameState.Playing;
            // The local freeze fence must not wait for host-originated load RPCs.
            TieredStorage.CheckpointFrozen = true;
            UiOverlayInputBlocker.SetBlocked(Blocker, true);
        }

        // Returns true when the gate consumed the packet: it was buffered for
        // replay, or dropped because the transition was superseded.
        internal static bool TryQueue(LocalClient.PacketHandler handler, Packet packet)
        {
            if (!Active) return false;
            // A stale transition is torn down, and the packet is still reported as consumed so it
            // is not handled live.
            if (!Current)
            {
                Reset();
                return true;
            }
            try
            {
                // Only the unread bytes are stored; each replay wraps them in a fresh Packet and
                // runs the handler through ApplyNetwork.
                var remaining = SaveCheckpointSafety.Remaining(packet);
                if (!updates.Enqueue(remaining, bytes =>
                {
                    using var replay = new Packet(bytes);
                    SaveCheckpointSafety.ApplyNetwork(() => handler(replay));
                }))
                    Fail("Late-join update buffer exceeded its bound.");
            }
            catch (Exception e)
            {
                Fail("Cannot buffer late-join update: " + e.Message);
            }
            return true;
        }

        internal static void Complete()
        {
            if (!Current)
            {
                Reset();
                return;
            }
            var expected = world;
            try
            {
                updates.Replay();
                // Replayed handlers can end the session, so Current is checked again before the
                // game starts.
                if (!Current) { Reset(); return; }
                // Reset runs first so time scale and input are restored before StartGame.
                Reset();
                expected.StartGame();
            }
            catch (Exception e)
            {
                Fail("Late-join update replay failed: " + e.Message);
            }
        }

        internal static void Fail(string reason)
        {
            Plugin.Log.LogError(reason);
            ReforgedRuntime.Instance?.Notify(
                "World synchronization failed; leaving without saving. " + reason, 8f);
            // The world is captured before Reset clears the field.
            var left = world ?? GameManager.instance;
            Reset();
            RunSaveService.EndSession();
            SaveBeforeLeavingWorldPatch.LeaveWithoutCheckpoint(left);
        }

        internal static void Reset()
        {
            bool wasActive = Active;
            Active = false;
            updates.Clear();
            world = null;
            // Restoring only after an active gate keeps repeated Reset calls from applying a stale
            // time scale.
            if (wasActive)
            {
                Time.timeScale = previousTimeScale;
                SaveUiInputPause.SetPaused(Blocker, false);
                TieredStorage.CheckpointFrozen = false;
                UiOverlayInputBlocker.SetBlocked(Blocker, false);
            }
        }
    }
}
