/*
 * Runs an over-the-shoulder camera for the local player. Update polls the toggle key, switches the
 * view off when the camera leaves the player state or the player dies, and sets follow distance
 * from the scroll wheel. LateUpdate builds a visual clone of the player prefab when one is
 * missing, poses it from PlayerMovement, and places the MoveCamera transform behind the head,
 * pulling it in when sphere casts hit ground geometry. A smoothing helper carries the camera
 * position between frames and is reset whenever the view or camera transform changes. Static
 * properties publish the active state, the clone root and its left hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>
    /// Holds the smoothed camera position between frames; the first Step after Reset snaps to the
    /// given start point instead of interpolating from a stale value.
    /// </summary>
    internal sealed class ThirdPersonCameraSmoothing
    {
        private bool initialized;
        private Vector3 position;

        internal void Reset()
        {
            initialized = false;
        }

        /// <summary>
        /// The factor 1 - e^(-18·dt) makes smoothing independent of frame rate. At 60 fps dt is
        /// about 0.0167, so the factor is about 0.26 and a quarter of the remaining gap closes each
        /// frame. A negative deltaTime is clamped to 0, which gives a factor of 0 and no movement.
        /// </summary>
        internal Vector3 Step(Vector3 initial, Vector3 target, float deltaTime)
        {
            if (!initialized) { position = initial; initialized = true; }
            position = Vector3.Lerp(position, target, 1f - Mathf.Exp(-Mathf.Max(0f, deltaTime) * 18f));
            return position;
        }

        /// <summary>
        /// Overwrites the stored position with the collision-corrected one, so the next Step
        /// interpolates from outside geometry rather than from the uncorrected point.
        /// </summary>
        internal void Constrain(Vector3 safePosition)
        {
            position = safePosition;
        }
    }

    /// <summary>
    /// Order 10000 runs this component's events after scripts with the default order, so its
    /// LateUpdate writes to the camera transform come after theirs.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class ThirdPersonController : MonoBehaviour
    {
        private bool enabledView;
        private bool previousGunCamera;
        /// <summary>
        /// Requested camera distance, which Update keeps within 2.5 to 8.
        /// </summary>
        private float distance = 4.5f;
        /// <summary>
        /// -1 means live movement state; otherwise 0 is standing, 1 crouching and 2 sliding, read
        /// through the tests pose &gt; 0 and pose &gt; 1.
        /// </summary>
        private int auditPose = -1;
        private GameObject avatarContainer;
        private GameObject avatarModel;
        private Animator avatarAnimator;
        private Vector3 baseAvatarPosition;
        private Quaternion baseAvatarRotation;
        private MeshFilter weaponFilter;
        private MeshRenderer weaponRenderer;
        /// <summary>
        /// Last hotbar item applied to the weapon mesh, so SyncWeaponVisual only reassigns mesh and
        /// material when the item changes.
        /// </summary>
        private InventoryItem lastWeapon;
        private float crouchBlend;
        private float slideBlend;
        private readonly ThirdPersonCameraSmoothing cameraSmoothing = new ThirdPersonCameraSmoothing();
        private Transform cameraRig;
        /// <summary>
        /// Foot bones and body renderers are cached once per clone for AnchorFeetToGround, which
        /// uses the renderers only when no foot bone is found.
        /// </summary>
        private Transform[] feetCache = Array.Empty<Transform>();
        private Renderer[] bodyCache = Array.Empty<Renderer>();
        /// <summary>
        /// Built lazily from the animator's parameters; null forces a rebuild, so it is cleared
        /// whenever the clone changes.
        /// </summary>
        private Dictionary<string, AnimatorControllerParameterType> animatorParameters;
        internal static bool Active { get; private set; }
        internal static Transform LocalAvatarRoot { get; private set; }
        internal static Transform LocalLeftHand { get; private set; }

        private void Update()
        {
            // The network ticks run every frame whether or not the view is on, and before the
            // toggle logic can return early.
            PlayerPresentationNetwork.TickLocal();
            PlayerPresentationNetwork.UpdateRemoteVisuals();
            ShieldNetwork.TickLocal();
            ShieldNetwork.UpdateRemoteVisuals();
            KeyCode key = ToggleKey;
            if (key != KeyCode.None && Input.GetKeyDown(key) && CanToggle())
            {
                SetEnabled(!enabledView);
                ReforgedRuntime.Instance?.Notify(LocalizationService.Ui(enabledView ? "ui_third_person_on" : "ui_third_person_off", key), 2f);
            }
            if (!enabledView) return;
            // The view cannot stay on outside the player camera state or after death, so it is
            // forced off here.
            if (MoveCamera.Instance == null || MoveCamera.Instance.state != MoveCamera.CameraState.Player ||
                PlayerStatus.Instance == null || PlayerStatus.Instance.IsPlayerDead())
            {
                SetEnabled(false);
                return;
            }
            // Scroll is ignored while a menu is open. Each scroll unit changes distance by 0.5 and
            // scrolling up moves closer: from 4.5, one notch of +1 gives 4.0, and the result is
            // clamped to 2.5–8.
            if (OtherInput.Instance == null || !OtherInput.Instance.IsAnyMenuOpen())
                distance = Mathf.Clamp(distance - Input.mouseScrollDelta.y * 0.5f, 2.5f, 8f);
        }

        /// <summary>
        /// Falls back to B when the settings object or its entry is null.
        /// </summary>
        private static KeyCode ToggleKey => Plugin.Settings?.ThirdPersonKey?.Value ?? KeyCode.B;

        /// <summary>
        /// Returns false while dead, while any UI, chat or overlay takes input, while an IMGUI
        /// control has keyboard focus or the cursor is unlocked, and when the toggle key equals any
        /// of the movement, jump, sprint, interact, inventory or map bindings.
        /// </summary>
        private static bool CanToggle()
        {
            if (MoveCamera.Instance == null || PlayerStatus.Instance == null || PlayerStatus.Instance.IsPlayerDead()) return false;
            if (UiInputLock.Any || UiInputLock.ChatTyping || UiInputLock.VanillaUiOpen() || CharacterCustomizationOverlay.Visible) return false;
            if (GUIUtility.keyboardControl != 0 || Cursor.lockState != CursorLockMode.Locked) return false;
            KeyCode key = ToggleKey;
            return key != InputManager.forward && key != InputManager.backwards &&
                   key != InputManager.left && key != InputManager.right &&
                   key != InputManager.jump && key != InputManager.sprint &&
                   key != InputManager.interact && key != InputManager.inventory &&
                   key != InputManager.map;
        }

        private void LateUpdate()
        {
            if (!enabledView || MoveCamera.Instance == null || PlayerMovement.Instance == null ||
                PlayerInput.Instance == null || MoveCamera.Instance.state != MoveCamera.CameraState.Player)
            {
                // Resetting here makes the next enabled frame start from wherever the camera
                // currently is.
                cameraSmoothing.Reset();
                cameraRig = null;
                return;
            }
            EnsureLocalAvatar();
            SyncLocalAvatar();
            PlayerMovement movement = PlayerMovement.Instance;
            // A forced pose overrides movement; in live mode sliding also counts as crouching.
            bool crouching = auditPose >= 0
                ? auditPose > 0
                : movement.crouching || movement.sliding;
            bool sliding = auditPose >= 0
                ? auditPose > 1
                : IsSliding(movement, crouching);
            Transform target = MoveCamera.Instance.transform;
            // A different camera transform resets smoothing so it starts from that transform's
            // position instead of the old rig's.
            if (cameraRig != target)
            {
                cameraSmoothing.Reset();
                cameraRig = target;
            }
            // Pivot height above the player's origin drops when crouching and further when
            // sliding.
            float cameraHeight = sliding ? 0.84f : (crouching ? 1.04f : 1.45f);
            Vector3 point = movement.transform.position + Vector3.up * cameraHeight;
            Quaternion rotation = Quaternion.Euler(PlayerInput.Instance.cameraRot);
            // Offset is in camera space, 0.58 right and 0.15 up, so it turns with the view.
            Vector3 shoulder = rotation * new Vector3(0.58f, 0.15f, 0f);
            Vector3 direction = -(rotation * Vector3.forward);
            float actualDistance = distance;
            // A sphere of radius 0.22 is cast back from the shoulder point; on a hit the camera
            // keeps 0.18 clearance but never comes closer than 0.55. A hit at 2.0 gives 1.82,
            // while a hit at 0.5 gives 0.55.
            if (Physics.SphereCast(point + shoulder, 0.22f, direction, out RaycastHit hit, distance, MoveCamera.Instance.whatIsGround, QueryTriggerInteraction.Ignore))
                actualDistance = Mathf.Max(0.55f, hit.distance - 0.18f);
            Vector3 desired = point + shoulder + direction * actualDistance;
            // target.position only matters on the first step after a reset, when it becomes the
            // start point.
            Vector3 smoothed = cameraSmoothing.Step(target.position, desired, Time.unscaledDeltaTime);
            // The smoothed point lags the desired one and can pass through geometry the first cast
            // did not cover, so a second cast runs from the shoulder toward it. This cast has no
            // minimum distance and can pull the camera right to the shoulder.
            Vector3 retrace = smoothed - (point + shoulder);
            // Skipped when the offset is under 1 cm (squared length 0.0001), which avoids
            // normalizing a near-zero vector.
            if (retrace.sqrMagnitude > 0.0001f &&
                Physics.SphereCast(point + shoulder, 0.22f, retrace.normalized, out RaycastHit collision,
                    retrace.magnitude, MoveCamera.Instance.whatIsGround, QueryTriggerInteraction.Ignore))
                smoothed = point + shoulder + retrace.normalized * Mathf.Max(0f, collision.distance - 0.18f);
            cameraSmoothing.Constrain(smoothed);
            target.position = smoothed;
            // Rotation is applied directly from cameraRot and is not smoothed.
            target.rotation = rotation;
        }

        /// <summary>
        /// Returns early only when both container and model exist; any partial state is torn down
        /// and the clone rebuilt from the player prefab.
        /// </summary>
        private void EnsureLocalAvatar()
        {
            if (avatarContainer != null && avatarModel != null) return;
            DestroyLocalAvatar();
            GameObject source = GameManager.instance?.playerPrefab;
            if (source == null) return;
            avatarContainer = new GameObject("Muck Replayable Local Third Person Avatar");
            avatarModel = VisualCloneFactory.Instantiate(source, avatarContainer.transform, "Muck Replayable Local Third Person Model");
            if (avatarModel == null) { DestroyLocalAvatar(); return; }
            // Puts every object of the clone on layer 0, the Default layer.
            SetLayerRecursively(avatarContainer.transform, 0);
            avatarAnimator = avatarModel.GetComponentInChildren<Animator>(true);
            avatarModel.transform.localPosition = Vector3.zero;
            baseAvatarPosition = Vector3.zero;
            baseAvatarRotation = avatarModel.transform.localRotation;
            // AlwaysAnimate keeps the animator updating even when its renderers are not visible.
            if (avatarAnimator != null) avatarAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            LocalAvatarRoot = avatarModel.transform;
            LocalLeftHand = avatarAnimator != null && avatarAnimator.isHuman
                ? avatarAnimator.GetBoneTransform(HumanBodyBones.LeftHand)
                : null;
            // Non-human rigs or rigs without a mapped left hand fall back to a name search.
            if (LocalLeftHand == null) LocalLeftHand = ShieldNetwork.FindLeftHand(avatarModel.transform);
            ResolveWeaponVisual();
            HidePresentationOnlyParts();
            animatorParameters = null;
            Transform[] transforms = avatarModel.GetComponentsInChildren<Transform>(true);
            feetCache = transforms.Where(value =>
                value != null && (string.Equals(value.name, "Foot.L_end", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(value.name, "Foot.R_end", StringComparison.OrdinalIgnoreCase))).ToArray();
            // Shield and health renderers are left out so their bounds cannot become the lowest
            // body point.
            bodyCache = avatarModel.GetComponentsInChildren<Renderer>(true).Where(value =>
                value != null && (value.name ?? string.Empty).IndexOf("Shield", StringComparison.OrdinalIgnoreCase) < 0 &&
                (value.name ?? string.Empty).IndexOf("Health", StringComparison.OrdinalIgnoreCase) < 0).ToArray();
            // A clone built while the view is off stays inactive until SetEnabled turns it on.
            avatarContainer.SetActive(enabledView);
        }

        private void SyncLocalAvatar()
        {
            if (avatarContainer == null || avatarModel == null || PlayerMovement.Instance == null) return;
            PlayerMovement movement = PlayerMovement.Instance;
            // While the local player sleeps, the clone is laid on its bed: an offset point in the
            // bed's space, the bed's yaw, and an 86-degree pitch. Blends are cleared and Update(0)
            // applies animator state without advancing time.
            if (SleepService.LocalSleeping &&
                LocalClient.instance != null &&
                SleepService.TryGetBed(LocalClient.instance.myId, out Transform bed))
            {
                avatarContainer.transform.position = bed.TransformPoint(BedRegistry.ScaleBuiltPoint(new Vector3(0f, 0.91f, 0.08f)));
                avatarContainer.transform.rotation = Quaternion.Euler(0f, bed.eulerAngles.y, 0f);
                avatarModel.transform.localPosition = baseAvatarPosition;
                avatarModel.transform.localRotation = baseAvatarRotation * Quaternion.Euler(86f, 0f, 0f);
                crouchBlend = 0f;
                slideBlend = 0f;
                if (avatarAnimator != null) avatarAnimator.Update(0f);
                SyncWeaponVisual();
                return;
            }
            Transform orientation = movement.orientation != null ? movement.orientation : movement.transform;
            avatarContainer.transform.position = movement.transform.position;
            avatarContainer.transform.rotation = Quaternion.Euler(0f, orientation.eulerAngles.y, 0f);
            avatarModel.transform.localPosition = baseAvatarPosition;
            avatarModel.transform.localRotation = baseAvatarRotation;
            // A forced pose uses zero velocity, so the clone stands still.
            Vector3 velocity = auditPose >= 0 ? Vector3.zero : movement.GetVelocity();
            float horizontal = new Vector2(velocity.x, velocity.z).magnitude;
            bool crouching = auditPose >= 0
                ? auditPose > 0
                : movement.crouching || movement.sliding;
            bool sliding = auditPose >= 0
                ? auditPose > 1
                : IsSliding(movement, crouching);
            SetAnimatorBool("Grounded", auditPose >= 0 || movement.grounded);
            // Speed is horizontal speed divided by 10 and clamped: 5 m/s gives 0.5, and 10 m/s or
            // more gives 1.
            SetAnimatorFloat("Speed", Mathf.Clamp01(horizontal * 0.1f));
            SetAnimatorFloat("FallSpeed", velocity.y);
            // About 0.21 at 60 fps, so crouch and slide blends ease toward their targets instead
            // of snapping.
            float blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 14f);
            crouchBlend = Mathf.Lerp(crouchBlend, crouching ? 1f : 0f, blend);
            slideBlend = Mathf.Lerp(slideBlend, sliding ? 1f : 0f, blend);
            HumanoidPresentationPose.Apply(avatarAnimator, crouchBlend, slideBlend);
            // Anchoring runs after the pose is applied, so foot positions reflect the current
            // crouch and slide.
            AnchorFeetToGround(movement, auditPose >= 0 || movement.grounded);
            // The extra drop of up to 7 cm scales with the crouch blend and is added after ground
            // anchoring.
            if (crouchBlend > 0.001f)
                avatarModel.transform.position += Vector3.down * (0.07f * Mathf.Clamp01(crouchBlend));
            SyncWeaponVisual();
        }

        /// <summary>
        /// Counts as sliding only when crouching, grounded and moving faster than 3.5 horizontally:
        /// 4 gives true and 3 gives false.
        /// </summary>
        private static bool IsSliding(PlayerMovement movement, bool crouching)
        {
            if (!crouching || movement == null || !movement.grounded) return false;
            Vector3 velocity = movement.GetVelocity();
            return new Vector2(velocity.x, velocity.z).magnitude > 3.5f;
        }

        /// <summary>
        /// A ray from 1.5 above the player, reaching 4 down, finds the ground. The lowest foot end,
        /// or failing that the lowest enabled body-renderer bound, is moved to 0.04 below the hit.
        /// With ground at 10.0 and sole at 10.2 the correction is -0.24; it is clamped to ±1.1.
        /// </summary>
        private void AnchorFeetToGround(PlayerMovement movement, bool grounded)
        {
            if (!grounded || avatarModel == null) return;
            if (!Physics.Raycast(movement.transform.position + Vector3.up * 1.5f, Vector3.down,
                out RaycastHit ground, 4f, movement.whatIsGround, QueryTriggerInteraction.Ignore)) return;
            float soleY = float.PositiveInfinity;
            for (int i = 0; i < feetCache.Length; i++)
                if (feetCache[i] != null) soleY = Mathf.Min(soleY, feetCache[i].position.y);
            if (float.IsPositiveInfinity(soleY))
            {
                for (int i = 0; i < bodyCache.Length; i++)
                    if (bodyCache[i] != null && bodyCache[i].enabled) soleY = Mathf.Min(soleY, bodyCache[i].bounds.min.y);
                if (float.IsPositiveInfinity(soleY)) return;
            }
            float correction = Mathf.Clamp(ground.point.y - 0.04f - soleY, -1.1f, 1.1f);
            avatarModel.transform.position += Vector3.up * correction;
        }

        private void ResolveWeaponVisual()
        {
            // Takes the first MeshFilter whose name contains "weapon", ignoring case, and uses the
            // MeshRenderer on the same object.
            weaponFilter = avatarModel.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(value =>
                (value.name ?? string.Empty).IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0);
            if (weaponFilter != null) weaponRenderer = weaponFilter.GetComponent<MeshRenderer>();
        }

        private void SyncWeaponVisual()
        {
            if (weaponFilter == null || weaponRenderer == null) return;
            InventoryItem item = Hotbar.Instance?.currentItem;
            if (item == lastWeapon) return;
            lastWeapon = item;
            weaponFilter.sharedMesh = item != null ? item.mesh : null;
            weaponRenderer.sharedMaterial = item != null ? item.material : null;
            // The renderer shows only when mesh and material both exist and the item id is not
            // found in ShieldRegistry.
            weaponRenderer.enabled = item != null && item.mesh != null && item.material != null &&
                                     !ShieldRegistry.TryGet(item.id, out _);
        }

        private void HidePresentationOnlyParts()
        {
            // Trails and renderers whose lowercased names contain nametag, username, health, hpbar
            // or ping are disabled on the clone.
            TrailRenderer[] trails = avatarModel.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < trails.Length; i++) trails[i].enabled = false;
            Renderer[] renderers = avatarModel.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                string name = (renderers[i].name ?? string.Empty).ToLowerInvariant();
                if (name.Contains("nametag") || name.Contains("username") || name.Contains("health") ||
                    name.Contains("hpbar") || name.Contains("ping")) renderers[i].enabled = false;
            }
        }

        /// <summary>
        /// Setters do nothing when the animator is missing or lacks a parameter of that name and
        /// type.
        /// </summary>
        private void SetAnimatorBool(string name, bool value)
        {
            if (avatarAnimator == null || !HasAnimatorParameter(name, AnimatorControllerParameterType.Bool)) return;
            avatarAnimator.SetBool(name, value);
        }

        private void SetAnimatorFloat(string name, float value)
        {
            if (avatarAnimator == null || !HasAnimatorParameter(name, AnimatorControllerParameterType.Float)) return;
            avatarAnimator.SetFloat(name, value);
        }

        /// <summary>
        /// Only called with a non-null animator. On duplicate parameter names, the last one read
        /// wins.
        /// </summary>
        private bool HasAnimatorParameter(string name, AnimatorControllerParameterType type)
        {
            if (animatorParameters == null)
            {
                animatorParameters = new Dictionary<string, AnimatorControllerParameterType>(StringComparer.Ordinal);
                foreach (AnimatorControllerParameter p in avatarAnimator.parameters) animatorParameters[p.name] = p.type;
            }
            return animatorParameters.TryGetValue(name, out AnimatorControllerParameterType actual) && actual == type;
        }

        private static void SetLayerRecursively(Transform root, int layer)
        {
            if (root == null) return;
            root.gameObject.layer = layer;
            foreach (Transform child in root) SetLayerRecursively(child, layer);
        }

        /// <summary>
        /// Repeating the current state is a no-op, so the gun camera's prior enabled state is saved
        /// only on a real off-to-on change. That state is restored when the view turns off.
        /// </summary>
        private void SetEnabled(bool value)
        {
            if (enabledView == value) return;
            cameraSmoothing.Reset();
            cameraRig = null;
            enabledView = value;
            Active = value;
            Camera gunCamera = MoveCamera.Instance?.gunCamera;
            if (value)
            {
                EnsureLocalAvatar();
                if (avatarContainer != null) avatarContainer.SetActive(true);
                previousGunCamera = gunCamera != null && gunCamera.enabled;
                if (gunCamera != null) gunCamera.enabled = false;
            }
            else
            {
                if (avatarContainer != null) avatarContainer.SetActive(false);
                if (gunCamera != null) gunCamera.enabled = previousGunCamera;
            }
        }

        /// <summary>
        /// Entering the forced view starts in the standing pose; leaving it returns to live
        /// movement.
        /// </summary>
        internal void SetAuditView(bool value)
        {
            auditPose = value ? 0 : -1;
            SetEnabled(value);
        }

        /// <summary>
        /// Clamps to 0–2 and does not turn the view on by itself.
        /// </summary>
        internal void SetAuditPose(int pose)
        {
            auditPose = Mathf.Clamp(pose, 0, 2);
        }

        /// <summary>
        /// Clears every cache and the static transforms, so readers of LocalAvatarRoot and
        /// LocalLeftHand get null instead of objects under the destroyed container.
        /// </summary>
        private void DestroyLocalAvatar()
        {
            if (avatarContainer != null) Destroy(avatarContainer);
            avatarContainer = null;
            avatarModel = null;
            avatarAnimator = null;
            weaponFilter = null;
            weaponRenderer = null;
            lastWeapon = null;
            feetCache = Array.Empty<Transform>();
            bodyCache = Array.Empty<Renderer>();
            animatorParameters = null;
            LocalAvatarRoot = null;
            LocalLeftHand = null;
            crouchBlend = slideBlend = 0f;
        }

        private void OnDisable()
        {
            SetEnabled(false);
            Active = false;
        }

        /// <summary>
        /// Unlike OnDisable, this also destroys the clone.
        /// </summary>
        private void OnDestroy()
        {
            SetEnabled(false);
            DestroyLocalAvatar();
            Active = false;
        }
    }
}
