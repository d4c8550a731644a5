/*
 * Pairs a Steam ID with that player's saved run state for serialization.
 */
using System;

namespace MuckReforged {
    [Serializable]
    public sealed class ParticipantSave {
        public ulong SteamId;
        public PlayerRunSave Player;
    }
}
