/*
 * Reference-counts callers that want UI input paused: the first owner to pause disables the
 * current EventSystem and remembers its enabled state, and only when the last owner resumes is
 * that state restored.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MuckReforged
{
    internal static partial class SaveUiInputPause
    {
        private static EventSystem captured;
        private static bool wasEnabled;
        private static readonly HashSet<int> Owners = new HashSet<int>();

        internal static void SetPaused(int owner, bool paused)
        {
            if (paused)
            {
                // Repeat pauses by the same owner are ignored.
                if (!Owners.Add(owner) || Owners.Count != 1) return;
                captured = EventSystem.current;
                if (captured != null)
                {
                    wasEnabled = captured.enabled;
                    captured.enabled = false;
                }
                return;
            }
            if (!Owners.Remove(owner) || Owners.Count != 0) return;
            if (captured != null) captured.enabled = wasEnabled;
            captured = null;
        }
    }
}
