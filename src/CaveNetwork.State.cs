/*
 * Holds the static state shared by the cave network's partial class: the cave volumes and their
 * containment tests, entrance transforms, integrity samples, navigation and water bookkeeping,
 * owned object ids, and small data holders for ore placement. Two components wait one frame and
 * one physics step after they are spawned before acting. One drops a torch onto the nearest cave
 * floor below it. The other validates the built geometry, but only while the build is still in the
 * Building state. The audit half reads SurfaceEntrances and IntegritySamples, so those lists must
 * be filled before an audit runs. It probes floors and headroom with raycasts and overlaps,
 * measures captured pixels, and writes per-entrance results to entrances.csv.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Steamworks;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace MuckReforged
{
    internal static partial class CaveNetwork
    {
        /// <summary>
        /// A volume in its own local frame, set by Center and InverseRotation. It is a box when
        /// Radial is false, and otherwise an elliptic cylinder whose horizontal radii are
        /// HalfExtents.x and HalfExtents.z. The three tests below are successively tighter regions
        /// of the same shape.
        /// </summary>
        private sealed class CaveVolume
        {
            internal string Source;
            internal Vector3 Center;
            internal Quaternion Rotation;
            /// <summary>
            /// The tests read only InverseRotation, never Rotation, so it must be kept equal to the
            /// inverse of Rotation or every containment result is wrong.
            /// </summary>
            internal Quaternion InverseRotation;
            internal Vector3 HalfExtents;
            /// <summary>
            /// Local y of the walking surface, used only by ContainsPlayerClearance to place its
            /// vertical band.
            /// </summary>
            internal float WalkableFloorOffset;
            internal bool Radial;

            /// <summary>
            /// Full-volume test. For example, a radial volume with HalfExtents (4,3,6) and local
            /// point (2,0,3) gives nx=0.5 and nz=0.5, so the sum is 0.5 ≤ 1 and the point is
            /// inside.
            /// </summary>
            internal bool Contains(Vector3 point)
            {
                Vector3 local = InverseRotation * (point - Center);
                if (Mathf.Abs(local.y) > HalfExtents.y) return false;
                if (!Radial) return Mathf.Abs(local.x) <= HalfExtents.x && Mathf.Abs(local.z) <= HalfExtents.z;
                // Clamping the divisor to 0.01 keeps a flattened volume from dividing by zero.
                float nx = local.x / Mathf.Max(0.01f, HalfExtents.x);
                float nz = local.z / Mathf.Max(0.01f, HalfExtents.z);
                return nx * nx + nz * nz <= 1f;
            }

            /// <summary>
            /// Shrinks the vertical range to 72% of the half-height. For a box it also narrows x to
            /// 52% but keeps the full z length. For a radial volume it narrows the ellipse to 0.7
            /// of its radii, since √0.49 = 0.7. The earlier example point, with a sum of 0.5, fails
            /// here.
            /// </summary>
            internal bool ContainsWalkableInterior(Vector3 point)
            {
                Vector3 local = InverseRotation * (point - Center);
                if (Mathf.Abs(local.y) > HalfExtents.y * 0.72f) return false;
                if (!Radial) return Mathf.Abs(local.x) <= HalfExtents.x * 0.52f && Mathf.Abs(local.z) <= HalfExtents.z;
                float nx = local.x / Mathf.Max(0.01f, HalfExtents.x);
                float nz = local.z / Mathf.Max(0.01f, HalfExtents.z);
                return nx * nx + nz * nz <= 0.49f;
            }

            /// <summary>
            /// Accepts only points strictly between 0.22 and 3.25 above WalkableFloorOffset,
            /// ignoring HalfExtents.y. The sideways limit is 58% of x for a box, and about 0.62 of
            /// the radii for a radial volume, since √0.38 ≈ 0.616.
            /// </summary>
            internal bool ContainsPlayerClearance(Vector3 point)
            {
                Vector3 local = InverseRotation * (point - Center);
                if (local.y <= WalkableFloorOffset + 0.22f || local.y >= WalkableFloorOffset + 3.25f) return false;
                if (!Radial) return Mathf.Abs(local.x) <= HalfExtents.x * 0.58f && Mathf.Abs(local.z) <= HalfExtents.z;
                float nx = local.x / Mathf.Max(0.01f, HalfExtents.x);
                float nz = local.z / Mathf.Max(0.01f, HalfExtents.z);
                return nx * nx + nz * nz <= 0.38f;
            }
        }

        /// <summary>
        /// Entry n is audited under the source name "Surface Access Route n+1". Null entries are
        /// skipped, but they still use up their number.
        /// </summary>
        private static readonly List<Transform> SurfaceEntrances = new List<Transform>();
        private static readonly List<CaveVolume> Volumes = new List<CaveVolume>();
        /// <summary>
        /// Must be non-empty before SelectAuditSample runs. AuditEntrances matches these samples to
        /// entrances by their Source string.
        /// </summary>
        private static readonly List<CaveIntegritySample> IntegritySamples = new List<CaveIntegritySample>();
        private static readonly List<Vector3> NavigationNodes = new List<Vector3>();
        private static readonly List<Vector2Int> NavigationLinks = new List<Vector2Int>();
        private static readonly Dictionary<Vector2Int, List<CaveVolume>> VolumeCells = new Dictionary<Vector2Int, List<CaveVolume>>();
        private static readonly Dictionary<Renderer, WaterRendererState> WaterRendererStates = new Dictionary<Renderer, WaterRendererState>();
        private static readonly Dictionary<Collider, WaterColliderState> WaterColliderStates = new Dictionary<Collider, WaterColliderState>();
        private static readonly HashSet<Collider> PermanentWaterColliderSuppressions = new HashSet<Collider>();
        private static readonly List<MeshCollider> OrePlacementQueries = new List<MeshCollider>();
        private static readonly List<PlacedOreAudit> PlacedOres = new List<PlacedOreAudit>();
        /// <summary>
        /// Holds -1 until a frame number is cached.
        /// </summary>
        private static int cachedInsideFrame = -1;

        /// <summary>
        /// Starts as Disabled. CaveGeometryIntegrityController does nothing unless this reports the
        /// Building state.
        /// </summary>
        internal static CaveBuildResult BuildResult { get; private set; } = CaveBuildResult.Disabled();

        private static readonly Dictionary<MeshFilter, Mesh> OriginalBiomeSurfaces = new Dictionary<MeshFilter, Mesh>();
        private static readonly List<Mesh> OwnedWaterMeshes = new List<Mesh>();
        private static readonly List<int> OwnedResourceIds = new List<int>();
        private static readonly List<int> OwnedChestIds = new List<int>();
        private static readonly List<int> OwnedEncounterIds = new List<int>();
        private static readonly List<Vector3> NativeCavePositions = new List<Vector3>();
        private static readonly Dictionary<Transform, List<Vector3>> ExteriorRoutes = new Dictionary<Transform, List<Vector3>>();
        private static readonly List<Vector3> ChamberFloors = new List<Vector3>();
        private static readonly Queue<int> RouteQueue = new Queue<int>();
        private static readonly List<int> RouteReverse = new List<int>();

        private sealed class CaveOpening
        {
            internal Vector3 AxisOrigin;
            internal Vector3 Direction;
            internal float Width;
            internal float Height;
        }

        private sealed class OreNode
        {
            internal int Id;
            internal GameObject Object;
            internal string Kind;
            internal OreTier Tier;
        }

        private sealed class OreSlotCandidate
        {
            internal Vector3 Origin;
            internal Vector3 Direction;
            internal CaveSurfaceKind Kind;
        }

        private sealed class CaveOreSurfaceSlot
        {
            internal Vector3 Position;
            internal Vector3 Normal;
            internal CaveSurfaceKind Kind;
        }

        private sealed class GuardedOre
        {
            internal int Id;
            internal GameObject Object;
            internal Vector3 Position;
            internal bool SpawnedOnce;
            /// <summary>
            /// -1 marks that no mob or encounter id has been assigned yet.
            /// </summary>
            internal int MobId = -1;
            internal int EncounterId = -1;
        }

        private sealed class AnchoredOre
        {
            internal int Id;
            internal GameObject Object;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 SurfaceNormal;
            internal CaveSurfaceKind SurfaceKind;
        }

        private sealed class PlacedOreAudit
        {
            internal OreTier Tier;
            internal CaveSurfaceKind Surface;
            internal Vector3 Position;
        }

        private sealed class CaveIntegritySample
        {
            internal string Source;
            internal Vector3 Center;
            internal Quaternion Rotation;
            internal float Width;
            internal float Height;
            internal bool AllowOpenSides;
        }

        /// <summary>
        /// Snaps a torch onto the nearest upward-facing cave surface within 24 units below it, then
        /// removes the component.
        /// </summary>
        private sealed class CaveTorchFloorAnchor : MonoBehaviour
        {
            private Transform caveRoot;
            internal void Initialize(Transform value) { caveRoot = value; }

            private IEnumerator Start()
            {
                // Waiting one frame and then one fixed step lets the cave colliders spawned
                // alongside the torch exist. SyncTransforms pushes their moved transforms into
                // physics before the raycast.
                yield return null;
                yield return new WaitForFixedUpdate();
                Physics.SyncTransforms();
                if (caveRoot == null) yield break;
                int ground = LayerMask.NameToLayer("Ground");
                // NameToLayer returns -1 when no "Ground" layer exists, so the default raycast
                // layers are used instead.
                int mask = ground >= 0 ? 1 << ground : Physics.DefaultRaycastLayers;
                RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up * 0.45f, Vector3.down, 24f, mask, QueryTriggerInteraction.Ignore);
                // Keeps only hits under caveRoot whose normal is within about 69° of vertical (dot
                // > 0.35). FirstOrDefault yields a default hit with a null collider when none
                // qualify.
                RaycastHit floor = hits.Where(hit => hit.collider != null && hit.collider.transform.IsChildOf(caveRoot) && Vector3.Dot(hit.normal, Vector3.up) > 0.35f)
                    .OrderBy(hit => hit.distance).FirstOrDefault();
                // Places the torch 1.37 above the floor point. With no floor found, the torch
                // stays where it was and the component is still destroyed.
                if (floor.collider != null) transform.position = floor.point + Vector3.up * 1.37f;
                Destroy(this);
            }
        }

        private sealed class CaveGeometryIntegrityController : MonoBehaviour
        {
            internal void Initialize(Material value)
            {
            }

            /// <summary>
            /// Waits the same frame and physics step as the torch anchor so the built colliders are
            /// present. Any exception from validation becomes a failed build carrying the
            /// exception's message.
            /// </summary>
            private IEnumerator Start()
            {
                yield return null;
                yield return new WaitForFixedUpdate();
                if (BuildResult.State != CaveBuildState.Building) yield break;
                try { ValidateBuiltGeometry(transform); }
                catch (Exception exception) { FailBuild("Actual geometry validation failed: " + exception.Message); }
            }
        }

        private sealed partial class CaveVisualAuditController : MonoBehaviour
        {
            /// <summary>
            /// Spreads consecutive indices across the samples. For example, index 12 with 50
            /// samples gives 12·37 + (12/11)·13 = 444 + 13 = 457, which wraps to 7. Throws when no
            /// samples exist.
            /// </summary>
            private static CaveIntegritySample SelectAuditSample(int index)
            {
                if (IntegritySamples.Count == 0) throw new InvalidOperationException("No cave integrity samples were generated.");
                int selected = PositiveModulo(index * 37 + index / 11 * 13, IntegritySamples.Count);
                return IntegritySamples[selected];
            }

            /// <summary>
            /// Casts three rays straight down, each 5 long and starting 0.4 above the eye. They sit
            /// at the centre and at ±24% of the sample width along the sample's local right, so a
            /// width of 5 gives offsets of ±1.2. Every ray must hit a collider under root with a
            /// normal dot up ≥ 0.48.
            /// </summary>
            private static bool HasThreePointAuditFloor(Transform root, CaveIntegritySample sample, Vector3 eye)
            {
                int ground = LayerMask.NameToLayer("Ground");
                int mask = ground >= 0 ? 1 << ground : Physics.DefaultRaycastLayers;
                Vector3 lateral = sample.Rotation * Vector3.right;
                for (int offset = -1; offset <= 1; offset++)
                {
                    RaycastHit[] hits = Physics.RaycastAll(eye + lateral * (sample.Width * 0.24f * offset) + Vector3.up * 0.4f, Vector3.down, 5f, mask, QueryTriggerInteraction.Ignore);
                    if (!hits.Any(hit => hit.collider != null && hit.collider.transform.IsChildOf(root) && Vector3.Dot(hit.normal, Vector3.up) >= 0.48f))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Overlaps a capsule of radius 0.38 with end centres 0.9 below and above the eye. It
            /// passes only when nothing on the mask overlaps, including colliders outside root.
            /// </summary>
            private static bool HasAuditHeadroom(Transform root, Vector3 eye)
            {
                int ground = LayerMask.NameToLayer("Ground");
                int mask = ground >= 0 ? 1 << ground : Physics.DefaultRaycastLayers;
                return Physics.OverlapCapsule(eye - Vector3.up * 0.9f, eye + Vector3.up * 0.9f, 0.38f, mask, QueryTriggerInteraction.Ignore)
                    .All(hit => hit == null);
            }

            /// <summary>
            /// Luminance uses the Rec. 709 weights, and a pixel counts as black below 0.025. A
            /// pixel counts as cyan when blue exceeds 0.48, is 1.35× red, and green is 1.18× red.
            /// An empty array reports mean 0, black 1 and cyan 0.
            /// </summary>
            private static void MeasureImage(Color32[] pixels, out float mean, out float black, out float cyan)
            {
                double luminance = 0;
                int blackCount = 0;
                int cyanCount = 0;
                foreach (Color32 pixel in pixels)
                {
                    float r = pixel.r / 255f;
                    float g = pixel.g / 255f;
                    float b = pixel.b / 255f;
                    float value = r * 0.2126f + g * 0.7152f + b * 0.0722f;
                    luminance += value;
                    if (value < 0.025f) blackCount++;
                    if (b > 0.48f && b > r * 1.35f && g > r * 1.18f) cyanCount++;
                }
                mean = pixels.Length == 0 ? 0f : (float)(luminance / pixels.Length);
                black = pixels.Length == 0 ? 1f : (float)blackCount / pixels.Length;
                cyan = pixels.Length == 0 ? 0f : (float)cyanCount / pixels.Length;
            }

            /// <summary>
            /// For each entrance, walks a line toward the world origin from 4 units outside to 18
            /// units inside. It probes three lanes at each unit step, then checks every integrity
            /// sample tagged with that entrance's route name.
            /// </summary>
            private static List<EntranceAudit> AuditEntrances(Transform caveRoot)
            {
                const float runSlope = CaveExpansionPlan.AccessSlope;
                List<EntranceAudit> audits = new List<EntranceAudit>(SurfaceEntrances.Count);
                for (int index = 0; index < SurfaceEntrances.Count; index++)
                {
                    Transform entrance = SurfaceEntrances[index];
                    if (entrance == null) continue;
                    string source = "Surface Access Route " + (index + 1);
                    EntranceAudit audit = new EntranceAudit { Index = index + 1, Source = source };
                    // The inward direction is horizontal and points at the world origin. An
                    // entrance sitting on the vertical axis normalizes to zero, so forward is used
                    // instead.
                    Vector3 inward = new Vector3(-entrance.position.x, 0f, -entrance.position.z).normalized;
                    if (inward.sqrMagnitude < 0.1f) inward = Vector3.forward;
                    Vector3 lateral = Vector3.Cross(Vector3.up, inward).normalized;
                    List<Vector3> measuredFloors = new List<Vector3>();
                    for (int step = -4; step <= 18; step++)
                    {
                        float along = step;
                        // The expected floor descends by AccessSlope per unit only once inside the
                        // mouth. Steps -4 to 0 stay at the entrance height.
                        float expected = entrance.position.y - Mathf.Max(0f, along) * runSlope;
                        Vector3 center = entrance.position + inward * along;
                        center.y = expected;
                        Vector3 floor = Vector3.zero;
                        Collider floorCollider = null;
                        bool found = false;
                        // Lanes sit at 0 and ±1.45 sideways, with rays cast from 6 above the
                        // expected floor. Every lane hit counts toward SeamFloorPasses, but only
                        // the centre lane supplies the floor used for clearance and step height.
                        // With 23 steps that makes 69 floor checks.
                        for (int lane = -1; lane <= 1; lane++)
                        {
                            audit.SeamFloorChecks++;
                            Vector3 lateralOffset = lateral * (lane * 1.45f);
                            Vector3 floorCenter = center + lateralOffset + Vector3.up * 6f;
                            if (TryAuditFloor(caveRoot, floorCenter, out Vector3 candidate, out Collider candidateCollider))
                            {
                                audit.SeamFloorPasses++;
                                if (lane == 0) { floor = candidate; floorCollider = candidateCollider; found = true; }
                            }
                        }
                        // Counted before the found check, so a missing centre floor fails both the
                        // floor totals and the clearance totals.
                        audit.SeamClearanceChecks++;
                        if (!found) continue;
                        measuredFloors.Add(floor);
                        if (IsAuditStandingClear(floor, floorCollider, out string blocker)) audit.SeamClearancePasses++;
                        else
                        {
                            audit.FailureDetails = AppendAuditFailure(audit.FailureDetails,
                                $"seam step={step} blocker={blocker} floor={floor:F2}");
                        }
                    }
                    // Compares consecutive centre floors that were found. A skipped step makes its
                    // neighbours compare across the gap.
                    for (int i = 1; i < measuredFloors.Count; i++)
                        audit.MaximumSeamStep = Mathf.Max(audit.MaximumSeamStep, Mathf.Abs(measuredFloors[i].y - measuredFloors[i - 1].y));

                    foreach (CaveIntegritySample sample in IntegritySamples.Where(value => value.Source == source))
                    {
                        Vector3 axis = sample.Rotation * Vector3.up;
                        // Puts the eye 1.68 above the sample's base along its own up axis. For
                        // example, a height of 4 gives a point 0.32 below Center.
                        Vector3 measuredEye = sample.Center - axis * (sample.Height * 0.5f - 1.68f);
                        audit.RouteChecks++;
                        if (HasThreePointAuditFloor(caveRoot, sample, measuredEye)) audit.RouteFloorPasses++;
                        if (HasAuditHeadroom(caveRoot, measuredEye)) audit.RouteHeadroomPasses++;
                        else audit.FailureDetails = AppendAuditFailure(audit.FailureDetails,
                            $"route headroom blocker={FindAuditHeadroomBlocker(caveRoot, measuredEye)} eye={measuredEye:F2}");
                    }

                    // An entrance with no matching route samples fails, even if every seam check
                    // passed.
                    audit.Passed = audit.SeamFloorPasses == audit.SeamFloorChecks
                        && audit.SeamClearancePasses == audit.SeamClearanceChecks
                        && audit.RouteChecks > 0
                        && audit.RouteFloorPasses == audit.RouteChecks
                        && audit.RouteHeadroomPasses == audit.RouteChecks
                        && audit.MaximumSeamStep <= 1.05f;
                    audits.Add(audit);
                }

                // Source and failure details are quoted, with embedded quotes doubled, so commas
                // and pipes in details stay inside one field.
                StringBuilder csv = new StringBuilder("entrance,source,seamFloorPasses,seamFloorChecks,seamClearancePasses,seamClearanceChecks,routeFloorPasses,routeHeadroomPasses,routeChecks,maximumSeamStep,passed,failureDetails\n");
                foreach (EntranceAudit audit in audits)
                    csv.Append(audit.Index).Append(',').Append('"').Append(audit.Source).Append("\",")
                        .Append(audit.SeamFloorPasses).Append(',').Append(audit.SeamFloorChecks).Append(',')
                        .Append(audit.SeamClearancePasses).Append(',').Append(audit.SeamClearanceChecks).Append(',')
                        .Append(audit.RouteFloorPasses).Append(',').Append(audit.RouteHeadroomPasses).Append(',')
                        .Append(audit.RouteChecks).Append(',').Append(F(audit.MaximumSeamStep)).Append(',')
                        .Append(audit.Passed ? 1 : 0).Append(',')
                        .Append('"').Append((audit.FailureDetails ?? string.Empty).Replace("\"", "\"\"")).Append('"').Append('\n');
                // Overwrites the file on each audit, and file errors propagate to the caller.
                System.IO.File.WriteAllText(System.IO.Path.Combine(CaveAuditMode.OutputDirectory, "entrances.csv"), csv.ToString());
                return audits;
            }

            /// <summary>
            /// RaycastAll returns hits in no set order, so they are sorted nearest first. The first
            /// walkable hit is taken if it belongs to the generated cave or to terrain under a
            /// MapDisplay.
            /// </summary>
            private static bool TryAuditFloor(Transform caveRoot, Vector3 origin, out Vector3 floor, out Collider floorCollider)
            {
                floor = Vector3.zero;
                floorCollider = null;
                int ground = LayerMask.NameToLayer("Ground");
                int mask = ground >= 0 ? 1 << ground : Physics.DefaultRaycastLayers;
                RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, 16f, mask, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in hits.OrderBy(value => value.distance))
                {
                    if (hit.collider == null || Vector3.Dot(hit.normal, Vector3.up) < 0.48f) continue;
                    bool generatedCave = hit.collider.transform.IsChildOf(caveRoot);
                    bool worldTerrain = hit.collider.GetComponentInParent<MapDisplay>() != null;
                    if (!generatedCave && !worldTerrain) continue;
                    floor = hit.point;
                    floorCollider = hit.collider;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Uses a capsule of radius 0.32 from 0.46 to 1.66 above the floor. The floor collider
            /// and any "Entrance Walkable Apron" are ignored. Other overlaps block only when their
            /// closest point rises more than 0.2 above the floor, so ground merely touching the
            /// capsule's bottom passes.
            /// </summary>
            private static bool IsAuditStandingClear(Vector3 floor, Collider floorCollider, out string blocker)
            {
                blocker = string.Empty;
                int ground = LayerMask.NameToLayer("Ground");
                int mask = ground >= 0 ? 1 << ground : Physics.DefaultRaycastLayers;
                Vector3 bottom = floor + Vector3.up * 0.46f;
                Vector3 top = floor + Vector3.up * 1.66f;
                foreach (Collider hit in Physics.OverlapCapsule(bottom, top, 0.32f, mask, QueryTriggerInteraction.Ignore))
                {
                    if (hit == null || hit == floorCollider || hit.name.IndexOf("Entrance Walkable Apron", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    Vector3 point = ClosestPointForAudit(hit, (bottom + top) * 0.5f);
                    if (point.y > floor.y + 0.2f)
                    {
                        blocker = hit.name + "@" + point.ToString("F2");
                        return false;
                    }
                }
                return true;
            }

            // Unity rejects Collider.ClosestPoint for a non-convex MeshCollider, so measure its bounds instead.
            private static Vector3 ClosestPointForAudit(Collider collider, Vector3 point)
            {
                MeshCollider meshCollider = collider as MeshCollider;
                if (meshCollider != null && !meshCollider.convex) return meshCollider.bounds.ClosestPoint(point);
                return collider.ClosestPoint(point);
            }

            /// <summary>
            /// Repeats HasAuditHeadroom's capsule but reports only colliders under caveRoot, by
            /// distinct name. The result can be empty when the headroom failure came from a
            /// collider outside the cave.
            /// </summary>
            private static string FindAuditHeadroomBlocker(Transform caveRoot, Vector3 eye)
            {
                int ground = LayerMask.NameToLayer("Ground");
                int mask = ground >= 0 ? 1 << ground : Physics.DefaultRaycastLayers;
                return string.Join("|", Physics.OverlapCapsule(eye - Vector3.up * 0.9f, eye + Vector3.up * 0.9f, 0.38f, mask, QueryTriggerInteraction.Ignore)
                    .Where(hit => hit != null && hit.transform.IsChildOf(caveRoot))
                    .Select(hit => hit.name).Distinct().ToArray());
            }

            private static string AppendAuditFailure(string current, string value)
                => string.IsNullOrEmpty(current) ? value : current + " | " + value;
        }
    }
}
