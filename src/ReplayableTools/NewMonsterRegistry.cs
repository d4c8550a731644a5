/*
 * Clones existing mob types into a fixed set of reforged variants, adds them to the spawner, the
 * night spawn roster and the boss rotation, and computes their spawn weights. Install(MobSpawner)
 * must run first, because it fills the ById and ByKind maps that Get, TryGet, Install(GameLoop)
 * and ApplySpawnedType read, and Install(GameLoop) returns early while ById is empty. Each
 * definition finds its base model by searching the spawner's non-clone types. Each clone's id is
 * its index in the rebuilt allMobs array, so when a mob spawns, ApplySpawnedType can use that id
 * to scale its stats and attach a visual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

internal static class NewMonsterRegistry
{
    /// <summary>
    /// Maps a clone's allMobs index to its definition. It is cleared and refilled together with
    /// ByKind on every full Install.
    /// </summary>
    private static readonly Dictionary<int, ReforgedMobDefinition> ById = new Dictionary<int, ReforgedMobDefinition>();
    /// <summary>
    /// A kind whose base model was not found gets no entry, so Get returns null for it.
    /// </summary>
    private static readonly Dictionary<ReforgedMobKind, MobType> ByKind = new Dictionary<ReforgedMobKind, MobType>();

    /// <summary>
    /// Clones are appended after the existing types in this order, so ids follow it. Enemy
    /// arguments are dayStart, dayPeak, maxWeight, stat, speed and an optional cooldown multiplier;
    /// for example, Powder Goblin clones a goblin with 1.48x stats and 0.92x speed.
    /// </summary>
    private static readonly ReforgedMobDefinition[] Definitions =
    {
        Enemy(ReforgedMobKind.GoblinRider, "Goblin Dave Rider", FindDave, 2, 6, .22f, 1.35f, 1.18f),
        Enemy(ReforgedMobKind.BombGoblin, "Powder Goblin", FindGoblin, 4, 8, .14f, 1.48f, .92f),
        Enemy(ReforgedMobKind.StormShaman, "Storm Shaman", FindRangedGoblin, 5, 9, .14f, 1.36f, .94f, .66f),
        Enemy(ReforgedMobKind.CrystalGolem, "Crystal Golem", FindGolem, 6, 11, .12f, 1.72f, .80f),
        EpicBoss(ReforgedMobKind.PrimeGolem, "Prime Golem", FindGolem, 2.5f, 2.5f),
        EpicBoss(ReforgedMobKind.Golitah, "Golitah", FindGolem, 2.0f, 1.35f),
        Enemy(ReforgedMobKind.EmberWyvern, "Ember Wyvern", FindWyvern, 7, 12, .10f, 1.42f, 1.12f, .82f),
        Enemy(ReforgedMobKind.GoldenGoblin, "Golden Goblin", FindGoblin, 0, 12, .01f, 1.18f, 1.05f),
        Boss(ReforgedMobKind.AncientWarden, "Ancient Warden", FindGuardian, 1.38f, 1.06f)
    };


    internal static bool TryGet(int id, out ReforgedMobDefinition definition)
    {
        return ById.TryGetValue(id, out definition);
    }

    internal static MobType Get(ReforgedMobKind kind)
    {
        ByKind.TryGetValue(kind, out MobType type);
        return type;
    }
    /// <summary>
    /// Records which spawner the maps were built for, so a repeated Install with that same spawner
    /// can skip the rebuild.
    /// </summary>
    private static MobSpawner installedSpawner;

    internal static void Install(MobSpawner spawner)
    {
        if (spawner == null || spawner.allMobs == null) return;

        // The rebuild is skipped only if this is the same spawner, the maps are filled, and every
        // registered clone is still in allMobs. If allMobs was replaced since the last build,
        // everything is rebuilt.
        if (installedSpawner == spawner && ById.Count > 0 && ByKind.Values.All(type => type != null && spawner.allMobs.Contains(type))) return;
        installedSpawner = spawner;
        ById.Clear();
        ByKind.Clear();
        // Earlier clones are dropped by their name prefix, so a rebuild neither clones a clone nor
        // keeps stale entries. Null entries stay in types and still count toward the ids, but
        // baseTypes leaves them out of the search.
        List<MobType> types = spawner.allMobs.Where(type => !IsReforgedClone(type)).ToList();
        MobType[] baseTypes = types.Where(type => type != null).ToArray();

        foreach (ReforgedMobDefinition definition in Definitions)
        {
            // FindBase is the definition's search delegate and may return null, in which case the
            // kind is skipped.
            MobType baseType = definition.FindBase(baseTypes);

            if (baseType == null || baseType.mobPrefab == null)
            {
                Plugin.Log.LogWarning("Skipped " + definition.Name + ": compatible vanilla model was not found.");
                continue;
            }

            // Instantiate makes a separate copy, so the edits below leave the original type
            // unchanged.
            MobType clone = UnityEngine.Object.Instantiate(baseType);
            clone.name = definition.Name;
            ((UnityEngine.Object)clone).name = "MuckReforged_" + definition.Kind; // hidden identity
            clone.boss = definition.Boss;
            // Floors keep the values usable: a base speed of 0.5 times 0.92 gives 0.46, and
            // cooldowns never drop below 0.2.
            clone.speed = Mathf.Max(.10f, baseType.speed * definition.SpeedMultiplier);
            clone.rangedCooldown = Mathf.Max(.2f, baseType.rangedCooldown * definition.RangedCooldownMultiplier);

            // Exactly 2.5x tankier (Prime Golem and Golitah)
            if (definition.Kind == ReforgedMobKind.PrimeGolem || definition.Kind == ReforgedMobKind.Golitah)
            {
                // Defense is capped at 0.95: a base of 0.3 becomes 0.75, but a base of 0.5 would
                // give 1.25 and is held at 0.95.
                clone.defense = Mathf.Min(.95f, baseType.defense * 2.5f);
                clone.sharpDefense = Mathf.Min(.95f, baseType.sharpDefense * 2.5f);
                clone.knockbackThreshold = baseType.knockbackThreshold * 2.5f; // exactly 2.5x
                
                clone.followPlayerDistance = baseType.followPlayerDistance * 2.5f;
                // The gap to perfect accuracy is divided by 2.5, so a base of 0.6 becomes 1 - 0.4
                // / 2.5 = 0.84.
                clone.followPlayerAccuracy = 1f - (1f - baseType.followPlayerAccuracy) / 2.5f;
                clone.spawnTime = Mathf.Max(.1f, baseType.spawnTime / 2.5f);
            }

            // The count is read before Add, so the id equals the clone's index in the final
            // allMobs array.
            clone.id = types.Count;

            types.Add(clone);

            ById.Add(clone.id, definition);
            ByKind.Add(definition.Kind, clone);
        }

        // Written back so that spawns by id can reach the clones.
        spawner.allMobs = types.ToArray();

        Plugin.Log.LogInfo(
            $"Registered {ById.Count} real Reforged mob types (total mob types: {spawner.allMobs.Length}).");
    }

    private static bool IsReforgedClone(MobType type)
    {
        if (type == null) return false;
        string name = ((UnityEngine.Object)type).name ?? string.Empty;
        return name.StartsWith("MuckReforged_", StringComparison.Ordinal)
            || name.StartsWith("MuckReplayable_BiomeMob_", StringComparison.Ordinal);
    }

    internal static void Install(GameLoop loop)
    {
        // The roster is left untouched when the setting is off or when no clones were registered.
        if (!Plugin.Settings.EnableNewMonsterTypes.Value || loop == null || ById.Count == 0) return;

        // Works on a copy of the roster, treating a null roster as empty.
        List<GameLoop.MobSpawn> mobs = new List<GameLoop.MobSpawn>(loop.mobs ?? Array.Empty<GameLoop.MobSpawn>());
        
        // Enemies
        foreach (ReforgedMobDefinition definition in
            Definitions.Where(value => !value.Animal && !value.Boss && !value.EpicOnly))
        {
            MobType mob = Get(definition.Kind);

            // Kinds that are missing or already listed are skipped, so repeated calls add no
            // duplicates.
            if (mob == null || mobs.Any(value => value?.mob == mob)) continue;

            mobs.Add(new GameLoop.MobSpawn
            {
                mob = mob,
                dayStart = definition.DayStart,
                dayPeak = definition.DayPeak,
                maxWeight = definition.MaxWeight,
                currentWeight = 0f
            });
        }
        loop.mobs = mobs.ToArray();

        // Bosses — only the Ancient Warden joins the boss rotation;
        // Prime Golem / Golitah stay EpicOnly.
        MobType boss = Get(ReforgedMobKind.AncientWarden);

        // The Ancient Warden is appended only once, and a null boss list is treated as empty.
        if (boss != null && !(loop.bosses ?? Array.Empty<MobType>()).Contains(boss))
            loop.bosses = (loop.bosses ?? Array.Empty<MobType>()).Concat(new[] { boss }).ToArray();

        // Calls the GameLoop method by reflection so the rotation picks up the new boss list. If
        // the method is not found, the ?. skips the call.
        AccessTools.Method(typeof(GameLoop), "ResetBossRotations")?.Invoke(loop, null);
        Plugin.Log.LogInfo(
            $"Night roster expanded to {loop.mobs.Length}; boss rotation has {loop.bosses.Length} types.");
    }
    internal static void ApplySpawnedType(Mob mob, int requestedType)
    {
        // The biome catalog gets the first chance. If it attaches, this method does nothing more,
        // and out-of-range ids stop at the check below.
        if (BiomeMonsterCatalog.Attach(mob, requestedType)) return;
        if (mob == null || MobSpawner.Instance?.allMobs == null ||
            requestedType < 0 || requestedType >= MobSpawner.Instance.allMobs.Length) return;

        // Ids that are not reforged clones only get the content variant treatment.
        if (!TryGet(requestedType, out ReforgedMobDefinition definition))
        {
            ContentVariants.Apply(mob);
            return;
        }

        // An existing visual means the mob was already handled. Without this check, the multiplier
        // below would be applied a second time.
        if (mob.GetComponent<ReforgedMobVisual>() != null) return;
        mob.mobType = MobSpawner.Instance.allMobs[requestedType];
        mob.multiplier *= definition.StatMultiplier;
        mob.gameObject.AddComponent<ReforgedMobVisual>().Initialize(definition);
    }

    internal static void ReplaceAnimalZone(MobZone zone)
    {
    }

    internal static float Weight(GameLoop.MobSpawn spawn, int day)
    {
        // A missing mob or a day before dayStart yields zero weight.
        if (spawn?.mob == null || day < spawn.dayStart) return 0f;

        int tier = GetReplayableTier(spawn.mob, spawn.dayStart);
        bool impossible = BalanceCurves.IsImpossible(GameManager.gameSettings?.difficulty ?? GameSettings.Difficulty.Normal);
        int minimumDay;

        // The tier sets the earliest day the mob may appear, and that day comes sooner on
        // Impossible difficulty.
        switch (tier)
        {
            case 0:
                minimumDay = 0;
                break;
            case 1:
                minimumDay = 0;
                break;
            case 2:
                minimumDay = impossible ? 3 : 5;
                break;
            case 3:
                minimumDay = impossible ? 5 : 7;
                break;
            default:
                minimumDay = impossible ? 7 : 10;
                break;
        }

        if (day < minimumDay) return 0f;

        int cutoff = impossible ? 7 : 10;
        // Tiers up to 2 stop spawning from day 10 (day 7 on Impossible), while higher tiers keep
        // spawning.
        if (tier <= 2 && day >= cutoff) return 0f;

        // The weight ramps linearly up to dayPeak. For dayStart 2, dayPeak 6, maxWeight 0.22, day
        // 4, two players on Normal: span 5, progress 3/5 = 0.6, and the result is 0.6 × 0.22 × 1.1
        // × 1 = 0.1452.
        int span = Mathf.Max(1, spawn.dayPeak - spawn.dayStart + 1);
        float progress = Mathf.Clamp01((day - spawn.dayStart + 1f) / span);
        float configuredCap = spawn.maxWeight > 0f ? spawn.maxWeight : 1f;

        // Living players are clamped to 1–4, so the player factor ranges from 1.0 to 1.3.
        int alive = Mathf.Clamp(GameManager.instance?.GetPlayersAlive() ?? 1, 1, 4);
        float pressure = impossible
            ? 1.24f
            : (GameManager.gameSettings?.difficulty == GameSettings.Difficulty.Gamer ? 1.12f : 1f);

        return progress * configuredCap * (1f + (alive - 1) * .10f) * pressure;
    }

    /// <summary>
    /// Names are checked from most to least specific, so "ember wyvern" returns 4 before the plain
    /// "wyvern" check could return 3. Names with no match fall back on dayStart: 0–2 gives tier 1,
    /// 3–4 tier 2, 5–6 tier 3, and anything later tier 4.
    /// </summary>
    private static int GetReplayableTier(MobType mob, int fallbackDayStart)
    {
        string name = (mob?.name ?? string.Empty).ToLowerInvariant();

        if (name.Contains("ember wyvern") || name.Contains("prime golem") ||
            name.Contains("goblin shaman") || name.Contains("alpha wolf"))
            return 4;

        if (name.Contains("wyvern") || name.Contains("black golem") ||
            name.Contains("powder goblin") || name.Contains("crystal golem"))
            return 3;

        if (name.Contains("fire dave") || name.Contains("water dave") ||
            name.Contains("lightning dave") || name.Contains("lighting dave") || name.Contains("storm shaman"))
            return 2;

        if (name.Contains("goblin") || name.Contains("dave") || name.Contains("golem") || name.Contains("wolf"))
            return 1;

        if (fallbackDayStart < 3) return 1;
        if (fallbackDayStart < 5) return 2;
        if (fallbackDayStart < 7) return 3;
        return 4;
    }

    /// <summary>
    /// An FNV-1a-style hash that mixes in seed, id and then each character with xor and multiply.
    /// unchecked lets the multiplication wrap at 32 bits.
    /// </summary>
    private static uint StableHash(int seed, int id, string value)
    {
        unchecked
        {
            uint h = 2166136261;
            h = (h ^ (uint)seed) * 16777619;
            h = (h ^ (uint)id) * 16777619;
            foreach (char character in value) h = (h ^ character) * 16777619;
            return h;
        }
    }

    /// <summary>
    /// A case-insensitive substring test, unlike string.Contains.
    /// </summary>
    private static bool Contains(string value, string part)
    {
        return value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static MobType Find(MobType[] all, Func<MobType, bool> predicate)
    {
        // Null entries are skipped before the predicate runs, so predicates can read fields
        // safely.
        return all.FirstOrDefault(type => type != null && predicate(type));
    }

    private static MobType FindDave(MobType[] all)
    {
        // Searches run from the closest match to looser fallbacks, returning the first non-boss
        // hit.
        return Find(all, type => !type.boss && (Contains(type.name, "lildave") || Contains(type.name, "lil dave")))
               ?? Find(all, type => !type.boss && Contains(type.name, "dave"))
               ?? Find(all, type => !type.boss && (Contains(type.name, "dino") || Contains(type.name, "raptor")));
    }

    private static MobType FindWolf(MobType[] all)
    {
        return Find(all, type => !type.boss && Contains(type.name, "wolf"));
    }

    private static MobType FindGoblin(MobType[] all)
    {
        return Find(all, type => !type.boss && Contains(type.name, "goblin"));
    }

    private static MobType FindRangedGoblin(MobType[] all)
    {
        return Find(all, type => !type.boss && Contains(type.name, "goblin") &&
                                 (type.ranged || type.behaviour == MobType.MobBehaviour.Ranged))
               ?? FindGoblin(all);
    }

    private static MobType FindGolem(MobType[] all)
    {
        // The "chunk" search is used only when no golem-like name exists.
        return Find(all, type => !type.boss && (Contains(type.name, "golem") ||
            Contains(type.name, "rock") || Contains(type.name, "titan")))
               ?? Find(all, type => !type.boss && Contains(type.name, "chunk"));
    }

    private static MobType FindWyvern(MobType[] all)
    {
        return Find(all, type => !type.boss && (Contains(type.name, "wyvern") || Contains(type.name, "dragon")));
    }

    private static MobType FindCow(MobType[] all)
    {
        return Find(all, type => !type.boss && type.behaviour == MobType.MobBehaviour.Flee && Contains(type.name, "cow"));
    }

    private static MobType FindBull(MobType[] all)
    {
        return Find(all, type => !type.boss && type.behaviour == MobType.MobBehaviour.Flee && Contains(type.name, "bull"))
               ?? FindCow(all);
    }

    private static MobType FindGuardian(MobType[] all)
    {
        // Only boss types are considered, and the last fallback takes any boss at all.
        return Find(all, type => type.boss && Contains(type.name, "guardian"))
               ?? Find(all, type => type.boss && (Contains(type.name, "gronk") || Contains(type.name, "chief")))
               ?? Find(all, type => type.boss);
    }

    /// <summary>
    /// Only Enemy sets the spawn schedule fields. The default cooldown of 1 leaves the base
    /// cooldown unchanged, apart from the 0.2 floor.
    /// </summary>
    private static ReforgedMobDefinition Enemy(ReforgedMobKind kind, string name, Func<MobType[], MobType> findBase,
        int dayStart, int dayPeak, float maxWeight, float stats, float speed, float cooldown = 1f)
    {
        return new ReforgedMobDefinition
        {
            Kind = kind,
            Name = name,
            FindBase = findBase,
            DayStart = dayStart,
            DayPeak = dayPeak,
            MaxWeight = maxWeight,
            StatMultiplier = stats,
            SpeedMultiplier = speed,
            RangedCooldownMultiplier = cooldown
        };
    }

    private static ReforgedMobDefinition Animal(ReforgedMobKind kind, string name, Func<MobType[], MobType> findBase,
        float stats, float speed)
    {
        return new ReforgedMobDefinition
        {
            Kind = kind,
            Name = name,
            FindBase = findBase,
            StatMultiplier = stats,
            SpeedMultiplier = speed,
            Animal = true
        };
    }

    /// <summary>
    /// Boss definitions have no schedule, so Install(GameLoop) does not put them in the night
    /// roster.
    /// </summary>
    private static ReforgedMobDefinition Boss(ReforgedMobKind kind, string name, Func<MobType[], MobType> findBase,
        float stats, float speed)
    {
        return new ReforgedMobDefinition
        {
            Kind = kind,
            Name = name,
            FindBase = findBase,
            StatMultiplier = stats,
            SpeedMultiplier = speed,
            Boss = true
        };
    }

    /// <summary>
    /// EpicOnly keeps these out of the night roster, and Install(GameLoop) does not add them to the
    /// rotation. A base cooldown of 2s becomes 0.8s with the 0.40 multiplier.
    /// </summary>
    private static ReforgedMobDefinition EpicBoss(ReforgedMobKind kind, string name, Func<MobType[], MobType> findBase,
        float stats, float speed)
    {
        return new ReforgedMobDefinition
        {
            Kind = kind,
            Name = name,
            FindBase = findBase,
            StatMultiplier = stats,
            SpeedMultiplier = speed,
            RangedCooldownMultiplier = .40f, // more attack speed
            Boss = true,
            EpicOnly = true
        };
    }
}
