/*
 * Aims a character's two pupils by moving each pupil mesh around the center of its eye white. Set
 * adds the component to a root, finds the eye pairs among child renderers and caches each eye's
 * geometry in the white's local space, then normalizes and applies the angles. LateUpdate applies
 * them again every frame, and destroying the component puts the pupils back where they started.
 * Roots that fail to bind are remembered, so later calls return null without retrying.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>
    /// A high order value makes this LateUpdate run after components with lower values, so the
    /// pupil positions written here come last.
    /// </summary>
    [DefaultExecutionOrder(12000)]
    internal sealed class CharacterEyeLook : MonoBehaviour
    {
        private sealed class Eye
        {
            internal Transform White;
            internal Transform Pupil;
            internal Vector3 Center;
            /// <summary>
            /// Vector from the white's center to the pupil's visual center at bind time; rotating
            /// it aims the eye while keeping its length.
            /// </summary>
            internal Vector3 Offset;
            /// <summary>
            /// The pupil's mesh-bounds center in its own local space; it is subtracted so the
            /// visual center, not the pivot, lands on the target point.
            /// </summary>
            internal Vector3 PupilMeshCenter;
            internal Vector3 Up;
            internal Vector3 Right;
            internal Vector3 OriginalPosition;

            internal void Apply(float yaw, float pitch)
            {
                if (White == null || Pupil == null)
                    return;
                // Yaw turns about Up and negated pitch about Right; at yaw 0 and pitch 0 the
                // direction equals Offset and the pupil returns to its bind-time spot.
                var direction = Quaternion.AngleAxis(yaw, Up) *
                    Quaternion.AngleAxis(-pitch, Right) * Offset;
                var pupilCenter = White.TransformPoint(Center + direction);
                Pupil.position = pupilCenter - Pupil.TransformVector(PupilMeshCenter);
            }

            internal void Restore()
            {
                if (Pupil != null)
                    Pupil.localPosition = OriginalPosition;
            }
        }

        /// <summary>
        /// Keys are weak, so an entry goes away once its root is collected; the stored value is
        /// unused.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, object> Unbindable =
            new ConditionalWeakTable<GameObject, object>();
        private Eye[] eyes;
        /// <summary>
        /// x and y are yaw and pitch of eyes[0], the eye with the smaller local x; z and w are for
        /// eyes[1].
        /// </summary>
        private Vector4 angles;

        internal bool Bound => eyes != null && eyes.Length == 2;
        internal Vector4 Angles => angles;
        internal Vector3[] PupilPositions => Bound
            ? eyes.Select(eye => eye.White.InverseTransformPoint(eye.Pupil.position)).ToArray()
            : Array.Empty<Vector3>();
        internal Vector3[] NeutralPositions => Bound
            ? eyes.Select(eye => eye.White.InverseTransformPoint(
                eye.White.TransformPoint(eye.Center + eye.Offset))).ToArray()
            : Array.Empty<Vector3>();
        /// <summary>
        /// Reads eyes[0] and eyes[1] directly, so it needs Bound to be true.
        /// </summary>
        internal Bounds EyeBounds
        {
            get
            {
                var value = eyes[0].White.GetComponent<Renderer>().bounds;
                value.Encapsulate(eyes[1].White.GetComponent<Renderer>().bounds);
                return value;
            }
        }

        private bool Bind()
        {
            // Whites are renderers named with "Eye" and using "Default-Material"; each pupil is
            // the first other renderer below its white using "Wood".
            var pairs = GetComponentsInChildren<MeshRenderer>(true)
                .Where(renderer => renderer.name.StartsWith("Eye", StringComparison.Ordinal) &&
                    renderer.sharedMaterial != null &&
                    renderer.sharedMaterial.name.Replace(" (Instance)", "") == "Default-Material")
                .Select(white => new { White = white, Pupil = white.GetComponentsInChildren<MeshRenderer>(true)
                    .FirstOrDefault(child => child != white && child.sharedMaterial != null &&
                        child.sharedMaterial.name.Replace(" (Instance)", "") == "Wood") })
                .Where(pair => pair.Pupil != null)
                .OrderBy(pair => transform.InverseTransformPoint(pair.White.bounds.center).x)
                .ToArray();
            // Exactly two complete pairs are required; one or three pairs fail.
            if (pairs.Length != 2)
                return false;
            eyes = pairs.Select(pair =>
            {
                var eye = new Eye
                {
                    White = pair.White.transform,
                    Pupil = pair.Pupil.transform,
                    OriginalPosition = pair.Pupil.transform.localPosition
                };
                eye.Center = eye.White.InverseTransformPoint(pair.White.bounds.center);
                eye.PupilMeshCenter = pair.Pupil.GetComponent<MeshFilter>().sharedMesh.bounds.center;
                eye.Offset = eye.White.InverseTransformPoint(
                    eye.Pupil.TransformPoint(eye.PupilMeshCenter)) - eye.Center;
                // Up is the root's up in the white's space, so yaw turns about the character's
                // vertical, and Right is perpendicular to it and the offset.
                eye.Up = eye.White.InverseTransformDirection(transform.up).normalized;
                eye.Right = Vector3.Cross(eye.Up, eye.Offset.normalized).normalized;
                return eye;
            }).ToArray();
            return true;
        }

        internal static CharacterEyeLook Set(GameObject root, Vector4 value)
        {
            if (root == null || Unbindable.TryGetValue(root, out _))
                return null;
            var component = root.GetComponent<CharacterEyeLook>();
            if (component == null)
            {
                component = root.AddComponent<CharacterEyeLook>();
                // Only a newly added component binds; an existing one keeps its cached eyes.
                if (!component.Bind())
                {
                    // A failed Bind leaves eyes null, so OnDestroy restores nothing.
                    Destroy(component);
                    Unbindable.Add(root, null);
                    return null;
                }
            }
            component.angles = EyeLookRules.Normalize(value);
            // Applying at once moves the pupils without waiting for the next LateUpdate.
            component.ApplyNow();
            return component;
        }

        internal void ApplyNow()
        {
            if (!Bound)
                return;
            eyes[0].Apply(angles.x, angles.y);
            eyes[1].Apply(angles.z, angles.w);
        }

        private void LateUpdate() => ApplyNow();

        private void OnDestroy()
        {
            if (eyes == null)
                return;
            foreach (var eye in eyes)
                eye.Restore();
        }
    }
}
