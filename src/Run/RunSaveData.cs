/*
 * Plain serializable classes describe one saved run. RunSaveData is the root: it holds world
 * generation and modifier settings, day and time, difficulty and mode, id counters, and the
 * player. It also keeps lists of participants, removed resources, builds, containers, world items
 * and landmarks. Inventories, chests and containers all reuse ItemStackSave for their slots.
 * Positions are stored as Vec3, which keeps three float fields and converts to and from Vector3.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MuckReforged {
    [Serializable]
    public sealed class RunSaveData {
        /// <summary>
        /// Field initializers give every new instance format version 8 and the mod version string.
        /// </summary>
        public int FormatVersion = 8;
        public string ModVersion = "2.0.3";
        public string WorldName;
        public string TimestampUtc;
        public ulong SteamId;
        public int Seed;
        public int MapSize;
        /// <summary>
        /// Generation has no initializer, so it starts null, while Modifiers starts as a fresh
        /// object.
        /// </summary>
        public WorldGenerationSettings Generation;
        public WorldModifierSettings Modifiers = new WorldModifierSettings();
        public string GenerationSignature;
        public string GenerationLayoutSignature;
        public int Day;
        public float DayTime;
        public float TotalTime;
        public int Difficulty;
        public int GameMode;
        public int FriendlyFire;
        public int ResourceGlobalId;
        public int ItemGlobalId;
        /// <summary>
        /// Player and every list start non-null and empty, so code filling a new save can add to
        /// them directly.
        /// </summary>
        public PlayerRunSave Player = new PlayerRunSave();
        public List<ParticipantSave> Participants = new List<ParticipantSave>();
        public List<int> RemovedResourceIds = new List<int>();
        public List<BuildRunSave> Builds = new List<BuildRunSave>();
        public List<ContainerRunSave> Containers = new List<ContainerRunSave>();
        public List<WorldItemRunSave> WorldItems = new List<WorldItemRunSave>();
        public List<string> DiscoveredLandmarks = new List<string>();
    }

    [Serializable]
    public sealed class PlayerRunSave {
        public Vec3 Position = new Vec3();
        public float Hp;
        public float Shield;
        public float Stamina;
        public float Hunger;
        public int DraculaStacks;
        public int PendingContractCoins;
        public List<ItemStackSave> Inventory = new List<ItemStackSave>();
        /// <summary>
        /// MouseItem starts null, unlike the Inventory list.
        /// </summary>
        public ItemStackSave MouseItem;
        public List<int> Powerups = new List<int>();
        public List<int> MythicalPowerups = new List<int>();
        public List<int> Armor = new List<int>();
        public string EquippedRing;
        public string EquippedNecklace;
    }

    [Serializable]
    public sealed class ItemStackSave {
        public int Cell;
        public int ItemId;
        public string ItemName;
        public int Amount;
        /// <summary>
        /// FuelUses defaults to -1, not 0, so an unset value is distinguishable from zero.
        /// </summary>
        public int FuelUses = -1;
    }

    [Serializable]
    public sealed class BuildRunSave {
        public int ObjectId;
        public int ItemId;
        public string ItemName;
        public int YRotation;
        public int UpgradeTier;
        public int Hp;
        public int MaxHp;
        public int OwnerId;
        public Vec3 Position = new Vec3();
        /// <summary>
        /// Each build carries its own chest slot list, separate from the Containers list on the
        /// root.
        /// </summary>
        public List<ItemStackSave> Chest = new List<ItemStackSave>();
    }

    [Serializable]
    public sealed class WorldItemRunSave {
        public int ObjectId;
        public int ItemId;
        public string ItemName;
        public int Amount;
        public bool IsPowerup;
        public bool Mythical;
        /// <summary>
        /// PowerupId defaults to -1 while IsPowerup and Mythical default to false.
        /// </summary>
        public int PowerupId = -1;
        public int FuelUses = -1;
        public Vec3 Position = new Vec3();
    }

    [Serializable]
    public sealed class ContainerRunSave {
        public int ObjectId;
        public int Capacity;
        public Vec3 Position = new Vec3();
        public List<ItemStackSave> Items = new List<ItemStackSave>();
    }

    [Serializable]
    public sealed class Vec3 {
        public float X;
        public float Y;
        public float Z;

        /// <summary>
        /// The parameterless constructor must be declared explicitly because the Vector3
        /// constructor exists, and the new Vec3() field initializers rely on it.
        /// </summary>
        public Vec3() { }
        public Vec3(Vector3 value) { X = value.x; Y = value.y; Z = value.z; }
        /// <summary>
        /// This returns a new Vector3 from the stored floats, so a Vector3 converted in and back
        /// out keeps its values.
        /// </summary>
        public Vector3 ToVector3() { return new Vector3(X, Y, Z); }
    }
}
