/*
 * Keeps a rider posed relative to a mount transform, and drives a main unit's editor preview
 * placement, delayed battle lift, hover and timed parachute drop. SQOLRiderPreviewAnchor re-places
 * the rider root every physics and late frame so its hip lands on a mount-relative target or on an
 * externally supplied world pose. SQOLGameStateHelper uses reflection to ask the game state
 * service whether the battle state is active, and the position controller polls it.
 * SQOLMainUnitPositionController runs one of three modes. Editor mode follows a spawn anchor. A
 * pending lift shifts the unit and its riders once battle begins. Hover steers rigidbody
 * velocities toward a target while suppressing fall damage, or, with a positive duration, holds
 * the body kinematic and then hands off to a parachute controller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitEditor;

namespace CalviLor
{
    /// <summary>
    /// Records a transform's parent and local pose once; after the first successful Capture, later
    /// calls are ignored, so the earliest state is the one kept.
    /// </summary>
    public class SQOLOriginalMountPose : MonoBehaviour
    {
        public Transform origParent;
        public Vector3 origLocalPos;
        public Quaternion origLocalRot;
        public bool captured = false;
        public void Capture(Transform tf)
        {
            if (captured || tf == null) return;
            captured = true;
            origParent = tf.parent;
            origLocalPos = tf.localPosition;
            origLocalRot = tf.localRotation;
        }
    }

    /// <summary>
    /// Pins a rider's hip to a pose on its mount, either from a stored offset in mount space or
    /// from a world pose pushed in by an animation driver.
    /// </summary>
    public class SQOLRiderPreviewAnchor : MonoBehaviour
    {
        private Transform mountParent;
        /// <summary>
        /// Offset in the mount's local space; localRot holds Euler degrees that are converted with
        /// Quaternion.Euler at snap time.
        /// </summary>
        private Vector3 localPos;
        private Vector3 localRot;
        private Transform hipTf;
        private Component hipRb;
        private Unit riderUnit;
        /// <summary>
        /// Counts fixed-step time so the whole rider body can be made kinematic once, shortly after
        /// spawn.
        /// </summary>
        private float settleTimer = 0f;
        private bool frozenAfterSettle = false;
        public bool isAnimDriven = false;
        private Vector3 animWorldPos = Vector3.zero;
        private Quaternion animWorldRot = Quaternion.identity;

        public void Setup(Transform parent, RiderSlotConfig cfg, Unit u = null)
        {
            Setup(parent, new Vector3(cfg.posX, cfg.posY, cfg.posZ), new Vector3(cfg.rotX, cfg.rotY, cfg.rotZ), u);
        }

        /// <summary>
        /// Resolves the hip from the DataHandler and falls back to the root transform and its
        /// rigidbody, then snaps immediately so the rider does not start in its spawn pose.
        /// </summary>
        public void Setup(Transform parent, Vector3 posOffset, Vector3 eulerOffset, Unit u = null)
        {
            mountParent = parent;
            riderUnit = u ?? GetComponent<Unit>();
            localPos = posOffset;
            localRot = eulerOffset;

            var dh = GetComponentInChildren<DataHandler>();
            if (dh != null)
            {
                hipTf = SQOLUnitModeManager.ResolveTransformField(dh, "hip");
                if (hipTf != null) hipRb = SQOLPhysicsHelper.GetRigidbody(hipTf);
            }
            if (hipTf == null) hipTf = transform;
            if (hipRb == null) hipRb = SQOLPhysicsHelper.GetRigidbody(transform);
            SnapToMount();
        }

        /// <summary>
        /// A null parent is ignored, so the anchor keeps its old mount instead of being destroyed
        /// by the null check in FixedUpdate.
        /// </summary>
        public void SetMountParent(Transform parent)
        {
            if (parent != null) mountParent = parent;
        }

        public void UpdateOffset(RiderSlotConfig cfg)
        {
            UpdateRawOffset(new Vector3(cfg.posX, cfg.posY, cfg.posZ), new Vector3(cfg.rotX, cfg.rotY, cfg.rotZ));
        }

        /// <summary>
        /// If an animation pose is active, the next FixedUpdate or LateUpdate snaps back to that
        /// pose rather than to this offset.
        /// </summary>
        public void UpdateRawOffset(Vector3 posOffset, Vector3 eulerOffset)
        {
            localPos = posOffset;
            localRot = eulerOffset;
            SnapToMount();
        }

        /// <summary>
        /// The hip is used only while it is active in the hierarchy; otherwise the root stands in
        /// for it.
        /// </summary>
        public Transform GetHipOrRootTransform()
        {
            return hipTf != null && hipTf.gameObject.activeInHierarchy ? hipTf : transform;
        }

        /// <summary>
        /// The world pose overrides the mount offset on every later frame until
        /// ClearExternalAnimPose is called.
        /// </summary>
        public void ApplyExternalAnimPose(Vector3 worldPos, Quaternion worldRot)
        {
            isAnimDriven = true;
            animWorldPos = worldPos;
            animWorldRot = worldRot;
            SnapToWorldPose(worldPos, worldRot);
        }

        public void ClearExternalAnimPose()
        {
            isAnimDriven = false;
            SnapToMount();
        }

        /// <summary>
        /// Works as the inverse of SnapToMount: expresses the current hip or root pose in mount
        /// space so it can be stored back as offsets, with Euler angles in Unity's 0 to 360 range.
        /// With no mount, the stored offsets are returned unchanged.
        /// </summary>
        public void GetCurrentLocalPoseFromMount(out Vector3 outLocalPos, out Vector3 outLocalEuler)
        {
            if (mountParent == null)
            {
                outLocalPos = localPos;
                outLocalEuler = localRot;
                return;
            }
            Transform currentTf = GetHipOrRootTransform();
            outLocalPos = mountParent.InverseTransformPoint(currentTf.position);
            Quaternion localRotQ = Quaternion.Inverse(mountParent.rotation) * currentTf.rotation;
            outLocalEuler = localRotQ.eulerAngles;
        }

        private void SnapToMount()
        {
            if (mountParent == null) return;
            // Example: an unrotated mount at (0,1,0) with localPos (0,0.5,0) gives a target of
            // (0,1.5,0).
            Vector3 worldTargetPos = mountParent.TransformPoint(localPos);
            Quaternion worldTargetRot = mountParent.rotation * Quaternion.Euler(localRot);
            SnapToWorldPose(worldTargetPos, worldTargetRot);
        }

        /// <summary>
        /// Moves the root, not the hip, so the hip ends exactly on the target and the rest of the
        /// body follows rigidly.
        /// </summary>
        private void SnapToWorldPose(Vector3 worldTargetPos, Quaternion worldTargetRot)
        {
            if (hipTf != null && hipTf != transform && hipTf.gameObject.activeInHierarchy)
            {
                Quaternion hRot = hipTf.rotation;
                // The squared length check avoids inverting a degenerate hip rotation; in that
                // case the root is placed directly on the target.
                float magSq = hRot.x * hRot.x + hRot.y * hRot.y + hRot.z * hRot.z + hRot.w * hRot.w;
                if (magSq > 0.0001f)
                {
                    // Rotation is applied to the root first, and the hip offset is measured after
                    // it. Example: with no rotation change, a hip 0.8 above the root and a target
                    // of (0,2,0) puts the root at (0,1.2,0).
                    Quaternion deltaRot = worldTargetRot * Quaternion.Inverse(hRot);
                    transform.rotation = deltaRot * transform.rotation;
                    Vector3 offset = hipTf.position - transform.position;
                    transform.position = worldTargetPos - offset;
                }
                else
                {
                    transform.position = worldTargetPos;
                    transform.rotation = worldTargetRot;
                }
            }
            else
            {
                transform.position = worldTargetPos;
                transform.rotation = worldTargetRot;
            }

            // The hip body is made kinematic and moved to the target so physics cannot pull it off
            // the pose between snaps.
            if (hipRb != null)
            {
                SQOLPhysicsHelper.SetKinematic(hipRb, true);
                SQOLPhysicsHelper.MoveBody(hipRb, worldTargetPos, worldTargetRot);
            }

            // The two-handed grip is re-applied on each snap only until the settle freeze happens.
            if (!frozenAfterSettle && riderUnit != null)
            {
                SQOLUnitModeManager.EnforceTwoHandedWeaponGrip(riderUnit);
            }
        }

        /// <summary>
        /// Destroys the whole rider object once its mount is gone, so riders never float
        /// unattached.
        /// </summary>
        private void FixedUpdate()
        {
            if (mountParent == null)
            {
                Destroy(gameObject);
                return;
            }

            settleTimer += Time.fixedDeltaTime;
            // After about 0.06 seconds of fixed steps, for example three steps at 0.02, every
            // rigidbody is set kinematic once.
            if (settleTimer >= 0.06f && !frozenAfterSettle)
            {
                frozenAfterSettle = true;
                SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, true);
            }

            if (isAnimDriven) SnapToWorldPose(animWorldPos, animWorldRot); else SnapToMount();
        }

        /// <summary>
        /// Re-snaps after physics and animation have run so the rendered pose matches the target.
        /// Unlike FixedUpdate, it leaves the object alive when the mount is gone.
        /// </summary>
        private void LateUpdate()
        {
            if (mountParent != null)
            {
                if (isAnimDriven) SnapToWorldPose(animWorldPos, animWorldRot); else SnapToMount();
            }
        }
    }

    /// <summary>
    /// Reflection targets are resolved once in static initialisers; if the type or property is
    /// missing, IsBattleState always returns false.
    /// </summary>
    public static class SQOLGameStateHelper
    {
        private static readonly Type gsmType = AccessTools.TypeByName("Landfall.TABS.GameState.GameStateManager");
        private static readonly PropertyInfo gsProp = gsmType?.GetProperty("GameState", BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// If GameState is not an enum, the parsed value stays null and the comparison falls back
        /// to the value's string name.
        /// </summary>
        private static readonly object battleStateEnumVal = gsProp != null && gsProp.PropertyType.IsEnum ? Enum.Parse(gsProp.PropertyType, "BattleState") : null;
        private static MethodInfo cachedGenericGetSvc = null;
        private static object cachedGsm = null;

        /// <summary>
        /// Finds ServiceLocator's public static generic parameterless GetService and closes it over
        /// the game state manager type. If none is found, the search runs again on the next call.
        /// </summary>
        private static MethodInfo ResolveGetServiceMethod()
        {
            if (cachedGenericGetSvc != null) return cachedGenericGetSvc;
            if (gsmType == null) return null;
            MethodInfo[] methods = typeof(ServiceLocator).GetMethods(BindingFlags.Public | BindingFlags.Static);
            foreach (MethodInfo m in methods)
            {
                if (m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
                {
                    cachedGenericGetSvc = m.MakeGenericMethod(gsmType);
                    break;
                }
            }
            return cachedGenericGetSvc;
        }

        /// <summary>
        /// Caches the manager instance once it is non-null. Any exception clears that cache, so the
        /// next call resolves it again, and this call returns false.
        /// </summary>
        public static bool IsBattleState()
        {
            try
            {
                if (gsProp == null) return false;
                if (cachedGsm == null)
                {
                    MethodInfo getServiceMethod = ResolveGetServiceMethod();
                    if (getServiceMethod == null) return false;
                    cachedGsm = getServiceMethod.Invoke(null, null);
                    if (cachedGsm == null) return false;
                }
                object val = gsProp.GetValue(cachedGsm, null);
                if (val == null) return false;
                return battleStateEnumVal != null ? object.Equals(val, battleStateEnumVal) : val.ToString() == "BattleState";
            }
            catch (Exception) { cachedGsm = null; }
            return false;
        }
    }

    public class SQOLMainUnitPositionController : MonoBehaviour
    {
        private bool isEditorMode = false;
        private bool hoverEnabled = false;
        /// <summary>
        /// A value of zero or less means no timed drop. A positive value is the hover time left
        /// before the parachute drop.
        /// </summary>
        private float timedHoverDuration = -1f;
        private float timedDropParachuteSpeed = 0f;
        private Vector3 targetWorldPos = Vector3.zero;
        private bool hasPendingBattleLift = false;
        private Vector3 pendingBattleLiftDelta = Vector3.zero;
        private List<GameObject> linkedRiderObjects = new List<GameObject>();
        /// <summary>
        /// Tracks whether the timed hover made the bodies kinematic, so they are released only
        /// once, on whichever exit path runs first.
        /// </summary>
        private bool holdingKinematicForTimedDrop = false;
        private Transform spawnAnchor;
        private Vector3 localOffset;
        private Vector3 localEuler;
        private Transform cachedTorsoTf;
        private Component torsoRb;
        private Component[] allBodyRbs;
        private DataHandler dataHandler;
        private MovementHandler moveHandler;

        /// <summary>
        /// Fills only references that are still missing, so it can be called repeatedly; the
        /// rigidbody list is fetched again while it is null or empty.
        /// </summary>
        private void CacheBodyRefs()
        {
            if (dataHandler == null) dataHandler = GetComponentInChildren<DataHandler>();
            if (moveHandler == null) moveHandler = GetComponentInChildren<MovementHandler>();
            if (cachedTorsoTf == null) cachedTorsoTf = SQOLUnitModeManager.GetTorsoOrRootTransform(gameObject);
            if (torsoRb == null && cachedTorsoTf != null) torsoRb = SQOLPhysicsHelper.GetRigidbody(cachedTorsoTf);
            if (allBodyRbs == null || allBodyRbs.Length == 0) allBodyRbs = SQOLPhysicsHelper.GetAllRigidbodies(gameObject);
        }

        /// <summary>
        /// Cancels any pending lift; from then on the root follows the anchor offset in both
        /// FixedUpdate and LateUpdate.
        /// </summary>
        public void ApplyEditorPreviewTransform(Transform baseSpawnPoint, Vector3 offset, Vector3 euler)
        {
            isEditorMode = true;
            hasPendingBattleLift = false;
            spawnAnchor = baseSpawnPoint;
            localOffset = offset;
            localEuler = euler;
            CacheBodyRefs();
            UpdateEditorTransform();
        }

        public void ConfigureBattleHover(bool hover, float worldY, float hoverSecondsThenDrop = -1f, float parachuteFallSpeed = 0f)
        {
            isEditorMode = false;
            hasPendingBattleLift = false;
            hoverEnabled = hover;
            timedHoverDuration = hoverSecondsThenDrop;
            timedDropParachuteSpeed = parachuteFallSpeed;
            CacheBodyRefs();
            // The target keeps the current torso x and z and takes the given height. Example: a
            // torso at (3,0.5,7) with worldY 4 gives a target of (3,4,7).
            Vector3 curPos = cachedTorsoTf != null ? cachedTorsoTf.position : transform.position;
            targetWorldPos = new Vector3(curPos.x, worldY, curPos.z);
        }

        /// <summary>
        /// Stores the lift for later; it is applied on the first Update or FixedUpdate that sees
        /// the battle state. A null rider list becomes empty.
        /// </summary>
        public void ConfigureDelayedBattleLift(Vector3 worldLiftDelta, bool hoverAfterLift, List<GameObject> attachedRiders, float hoverSecondsThenDrop = -1f, float parachuteFallSpeed = 0f)
        {
            isEditorMode = false;
            hasPendingBattleLift = true;
            pendingBattleLiftDelta = worldLiftDelta;
            hoverEnabled = hoverAfterLift;
            timedHoverDuration = hoverSecondsThenDrop;
            timedDropParachuteSpeed = parachuteFallSpeed;
            linkedRiderObjects = attachedRiders ?? new List<GameObject>();
            CacheBodyRefs();
        }

        private void TryExecuteBattleLift()
        {
            if (!hasPendingBattleLift || isEditorMode) return;
            if (!SQOLGameStateHelper.IsBattleState()) return;
            hasPendingBattleLift = false;
            // The unit and every non-null rider move by the same delta, so riders stay aligned
            // with their mount.
            SQOLPhysicsHelper.TranslateUnitHierarchy(gameObject, pendingBattleLiftDelta);
            for (int i = 0; i < linkedRiderObjects.Count; i++)
            {
                if (linkedRiderObjects[i] != null)
                {
                    SQOLPhysicsHelper.TranslateUnitHierarchy(linkedRiderObjects[i], pendingBattleLiftDelta);
                }
            }
            // Syncing transforms lets physics see the moved bodies before the new torso position
            // is read as the hover target.
            SQOLPhysicsHelper.SyncTransforms();
            CacheBodyRefs();
            targetWorldPos = cachedTorsoTf != null ? cachedTorsoTf.position : transform.position;
            // Without hover, the controller's work ends with the lift.
            if (!hoverEnabled)
            {
                enabled = false;
            }
        }

        private void UpdateEditorTransform()
        {
            if (spawnAnchor == null) return;
            transform.position = spawnAnchor.TransformPoint(localOffset);
            transform.rotation = spawnAnchor.rotation * Quaternion.Euler(localEuler);
        }

        private bool IsDead()
        {
            return SQOLPhysicsHelper.IsDataHandlerDead(dataHandler);
        }

        /// <summary>
        /// Also polls here, so the lift can happen on the first frame of battle rather than waiting
        /// for a fixed step.
        /// </summary>
        private void Update()
        {
            if (!isEditorMode && hasPendingBattleLift)
            {
                TryExecuteBattleLift();
            }
        }

        /// <summary>
        /// The order matters. Editor mode comes first, then a pending lift (nothing else runs while
        /// it waits), then the release paths for disabled hover or death, then the timed hover, and
        /// finally velocity steering.
        /// </summary>
        private void FixedUpdate()
        {
            if (isEditorMode)
            {
                UpdateEditorTransform();
                return;
            }
            if (hasPendingBattleLift)
            {
                TryExecuteBattleLift();
                if (hasPendingBattleLift) return;
            }
            if (!hoverEnabled)
            {
                // Releases the kinematic hold if hover was turned off while the timed hold was
                // active.
                if (holdingKinematicForTimedDrop)
                {
                    holdingKinematicForTimedDrop = false;
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, false);
                    SQOLPhysicsHelper.ClearAllRigidbodyConstraints(gameObject);
                }
                return;
            }
            if (IsDead())
            {
                if (holdingKinematicForTimedDrop)
                {
                    holdingKinematicForTimedDrop = false;
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, false);
                }
                enabled = false;
                return;
            }

            // The timed hover counts down only in battle or while the unit editor is testing.
            // Outside those states, control falls through to velocity steering.
            if (timedHoverDuration > 0 && (SQOLGameStateHelper.IsBattleState() || UnitEditorManager.isTestingUnit))
            {
                if (!holdingKinematicForTimedDrop)
                {
                    holdingKinematicForTimedDrop = true;
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, true);
                }
                // Fall damage is switched off and the recorded velocity is zeroed each step, so
                // the hover period is not counted as a fall.
                if (dataHandler != null && cachedTorsoTf != null)
                {
                    dataHandler.takeFallDamage = false;
                    dataHandler.lastPos = cachedTorsoTf.position;
                    dataHandler.currentVelocity = Vector3.zero;
                }
                // Example: 3 seconds at a 0.02 step lasts 150 fixed steps.
                timedHoverDuration -= Time.fixedDeltaTime;
                if (timedHoverDuration <= 0f)
                {
                    // On expiry, the body is unfrozen, made dynamic with constraints cleared, and
                    // handed to a reused or newly added parachute controller at the configured
                    // fall speed. After that, this controller disables itself.
                    hoverEnabled = false;
                    holdingKinematicForTimedDrop = false;
                    Unit u = GetComponent<Unit>();
                    if (u != null) u.UnfreezeBody();
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, false);
                    SQOLPhysicsHelper.ClearAllRigidbodyConstraints(gameObject);
                    SQOLParachuteController p = gameObject.GetComponent<SQOLParachuteController>();
                    if (p == null) p = gameObject.AddComponent<SQOLParachuteController>();
                    p.Init(timedDropParachuteSpeed);
                    enabled = false;
                }
                return;
            }

            if (cachedTorsoTf != null && torsoRb != null)
            {
                Vector3 curPos = cachedTorsoTf.position;
                float yDist = targetWorldPos.y - curPos.y;
                // Proportional vertical speed: 8 times the gap, clamped to ±6, and zero within
                // 0.03. Example: a 0.5 gap gives 4, a 2 gap gives 16 clamped to 6, and a 0.02 gap
                // gives 0.
                float vY = Mathf.Abs(yDist) < 0.03f ? 0f : Mathf.Clamp(yDist * 8.0f, -6.0f, 6.0f);

                // Horizontal velocity is overridden only when there is no movement handler or it
                // is disabled, so normal movement keeps steering otherwise.
                bool moveHandlerInactive = moveHandler == null || !moveHandler.enabled;
                float xDist = targetWorldPos.x - curPos.x;
                float zDist = targetWorldPos.z - curPos.z;
                // Horizontal uses a gain of 6 and a clamp of ±4 with the same 0.03 dead zone.
                float vX = Mathf.Abs(xDist) < 0.03f ? 0f : Mathf.Clamp(xDist * 6.0f, -4.0f, 4.0f);
                float vZ = Mathf.Abs(zDist) < 0.03f ? 0f : Mathf.Clamp(zDist * 6.0f, -4.0f, 4.0f);

                // Every body gets the same vertical speed so limbs move together; only the torso
                // is driven when no body list was collected.
                if (allBodyRbs != null && allBodyRbs.Length > 0)
                {
                    for (int i = 0; i < allBodyRbs.Length; i++)
                    {
                        Component rb = allBodyRbs[i];
                        if (rb == null) continue;
                        Vector3 vel = SQOLPhysicsHelper.GetVelocity(rb);
                        vel.y = vY;
                        if (moveHandlerInactive) { vel.x = vX; vel.z = vZ; }
                        SQOLPhysicsHelper.SetVelocity(rb, vel);
                    }
                }
                else
                {
                    Vector3 vel = SQOLPhysicsHelper.GetVelocity(torsoRb);
                    vel.y = vY;
                    if (moveHandlerInactive) { vel.x = vX; vel.z = vZ; }
                    SQOLPhysicsHelper.SetVelocity(torsoRb, vel);
                }

                if (dataHandler != null)
                {
                    dataHandler.takeFallDamage = false;
                    dataHandler.lastPos = curPos;
                    dataHandler.currentVelocity = Vector3.zero;
                    // Each step also passes a point 1.5 units below the torso, with an up normal,
                    // to CallTouchGround.
                    SQOLPhysicsHelper.CallTouchGround(dataHandler, new Vector3(curPos.x, curPos.y - 1.5f, curPos.z), Vector3.up);
                }
            }
        }

        /// <summary>
        /// Reapplies the editor placement after other updates have moved the unit.
        /// </summary>
        private void LateUpdate()
        {
            if (isEditorMode)
            {
                UpdateEditorTransform();
            }
        }
    }
}
