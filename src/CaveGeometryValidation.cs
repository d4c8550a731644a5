/*
 * Checks whether generated cave geometry can be walked by the game's own player body and writes
 * audit diagnostics when it can't. CapturePlayerCollisionProfile must run first: it measures the
 * native player capsule, finds the layer mask the player collides with and records the terrain
 * collider. TryFloor, ClearCapsule and WalkableSegment then read that shared static state. Failed
 * checks add rows to one in-memory CSV buffer, which BeginDiagnostics resets and WriteDiagnostics
 * saves to disk. ValidateMeshes checks mesh data, and RenderShell snapshots the cave surfaces so
 * rays can be tested against their triangles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MuckReforged;

internal static class CaveGeometryValidation {
    /// <summary>
    /// Row cap for the diagnostic buffer, header included. AddRow quietly drops any row past this
    /// count.
    /// </summary>
    private const int MaximumDiagnosticRows = 16_000;
    private static readonly List<string> DiagnosticRows = [];
    private static string diagnosticContext = "";
    private static int diagnosticChecks;
    private static Collider terrain;
    private static float playerRadius = 0.38f;
    private static float playerBodyHeight = 2.67f;
    /// <summary>
    /// Height of the lower capsule sphere centre above the floor. With the default radius 0.38,
    /// 0.38/0.82+0.02 ≈ 0.483, so the 0.64 floor value wins.
    /// </summary>
    private static float LowerOffset => Math.Max(0.64f, playerRadius / 0.82f + 0.02f);
    /// <summary>
    /// Upper sphere centre: LowerOffset plus the straight part of the capsule. With the defaults
    /// this is 0.64 + (2.67 − 2·0.38) = 2.55.
    /// </summary>
    private static float UpperOffset => LowerOffset + Math.Max(0f, playerBodyHeight - 2f * playerRadius);
    // This validated native PlayerMovement body, not a measured human, defines the physical footprint.
    internal static float PlayerRadius => playerRadius;
    internal static string PlayerCollisionDetails { get; private set; }
        = "Player collision profile not inspected.";
    /// <summary>
    /// Bit i is set when a player collider layer collides with layer i. IsWorldBlocker reads it, so
    /// it stays meaningful only after CapturePlayerCollisionProfile has run.
    /// </summary>
    private static int playerCollisionMask = -1;
    private static int[] playerLayers = [];
    internal static Vector3 LowerAxis(Vector3 floor) => floor + Vector3.up * LowerOffset;
    internal static Vector3 UpperAxis(Vector3 floor) => floor + Vector3.up * UpperOffset;

    // Capture the player body semantics. Include every enabled non-trigger collider on the body.
    internal static void CapturePlayerCollisionProfile() {
        // Defaults are restored before measuring, so the final size is the larger of the defaults
        // and the measured colliders. A capture can therefore never shrink the capsule below 0.38
        // by 2.67.
        playerRadius = 0.38f;
        playerBodyHeight = 2.67f;
        // Stores the map's mesh collider for IsTerrainCollider. If no MapDisplay exists, terrain
        // stays null and no collider counts as terrain.
        terrain = UnityEngine.Object.FindObjectOfType<MapDisplay>()?.meshCollider;
        var player = PlayerMovement.Instance;
        string source = "live player";
        if (player == null) {
            // Falls back to the prefab when no live player exists. Passing true lets inactive
            // children be found.
            player = GameManager.instance?.localPlayerPrefab?.GetComponentInChildren<PlayerMovement>(true);
            source = "GameManager.localPlayerPrefab";
        }
        if (player == null) {
            throw new InvalidOperationException(
                "Native player body/prefab is unavailable for collision-matrix validation.");
        }
        // Only colliders on the PlayerMovement object itself are read, not its children. Disabled
        // and trigger colliders are dropped.
        var colliders = player.GetComponents<Collider>().Where(
            collider => collider != null && collider.enabled && !collider.isTrigger).ToArray();
        if (colliders.Length == 0) {
            throw new InvalidOperationException("Native player body has no enabled solid collider.");
        }
        // Sorting and removing duplicate layers keeps the logged layer list stable.
        playerLayers = colliders.Select(collider => collider.gameObject.layer).Distinct().OrderBy(
            layer => layer).ToArray();
        playerCollisionMask = 0;
        // The mask is the union over every player layer. A layer counts as blocking if any one
        // player layer is not set to ignore it.
        foreach (var layer in playerLayers) {
            for (var otherLayer = 0; otherLayer < 32; otherLayer++) {
                if (!Physics.GetIgnoreLayerCollision(layer, otherLayer)) {
                    playerCollisionMask |= 1 << otherLayer;
                }
            }
        }
        // The water layer is read only for the log line; -1 means no water object was found.
        var waterLayer = World.Instance?.water != null
            ? World.Instance.water.gameObject.layer : -1;
        PlayerCollisionDetails = $"{source}; body={player.name}; " +
            $"colliderLayers={string.Join("|", playerLayers)}; " +
            $"solidMask=0x{playerCollisionMask:x8}; waterLayer={waterLayer}; " +
            $"waterPairs={string.Join("|", playerLayers.Select(layer =>
                $"{layer}:{(waterLayer >= 0 && Physics.GetIgnoreLayerCollision(layer, waterLayer) ? "ignored" : "colliding")}"))}";
        Plugin.Log.LogInfo("Cave native player collision matrix: " + PlayerCollisionDetails);
        var radius = playerRadius;
        var height = playerBodyHeight;
        foreach (var collider in colliders) {
            var scale = collider.transform.lossyScale;
            // Direction 1 is the Y axis, so only upright capsules pass. Any other collider type
            // aborts the whole capture with an exception, after the mask and log line have already
            // been stored.
            if (collider is not CapsuleCollider capsule || capsule.direction != 1) {
                throw new InvalidOperationException(
                    "Cave validation needs the native upright capsule body.");
            }
            // The radius is scaled by the larger horizontal scale and the height by the Y scale.
            // Example: radius 0.5 with scale (1, 1.2, 0.9) gives 0.5, and height 2 gives 2.4.
            radius = Math.Max(radius, capsule.radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.z)));
            height = Math.Max(height, capsule.height * Math.Abs(scale.y));
            var dimensions = collider switch {
                CapsuleCollider captured => $"radius={captured.radius}; height={captured.height}; axis={captured.direction}; center={captured.center}",
                BoxCollider box => $"box={box.size}; center={box.center}",
                _ => collider.GetType().Name
            };
            PlayerCollisionDetails += $"\nNative body dimensions: {dimensions}; worldScale={scale}";
        }
        playerRadius = radius;
        playerBodyHeight = height;
        PlayerCollisionDetails +=
            $"\nValidation world capsule: radius={playerRadius.ToString("0.000", CultureInfo.InvariantCulture)}; " +
            $"height={playerBodyHeight.ToString("0.000", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Clears old rows and the check counter, then writes a header. That header's 30 columns must
    /// stay in the same order as the values array in AddRow.
    /// </summary>
    internal static void BeginDiagnostics() {
        DiagnosticRows.Clear();
        diagnosticChecks = 0;
        DiagnosticRows.Add("check,context,kind,expected_x,expected_y,expected_z,actual_x,actual_y,actual_z,collider_path,collider_type,layer,trigger,enabled,blocks,owner_id,water,terrain,hit_distance,normal_x,normal_y,normal_z,triangle_index,bounds_min_x,bounds_min_y,bounds_min_z,bounds_max_x,bounds_max_y,bounds_max_z,reason");
    }

    internal static void SetDiagnosticContext(string source) {
        // A null source becomes an empty string so the prefixes used in WalkableSegment stay
        // valid.
        diagnosticContext = source ?? "";
    }

    /// <summary>
    /// Gathers one failed sample under a new check number. First comes a point row for the accepted
    /// floor, or for the expected point when no floor was found. Then come the near floor rays
    /// judged by TryFloor's rules, up to eight wide rays for context, and every collider
    /// overlapping the capsule at that floor.
    /// </summary>
    internal static void RecordFailure(
        Transform root, string context, Vector3 expected, bool allowTerrain) {
        var current = ++diagnosticChecks;
        var floorFound = TryFloor(root, expected, out var accepted, allowTerrain);
        AddRow(current, context, "point", expected, accepted, null, default,
            floorFound ? "capsule blocked" : "floor not found");
        // These rays have the same length and start height as TryFloor's but use mask ~0 (every
        // layer). Hits TryFloor would skip still appear here.
        var downwardHits = Physics.RaycastAll(
            expected + Vector3.up * 0.75f, Vector3.down, 1.6f,
            ~0, QueryTriggerInteraction.Ignore).OrderBy(
            value => value.distance).ToArray();
        foreach (var hit in downwardHits) {
            // Repeats TryFloor's acceptance test, so each row shows why a hit was accepted or
            // rejected.
            var floor = IsWorldBlocker(hit.collider) && hit.normal.y >= 0.82f &&
                Math.Abs(hit.point.y - expected.y) <= 0.35f && (hit.collider.transform.IsChildOf(root) ||
                (allowTerrain && IsTerrainCollider(hit.collider)));
            AddRow(current, context, "floor-hit", expected, hit.point, hit.collider, hit,
                floor ? "accepted floor" : "rejected floor: normal/height/ownership");
        }
        // Starts 4 above and reaches 8 below the point, only to show what lies nearby. Only the
        // closest 8 hits are kept.
        foreach (var hit in Physics.RaycastAll(
            expected + Vector3.up * 4f, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore)
            .OrderBy(value => value.distance).Take(8)) {
            AddRow(current, context, "wide-floor-hit", expected, hit.point, hit.collider, hit,
                "diagnostic only");
        }
        foreach (var collider in Physics.OverlapCapsule(LowerAxis(accepted), UpperAxis(accepted),
            playerRadius, ~0, QueryTriggerInteraction.Ignore)) {
            AddRow(current, context, "capsule-overlap", expected, accepted, collider, default,
                IsWorldBlocker(collider) ? "blocking solid collider" :
                "native player matrix ignores collider or actor excluded");
        }
    }

    internal static void WriteDiagnostics(Transform root) {
        // Nothing is written unless a cave audit or a world-expansion audit is active.
        if (!CaveAuditMode.Enabled && !CaveAuditMode.WorldExpansionAuditRequested) {
            return;
        }
        try {
            Directory.CreateDirectory(CaveAuditMode.OutputDirectory);
            // Both files are overwritten on each call and include every row recorded since
            // BeginDiagnostics.
            File.WriteAllLines(
                Path.Combine(CaveAuditMode.OutputDirectory, "cave-physics-failures.csv"),
                DiagnosticRows);
            File.WriteAllText(
                Path.Combine(CaveAuditMode.OutputDirectory, "cave-player-collision.txt"),
                PlayerCollisionDetails);
            // Only blocking rows are logged as warnings, at most 12 different ones. The full set
            // stays in the CSV.
            var representativeRows = DiagnosticRows.Where(
                row => row.Contains("blocking solid collider") ||
                row.Contains("blocking swept collider")).Distinct().Take(12).ToList();
            foreach (var row in representativeRows) {
                Plugin.Log.LogWarning("Cave physics trace: " + row);
            }
            Plugin.Log.LogInfo($"Cave physics diagnostics: failedChecks={diagnosticChecks}, rows={DiagnosticRows.Count}; CSV={Path.Combine(CaveAuditMode.OutputDirectory, "cave-physics-failures.csv")}");
        }
        catch (Exception exception) {
            // Write errors are logged and never rethrown, so a failed audit write can't stop
            // generation.
            Plugin.Log.LogWarning("Cave physics CSV could not be written: " + exception.Message);
        }
    }

    /// <summary>
    /// Always wraps the value in quotes and doubles inner quotes, so a"b becomes "a""b". Null gives
    /// "".
    /// </summary>
    private static string Csv(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Four decimals with the invariant culture, so commas from local number formats can't break
    /// the CSV.
    /// </summary>
    private static string F(float value) => value.ToString("0.0000", CultureInfo.InvariantCulture);

    internal static string ColliderPath(Collider collider) {
        if (collider == null) {
            return "";
        }
        var path = new List<string>();
        // Collects names from the collider up to the scene root, then reverses them, giving
        // "Root/Child/Collider".
        for (var current = collider.transform; current != null; current = current.parent) {
            path.Add(current.name);
        }
        path.Reverse();
        return string.Join("/", path);
    }

    private static void AddRow(int check, string context, string kind, Vector3 expected,
        Vector3 actual, Collider collider, RaycastHit hit, string reason) {
        if (DiagnosticRows.Count >= MaximumDiagnosticRows) {
            return;
        }
        // When there is no collider, bounds stay zero. Rows passed a default hit also get zero
        // distance and normal.
        var bounds = collider != null ? collider.bounds : default;
        var owner = collider?.GetComponentInParent<Hitable>();
        // A collider counts as water if it is the water transform itself or any child of it.
        var water = collider != null && World.Instance?.water != null &&
                    (collider.transform == World.Instance.water || collider.transform.IsChildOf(World.Instance.water));
        var values = new[] {
            check.ToString(CultureInfo.InvariantCulture), Csv(context), Csv(kind), F(expected.x),
            F(expected.y), F(expected.z), F(actual.x), F(actual.y), F(actual.z),
            Csv(ColliderPath(collider)), Csv(collider?.GetType().Name),
            Csv(collider != null ? LayerMask.LayerToName(collider.gameObject.layer) : ""),
            collider?.isTrigger == true ? "1" : "0", collider?.enabled == true ? "1" : "0",
            IsWorldBlocker(collider) ? "1" : "0",
            owner != null ? owner.GetId().ToString(CultureInfo.InvariantCulture) : "", water ? "1" : "0",
            IsTerrainCollider(collider) ? "1" : "0",
            F(hit.distance), F(hit.normal.x), F(hit.normal.y), F(hit.normal.z),
            hit.triangleIndex.ToString(CultureInfo.InvariantCulture), F(bounds.min.x), F(bounds.min.y),
            F(bounds.min.z), F(bounds.max.x), F(bounds.max.y), F(bounds.max.z), Csv(reason)
        };
        DiagnosticRows.Add(string.Join(",", values));
    }

    /// <summary>
    /// Returns the closest downward hit that is a world blocker, faces mostly up (normal.y ≥ 0.82),
    /// lies within 0.35 of the expected height, and belongs to root or, when allowed, to the
    /// terrain. If nothing qualifies, floor keeps the expected point and the result is false.
    /// </summary>
    internal static bool TryFloor(Transform root, Vector3 expected, out Vector3 floor,
        bool allowTerrain = false) {
        floor = expected;
        // The ray starts 0.75 above and ends 0.85 below the expected point. Mask ~4 clears only
        // bit 2, so layer 2 alone is skipped.
        foreach (var hit in Physics.RaycastAll(
            expected + Vector3.up * 0.75f, Vector3.down, 1.6f,
            ~4, QueryTriggerInteraction.Ignore).OrderBy(value => value.distance)) {
            if (IsWorldBlocker(hit.collider) && hit.normal.y >= 0.82f &&
                Math.Abs(hit.point.y - expected.y) <= 0.35f && (hit.collider.transform.IsChildOf(root) ||
                (allowTerrain && IsTerrainCollider(hit.collider)))) {
                floor = hit.point;
                return true;
            }
        }
        return false;
    }

    private static bool IsTerrainCollider(Collider collider) => collider != null && collider == terrain;

    /// <summary>
    /// True when no collider in the player's collision mask overlaps the capsule standing on this
    /// floor. Triggers, players and mobs never count.
    /// </summary>
    internal static bool ClearCapsule(Vector3 floor) =>
        !Physics.OverlapCapsule(LowerAxis(floor), UpperAxis(floor), playerRadius, ~0,
            QueryTriggerInteraction.Ignore).Any(IsWorldBlocker);

    /// <summary>
    /// A collider blocks only if it is solid, on a layer the player collides with, and not part of
    /// a player or mob.
    /// </summary>
    private static bool IsWorldBlocker(Collider collider) => collider != null && !collider.isTrigger &&
                                                             (playerCollisionMask & (1 << collider.gameObject.layer)) != 0 &&
                                                             collider.GetComponentInParent<PlayerMovement>() == null &&
                                                             collider.GetComponentInParent<PlayerManager>() == null &&
                                                             collider.GetComponentInParent<Mob>() == null;

    /// <summary>
    /// The segment fails at once if its rise is more than max(0.35, 0.65 × horizontal run).
    /// Otherwise it is sampled about every unit. For example, a 3.2-long segment gets 4 steps and 5
    /// samples. Every sample needs a floor and a clear capsule, and each move between consecutive
    /// floors is swept with the capsule.
    /// </summary>
    internal static bool WalkableSegment(Transform root, Vector3 a, Vector3 b, out int checks) {
        checks = 0;
        var delta = b - a;
        var horizontal = new Vector2(delta.x, delta.z).magnitude;
        if (Math.Abs(delta.y) > Math.Max(0.35f, horizontal * 0.65f)) {
            return false;
        }
        // The lower bound of 1 keeps a zero-length segment from dividing by zero below.
        var steps = Math.Max(1, Mathf.CeilToInt(delta.magnitude / 1f));
        var previous = a;
        for (var index = 0; index <= steps; index++) {
            checks++;
            var expected = Vector3.Lerp(a, b, index / (float)steps);
            if (!TryFloor(root, expected, out var floor, true) || !ClearCapsule(floor)) {
                // Only the first failing sample is recorded, because the method returns at once.
                RecordFailure(root, diagnosticContext + $" sample {index}/{steps}", expected, true);
                return false;
            }
            if (index > 0) {
                var travel = floor - previous;
                // Moves shorter than 0.01 are not swept, because normalizing a near-zero vector
                // gives no usable direction.
                if (travel.sqrMagnitude > 0.0001f) {
                    var hits = Physics.CapsuleCastAll(
                        LowerAxis(previous), UpperAxis(previous), playerRadius,
                        travel.normalized, travel.magnitude, ~0,
                        QueryTriggerInteraction.Ignore).Where(hit =>
                        IsWorldBlocker(hit.collider) &&
                        // A distance-zero contact counts as an obstacle only when the
                        // capsule actually overlaps the collider along the sweep.
                        (hit.distance > 0.0001f || IntersectsDenseSweep(
                            hit.collider, previous, floor))).ToArray();
                    if (hits.Length > 0) {
                        // All blocking sweep hits for this move share one new check number in the
                        // CSV.
                        var current = ++diagnosticChecks;
                        foreach (var hit in hits) {
                            AddRow(current, diagnosticContext, "capsule-sweep", expected, floor,
                                hit.collider, hit, "blocking swept collider");
                        }
                        return false;
                    }
                }
            }
            // The next sweep starts from this sample's snapped floor, not from the straight line
            // between a and b.
            previous = floor;
        }
        return true;
    }

    /// <summary>
    /// Confirms a zero-distance sweep contact by testing overlaps every 0.1 along the move. A move
    /// of 0.45 gives 5 substeps, so 6 capsule positions are checked, ends included.
    /// </summary>
    private static bool IntersectsDenseSweep(Collider collider, Vector3 from, Vector3 to) {
        const float step = 0.1f;
        var substeps = Math.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / step));
        for (var index = 0; index <= substeps; index++) {
            var point = Vector3.Lerp(from, to, index / (float)substeps);
            if (Physics.OverlapCapsule(
                    LowerAxis(point), UpperAxis(point), playerRadius,
                    ~0, QueryTriggerInteraction.Ignore).Contains(collider)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Render meshes are checked first, then enabled mesh colliders. Only meshes whose names match
    /// OwnedGeometry are checked, but a missing mesh is always an error. The first failure sets
    /// error and stops. Finding nothing at all also fails.
    /// </summary>
    internal static bool ValidateMeshes(Transform root, out int checks, out string error) {
        checks = 0;
        error = null;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true)) {
            var mesh = filter.sharedMesh;
            if (mesh == null || OwnedGeometry(mesh)) {
                if (mesh == null || mesh.vertexCount == 0) {
                    error = "Empty render mesh: " + filter.name;
                    return false;
                }
                checks++;
                if (!ValidMesh(mesh)) {
                    error = "Invalid render triangles/vertices: " + filter.name;
                    return false;
                }
            }
        }
        foreach (var collider in root.GetComponentsInChildren<MeshCollider>(true)) {
            // A collider with no mesh is not skipped here, so it reaches the check below and
            // fails.
            if (!collider.enabled || (collider.sharedMesh != null && !OwnedGeometry(collider.sharedMesh))) {
                continue;
            }
            checks++;
            if (collider.sharedMesh == null || !ValidMesh(collider.sharedMesh)) {
                error = "Invalid physical mesh: " + collider.name;
                return false;
            }
        }
        if (checks == 0) {
            error = "No meshes were available for validation.";
        }
        return error == null;
    }

    /// <summary>
    /// A mesh passes if it has vertices and triangles, a triangle count that is a multiple of 3,
    /// finite coordinates, and every index inside the vertex array.
    /// </summary>
    private static bool ValidMesh(Mesh mesh) {
        var vertices = mesh.vertices;
        var triangles = mesh.triangles;
        return vertices.Length > 0 && triangles.Length > 0 && triangles.Length % 3 == 0 &&
               vertices.All(v => CaveExpansionPlan.IsFinite(v.x) && CaveExpansionPlan.IsFinite(v.y) && CaveExpansionPlan.IsFinite(v.z)) && triangles.All(index => index >= 0 &&
               index < vertices.Length);
    }

    // Scenery, hitables, and external collider objects are not owned by this validator.
    private static bool OwnedGeometry(Mesh mesh) => mesh.name.EndsWith(" Two Sided Mesh", StringComparison.Ordinal) ||
                                                   mesh.name.EndsWith(" Collision Mesh", StringComparison.Ordinal) ||
                                                   mesh.name.EndsWith(" Low Poly Rock Mesh", StringComparison.Ordinal) ||
                                                   mesh.name == "Natural Cave Entrance Ramp Visual Mesh";

    // The enabled render surfaces of the cave shell, used for ray occlusion tests.
    internal sealed class RenderShell {
        private readonly Surface[] surfaces;
        /// <summary>
        /// Copies bounds, matrix and mesh arrays once, at construction. Later changes to the cave
        /// are not seen. GetComponentsInChildren without true returns only active objects, and the
        /// names must contain one of the listed surface names.
        /// </summary>
        internal RenderShell(Transform root) => surfaces = root.GetComponentsInChildren<MeshFilter>()
            .Where(f => f.sharedMesh != null && (f.name.Contains("Terrain Tunnel") ||
                                                 f.name.Contains("Terrain Chamber") || f.name.Contains("Walkable Floor") ||
                                                 f.name.Contains("Chamber Floor") || f.name.Contains("Entrance Walkable Apron") ||
                                                 f.name.Contains("Seam Liner") || f.name.Contains("Ceiling Seal")) &&
                        f.GetComponent<Renderer>() != null && f.GetComponent<Renderer>().enabled).Select(
                f => new Surface { Bounds = f.GetComponent<Renderer>().bounds,
                    WorldToLocal = f.transform.worldToLocalMatrix, Vertices = f.sharedMesh.vertices,
                    Triangles = f.sharedMesh.triangles }).ToArray();

        /// <summary>
        /// True if the ray hits any triangle within range. World bounds serve as a cheap first
        /// check, then the ray is moved into each surface's local space so the stored local
        /// vertices can be tested without transforming them.
        /// </summary>
        internal bool Hits(Vector3 origin, Vector3 direction, float range) {
            var ray = new Ray(origin, direction);
            foreach (var surface in surfaces) {
                // Skips surfaces whose bounds the ray misses or meets only beyond range.
                if (!surface.Bounds.IntersectRay(ray, out var broad) || broad > range) {
                    continue;
                }
                var localOrigin = surface.WorldToLocal.MultiplyPoint3x4(origin);
                var localDirection = surface.WorldToLocal.MultiplyVector(direction);
                // Triangles are read in groups of three indices. The first hit found returns at
                // once.
                for (var index = 0; index < surface.Triangles.Length; index += 3) {
                    var a = surface.Vertices[surface.Triangles[index]];
                    var b = surface.Vertices[surface.Triangles[index + 1]];
                    var c = surface.Vertices[surface.Triangles[index + 2]];
                    if (CaveExpansionPlan.RayTriangle(
                        Point(localOrigin), Point(localDirection),
                        Point(a), Point(b), Point(c), range, out _)) {
                        return true;
                    }
                }
            }
            return false;
        }

        private static CaveExpansionPlan.Point Point(Vector3 value) =>
            new CaveExpansionPlan.Point(value.x, value.y, value.z);

        private sealed class Surface {
            internal Bounds Bounds;
            internal Matrix4x4 WorldToLocal;
            internal Vector3[] Vertices;
            internal int[] Triangles;
        }
    }
}
