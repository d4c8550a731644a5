/*
 * Restyles a spawned mob once, one frame after it starts, according to the kind held in its
 * definition. It scales the transform, tints every renderer material under the mob, and adds
 * decorative children built from Unity primitives (with their colliders turned off) or point
 * lights. Initialize has to supply the definition before that delayed check, or Start exits
 * without changing anything. For the PrimeGolem and Golitah kinds it also shortens attack cooldown
 * and attack times and raises animator speed by the same factor. Several feature builders here are
 * standalone helpers that each add or hide parts on this transform.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>
    /// Per-mob component: Initialize stores the definition, and the Start coroutine reads it once
    /// after its one-frame wait.
    /// </summary>
    internal sealed class ReforgedMobVisual : MonoBehaviour
    {
        /// <summary>
        /// Stays null until Initialize runs; if it is still null after the frame wait, Start exits
        /// without any change.
        /// </summary>
        private ReforgedMobDefinition definition;

        /// <summary>
        /// Because Start waits a frame, a call made in the same frame the component is added is
        /// still seen.
        /// </summary>
        internal void Initialize(ReforgedMobDefinition value)
        {
            definition = value;
        }

        private IEnumerator Start()
        {
            // Wait one frame before changing the mob's locally managed dimensions.
            yield return null;
            // A missing Mob or definition ends the coroutine before any placeholder removal,
            // scaling or tinting.
            var mob = GetComponent<Mob>();
            if (mob == null || definition == null) yield break;
            // Runs before any Tint call, so the renderer walk in Tint sees the hierarchy after
            // this removal.
            VisualCloneFactory.RemovePlaceholderRenderers(gameObject);
            // The speed is set to 1 only when the mob has a navigation agent.
            if (mob.agent != null) mob.SetSpeed(1f);

            // A kind with no case here keeps the mob after only the placeholder removal and speed
            // step above.
            switch (definition.Kind)
            {
                case ReforgedMobKind.GoblinRider:
                    // Vector3.Scale multiplies per axis on top of the existing scale, so (1,1,1)
                    // becomes (1.12,1.05,1.16).
                    transform.localScale = Vector3.Scale(transform.localScale, new Vector3(1.12f, 1.05f, 1.16f));
                    // Tints the mount before AttachRider adds the passenger, so the passenger only
                    // gets its own tint from AttachRider.
                    Tint(gameObject, new Color(0.78f, 0.48f, 0.22f), 0.44f);
                    AttachRider();
                    break;
                case ReforgedMobKind.CaveStalker:
                    transform.localScale = Vector3.Scale(transform.localScale, new Vector3(0.86f, 0.8f, 1.16f));
                    Tint(gameObject, new Color(0.16f, 0.22f, 0.3f), 0.68f);
                    AddEyes(new Color(0.2f, 0.8f, 1f));
                    break;
                case ReforgedMobKind.BombGoblin:
                    transform.localScale *= 1.08f;
                    Tint(gameObject, new Color(0.28f, 0.24f, 0.2f), 0.58f);
                    AddBomb();
                    break;
                case ReforgedMobKind.StormShaman:
                    transform.localScale = Vector3.Scale(transform.localScale, new Vector3(0.94f, 1.14f, 0.94f));
                    Tint(gameObject, new Color(0.28f, 0.56f, 1f), 0.6f);
                    AddStaff(new Color(0.15f, 0.62f, 1f));
                    break;
                case ReforgedMobKind.CrystalGolem:
                    transform.localScale *= 1.18f;
                    Tint(gameObject, new Color(0.28f, 0.92f, 1f), 0.58f);
                    AddCrystals();
                    break;
                case ReforgedMobKind.PrimeGolem:
                    // A buffed mob grows 1.25x and any other mob 1.75x, multiplied onto the
                    // prefab's current scale.
                    transform.localScale *= mob.IsBuff() ? 1.25f : 1.75f;
                    Tint(gameObject, new Color(0.075f, 0.085f, 0.105f), 0.72f);
                    // A 1s cooldown becomes 0.4s; attack times are divided by the same 2.5 and the
                    // animator runs 2.5x, so hit timings stay in step with the faster animation.
                    mob.attackCooldown /= 2.5f;
                    if (mob.attackTimes != null)
                    {
                        // Each attack time is divided in place; a null array is skipped and leaves
                        // only the cooldown and animator changed.
                        for (var index = 0; index < mob.attackTimes.Length; index++) mob.attackTimes[index] /= 2.5f;
                    }
                    if (mob.animator != null) mob.animator.speed = 2.5f;
                    break;
                case ReforgedMobKind.Golitah:
                    transform.localScale *= mob.IsBuff() ? 1.25f : 1.75f;
                    // The red component 0.96 exceeds 0.85, so Tint also overwrites emission with
                    // this colour at 22% strength.
                    Tint(gameObject, new Color(0.96f, 0.025f, 0.018f), 0.94f);
                    // Same scheme as the golem above with a 1.35 factor, so a 2s cooldown becomes
                    // about 1.48s.
                    mob.attackCooldown /= 1.35f;
                    if (mob.attackTimes != null)
                    {
                        for (var index = 0; index < mob.attackTimes.Length; index++) mob.attackTimes[index] /= 1.35f;
                    }
                    if (mob.animator != null) mob.animator.speed = 1.35f;
                    AddGolitahGlow();
                    // Only clients that are not the server owner apply health through
                    // GolitahMarker here; the host skips this call.
                    if (!LocalClient.serverOwner)
                    {
                        GolitahMarker.ApplyHealth(GetComponent<HitableMob>());
                    }
                    break;
                case ReforgedMobKind.EmberWyvern:
                    transform.localScale = Vector3.Scale(transform.localScale, new Vector3(1.12f, 0.96f, 1.12f));
                    // With a red component of 1, this tint also sets emission.
                    Tint(gameObject, new Color(1f, 0.25f, 0.08f), 0.56f);
                    break;
                case ReforgedMobKind.GoldenGoblin:
                    transform.localScale *= 1.1f;
                    // The maximum component 1 is over the 0.85 threshold, so emission is set as
                    // well as colour.
                    Tint(gameObject, new Color(1f, 0.66f, 0.08f), 0.72f);
                    AddGoldSparkle();
                    break;
                case ReforgedMobKind.AncientWarden:
                    transform.localScale *= 1.16f;
                    Tint(gameObject, new Color(0.52f, 0.2f, 0.86f), 0.52f);
                    AddCrown();
                    break;
            }
        }

        private void AttachRider()
        {
            // Takes the first non-boss mob type whose name contains "goblin" in any case and whose
            // id is not registered in NewMonsterRegistry; the null-conditional chain yields null
            // if the spawner or its list is absent.
            var goblin = MobSpawner.Instance?.allMobs?.FirstOrDefault(type => type != null &&
                !type.boss && (type.name ?? string.Empty).IndexOf("goblin", StringComparison.OrdinalIgnoreCase) >= 0 &&
                !NewMonsterRegistry.TryGet(type.id, out _));
            // No matching type or no prefab means no passenger, and the mount keeps only its scale
            // and tint.
            if (goblin?.mobPrefab == null) return;
            var rider = VisualCloneFactory.Instantiate(goblin.mobPrefab, transform, "Goblin Rider Passenger");
            if (rider == null) return;
            // Offsets are in the mount's local space, so they grow with the mount scale already
            // applied in Start.
            rider.transform.localPosition = new Vector3(0f, 1.22f, -0.08f);
            rider.transform.localRotation = Quaternion.identity;
            // 0.6 is relative to the mount, so against the mount's 1.12/1.05/1.16 the passenger's
            // world size is about 0.67/0.63/0.70.
            rider.transform.localScale = Vector3.one * 0.6f;
            VisualCloneFactory.PrepareRider(rider);
            // Applied after PrepareRider, so the tint reaches whatever renderers the prepared
            // clone has at this point.
            Tint(rider, new Color(0.84f, 0.62f, 0.3f), 0.46f);
        }

        private void AddBomb()
        {
            // The fuse is parented to the bomb, so its 0.55 offset is in bomb units and scaled by
            // the bomb's 0.48.
            var bomb = Primitive("Powder Bomb", PrimitiveType.Sphere, transform, new Vector3(0.34f, 0.82f, -0.34f), Vector3.one * 0.48f,
                new Color(0.06f, 0.06f, 0.07f));
            Primitive("Fuse", PrimitiveType.Cylinder, bomb.transform, new Vector3(0f, 0.55f, 0f), new Vector3(0.08f, 0.32f, 0.08f), new Color(0.72f, 0.42f, 0.14f));
        }

        private void AddStaff(Color color)
        {
            // The orb is a child of the staff, so it moves with the staff and its offset is
            // measured in the staff's local units.
            var staff = Primitive("Storm Staff", PrimitiveType.Cylinder, transform, new Vector3(0.52f, 0.92f, 0f), new Vector3(0.09f, 0.92f, 0.09f), new Color(0.22f, 0.12f, 0.07f));
            Primitive("Storm Orb", PrimitiveType.Sphere, staff.transform, new Vector3(0f, 1.08f, 0f), Vector3.one * 0.32f, color);
        }

        private void AddCrystals()
        {
            // Two capsules placed on either side of the back and tilted in opposite directions
            // around z (18 and −20 degrees).
            Primitive("Crystal Left", PrimitiveType.Capsule, transform, new Vector3(-0.45f, 1.05f, -0.15f), new Vector3(0.22f, 0.7f, 0.22f), new Color(0.18f, 0.9f, 1f), new Vector3(0f, 0f, 18f));
            Primitive("Crystal Right", PrimitiveType.Capsule, transform, new Vector3(0.44f, 0.92f, -0.18f), new Vector3(0.18f, 0.56f, 0.18f), new Color(0.36f, 0.72f, 1f), new Vector3(0f, 0f, -20f));
        }

        private void AddEyes(Color color)
        {
            // The eyes mirror each other on x at z 0.48, at the front of the mob.
            Primitive("Eye Left", PrimitiveType.Sphere, transform, new Vector3(-0.17f, 0.52f, 0.48f), Vector3.one * 0.09f, color);
            Primitive("Eye Right", PrimitiveType.Sphere, transform, new Vector3(0.17f, 0.52f, 0.48f), Vector3.one * 0.09f, color);
        }

        private void AddStagFeatures()
        {
            var antler = new Color(0.72f, 0.58f, 0.38f);
            Primitive("Stag Muzzle", PrimitiveType.Sphere, transform, new Vector3(0f, 0.56f, 0.63f), new Vector3(0.25f, 0.18f, 0.34f), new Color(0.24f, 0.13f, 0.08f));
            Primitive("Stag Ear Left", PrimitiveType.Capsule, transform, new Vector3(-0.3f, 0.92f, 0.28f), new Vector3(0.13f, 0.12f, 0.28f), new Color(0.46f, 0.27f, 0.14f), new Vector3(12f, -18f, -18f));
            Primitive("Stag Ear Right", PrimitiveType.Capsule, transform, new Vector3(0.3f, 0.92f, 0.28f), new Vector3(0.13f, 0.12f, 0.28f), new Color(0.46f, 0.27f, 0.14f), new Vector3(12f, 18f, 18f));
            // The side loop runs only for −1 and 1, mirroring x offsets and z tilt for the left
            // and right antlers.
            for (var side = -1; side <= 1; side += 2)
            {
                Primitive("Stag Antler Beam " + side, PrimitiveType.Cylinder, transform, new Vector3(side * 0.23f, 1.16f, 0.31f), new Vector3(0.055f, 0.46f, 0.055f), antler, new Vector3(-12f, 0f, side * 22f));
                for (var tine = 0; tine < 3; tine++)
                {
                    // Each tine steps 0.07 outward, 0.14 up and 0.025 longer, and tilts 5 degrees
                    // less; on side 1, tine 2 sits at x 0.45, y 1.51 with 32 degrees of z tilt.
                    Primitive("Stag Antler Tine " + side + " " + tine, PrimitiveType.Cylinder, transform,
                        new Vector3(side * (0.31f + tine * 0.07f), 1.23f + tine * 0.14f, 0.3f),
                        new Vector3(0.035f, 0.18f + tine * 0.025f, 0.035f), antler, new Vector3(-18f, 0f, side * (42f - tine * 5f)));
                }
            }
            Primitive("Stag Tail", PrimitiveType.Capsule, transform, new Vector3(0f, 0.55f, -0.7f), new Vector3(0.17f, 0.27f, 0.2f), new Color(0.78f, 0.68f, 0.52f), new Vector3(-24f, 0f, 0f));
        }

        private void AddBoarFeatures()
        {
            var tusk = new Color(0.92f, 0.86f, 0.68f);
            Primitive("Boar Snout", PrimitiveType.Sphere, transform, new Vector3(0f, 0.35f, 0.7f), new Vector3(0.38f, 0.25f, 0.38f), new Color(0.26f, 0.14f, 0.12f));
            Primitive("Boar Nostril Left", PrimitiveType.Sphere, transform, new Vector3(-0.12f, 0.36f, 0.99f), Vector3.one * 0.045f, new Color(0.03f, 0.02f, 0.02f));
            Primitive("Boar Nostril Right", PrimitiveType.Sphere, transform, new Vector3(0.12f, 0.36f, 0.99f), Vector3.one * 0.045f, new Color(0.03f, 0.02f, 0.02f));
            Primitive("Boar Ear Left", PrimitiveType.Capsule, transform, new Vector3(-0.31f, 0.68f, 0.35f), new Vector3(0.16f, 0.22f, 0.12f), new Color(0.3f, 0.16f, 0.12f), new Vector3(0f, -14f, -24f));
            Primitive("Boar Ear Right", PrimitiveType.Capsule, transform, new Vector3(0.31f, 0.68f, 0.35f), new Vector3(0.16f, 0.22f, 0.12f), new Color(0.3f, 0.16f, 0.12f), new Vector3(0f, 14f, 24f));
            Primitive("Tusk Left", PrimitiveType.Cylinder, transform, new Vector3(-0.22f, 0.28f, 0.62f), new Vector3(0.055f, 0.23f, 0.055f), tusk, new Vector3(72f, 0f, 0f));
            Primitive("Tusk Right", PrimitiveType.Cylinder, transform, new Vector3(0.22f, 0.28f, 0.62f), new Vector3(0.055f, 0.23f, 0.055f), tusk, new Vector3(72f, 0f, 0f));
            // The five mane pieces step back 0.23 from z 0.34 to −0.58; odd pieces are 0.05 taller
            // and lean −8 degrees instead of 8.
            for (var spine = 0; spine < 5; spine++)
            {
                Primitive("Boar Mane " + spine, PrimitiveType.Capsule, transform, new Vector3(0f, 0.78f, 0.34f - spine * 0.23f),
                    new Vector3(0.09f, 0.2f + (spine % 2) * 0.05f, 0.16f), new Color(0.12f, 0.07f, 0.05f), new Vector3(0f, 0f, spine % 2 == 0 ? 8f : -8f));
            }
        }

        private void AddAntelopeFeatures()
        {
            var horn = new Color(0.72f, 0.44f, 0.18f);
            var stripe = new Color(0.16f, 0.09f, 0.05f);
            Primitive("Antelope Muzzle", PrimitiveType.Sphere, transform, new Vector3(0f, 0.62f, 0.68f), new Vector3(0.21f, 0.15f, 0.36f), new Color(0.34f, 0.2f, 0.1f));
            Primitive("Antelope Face Stripe", PrimitiveType.Capsule, transform, new Vector3(0f, 0.78f, 0.54f), new Vector3(0.075f, 0.34f, 0.055f), stripe, new Vector3(18f, 0f, 0f));
            Primitive("Antelope Ear Left", PrimitiveType.Capsule, transform, new Vector3(-0.31f, 0.96f, 0.25f), new Vector3(0.12f, 0.1f, 0.32f), horn, new Vector3(8f, -20f, -18f));
            Primitive("Antelope Ear Right", PrimitiveType.Capsule, transform, new Vector3(0.31f, 0.96f, 0.25f), new Vector3(0.12f, 0.1f, 0.32f), horn, new Vector3(8f, 20f, 18f));
            for (var side = -1; side <= 1; side += 2)
            {
                Primitive("Antelope Horn Lower " + side, PrimitiveType.Cylinder, transform, new Vector3(side * 0.18f, 1.2f, 0.28f), new Vector3(0.045f, 0.42f, 0.045f), stripe, new Vector3(-9f, 0f, side * 7f));
                Primitive("Antelope Horn Upper " + side, PrimitiveType.Cylinder, transform, new Vector3(side * 0.22f, 1.57f, 0.2f), new Vector3(0.035f, 0.28f, 0.035f), stripe, new Vector3(-17f, 0f, side * 9f));
            }
            Primitive("Antelope Belly", PrimitiveType.Capsule, transform, new Vector3(0f, 0.3f, -0.02f), new Vector3(0.58f, 0.12f, 0.74f), new Color(0.88f, 0.78f, 0.57f));
            Primitive("Antelope Tail", PrimitiveType.Capsule, transform, new Vector3(0f, 0.58f, -0.72f), new Vector3(0.12f, 0.22f, 0.18f), stripe, new Vector3(-20f, 0f, 0f));
        }

        private void AddRamFeatures()
        {
            var wool = new Color(0.82f, 0.78f, 0.68f);
            var horn = new Color(0.56f, 0.43f, 0.28f);
            Primitive("Ram Muzzle", PrimitiveType.Sphere, transform, new Vector3(0f, 0.54f, 0.66f), new Vector3(0.27f, 0.2f, 0.34f), new Color(0.3f, 0.24f, 0.19f));
            // Index −2 to 2 places wool at x −0.34 to 0.34, with the outer pieces raised 0.05 and
            // the next ones 0.025.
            for (var index = -2; index <= 2; index++)
            {
                Primitive("Ram Wool Collar " + index, PrimitiveType.Sphere, transform,
                    new Vector3(index * 0.17f, 0.69f + Mathf.Abs(index) * 0.025f, 0.18f), new Vector3(0.24f, 0.28f, 0.25f), wool);
            }
            // Each side gets crown, curve and tip segments, with x and z tilt mirrored by the side
            // sign.
            for (var side = -1; side <= 1; side += 2)
            {
                Primitive("Ram Horn Crown " + side, PrimitiveType.Cylinder, transform, new Vector3(side * 0.29f, 0.91f, 0.23f), new Vector3(0.07f, 0.26f, 0.07f), horn, new Vector3(18f, 0f, side * 68f));
                Primitive("Ram Horn Curve " + side, PrimitiveType.Cylinder, transform, new Vector3(side * 0.42f, 0.78f, 0.32f), new Vector3(0.065f, 0.24f, 0.065f), horn, new Vector3(62f, 0f, side * 38f));
                Primitive("Ram Horn Tip " + side, PrimitiveType.Cylinder, transform, new Vector3(side * 0.38f, 0.62f, 0.48f), new Vector3(0.045f, 0.18f, 0.045f), horn, new Vector3(82f, 0f, side * -20f));
            }
            Primitive("Ram Tail", PrimitiveType.Sphere, transform, new Vector3(0f, 0.58f, -0.68f), new Vector3(0.19f, 0.22f, 0.2f), wool);
        }

        private void AddYakFeatures()
        {
            var fur = new Color(0.2f, 0.13f, 0.085f);
            var horn = new Color(0.76f, 0.65f, 0.45f);
            Primitive("Yak Broad Muzzle", PrimitiveType.Sphere, transform, new Vector3(0f, 0.5f, 0.68f), new Vector3(0.36f, 0.23f, 0.38f), new Color(0.24f, 0.16f, 0.11f));
            Primitive("Yak Forelock", PrimitiveType.Capsule, transform, new Vector3(0f, 0.92f, 0.46f), new Vector3(0.32f, 0.34f, 0.13f), fur, new Vector3(20f, 0f, 0f));
            for (var side = -1; side <= 1; side += 2)
            {
                Primitive("Yak Horn Inner " + side, PrimitiveType.Cylinder, transform, new Vector3(side * 0.38f, 0.91f, 0.24f), new Vector3(0.075f, 0.34f, 0.075f), horn, new Vector3(2f, 0f, side * 72f));
                Primitive("Yak Horn Outer " + side, PrimitiveType.Cylinder, transform, new Vector3(side * 0.67f, 1.02f, 0.24f), new Vector3(0.052f, 0.28f, 0.052f), horn, new Vector3(-14f, 0f, side * 48f));
            }
            // Five shag capsules per flank are spaced 0.23 apart along z from −0.46 to 0.46, and
            // their tilt is mirrored between flanks.
            for (var index = -2; index <= 2; index++)
            {
                Primitive("Yak Shag Left " + index, PrimitiveType.Capsule, transform, new Vector3(-0.48f, 0.22f, index * 0.23f), new Vector3(0.1f, 0.5f, 0.24f), fur, new Vector3(0f, 0f, 4f + index * 2f));
                Primitive("Yak Shag Right " + index, PrimitiveType.Capsule, transform, new Vector3(0.48f, 0.22f, index * 0.23f), new Vector3(0.1f, 0.5f, 0.24f), fur, new Vector3(0f, 0f, -4f - index * 2f));
            }
            Primitive("Yak Tail", PrimitiveType.Cylinder, transform, new Vector3(0f, 0.42f, -0.78f), new Vector3(0.09f, 0.36f, 0.09f), fur, new Vector3(68f, 0f, 0f));
            Primitive("Yak Tail Tuft", PrimitiveType.Sphere, transform, new Vector3(0f, 0.31f, -1.02f), new Vector3(0.17f, 0.2f, 0.17f), fur);
        }

        private void HideCowFeatures()
        {
            // Inactive children are included; matching renderers are disabled, but their objects
            // stay in the hierarchy.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                var name = renderer.name ?? string.Empty;
                // "horn" also matches primitives such as "Ram Horn Tip" or "Yak Horn Inner", so
                // calling this after those builders hides them too.
                if (name.IndexOf("udder", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("milk", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("horn", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    renderer.enabled = false;
                }
            }
        }

        private void AddCrown()
        {
            var gold = new Color(1f, 0.68f, 0.12f);
            // The crown sits 2.35 local units up, so it rises with whatever scale the kind applied
            // earlier.
            Primitive("Crown", PrimitiveType.Cylinder, transform, new Vector3(0f, 2.35f, 0f), new Vector3(0.55f, 0.16f, 0.55f), gold);
            // Three spikes at x −0.36, 0 and 0.36, tilted 12, 0 and −12 degrees so they fan
            // outward.
            for (var index = -1; index <= 1; index++)
            {
                Primitive("Crown Spike", PrimitiveType.Capsule, transform, new Vector3(index * 0.36f, 2.62f, 0f), new Vector3(0.14f, 0.52f, 0.14f), gold, new Vector3(0f, 0f, index * -12f));
            }
        }

        private void AddGolitahGlow()
        {
            // Any existing Light under the mob, even an inactive one, stops this from adding a
            // second glow.
            if (GetComponentInChildren<Light>(true) != null) return;
            var glow = new GameObject("Golitah Ember Glow");
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = Vector3.up * 0.72f;
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.05f, 0.02f);
            light.range = 8f;
            light.intensity = 1.35f;
            // The point light casts no shadows and reaches 8 units at 1.35 intensity.
            light.shadows = LightShadows.None;
        }

        private void AddGoldSparkle()
        {
            // Same guard as the Golitah glow: an existing child Light blocks it.
            if (GetComponentInChildren<Light>(true) != null) return;
            var glow = new GameObject("Golden Goblin Gold Glow");
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = Vector3.up * 0.78f;
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.55f, 0.08f);
            light.range = 3.8f;
            light.intensity = 0.62f;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Builds one decorative child; passing false to SetParent makes position, rotation and
        /// scale local to the parent.
        /// </summary>
        private static GameObject Primitive(string name, PrimitiveType primitiveType, Transform parent, Vector3 position, Vector3 scale,
            Color color, Vector3? rotation = null)
        {
            var shape = GameObject.CreatePrimitive(primitiveType);
            shape.name = name;
            shape.transform.SetParent(parent, false);
            shape.transform.localPosition = position;
            // A null rotation gives the identity rotation.
            shape.transform.localRotation = Quaternion.Euler(rotation ?? Vector3.zero);
            shape.transform.localScale = scale;
            var collider = shape.GetComponent<Collider>();
            // The collider is disabled so the decoration plays no part in physics or hit
            // detection.
            if (collider != null) collider.enabled = false;
            var renderer = shape.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Reading renderer.material gives this renderer its own material instance, so the
                // colour does not change a shared material.
                var material = renderer.material;
                if (material.HasProperty("_Color")) material.color = color;
                // Emission is set to 18% of the base colour, where the shader has that property.
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color * 0.18f);
            }
            return shape;
        }

        /// <summary>
        /// Moves each material colour toward its componentwise product with the tint; for white and
        /// (0.78,0.48,0.22) at 0.44, the result is about (0.90,0.77,0.66).
        /// </summary>
        private static void Tint(GameObject root, Color color, float amount)
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // renderer.materials returns per-renderer instances, and the walk covers inactive
                // children, including primitives added earlier.
                foreach (var material in renderer.materials)
                {
                    // Materials without _Color are skipped whole, so they get no emission change
                    // either.
                    if (material == null || !material.HasProperty("_Color")) continue;
                    material.color = Color.Lerp(material.color, material.color * color, amount);
                    // Only a tint with a component above 0.85 replaces emission, set to 22% of the
                    // tint rather than blended.
                    if (material.HasProperty("_EmissionColor") && color.maxColorComponent > 0.85f)
                        material.SetColor("_EmissionColor", color * 0.22f);
                }
            }
        }
    }
}
