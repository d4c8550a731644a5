/*
 * Builds a hidden copy of a player character and, on request, draws it into a RenderTexture as a
 * preview image. Build copies the source's transform tree, keeping a map from each original
 * transform to its copy. It then rebuilds skinned and mesh renderers on the copied bones and adds
 * an animator, a camera and two lights. Render resizes the texture when needed, applies eye look
 * and colours, frames and orbits the camera, and shows renderers and lights only for the single
 * Camera.Render call. Dispose destroys everything and clears state, so a later Render calls Build
 * again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
namespace MuckReforged {
    internal sealed class CharacterPreviewScene : IDisposable {
        /// <summary>
        /// The copied objects, the camera's culling mask and each light's culling mask all use this
        /// layer, so the preview camera draws only the copy and the lights affect only it.
        /// </summary>
        private const int Layer = 29;
        /// <summary>
        /// angle is the orbit angle added up across Render calls and wrapped into [0, 360); eyeRig
        /// is whatever the latest Render got back from CharacterEyeLook.Set.
        /// </summary>
        private Renderer[] renderers = Array.Empty<Renderer>(); private Light[] lights = Array.Empty<Light>(); private float angle; private CharacterEyeLook eyeRig;
        internal GameObject Root { get; private set; } internal Camera Camera { get; private set; } internal RenderTexture Texture { get; private set; } internal GameObject Source { get; private set; } internal Transform Model { get; private set; } internal int ColorSlots { get; private set; }
        internal bool Ready => Root != null && Camera != null && Texture != null;
        internal static GameObject FindModel() {
            // Prefers the first lobby player, including inactive children, that has at least one
            // SkinnedMeshRenderer, and otherwise falls back to the game manager's player prefab.
            return UnityEngine.Resources.FindObjectsOfTypeAll<LobbyVisuals>().FirstOrDefault(value => value != null)?.lobbyPlayers
                ?.FirstOrDefault(value => value != null && value.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0)
                ?? GameManager.instance?.playerPrefab;
        }
        internal bool Build() {
            // Returns at once if the scene is already built; if no model is found, it creates
            // nothing and returns false.
            if (Ready) return true; Source = FindModel(); if (Source == null) return false;
            Root = new GameObject("Replayable Owned Character Preview"); Root.transform.position = Vector3.zero; UnityEngine.Object.DontDestroyOnLoad(Root);
            // Root sits at the origin with no scale, so using the source's world scale as Model's
            // local scale keeps the copy the same size as the source.
            var map = new Dictionary<Transform, Transform>(); Model = new GameObject("Owned Native Avatar").transform; Model.SetParent(Root.transform, false); Model.localScale = Source.transform.lossyScale;
            CopyTransforms(Source.transform, Model, map, true);
            foreach (var source in Source.GetComponentsInChildren<Renderer>(true)) {
                // Skips any renderer on the source root and any whose name contains "Weapon",
                // ignoring case; map holds every descendant, so the lookup below always succeeds.
                if (source.transform == Source.transform || source.name.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var target = map[source.transform]; Renderer copy = null;
                if (source is SkinnedMeshRenderer skinned) {
                    var renderer = target.gameObject.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh = skinned.sharedMesh; renderer.localBounds = skinned.localBounds;
                    // Keeps the bone array's length and order so they still match the mesh's bone
                    // weights; null bones and bones outside the copied tree become null.
                    renderer.bones = (skinned.bones ?? Array.Empty<Transform>()).Select<Transform, Transform>(bone => bone != null && map.TryGetValue(bone, out var b) ? b : null).ToArray();
                    renderer.rootBone = skinned.rootBone != null && map.TryGetValue(skinned.rootBone, out var r) ? r : Root.transform; renderer.updateWhenOffscreen = true; copy = renderer;
                } else if (source is MeshRenderer) {
                    var mesh = source.GetComponent<MeshFilter>()?.sharedMesh; if (mesh == null) continue; target.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh; copy = target.gameObject.AddComponent<MeshRenderer>(); }
                if (copy == null) continue;
                // forceRenderingOff keeps the copies hidden between renders, and shadows are off
                // so nothing else in the scene is drawn.
                copy.sharedMaterials = source.sharedMaterials; copy.enabled = source.enabled; copy.forceRenderingOff = true; copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; copy.receiveShadows = false;
            }
            Root.SetActive(true);
            var animator = Source.GetComponentInChildren<Animator>(true);
            if (animator != null && animator.runtimeAnimatorController != null) {
                var copy = map[animator.transform].gameObject.AddComponent<Animator>(); copy.avatar = animator.avatar; copy.runtimeAnimatorController = animator.runtimeAnimatorController; copy.applyRootMotion = false;
                copy.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                copy.Rebind();
                // Sets Grounded to true only if the controller has a bool with that name;
                // Update(0.1f) then moves the animator forward so a pose exists before the first
                // Frame.
                foreach (var parameter in copy.parameters) if (parameter.name == "Grounded" && parameter.type == AnimatorControllerParameterType.Bool) copy.SetBool(parameter.name, true);
                copy.Update(0.1f);
            }
            // Starts at 480x600, but Render's default size is 444x418, so a first Render with
            // default arguments rebuilds this texture.
            Texture = new RenderTexture(480, 600, 24, RenderTextureFormat.ARGB32) { name = "Replayable Character Preview RT", antiAliasing = 2 }; Texture.Create();
            // The camera is disabled so it only draws when Render calls Camera.Render.
            var cameraObject = new GameObject("Replayable Character Preview Camera"); cameraObject.transform.SetParent(Root.transform, false); Camera = cameraObject.AddComponent<Camera>(); Camera.enabled = false;
            Camera.targetTexture = Texture; Camera.clearFlags = CameraClearFlags.SolidColor; Camera.backgroundColor = new Color(.10f, .14f, .17f); Camera.cullingMask = 1 << Layer;
            Camera.orthographic = true; Camera.nearClipPlane = .02f; Camera.farClipPlane = 80f; Camera.aspect = Texture.width / (float)Texture.height;
            AddLight("Preview Key", new Vector3(25, -25, 0), .65f); AddLight("Preview Fill", new Vector3(20, 160, 0), .35f);
            renderers = Root.GetComponentsInChildren<Renderer>(true); lights = Root.GetComponentsInChildren<Light>(true); Frame(); return true;
        }
        /// <summary>
        /// Walks the tree depth first and records each pair in map; the root copy keeps its own
        /// transform and active state, and every copy gets the preview layer.
        /// </summary>
        private static void CopyTransforms(Transform source, Transform target, Dictionary<Transform, Transform> map, bool root) { map.Add(source, target); target.gameObject.layer = Layer; if (!root) { target.localPosition = source.localPosition; target.localRotation = source.localRotation; target.localScale = source.localScale; target.gameObject.SetActive(source.gameObject.activeSelf); } foreach (Transform child in source) { var copyChild = new GameObject(child.name) { }.transform; copyChild.SetParent(target, false); CopyTransforms(child, copyChild, map, false); } }
        /// <summary>
        /// Lights start disabled and are only switched on while Render draws.
        /// </summary>
        private void AddLight(string name, Vector3 angles, float intensity) { var lightObject = new GameObject(name); lightObject.transform.SetParent(Root.transform, false); lightObject.transform.localRotation = Quaternion.Euler(angles); var light = lightObject.AddComponent<Light>(); light.type = LightType.Directional; light.intensity = intensity; light.cullingMask = 1 << Layer; light.shadows = UnityEngine.LightShadows.None; light.enabled = false; }
        /// <summary>
        /// Combines the bounds of enabled, active renderers, skipping near-empty ones; with no such
        /// renderer it returns and leaves the camera as it was. For example, bounds 1 wide and 2
        /// tall at aspect 0.8 give max(1.16, 0.725) + 0.025 = 1.185. The camera sits on +z at a
        /// distance of at least 6.
        /// </summary>
        private void Frame(bool face = false) { bool has=false; Bounds b=default; foreach (var render in renderers) if (render != null && render.enabled && render.gameObject.activeInHierarchy && !(render.bounds.size.sqrMagnitude <= .0001f)) { if (has) b.Encapsulate(render.bounds); else { b = render.bounds; has = true; } } if (!has) return; if(face&&eyeRig!=null&&eyeRig.Bound){b=eyeRig.EyeBounds;b.Expand(new Vector3(b.size.x*.5f,b.size.x*1.1f,b.size.z));} Camera.orthographicSize = Mathf.Max(b.size.y * .58f, b.size.x / Camera.aspect * .58f) + .025f; Camera.transform.position = b.center + new Vector3(0, 0, Mathf.Max(6,b.size.magnitude*2)); Camera.transform.LookAt(b.center);
        }
        internal void Render(Color[] colors, float rotation = 0f, Vector4? eyes = null, bool face = false, int width = 444, int height = 418) {
            if (!Ready && !Build()) return;
            // Width and height are clamped to at least 32 pixels.
            width = Mathf.Max(32, width); height = Mathf.Max(32, height);
            // The camera is detached from the old texture before that texture is released and
            // destroyed.
            if (Texture.width != width || Texture.height != height) { Camera.targetTexture = null; Texture.Release(); UnityEngine.Object.Destroy(Texture); Texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = "Replayable Character Preview RT", antiAliasing = 2 }; Texture.Create(); Camera.targetTexture = Texture; }
            Camera.aspect = Texture.width / (float)Texture.height;
            // The angle accumulates between calls, so a step of 20 from 350 gives 10.
            eyeRig = CharacterEyeLook.Set(Model.gameObject, eyes ?? Vector4.zero); angle = Mathf.Repeat(angle + rotation, 360f); Frame(face);
            // Rotates the camera's offset from the target around the world Y axis by the
            // accumulated angle, orbiting the model while keeping the distance set by Frame.
            var target = face && eyeRig != null && eyeRig.Bound ? eyeRig.EyeBounds.center : VisibleBounds().center; Vector3 offset = Camera.transform.position - target; Camera.transform.position = target + Quaternion.Euler(0, angle, 0) * offset; Camera.transform.LookAt(target);
            // The finally block hides the renderers and turns off the lights again even if Apply
            // or the render throws.
            ColorSlots = CharacterAppearance.Apply(Root, colors); try { foreach (var render in renderers) render.forceRenderingOff = false; foreach (var light in lights) light.enabled = true; Camera.Render(); } finally { foreach (var render in renderers) render.forceRenderingOff = true; foreach (var light in lights) light.enabled = false; }
        }
        /// <summary>
        /// Unlike Frame, this keeps zero-size renderers; with none visible, it returns a unit box
        /// at Root's position.
        /// </summary>
        private Bounds VisibleBounds() { bool set = false; Bounds bounds = default; foreach (var render in renderers) if (render != null && render.enabled && render.gameObject.activeInHierarchy) { if (set) bounds.Encapsulate(render.bounds); else { bounds = render.bounds; set = true; } } return set ? bounds : new Bounds(Root.transform.position, Vector3.one); }
        /// <summary>
        /// Nulls every field and empties the cached arrays so Ready is false and the next Render
        /// builds a fresh scene.
        /// </summary>
        public void Dispose() { if (Camera != null) Camera.targetTexture = null; if (Texture != null) { Texture.Release(); UnityEngine.Object.Destroy(Texture); } if (Root != null) UnityEngine.Object.Destroy(Root); Root = null; Camera = null; Texture = null; Source = null; Model = null; renderers = Array.Empty<Renderer>(); lights = Array.Empty<Light>(); eyeRig=null; }
    }
}
