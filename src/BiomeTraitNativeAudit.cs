/*
 * Runs a staged, self-checking test of one biome monster's ability against the local player, as a
 * coroutine whose result is exposed through Passed. It snapshots every player, mode and camera
 * value it will touch, then stops the mob's server controller. Next it starts the ability and
 * checks that nothing resolves before the windup ends, and inspects and captures the telegraph.
 * Then it resolves pulses in Survival and checks the trait's effect, movement, pulse count, a
 * player standing outside the area and a player wearing protective armor. Each stage appends a
 * line to the report, and the finally block puts the snapshot back even when a stage throws.
 */
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MuckReforged
{
    internal static class BiomeTraitNativeAudit
    {
        internal static bool Passed { get; private set; }

        internal static IEnumerator Run(Mob mob, Camera camera, StringBuilder report,
            System.Func<string, string, bool> capture)
        {
            // Cleared first so that a run that throws or is abandoned part way leaves the audit
            // marked as failed.
            Passed = false;
            BiomeMonster behavior = mob.GetComponent<BiomeMonster>();
            MonsterTrait trait = behavior.Trait;
            // The same player is read on both sides, local status and server record, because the
            // damage checks below require both HP values to drop.
            PlayerManager player = GameManager.players[LocalClient.instance.myId];
            Player data = Server.clients[player.id].player;
            // Everything captured here is changed later and written back in the finally block.
            GameSettings.GameMode mode = GameManager.gameSettings.gameMode;
            int[] armor = data.armor;
            Vector3 position = PlayerMovement.Instance.transform.position;
            Vector3 cameraPosition = camera.transform.position;
            Quaternion rotation = camera.transform.rotation;
            float localHp = PlayerStatus.Instance.hp, shield = PlayerStatus.Instance.shield;
            int serverHp = data.currentHp, mask = camera.cullingMask;
            MobServer serverMob = mob.GetComponent<MobServer>();
            // Stops the server-side controller and its pending Invoke calls, and clears the
            // target, so only the audit drives the ability.
            if (serverMob != null)
            {
                serverMob.CancelInvoke();
                serverMob.enabled = false;
            }
            mob.target = null;
            bool valid = true;
            try
            {
                // The windup is staged in Creative mode; the mode is switched to Survival only
                // just before the first pulse is ticked.
                GameManager.gameSettings.gameMode = GameSettings.GameMode.Creative;
                data.armor = new[] { -1, -1, -1, -1 };
                Hotbar.Instance.currentItem = null;
                PlayerMovement.Instance.transform.position = mob.transform.position +
                    Vector3.forward * 5 + Vector3.up * 2;
                BiomePlayerConditions.Reset();
                // With identity rotation, Vector3.forward offsets run along world +Z, so the
                // strike point is 6 units ahead of the mob and the player 5 units ahead.
                mob.transform.rotation = Quaternion.identity;
                float now = Time.time;
                valid &= behavior.BeginAbility(mob.transform.position + Vector3.forward * 6);
                // Ticks 0.1 s short of the windup; with a windup of 1.5 s the tick is at now +
                // 1.4, and no pulse may have resolved yet.
                behavior.TickAbility(now + trait.Windup - .1f);
                valid &= behavior.ResolvedPulses == 0;
                Vector3 locked = behavior.Strike, direction = behavior.Direction;
                Vector3 first = behavior.PulseCenter(locked, direction, 0);
                // Picks a point inside the first pulse: 2 units along the direction for a cone, 3
                // for a lane, otherwise the pulse centre itself.
                Vector3 sample = first + (trait.Shape == MonsterTraitShape.Cone ? direction * 2 :
                    trait.Shape == MonsterTraitShape.Lane ? direction * 3 : Vector3.zero);
                PlayerMovement.Instance.transform.position = sample + Vector3.up * 2;

                if (behavior.Telegraph != null)
                {
                    valid &= behavior.TelegraphGrassReadable;
                    // Moving the mob one unit right must not move the telegraph, so the telegraph
                    // must stay fixed where the strike was locked.
                    Vector3 anchored = behavior.Telegraph.transform.position, previousMonster = mob.transform.position;
                    mob.transform.position += Vector3.right;
                    valid &= behavior.Telegraph.transform.position == anchored;
                    mob.transform.position = previousMonster;
                    camera.cullingMask = -33;
                    camera.transform.position = locked + new Vector3(15, 17, -19);
                    camera.transform.LookAt(locked + Vector3.up);
                    // The capture callback receives a file name and a caption and returns whether
                    // the capture succeeded.
                    valid &= capture($"ability-{behavior.Definition.Biome}-{behavior.Definition.Role}.png",
                        $"{trait.Title} / {trait.Shape} / windup {trait.Windup}s");
                }
                yield return new WaitForSecondsRealtime(.7f);
                // The player is placed at the sample point again, and SyncTransforms pushes the
                // new transform to physics before the pulse queries it.
                PlayerMovement.Instance.transform.position = sample + Vector3.up * 2;
                player.transform.position = PlayerMovement.Instance.transform.position;
                Physics.SyncTransforms();
                // Full HP and no shield mean any damage from the pulse shows as hp below 100.
                PlayerStatus.Instance.hp = 100; PlayerStatus.Instance.shield = 0; data.currentHp = 100;
                GameManager.gameSettings.gameMode = GameSettings.GameMode.Survival;
                // Ticking 0.01 s past the windup resolves the first pulse.
                behavior.TickAbility(Time.time + trait.Windup + .01f);
                bool effect;
                if (trait.Effect == MonsterTraitEffect.PackHaste)
                {
                    behavior.TickMovement();
                    effect = behavior.AlliesHastened > 0 && behavior.HasteFactor > 1 &&
                        mob.agent.speed > mob.mobType.speed;
                }
                else if (trait.Effect == MonsterTraitEffect.Slow)
                    effect = BiomePlayerConditions.SlowUntil > Time.time &&
                        Mathf.Approximately(BiomePlayerConditions.SlowFactor, trait.Slow);
                else if (trait.Effect == MonsterTraitEffect.Poison || trait.Effect == MonsterTraitEffect.Burn)
                {
                    // Advancing the conditions by 1.01 s should apply exactly one poison or burn
                    // tick.
                    BiomePlayerConditions.TickAt(Time.time + 1.01f);
                    effect = BiomePlayerConditions.AppliedTicks == 1 &&
                        BiomePlayerConditions.LastTickDamage > 0 &&
                        PlayerStatus.Instance.hp < 100 && data.currentHp < 100;
                }
                else effect = PlayerStatus.Instance.hp < 100 && data.currentHp < 100;
                valid &= effect;
                report.AppendLine($"NATIVE TRAIT EFFECT: {behavior.Definition.Name}; id={trait.Id}; type={trait.Effect}; localHp={PlayerStatus.Instance.hp}; serverHp={data.currentHp}; affected={behavior.PlayersAffected}; hasteAllies={behavior.AlliesHastened}; strike={locked}; recipient={player.transform.position}; valid={effect}");

                // A moving trait must move the mob more than 0.02 but less than 8 units in 0.25 s,
                // and leave it inside its own biome and outside caves.
                if (trait.Movement != MonsterTraitMovement.None)
                {
                    Vector3 before = mob.transform.position;
                    behavior.TickMovement();
                    yield return new WaitForSecondsRealtime(.25f);
                    float distance = Vector3.Distance(before, mob.transform.position);
                    bool movementValid = distance > .02f && distance < 8 &&
                        BiomeExpansion.Sample(mob.transform.position) == behavior.Definition.Biome &&
                        !CaveNetwork.IsInside(mob.transform.position);
                    report.AppendLine($"NATIVE TRAIT MOVEMENT: {behavior.Definition.Name}; " +
                        $"distance={distance}; onNavMesh={mob.agent != null && mob.agent.isOnNavMesh}; " +
                        $"valid={movementValid}");
                    valid &= movementValid;
                }
                // Each remaining pulse is ticked 0.01 s past its interval; with 3 pulses and a 0.5
                // s interval there are two ticks, at +0.51 and +1.02, after which ResolvedPulses
                // must equal 3.
                float elapsed = Time.time + trait.Windup + .02f;
                for (int pulse = 1; pulse < trait.Pulses; pulse++)
                {
                    elapsed += trait.Interval + .01f;
                    behavior.TickAbility(elapsed);
                }
                valid &= behavior.ResolvedPulses == trait.Pulses;
                // A tick well past the last interval must end the cast.
                behavior.TickAbility(elapsed + trait.Interval + 1);
                valid &= !behavior.Casting;

                BiomePlayerConditions.Reset();
                PlayerStatus.Instance.hp = 100; data.currentHp = 100;
                // The player is moved 30 units to the right of the strike; resolving there must
                // cause no damage, no tick and no slow.
                PlayerMovement.Instance.transform.position = locked + Vector3.right * 30 + Vector3.up * 2;
                player.transform.position = PlayerMovement.Instance.transform.position;
                behavior.Resolve(locked);
                BiomePlayerConditions.TickAt(Time.time + 1.01f);
                bool outsideSafe = PlayerStatus.Instance.hp == 100 && data.currentHp == 100 &&
                    BiomePlayerConditions.AppliedTicks == 0 && BiomePlayerConditions.SlowUntil == 0;
                valid &= outsideSafe;
                report.AppendLine($"NATIVE TRAIT COUNTERPLAY: {behavior.Definition.Name}; " +
                    $"outsideAreaSafe={outsideSafe}; grassReadable={behavior.TelegraphGrassReadable}");

                BiomePlayerConditions.Reset();
                PlayerStatus.Instance.hp = 100; data.currentHp = 100;
                // First throws InvalidOperationException when the biome has no rank-3 mineral, so
                // that case fails the audit through the exception.
                BiomeMineral mineral = BiomeMinerals.Definitions.First(v =>
                    v.Biome == behavior.Definition.Biome && v.Rank == 3);
                data.armor = mineral.Armor.Select(v => v.id).ToArray();
                PlayerMovement.Instance.transform.position = mob.transform.position +
                    Vector3.forward * 2 + Vector3.up * 2;
                player.transform.position = PlayerMovement.Instance.transform.position;
                Physics.SyncTransforms();
                // With that mineral's armor equipped and the player 2 units from the mob,
                // resolving at the mob must leave full HP and no conditions.
                behavior.Resolve(mob.transform.position);
                BiomePlayerConditions.TickAt(Time.time + 1.01f);
                valid &= PlayerStatus.Instance.hp == 100 && data.currentHp == 100 &&
                    BiomePlayerConditions.SlowUntil == 0 && BiomePlayerConditions.AppliedTicks == 0;
                report.AppendLine($"NATIVE TRAIT SEQUENCE: {behavior.Definition.Name}; " +
                    $"pulses={behavior.ResolvedPulses}/{trait.Pulses}; shape={trait.Shape}; " +
                    $"protected=True; valid={valid}");
                // Passed is set only after every stage has run.
                Passed = valid;
            }
            finally
            {
                GameManager.gameSettings.gameMode = mode;
                data.armor = armor;
                data.currentHp = serverHp;
                PlayerStatus.Instance.hp = localHp;
                PlayerStatus.Instance.shield = shield;
                PlayerMovement.Instance.transform.position = position;
                BiomePlayerConditions.Reset();
                // The camera's position, rotation and culling mask are restored together with the
                // player state.
                camera.transform.SetPositionAndRotation(cameraPosition, rotation);
                camera.cullingMask = mask;
            }
        }
    }
}
