/*
 * Welds a weapon unit onto a bone of a host unit, and separately holds chosen body-part bones of a
 * unit frozen. For the weld, Init snaps the weapon's root to the bone offset, adds a
 * ConfigurableJoint between the two rigidbodies, and switches off the weapon's locomotion
 * handlers. FixedUpdate then checks each physics step for host death or an expired battle timer,
 * and either one leads to DetachWeld. ApplyExternalAnimPose removes the joint and moves the weapon
 * directly instead. The part lock waits a short settle time, or applies at once in editor mode,
 * then records each bone's local pose and reasserts it every step until the unit dies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Landfall.TABS;

namespace CalviLor
{
    /// <summary>
    /// Attached to a weapon Unit child root. Maintains a ConfigurableJoint to the host.
    /// - When host dies → detach joint. Optionally weapon also dies.
    /// - A positive detach time breaks the weld after that many seconds of battle.
    /// </summary>
    public class SQOLWeldedAttachmentController : MonoBehaviour
    {
        /// <summary>
        /// Set only by Init; a destroyed host compares equal to null under Unity's operator, which
        /// FixedUpdate treats as host death.
        /// </summary>
        private Unit weldedUnit;
        private Unit hostUnit;
        private DataHandler weldedData;
        private DataHandler hostData;

        // Attach world basis: host transform + local offsets
        private Transform hostAttachTf;
        /// <summary>
        /// Both offsets are in the attach bone's local space, so the weld point follows the bone as
        /// it moves and turns.
        /// </summary>
        private Vector3 localPosOffset;
        private Quaternion localRotOffset;

        // Physics joint
        private ConfigurableJoint weldJoint;
        private bool killWithHost = true;
        /// <summary>
        /// Seconds of battle left before a timed detach; zero or less turns timed detach off
        /// entirely.
        /// </summary>
        private float detachDelayTimer = 0f;
        /// <summary>
        /// Once true, FixedUpdate returns at once, so detach happens only once and attached-only
        /// work stops.
        /// </summary>
        private bool hasDetached = false;

        // External animation pose
        private bool isAnimDriven = false;
        /// <summary>
        /// Target pose that FixedUpdate re-applies each step while isAnimDriven is set.
        /// </summary>
        private Vector3 animTargetWorldPos = Vector3.zero;
        private Quaternion animTargetWorldRot = Quaternion.identity;

        public void ApplyExternalAnimPose(Vector3 worldPos, Quaternion worldRot)
        {
            isAnimDriven = true;
            animTargetWorldPos = worldPos;
            animTargetWorldRot = worldRot;

            // In animation override mode, we must SEVER the rigid joint.
            // This allows the animation to drag the weapon without the host fighting it.
            if (weldJoint != null)
            {
                // Destroy removes the component at the end of the frame, so the reference is
                // cleared right away to keep DetachWeld and later calls from touching it.
                UnityEngine.Object.Destroy(weldJoint);
                weldJoint = null;
            }

            if (weldedUnit != null)
            {
                // The delta is taken before rotating the root; rotating the root leaves its own
                // position unchanged, so the offset is still correct when the hierarchy is moved.
                Vector3 delta = worldPos - weldedUnit.transform.position;
                weldedUnit.transform.rotation = worldRot;
                SQOLPhysicsHelper.TranslateUnitHierarchy(weldedUnit.gameObject, delta);
                SQOLPhysicsHelper.SyncTransforms();
            }
        }

        /// <summary>
        /// Only stops the per-step pose pass in FixedUpdate; the joint removed by
        /// ApplyExternalAnimPose is not rebuilt here.
        /// </summary>
        public void ClearExternalAnimPose()
        {
            isAnimDriven = false;
        }

        public void Init(Unit weaponUnit, Unit parentHost, Transform attachBoneTf, Vector3 posOff, Quaternion rotOff, bool dieWithMain, float detachAfterSec)
        {
            weldedUnit = weaponUnit;
            hostUnit = parentHost;
            // Falls back to the host root when no bone is given; if the host is null too, both the
            // snap and the joint creation below return early.
            hostAttachTf = attachBoneTf != null ? attachBoneTf : (parentHost != null ? parentHost.transform : null);
            localPosOffset = posOff;
            localRotOffset = rotOff;
            killWithHost = dieWithMain;
            detachDelayTimer = detachAfterSec;

            if (weldedUnit != null)
            {
                // The includeInactive argument also finds a DataHandler on an inactive child.
                weldedData = weldedUnit.GetComponentInChildren<DataHandler>(true);
                // Give the weapon only ~15% of its default rigid body mass so it does not drag the host.
                weldedUnit.SetMassMultiplier(0.15f);
            }
            if (hostUnit != null)
            {
                hostData = hostUnit.GetComponentInChildren<DataHandler>(true);
            }

            // Disable balancing/stepping/movement handlers on the weapon unit so its root stays upright
            // TABS components are named MovementHandler, WheelMovementHandler, Balance, StepHandler
            var mHandlers = GetComponentsInChildren<MovementHandler>(true);
            // The handlers are looked up under this component's own GameObject, so the controller
            // must sit on the weapon unit for these to be found.
            foreach (var mH in mHandlers) if (mH != null) mH.enabled = false;

            var wHandlers = GetComponentsInChildren<WheelMovementHandler>(true);
            foreach (var wH in wHandlers) if (wH != null) wH.enabled = false;

            var balancers = GetComponentsInChildren<Balance>(true);
            foreach (var b in balancers) if (b != null) b.enabled = false;

            var stepHandlers = GetComponentsInChildren<StepHandler>(true);
            foreach (var sH in stepHandlers) if (sH != null) sH.enabled = false;

            // The snap must run before the joint is made, so the joint starts with the weapon
            // already at the bone offset.
            SnapToHostBone();
            CreatePhysicsWeld();
        }

        private void SnapToHostBone()
        {
            if (hostAttachTf == null || weldedUnit == null) return;

            // Example: an unrotated, unscaled bone at (1,2,0) with offset (0,0.5,0) gives a target
            // of (1,2.5,0); a weapon root at (1,1,0) is then moved by (0,1.5,0).
            Vector3 targetWorldPos = hostAttachTf.TransformPoint(localPosOffset);
            Quaternion targetWorldRot = hostAttachTf.rotation * localRotOffset;

            Transform weaponTf = weldedUnit.transform;
            Vector3 delta = targetWorldPos - weaponTf.position;
            weaponTf.rotation = targetWorldRot;
            SQOLPhysicsHelper.TranslateUnitHierarchy(weldedUnit.gameObject, delta);
            SQOLPhysicsHelper.SyncTransforms();
        }

        private void CreatePhysicsWeld()
        {
            if (hostAttachTf == null || weldedUnit == null) return;

            // GetComponentInParent also checks the bone itself, so a bone that carries a rigidbody
            // is used directly; otherwise the host's first child rigidbody is used.
            Rigidbody hostRb = hostAttachTf.GetComponentInParent<Rigidbody>();
            if (hostRb == null && hostUnit != null)
                hostRb = hostUnit.GetComponentInChildren<Rigidbody>();

            // Use the weapon's assigned main rigbody
            Rigidbody weaponRb = null;
            if (weldedData != null && weldedData.mainRig != null)
                weaponRb = weldedData.mainRig;
            if (weaponRb == null)
                weaponRb = weldedUnit.GetComponentInChildren<Rigidbody>();

            // Without two distinct bodies no joint is made, and the weapon stays only where it was
            // snapped.
            if (hostRb != null && weaponRb != null && hostRb != weaponRb)
            {
                weldJoint = weaponRb.gameObject.AddComponent<ConfigurableJoint>();
                weldJoint.connectedBody = hostRb;
                // Auto-configure is turned off so Unity does not recompute the connected anchor
                // from the current positions and overwrite the bone offset set below.
                weldJoint.autoConfigureConnectedAnchor = false;

                // Anchor at the bone offset on the host
                weldJoint.anchor = weaponRb.transform.InverseTransformPoint(weldedUnit.transform.position);
                // The weapon root's snapped position, held in the weapon rigidbody's local space, is
                // pinned to the bone-offset point, which is converted from world space into the host
                // rigidbody's local space.
                weldJoint.connectedAnchor = hostRb.transform.InverseTransformPoint(
                    hostAttachTf.TransformPoint(localPosOffset));

                // Position locked, rotation limited to ±15° on X/Z and free on Y
                weldJoint.xMotion = ConfigurableJointMotion.Locked;
                weldJoint.yMotion = ConfigurableJointMotion.Locked;
                weldJoint.zMotion = ConfigurableJointMotion.Locked;
                weldJoint.angularXMotion = ConfigurableJointMotion.Limited;
                weldJoint.angularYMotion = ConfigurableJointMotion.Free;
                weldJoint.angularZMotion = ConfigurableJointMotion.Limited;

                // With limit 15, X may swing from -15 to 15 degrees and Z from -15 to 15 degrees,
                // because angularZLimit is symmetric.
                var limit = new SoftJointLimit { limit = 15f };
                weldJoint.lowAngularXLimit = new SoftJointLimit { limit = -15f };
                weldJoint.highAngularXLimit = limit;
                weldJoint.angularZLimit = limit;

                // This stops the two jointed bodies from colliding with each other.
                weldJoint.enableCollision = false;
            }
        }

        /// <summary>
        /// Runs in this order: host death, then the timer, then the animation pose, then the ground
        /// flags; each detach path also disables the component.
        /// </summary>
        private void FixedUpdate()
        {
            if (hasDetached || weldedUnit == null) return;

            // 1. Break on host death
            bool hostDead = hostUnit == null || hostData == null || SQOLPhysicsHelper.IsDataHandlerDead(hostData);
            if (hostDead)
            {
                // host destruction breaks weld instantly
                DetachWeld();
                // The weapon is killed only if it is still alive, so a weapon that already died is
                // not given a second Die call.
                if (killWithHost && weldedData != null && weldedData.healthHandler != null && !SQOLPhysicsHelper.IsDataHandlerDead(weldedData))
                {
                    weldedData.healthHandler.Die(null);
                }
                enabled = false;
                return;
            }

            // Timed Detachment
            if (detachDelayTimer > 0f)
            {
                // Decrement ONLY during actual fighting
                if (SQOLGameStateHelper.IsBattleState() || Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit)
                {
                    // Example: 2 seconds at a fixed step of 0.02 detaches after 100 battle steps;
                    // steps outside battle or a unit test do not count.
                    detachDelayTimer -= Time.fixedDeltaTime;
                    if (detachDelayTimer <= 0f)
                    {
                        DetachWeld();
                        enabled = false;
                        return;
                    }
                }
            }

            // 2. Animation pass (Kinematic for animations since joint is destroyed)
            if (isAnimDriven && weldedUnit != null)
            {
                // Same move as in ApplyExternalAnimPose, repeated each step so physics cannot pull
                // the weapon away from the animated pose.
                Vector3 delta = animTargetWorldPos - weldedUnit.transform.position;
                weldedUnit.transform.rotation = animTargetWorldRot;
                SQOLPhysicsHelper.TranslateUnitHierarchy(weldedUnit.gameObject, delta);
                SQOLPhysicsHelper.SyncTransforms();
            }

            // Force pad contact & prevent incidental fall damage on the attached weapon root
            if (weldedData != null)
            {
                // Written every step while attached, so anything that resets these flags is
                // overridden until detach.
                weldedData.takeFallDamage = false;
                weldedData.isGrounded = true;
            }
        }

        /// <summary>
        /// Reached from both host death and the timer; the hasDetached guard keeps the restore
        /// steps from running twice.
        /// </summary>
        private void DetachWeld()
        {
            if (hasDetached) return;
            hasDetached = true;

            if (weldJoint != null) UnityEngine.Object.Destroy(weldJoint);

            // Restore mass and movement handlers on the weapon unit
            if (weldedUnit != null) weldedUnit.SetMassMultiplier(1.0f);

            // Only MovementHandler and WheelMovementHandler are enabled again here; Balance and
            // StepHandler keep the state Init gave them.
            var mHandlers = GetComponentsInChildren<MovementHandler>(true);
            foreach (var mH in mHandlers) if (mH != null) mH.enabled = true;

            var wHandlers = GetComponentsInChildren<WheelMovementHandler>(true);
            foreach (var wH in wHandlers) if (wH != null) wH.enabled = true;
        }
    }

    /// <summary>
    /// Bone-group rigid-lock controller for a Unit instance (prediction + editor preview).
    /// </summary>
    public class SQOLPartLockController : MonoBehaviour
    {
        /// <summary>0=off,1=procedural-rotation,2=kinematic-static(world lock)</summary>
        private List<PartLockConfig> rawConfigs = new List<PartLockConfig>();
        /// <summary>
        /// Records the pose of one bone at lock time together with the lock mode it came from.
        /// </summary>
        private class LockedBoneEntry
        {
            public Transform tf;
            /// <summary>
            /// May be null when the bone has no rigidbody; mode 2 then has nothing to hold, and
            /// mode 1 only resets the rotation.
            /// </summary>
            public Component rb;
            public Quaternion initLocalRot;
            public Vector3 initLocalPos;
            public int mode;
        }

        private List<LockedBoneEntry> lockedBones = new List<LockedBoneEntry>();
        private DataHandler dataHandler;
        private bool keepOnDeath = false;
        private bool isEditor = false;
        private bool settled = false;
        /// <summary>
        /// At a fixed step of 0.02 this delay covers 4 physics steps before the locks are built.
        /// </summary>
        private float settleTimer = 0.08f;

        public void Configure(List<PartLockConfig> configs, bool keepFrozenOnDeath, bool editorMode)
        {
            {
                // Entries are copied into fresh objects that carry only partKey and lockMode, and
                // entries with mode zero or less are dropped, so later changes to the caller's
                // list have no effect.
                rawConfigs = new List<PartLockConfig>();
                if (configs != null)
                {
                    for (int i = 0; i < configs.Count; i++)
                    {
                        if (configs[i] != null && configs[i].lockMode > 0)
                        {
                            rawConfigs.Add(new PartLockConfig
                            {
                                partKey = configs[i].partKey,
                                lockMode = configs[i].lockMode
                            });
                        }
                    }
                }
                keepOnDeath = keepFrozenOnDeath;
                isEditor = editorMode;

                // Without a DataHandler, IsDead always reports alive and the ground handling for
                // mode 2 is skipped.
                dataHandler = GetComponentInChildren<DataHandler>();

                if (isEditor)
                {
                    // Editor thumbnail/preview: apply once immediately
                    BuildAndApplyLocks();
                }
                else
                {
                    // In prediction: wait one physics settle frame, then bind + lock
                    settled = false;
                    // Calling Configure again in play restarts the settle wait, and the locks are
                    // then rebuilt from the new configs.
                    settleTimer = 0.08f;
                }
            }
        }

        private void BuildAndApplyLocks()
        {
            // Clears earlier entries and releases every body first, so bones that were kinematic
            // under an earlier config do not stay frozen.
            lockedBones.Clear();

            // Reset all rigidbodies to non-kinematic before applying locks
            SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, false);

            bool hipBodyLocked = false;

            for (int i = 0; i < rawConfigs.Count; i++)
            {
                PartLockConfig cfg = rawConfigs[i];
                if (cfg == null || cfg.lockMode <= 0) continue;

                // A world lock on the hip or either leg counts as locking the whole body, and the
                // locomotion components below are switched off.
                if (cfg.lockMode == 2 &&
                    (cfg.partKey == "Hip" || cfg.partKey == "LegLeft" || cfg.partKey == "LegRight"))
                {
                    hipBodyLocked = true;
                }

                // Bone names that do not resolve on this unit are skipped, so a part may lock
                // fewer bones than its group lists.
                string[] boneNames = SQOLUnitModeManager.GetPartBoneGroup(cfg.partKey);
                for (int n = 0; n < boneNames.Length; n++)
                {
                    Transform tf = SQOLUnitModeManager.GetExactBoneTransformOnUnit(gameObject, boneNames[n]);
                    if (tf == null) continue;

                    Component rb = SQOLPhysicsHelper.GetRigidbody(tf);
                    if (cfg.lockMode == 2 && rb != null)
                    {
                        SQOLPhysicsHelper.SetKinematic(rb, true);
                    }

                    // A bone listed in more than one config gets one entry per config, and each is
                    // enforced in turn; a mode other than 1 or 2 is stored but FixedUpdate ignores
                    // it.
                    lockedBones.Add(new LockedBoneEntry
                    {
                        tf = tf,
                        rb = rb,
                        initLocalRot = tf.localRotation,
                        initLocalPos = tf.localPosition,
                        mode = cfg.lockMode
                    });
                }
            }

            // Whole-body static lock requested (Hip/Legs world lock)
            if (!isEditor && hipBodyLocked)
            {
                // Only the first Balance, StepHandler and MovementHandler found are disabled;
                // editor previews leave them alone.
                if (dataHandler != null) dataHandler.takeFallDamage = false;
                Balance b = GetComponentInChildren<Balance>();
                if (b != null) b.enabled = false;
                StepHandler s = GetComponentInChildren<StepHandler>();
                if (s != null) s.enabled = false;
                MovementHandler m = GetComponentInChildren<MovementHandler>();
                if (m != null) m.enabled = false;
            }
        }

        private bool IsDead()
        {
            // Editor previews never count as dead, so the death handling in FixedUpdate is reached
            // only in play.
            if (isEditor || dataHandler == null) return false;
            return SQOLPhysicsHelper.IsDataHandlerDead(dataHandler);
        }

        private void FixedUpdate()
        {
            // Settle frame before applying locks
            if (!isEditor && !settled)
            {
                // The step that finishes the wait builds the locks and returns, so enforcement
                // starts on the next step.
                settleTimer -= Time.fixedDeltaTime;
                if (settleTimer <= 0f)
                {
                    settled = true;
                    BuildAndApplyLocks();
                }
                return;
            }

            if (!isEditor && IsDead())
            {
                // Kinematic on death keeps the pose the body had at death; otherwise every body is
                // released, mode-2 bones included, and the unit falls freely.
                if (keepOnDeath)
                {
                    // Freeze whatever pose at death
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, true);
                }
                else
                {
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, false);
                }
                enabled = false;
                return;
            }

            for (int i = 0; i < lockedBones.Count; i++)
            {
                LockedBoneEntry entry = lockedBones[i];
                if (entry == null || entry.tf == null) continue;

                if (entry.mode == 1)
                {
                    // Restores the recorded local rotation and clears spin; local position is not
                    // restored, so the bone can still move with its parent.
                    entry.tf.localRotation = entry.initLocalRot;
                    if (entry.rb != null) SQOLPhysicsHelper.SetAngularVelocity(entry.rb, Vector3.zero);
                }
                else if (entry.mode == 2 && entry.rb != null)
                {
                    // Re-assert kinematic if physics fights it
                    SQOLPhysicsHelper.SetKinematic(entry.rb, true);
                    // Runs once for each mode-2 bone, so several locked bones send several ground
                    // contacts per step, each 1.2 units below its bone along world up.
                    if (dataHandler != null && entry.tf != null)
                    {
                        dataHandler.takeFallDamage = false;
                        dataHandler.currentVelocity = Vector3.zero;
                        SQOLPhysicsHelper.CallTouchGround(dataHandler, entry.tf.position - Vector3.up * 1.2f, Vector3.up);
                    }
                }
            }
        }

        /// <summary>
        /// LateUpdate runs after Update and animation, so mode-1 rotations set here are the ones
        /// that get rendered even if animation changed them.
        /// </summary>
        private void LateUpdate()
        {
            if (!isEditor && !settled) return;
            // Re-assert rotation locks after physics step
            for (int i = 0; i < lockedBones.Count; i++)
            {
                LockedBoneEntry entry = lockedBones[i];
                if (entry != null && entry.tf != null && entry.mode == 1)
                {
                    entry.tf.localRotation = entry.initLocalRot;
                }
            }
        }
    }
}
