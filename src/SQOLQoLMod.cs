/*
 * Pins a rider unit to a seat transform on its mount, releases it on a timed or natural dismount,
 * and then caps its fall speed while fall damage is off. A second component steers a companion
 * toward an offset from its leader, and a static pair of methods restores editor prop visibility
 * and materials. SQOLMountedRiderController.Init must run first. It caches the hip, the torso and
 * their bodies, disables control scripts and snaps the rider onto the seat. FixedUpdate then holds
 * the rider kinematic for a short window and afterwards pulls or damps it, while Update counts
 * down the dismount, re-enables the scripts and hands the stored fall speed to
 * SQOLParachuteController. SQOLSquadCompanionController waits for battle or unit testing before
 * unfreezing its companion.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

namespace CalviLor
{
    /// <summary>
    /// Keeps a rider seated on its mount via Mount/MountPos, optionally dismounting it after a delay
    /// and letting it descend slowly once it leaves the mount.
    /// </summary>
    public class SQOLMountedRiderController : MonoBehaviour
    {
        /// <summary>
        /// Set only by Init. While it is null, Update disables the component and FixedUpdate does
        /// nothing.
        /// </summary>
        private Landfall.TABS.Unit riderUnit;
        /// <summary>
        /// Init searches children, including inactive ones. If it is still null later, FixedUpdate
        /// retries with GetComponent on this object only, while Update retries through the
        /// children.
        /// </summary>
        private Mount mountComp;
        private DataHandler riderData;

        // Transform anchors used to hold the rider perfectly on the mount.
        // Decoupled so animation poses can also target them as clean physical points.
        private Transform seatTargetTf;
        /// <summary>
        /// Falls back to this transform when no hip resolves, so it is never null after Init.
        /// </summary>
        private Transform riderHipTf;
        private Transform riderTorsoTf;
        /// <summary>
        /// Typed as Component and handled only through SQOLPhysicsHelper. It stays null when
        /// GetRigidbody finds nothing on the torso.
        /// </summary>
        private Component riderTorsoRb;
        private Component riderHipRb;

        // Animation extensions: allows animation systems to override rider positions on the back/seat
        // without breaking stability.
        public Transform GetHipOrRootTransform()
        {
            // Returns the root when the hip is missing or inactive, so callers always get an
            // anchor they can use.
            return riderHipTf != null && riderHipTf.gameObject.activeInHierarchy ? riderHipTf : transform;
        }

        /// <summary>
        /// Switches the rider to animation-driven mode. The pose is stored so FixedUpdate can
        /// reapply it every physics step after the initial hold, and the rider is also snapped to
        /// it right away.
        /// </summary>
        public void ApplyExternalAnimPose(Vector3 worldPos, Quaternion worldRot)
        {
            isAnimDriven = true;
            animTargetWorldPos = worldPos;
            animTargetWorldRot = worldRot;

            // On first call, sever any residual joint anchors on the rider body so they don't fight the engine physics
            if (!severedJointsForAnim)
            {
                // The flag is set before the call and is never cleared, even by
                // ClearExternalAnimPose. Joint removal therefore runs at most once per component,
                // however many poses arrive.
                severedJointsForAnim = true;
                SQOLPhysicsHelper.DestroyExternalJoints(gameObject);
            }

            // Snap the rider directly to the target point
            SnapRiderToWorldPose(worldPos, worldRot);
        }

        /// <summary>
        /// Releases only the hip body. The torso body and any removed joints stay as they are, and
        /// FixedUpdate goes back to seat pulling on the next step.
        /// </summary>
        public void ClearExternalAnimPose()
        {
            isAnimDriven = false;
            if (riderHipRb != null) SQOLPhysicsHelper.SetKinematic(riderHipRb, false);
        }

        /// <summary>Snaps riderHipTf position/rotation directly to target world coordinates.</summary>
        private void SnapRiderToWorldPose(Vector3 worldPos, Quaternion worldRot)
        {
            // The root is moved rather than the hip, so the hierarchy keeps its shape around the
            // hip. When the hip is the root itself, the root is placed directly.
            if (riderHipTf != null && riderHipTf != transform && riderHipTf.gameObject.activeInHierarchy)
            {
                Quaternion currentHipRot = riderHipTf.rotation;
                // Squared length of the current hip rotation. A near-zero quaternion gives no
                // usable inverse, so in that case the root is simply placed at the target.
                float magSq = currentHipRot.x * currentHipRot.x + currentHipRot.y * currentHipRot.y + currentHipRot.z * currentHipRot.z + currentHipRot.w * currentHipRot.w;
                if (magSq > 0.0001f)
                {
                    // Turns the root by the rotation that carries the current hip orientation onto
                    // the target. For example, a hip yawed 30° with a target of 90° gives a 60°
                    // turn applied to the root.
                    Quaternion deltaRot = worldRot * Quaternion.Inverse(currentHipRot);
                    transform.rotation = deltaRot * transform.rotation;
                    
                    // The hip offset is read after the rotation, so it already reflects the turned
                    // hierarchy. Subtracting it puts the hip on worldPos: a hip 0.5 above the root
                    // with a target at y 2 puts the root at y 1.5.
                    Vector3 deltaPos = riderHipTf.position - transform.position;
                    transform.position = worldPos - deltaPos;
                }
                else
                {
                    transform.position = worldPos;
                    transform.rotation = worldRot;
                }
            }
            else
            {
                transform.position = worldPos;
                transform.rotation = worldRot;
            }

            // Keep physical hip body synced to target pose
            if (riderHipRb != null)
            {
                // The hip body is made kinematic and moved to the same pose, so physics does not
                // drag the hip away from the transforms set above. It stays kinematic until a
                // later call passes false, as ClearExternalAnimPose and the dismount restore do.
                SQOLPhysicsHelper.SetKinematic(riderHipRb, true);
                SQOLPhysicsHelper.MoveBody(riderHipRb, worldPos, worldRot);
            }
        }

        /// <summary>
        /// Hover and fly scripts disabled by Init, to be re-enabled on dismount. Only scripts that
        /// were enabled at Init are listed, so scripts that were already off stay off.
        /// </summary>
        private List<MonoBehaviour> suppressedFlightScripts = new List<MonoBehaviour>();
        /// <summary>
        /// Once true, FixedUpdate stops and Update only runs the grip countdown. Nothing resets it.
        /// </summary>
        private bool restoredOnDismount = false;
        private bool lockedLegsConfigured = false;

        // Reflection caches for Mount dismount APIs (resolved once).
        private static readonly MethodInfo mountFallMethod = typeof(Mount).GetMethod("Fall", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// These reflection handles, like mountFallMethod above, resolve to null if the member is
        /// absent. The timed dismount checks each one before using it.
        /// </summary>
        private static readonly FieldInfo mountIsMountedField = typeof(Mount).GetField("isMounted", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo mountPosField = typeof(Mount).GetField("myMountPos", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Seconds during which Update reapplies the two-handed grip every frame. It also keeps the
        /// component alive for a short time after dismount.
        /// </summary>
        private float twoHandGripTimer = 0.4f;
        /// <summary>
        /// Physics-time seconds during which the rider is held kinematic and snapped to the seat
        /// every step. At a 0.02 s fixed step that is eight steps.
        /// </summary>
        private float jointAttachHoldTimer = 0.16f;
        private bool releasedJointHold = false;
        /// <summary>
        /// A value of zero or less disables the timed dismount. A positive value counts down only
        /// during battle or unit testing.
        /// </summary>
        private float autoDismountDelay = 0f;
        /// <summary>
        /// Passed to SQOLParachuteController on dismount. Values at or below 0.05 leave the fall
        /// uncapped there.
        /// </summary>
        private float parachuteFallSpeed = 0f;
        private bool hasTriggeredTimedDismount = false;

        // Animation extensions
        private bool isAnimDriven = false;
        /// <summary>
        /// Set when the first animation pose arrives, so external joints are removed only once.
        /// </summary>
        private bool severedJointsForAnim = false;
        private Vector3 animTargetWorldPos = Vector3.zero;
        private Quaternion animTargetWorldRot = Quaternion.identity;

        /// <summary>
        /// Stores the configuration, resolves the hip and torso, disables control scripts and pins
        /// the rider to the seat, all before the first Update. Calling it again resets the
        /// timed-dismount trigger, but not the hold timers, the grip timer or the restored flag.
        /// </summary>
        public void Init(Landfall.TABS.Unit u, Transform targetSeat, bool lockLegs = true, float dismountAfterSec = 0f, float paraSpeed = 0f)
        {
            riderUnit = u;
            seatTargetTf = targetSeat;
            lockedLegsConfigured = lockLegs;
            autoDismountDelay = dismountAfterSec;
            parachuteFallSpeed = paraSpeed;
            hasTriggeredTimedDismount = false;

            // Includes inactive children. The DataHandler search on the next line does not.
            mountComp = GetComponentInChildren<Mount>(true);
            riderData = GetComponentInChildren<DataHandler>();

            if (riderData != null)
            {
                riderHipTf = SQOLUnitModeManager.ResolveTransformField(riderData, "hip");
                riderTorsoTf = SQOLUnitModeManager.ResolveTransformField(riderData, "torso");
                if (riderTorsoTf != null) riderTorsoRb = SQOLPhysicsHelper.GetRigidbody(riderTorsoTf);
            }
            // This fallback keeps the hip non-null, so later hip-based math moves the root itself.
            if (riderHipTf == null) riderHipTf = transform;

            riderHipRb = SQOLPhysicsHelper.GetRigidbody(riderHipTf);

            // Disabling primary control inputs on the rider script tree WITHOUT touching MountPos flags
            MovementHandler mh = GetComponentInChildren<MovementHandler>();
            // Movement is switched off without touching MountPos settings. The dismount branch of
            // Update is the only place that turns it back on.
            if (mh != null) mh.enabled = false;

            WheelMovementHandler wmh = GetComponentInChildren<WheelMovementHandler>();
            if (wmh != null) wmh.enabled = false;

            // Leg stepping and balance are disabled only when lockLegs is set. Dismount re-enables
            // them either way.
            if (lockedLegsConfigured)
            {
                StepHandler leg = GetComponentInChildren<StepHandler>();
                if (leg != null) leg.enabled = false;

                Balance bal = GetComponentInChildren<Balance>();
                if (bal != null) bal.enabled = false;
            }

            suppressedFlightScripts.Clear();
            // Matches on the type name. Any enabled script whose class name contains Hover or Fly,
            // in any letter case, is disabled and remembered. For example, a type named
            // HoverHandler matches and one named Wings does not.
            foreach (var m in GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Skipping scripts that are already disabled stops dismount from switching on
                // something that was off from the start.
                if (m == null || !m.enabled)
                {
                    continue;
                }

                string n = m.GetType().Name;
                if (n.IndexOf("Hover", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Fly", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    m.enabled = false;
                    suppressedFlightScripts.Add(m);
                }
            }

            // Initial lock: snap rider coordinates to the seat and hold the bodies kinematic
            if (seatTargetTf != null)
            {
                // The rider is snapped first and both bodies are then made kinematic, so the next
                // physics step does not pull the rider off the seat.
                SnapRiderToSeat();
                if (riderHipRb != null) SQOLPhysicsHelper.SetKinematic(riderHipRb, true);
                if (riderTorsoRb != null) SQOLPhysicsHelper.SetKinematic(riderTorsoRb, true);
            }

            // Update also applies this every frame while twoHandGripTimer is positive.
            SQOLUnitModeManager.EnforceTwoHandedWeaponGrip(riderUnit);
        }

        /// <summary>Moves rider so their hip coordinate matches seat point.</summary>
        private void SnapRiderToSeat()
        {
            if (seatTargetTf == null || riderHipTf == null) return;

            // Match rotation first
            Quaternion deltaRot = seatTargetTf.rotation * Quaternion.Inverse(riderHipTf.rotation);
            // The root is turned by the rotation that aligns the hip with the seat. This moves the
            // hip too, so the position gap below is measured afterwards.
            transform.rotation = deltaRot * transform.rotation;

            // Match position
            Vector3 deltaPos = seatTargetTf.position - riderHipTf.position;
            // Shifts the whole unit hierarchy by the remaining gap, and SyncTransforms is called
            // right after. For example, a seat at (0,2,0) and a hip at (0,1.4,0.1) give a shift of
            // (0,0.6,−0.1).
            SQOLPhysicsHelper.TranslateUnitHierarchy(gameObject, deltaPos);
            SQOLPhysicsHelper.SyncTransforms();
        }

        /// <summary>
        /// Runs only while the mount reports mounted and the rider has not been restored. In phase
        /// one the rider is held kinematic on the seat until jointAttachHoldTimer expires. In phase
        /// two the code either reapplies an animation pose or works with the seat: it pulls the hip
        /// back when it is more than 0.25 units away and damps vertical motion when it is close.
        /// </summary>
        private void FixedUpdate()
        {
            if (restoredOnDismount || riderUnit == null) return;
            if (mountComp == null) mountComp = GetComponent<Mount>();
            if (mountComp != null && mountComp.IsMounted)
            {
                if (riderData != null && riderTorsoTf != null)
                {
                    // lastPos is refreshed from the torso on every physics step while mounted.
                    riderData.lastPos = riderTorsoTf.position;
                }

                // Maintain locked state
                if (!releasedJointHold && seatTargetTf != null)
                {
                    // The timer counts down in physics time, and the snap runs every step until it
                    // expires.
                    jointAttachHoldTimer -= Time.fixedDeltaTime;
                    SnapRiderToSeat();
                    if (jointAttachHoldTimer <= 0f)
                    {
                        // The release runs once, and the bodies always become non-kinematic. The
                        // body is unfrozen and its constraints cleared only during battle or unit
                        // testing; otherwise the rider stays frozen until the else branch below
                        // finds one of those states.
                        releasedJointHold = true;
                        if (riderHipRb != null) SQOLPhysicsHelper.SetKinematic(riderHipRb, false);
                        if (riderTorsoRb != null) SQOLPhysicsHelper.SetKinematic(riderTorsoRb, false);
                        if (SQOLGameStateHelper.IsBattleState() || UnitEditorManager.isTestingUnit)
                        {
                            riderUnit.UnfreezeBody();
                            SQOLPhysicsHelper.ClearAllRigidbodyConstraints(gameObject);
                        }
                    }
                }
                else
                {
                    // Keep the rider unfrozen during battle or unit testing
                    if (SQOLGameStateHelper.IsBattleState() || UnitEditorManager.isTestingUnit)
                    {
                        riderUnit.UnfreezeBody();
                        SQOLPhysicsHelper.ClearAllRigidbodyConstraints(gameObject);
                    }

                    // An animation pose takes priority over seat pulling. The dismount and restore
                    // checks stop a stale pose from being reapplied after release.
                    if (isAnimDriven && !hasTriggeredTimedDismount && !restoredOnDismount)
                    {
                        // Animation drives position; snap back in case anything drifted this frame
                        SnapRiderToWorldPose(animTargetWorldPos, animTargetWorldRot);
                    }
                    else if (seatTargetTf != null && riderHipTf != null)
                    {
                        float currentDist = Vector3.Distance(riderHipTf.position, seatTargetTf.position);
                        // Beyond 0.25 units, velocity is set in proportion to the gap. A 0.5 gap
                        // gives 7 units/s toward the seat, which covers 0.14 units in a 0.02 s
                        // step.
                        if (currentDist > 0.25f)
                        {
                            Vector3 pullDir = (seatTargetTf.position - riderHipTf.position) * 14f;
                            if (riderHipRb != null) SQOLPhysicsHelper.SetVelocity(riderHipRb, pullDir);
                            if (riderTorsoRb != null) SQOLPhysicsHelper.SetVelocity(riderTorsoRb, pullDir);
                        }
                        else
                        {
                            if (riderTorsoRb != null)
                            {
                                Vector3 v = SQOLPhysicsHelper.GetVelocity(riderTorsoRb);
                                // Close to the seat only vertical speed is damped: it is scaled by
                                // 0.35 and clamped to ±2, while horizontal speed is kept. For
                                // example, −10 becomes −3.5 and then −2, and 1 becomes 0.35.
                                v.y = Mathf.Clamp(v.y * 0.35f, -2.0f, 2.0f);
                                SQOLPhysicsHelper.SetVelocity(riderTorsoRb, v);
                            }
                            if (riderHipRb != null)
                            {
                                Vector3 v = SQOLPhysicsHelper.GetVelocity(riderHipRb);
                                v.y = Mathf.Clamp(v.y * 0.35f, -2.0f, 2.0f);
                                SQOLPhysicsHelper.SetVelocity(riderHipRb, v);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the grip enforcement, the timed dismount, a coarse correction for large distances,
        /// and the restore after any dismount. It disables itself when the unit is gone, or once
        /// the restore is done and the grip timer has run out.
        /// </summary>
        private void Update()
        {
            if (riderUnit == null) { enabled = false; return; }

            if (twoHandGripTimer > 0f)
            {
                twoHandGripTimer -= Time.deltaTime;
                SQOLUnitModeManager.EnforceTwoHandedWeaponGrip(riderUnit);
            }

            if (restoredOnDismount)
            {
                // After the restore, only the grip countdown remains, and the component switches
                // off when that reaches zero.
                if (twoHandGripTimer <= 0f) enabled = false;
                return;
            }
            if (mountComp == null) mountComp = GetComponentInChildren<Mount>(true);

            // External cavalry mode: dismount the rider after the configured delay.
            if (autoDismountDelay > 0f && !hasTriggeredTimedDismount && (SQOLGameStateHelper.IsBattleState() || UnitEditorManager.isTestingUnit))
            {
                // Counts down in frame time and only during battle or unit testing, so time spent
                // in setup does not count.
                autoDismountDelay -= Time.deltaTime;
                if (autoDismountDelay <= 0f)
                {
                    // Set before the release steps, so even if something in the try block throws,
                    // the restore branch below still runs in the same frame.
                    hasTriggeredTimedDismount = true;
                    try
                    {
                        // Release the seat
                        if (seatTargetTf != null)
                        {
                            MountPos seatPos = seatTargetTf.GetComponent<MountPos>();
                            // neverLetGo is cleared both on the seat's own MountPos and on the
                            // MountPos stored in the mount, before Fall is invoked.
                            if (seatPos != null) seatPos.neverLetGo = false;
                        }

                        if (mountComp != null)
                        {
                            MountPos mp = mountPosField?.GetValue(mountComp) as MountPos;
                            if (mp != null) mp.neverLetGo = false;

                            if (mountFallMethod != null)
                            {
                                // Fall is invoked with no arguments. isMounted is then written
                                // false regardless of what Fall did.
                                mountFallMethod.Invoke(mountComp, null);
                            }

                            if (mountIsMountedField != null) mountIsMountedField.SetValue(mountComp, false);
                        }

                        SQOLPhysicsHelper.DestroyExternalJoints(gameObject);

                        if (riderUnit != null) riderUnit.IsRider = false;
                    }
                    catch (Exception) { }
                }
            }

            // Catch Mount.OnTriggerStay re-sitting the rider on the bound back point with a fuzzy offset.
            if (!hasTriggeredTimedDismount && mountComp != null && mountComp.IsMounted && seatTargetTf != null && riderHipTf != null)
            {
                // A coarse correction for large jumps only. Beyond 3.5 units the whole hierarchy
                // is shifted onto the seat; smaller gaps are left to the velocity pull in
                // FixedUpdate.
                float currentDist = Vector3.Distance(riderHipTf.position, seatTargetTf.position);
                if (currentDist > 3.5f)
                {
                    Vector3 deltaPos = seatTargetTf.position - riderHipTf.position;
                    SQOLPhysicsHelper.TranslateUnitHierarchy(gameObject, deltaPos);
                }
            }

            // Handle natural Mount.Fall() (e.g. mount killed in the arena).
            if (hasTriggeredTimedDismount || (mountComp != null && !mountComp.IsMounted))
            {
                // Handles both the timed release and the mount reporting unmounted on its own.
                // restoredOnDismount makes this branch and FixedUpdate run their work only once.
                restoredOnDismount = true;

                // Restore physics of the rider
                if (riderHipRb != null) SQOLPhysicsHelper.SetKinematic(riderHipRb, false);
                if (riderTorsoRb != null) SQOLPhysicsHelper.SetKinematic(riderTorsoRb, false);
                // The mass multiplier is set back to 1, whatever value it had before.
                riderUnit.SetMassMultiplier(1.0f);

                // Prevent the instant huge fall-damage descent carried over from the mount
                if (riderTorsoRb != null)
                {
                    Vector3 fallingVel = SQOLPhysicsHelper.GetVelocity(riderTorsoRb);
                    // Horizontal speed is cut to a quarter and any upward speed is removed, so (8,
                    // 3, −4) becomes (2, 0, −1). Downward speed is kept for the parachute to cap.
                    SQOLPhysicsHelper.SetVelocity(riderTorsoRb, new Vector3(fallingVel.x * 0.25f, Mathf.Min(fallingVel.y, 0f), fallingVel.z * 0.25f));
                }
                if (riderHipRb != null)
                {
                    Vector3 fallingVel = SQOLPhysicsHelper.GetVelocity(riderHipRb);
                    SQOLPhysicsHelper.SetVelocity(riderHipRb, new Vector3(fallingVel.x * 0.25f, Mathf.Min(fallingVel.y, 0f), fallingVel.z * 0.25f));
                }

                // Enable rider standard movement scripts
                Balance bal = GetComponentInChildren<Balance>();
                // These scripts are re-enabled whether or not Init disabled them, including
                // Balance and StepHandler when lockLegs was off.
                if (bal != null) bal.enabled = true;

                StepHandler leg = GetComponentInChildren<StepHandler>();
                if (leg != null) leg.enabled = true;

                MovementHandler mh = GetComponentInChildren<MovementHandler>();
                if (mh != null) mh.enabled = true;

                WheelMovementHandler wmh = GetComponentInChildren<WheelMovementHandler>();
                if (wmh != null) wmh.enabled = true;

                for (int i = 0; i < suppressedFlightScripts.Count; i++)
                {
                    if (suppressedFlightScripts[i] != null) suppressedFlightScripts[i].enabled = true;
                }

                // Cleared so that a later pass cannot re-enable the same scripts again.
                suppressedFlightScripts.Clear();

                // Attach slow-parachute landing damping
                SQOLParachuteController para = gameObject.GetComponent<SQOLParachuteController>();
                // An existing parachute component is reused and re-initialised instead of adding a
                // second one.
                if (para == null) para = gameObject.AddComponent<SQOLParachuteController>();
                para.Init(parachuteFallSpeed);

                // Retain this monitor briefly for hand grip enforcement; Update() disables it once the grip lapses.
                if (twoHandGripTimer <= 0f)
                {
                    // If the grip timer has already run out, the component stops here; otherwise
                    // Update stops it later.
                    enabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Forces a rider on a dismount to descend slowly by capping its fall speed, neutralizing fall damage.
    /// </summary>
    public class SQOLParachuteController : MonoBehaviour
    {
        private DataHandler dh;
        private Transform torsoTf;
        private Component torsoRb;
        private Component[] allRbs;
        /// <summary>
        /// Fall-speed cap in units per second, never negative. At 0.05 or below, ApplyParachuteDrag
        /// does nothing.
        /// </summary>
        private float maxFallSpeed = 0f;
        private float elapsed = 0f;
        /// <summary>
        /// Adds up physics time while the torso is almost still vertically after a fall, and resets
        /// otherwise.
        /// </summary>
        private float groundedTimer = 0f;
        /// <summary>
        /// Becomes true once the torso falls faster than 0.5. The landing check can only succeed
        /// after that.
        /// </summary>
        private bool hasLeftGround = false;
        /// <summary>
        /// Should be called right after the component is added. It caches the torso and the current
        /// bodies, turns fall damage off, and raises immunity and no-fall time to at least 2.5 s
        /// without shortening longer values.
        /// </summary>
        public void Init(float fallSpeed)
        {
            maxFallSpeed = Mathf.Max(0f, fallSpeed);
            dh = GetComponentInChildren<DataHandler>();
            torsoTf = SQOLUnitModeManager.GetTorsoOrRootTransform(gameObject);
            if (torsoTf != null) torsoRb = SQOLPhysicsHelper.GetRigidbody(torsoTf);
            // The body list is taken once here, so bodies added to the unit later are not capped.
            allRbs = SQOLPhysicsHelper.GetAllRigidbodies(gameObject);

            if (dh != null)
            {
                dh.takeFallDamage = false;
                dh.immunityForSeconds = Mathf.Max(dh.immunityForSeconds, 2.5f);
                dh.cantFallForSeconds = Mathf.Max(dh.cantFallForSeconds, 2.5f);
            }
        }

        private void ApplyParachuteDrag()
        {
            // Clamps the downward speed of every cached body. It runs in both FixedUpdate and
            // LateUpdate, so the cap holds on both sides of the physics step.
            if (maxFallSpeed <= 0.05f || allRbs == null) return;

            for (int i = 0; i < allRbs.Length; i++)
            {
                Component rb = allRbs[i];
                if (rb == null) continue;

                Vector3 vel = SQOLPhysicsHelper.GetVelocity(rb);
                // Only bodies falling faster than the cap are changed. With a cap of 3, a velocity
                // of (4, −9, 2) becomes (3.6, −3, 1.8). Bodies that are rising or falling slowly
                // keep full speed, and the lateral drag applies only when a body is clamped.
                if (vel.y < -maxFallSpeed)
                {
                    vel.y = -maxFallSpeed;
                    vel.x *= 0.9f; // slight air drag on lateral momentum
                    vel.z *= 0.9f;
                    SQOLPhysicsHelper.SetVelocity(rb, vel);
                }
            }

            if (dh != null && torsoTf != null)
            {
                // lastPos follows the torso after each clamp pass.
                dh.lastPos = torsoTf.position;
            }
        }

        private void FixedUpdate()
        {
            // Elapsed time counts toward the 0.45 s minimum before landing and toward the 25 s
            // hard limit.
            elapsed += Time.fixedDeltaTime;
            if (dh == null || SQOLPhysicsHelper.IsDataHandlerDead(dh))
            {
                enabled = false;
                return;
            }

            // Written again every step while the parachute is active.
            dh.takeFallDamage = false;

            if (torsoRb != null)
            {
                Vector3 v = SQOLPhysicsHelper.GetVelocity(torsoRb);
                // Velocity is sampled before the clamp, so the start of the fall is seen at the
                // body's own speed.
                if (v.y < -0.5f) hasLeftGround = true;

                ApplyParachuteDrag();

                v = SQOLPhysicsHelper.GetVelocity(torsoRb);
                // After a fall, once more than 0.45 s have passed, vertical speed must stay under
                // 0.25 for 0.25 s of consecutive steps. That is 13 steps at 0.02 s, and any faster
                // step resets the count.
                if (hasLeftGround && elapsed > 0.45f && Mathf.Abs(v.y) < 0.25f)
                {
                    groundedTimer += Time.fixedDeltaTime;
                }
                else
                {
                    groundedTimer = 0f;
                }

                // When the parachute ends, immunity and no-fall time are raised to at least 0.75
                // s. takeFallDamage is left false.
                if (groundedTimer >= 0.25f || elapsed > 25f)
                {
                    dh.immunityForSeconds = Mathf.Max(dh.immunityForSeconds, 0.75f);
                    dh.cantFallForSeconds = Mathf.Max(dh.cantFallForSeconds, 0.75f);
                    enabled = false;
                }
            }
        }

        private void LateUpdate()
        {
            // Clamps again each frame after Update while the unit lives, until the component
            // disables itself.
            if (dh != null && !SQOLPhysicsHelper.IsDataHandlerDead(dh))
            {
                ApplyParachuteDrag();
            }
        }
    }

    /// <summary>
    /// Drives a friendly companion unit to remain close to its leader unit,
    /// steering it back when it drifts too far behind.
    /// </summary>
    public class SQOLSquadCompanionController : MonoBehaviour
    {
        private Landfall.TABS.Unit companionUnit;
        private Landfall.TABS.Unit leaderUnit;
        /// <summary>
        /// Offset in the leader torso's local space, so the target point turns with the leader.
        /// </summary>
        private Vector3 formationLocalOffset;
        private bool killWithLeader;
        private bool wasFrozenForSandbox = false;
        private DataHandler companionData;
        private DataHandler leaderData;
        private Transform companionTorsoTf;
        private Transform leaderTorsoTf;
        private Component companionTorsoRb;
        /// <summary>
        /// False only while a companion frozen for the sandbox waits for battle or unit testing.
        /// Once true it stays true.
        /// </summary>
        private bool unfrozenForBattle = false;

        /// <summary>
        /// Caches both units' data handlers and torso transforms. Only the companion's torso body
        /// is stored, since only the companion is steered.
        /// </summary>
        public void Init(
            Landfall.TABS.Unit companion,
            Landfall.TABS.Unit leader,
            Vector3 localOffset,
            bool dieWithLeader,
            bool frozenForSandbox = false)
        {
            companionUnit = companion;
            leaderUnit = leader;
            formationLocalOffset = localOffset;
            killWithLeader = dieWithLeader;
            wasFrozenForSandbox = frozenForSandbox;
            unfrozenForBattle = !frozenForSandbox;

            if (companionUnit != null)
            {
                companionData = companionUnit.GetComponentInChildren<DataHandler>();
                companionTorsoTf = SQOLUnitModeManager.GetTorsoOrRootTransform(companionUnit.gameObject);
                if (companionTorsoTf != null) companionTorsoRb = SQOLPhysicsHelper.GetRigidbody(companionTorsoTf);
            }

            if (leaderUnit != null)
            {
                leaderData = leaderUnit.GetComponentInChildren<DataHandler>();
                leaderTorsoTf = SQOLUnitModeManager.GetTorsoOrRootTransform(leaderUnit.gameObject);
            }

            // Unfreeze right away unless the companion is held frozen for sandbox setup.
            if (!frozenForSandbox)
            {
                // A companion not held for the sandbox is unlocked here, and unfrozenForBattle is
                // already true for it.
                ForceFullPhysicsUnlock();
            }
        }

        /// <summary>Strips editor/spawn freeze and makes the unit a fully interactive rigidbody body.</summary>
        private void ForceFullPhysicsUnlock()
        {
            // Unfreezes the body, clears constraints, makes every body non-kinematic and destroys
            // SpawnFreezeBody components, including inactive ones. If a step throws, the remaining
            // steps are skipped and the exception goes no further.
            if (companionUnit == null) return;

            try
            {
                companionUnit.UnfreezeBody();
                SQOLPhysicsHelper.ClearAllRigidbodyConstraints(companionUnit.gameObject);
                SQOLPhysicsHelper.SetAllRigidbodiesKinematic(companionUnit.gameObject, false);

                foreach (var sfb in companionUnit.GetComponentsInChildren<Landfall.TABS.SpawnFreezeBody>(true))
                {
                    // Object.Destroy removes these at the end of the frame, not at once.
                    if (sfb != null) UnityEngine.Object.Destroy(sfb);
                }
            }
            catch (Exception) { }
        }

        private void EnsureActiveInBattle()
        {
            // The unlock runs at most once, on the first call made during battle or unit testing.
            if (unfrozenForBattle || companionUnit == null) return;
            if (!SQOLGameStateHelper.IsBattleState() && !UnitEditorManager.isTestingUnit) return;

            // The flag is set before the work, so an exception inside does not cause a retry on
            // later frames.
            unfrozenForBattle = true;
            try
            {
                ForceFullPhysicsUnlock();

                Balance bal = companionUnit.GetComponentInChildren<Balance>();
                if (bal != null) bal.enabled = true;

                StepHandler leg = companionUnit.GetComponentInChildren<StepHandler>();
                if (leg != null) leg.enabled = true;

                MovementHandler mh = companionUnit.GetComponentInChildren<MovementHandler>();
                if (mh != null) mh.enabled = true;

                if (companionData != null)
                {
                    // dontMoveFor is found by name through reflection. If it is missing, the
                    // null-conditional skips the write and the lines after it still run.
                    var dontMoveForField = AccessTools.Field(typeof(DataHandler), "dontMoveFor");
                    dontMoveForField?.SetValue(companionData, 0f);
                    companionData.unitToInheritDirectionFrom = null;
                    if (companionData.input != null) companionData.input.AllowRotationChange = true;

                    // lastPos is set to the companion's current torso position at the moment of
                    // release.
                    if (companionTorsoTf != null) companionData.lastPos = companionTorsoTf.position;
                }
            }
            catch (Exception) { }
        }

        private void Update()
        {
            // Polling here as well as in FixedUpdate lets the unlock happen on the first frame of
            // battle, even between physics steps.
            if (!unfrozenForBattle)
            {
                EnsureActiveInBattle();
            }
        }

        private void FixedUpdate()
        {
            if (!unfrozenForBattle)
            {
                EnsureActiveInBattle();
                // Steering waits until the unlock has actually happened.
                if (!unfrozenForBattle) return;
            }

            // When the companion is gone or dead, one last unlock runs and the component stops for
            // good.
            if (companionUnit == null || companionData == null || SQOLPhysicsHelper.IsDataHandlerDead(companionData))
            {
                ForceFullPhysicsUnlock();
                enabled = false;
                return;
            }

            // A missing leader or a missing leader data handler counts as dead.
            bool leaderDead = leaderUnit == null || leaderData == null || SQOLPhysicsHelper.IsDataHandlerDead(leaderData);
            if (leaderDead)
            {
                if (killWithLeader && companionData.healthHandler != null)
                {
                    // Die is called with a null argument, and only when killWithLeader was
                    // requested.
                    companionData.healthHandler.Die(null);
                }
                enabled = false;
                return;
            }

            // Steering runs only while companionData.inRange is false and all three torso
            // references resolved.
            if (!companionData.inRange && leaderTorsoTf != null && companionTorsoTf != null && companionTorsoRb != null)
            {
                // The target is the offset carried into world space by the leader torso. Only the
                // horizontal gap is kept, so height differences never trigger steering.
                Vector3 targetPos = leaderTorsoTf.TransformPoint(formationLocalOffset);
                Vector3 toTarget = targetPos - companionTorsoTf.position;
                toTarget.y = 0f;
                float dist = toTarget.magnitude;

                // Within 6.5 units nothing changes. Beyond that, the target speed grows by 2 for
                // each extra unit, up to 7: 9 units away gives 5, and 10 or more gives 7.
                if (dist > 6.5f)
                {
                    Vector3 v = SQOLPhysicsHelper.GetVelocity(companionTorsoRb);
                    Vector3 moveInfluence = toTarget.normalized * Mathf.Clamp((dist - 6.5f) * 2.0f, 0f, 7f);
                    // Horizontal speed eases toward the target speed by fixedDeltaTime×2.5 each
                    // step, which is 5% at a 0.02 s step. Vertical speed is left as it is.
                    v.x = Mathf.Lerp(v.x, moveInfluence.x, Time.fixedDeltaTime * 2.5f);
                    v.z = Mathf.Lerp(v.z, moveInfluence.z, Time.fixedDeltaTime * 2.5f);
                    SQOLPhysicsHelper.SetVelocity(companionTorsoRb, v);
                }
            }
        }
    }

    /// <summary>
    /// Clears unit editor highlights and restores the default visibility and materials of editor props.
    /// </summary>
    public static class SQOLPropCleanupHelper
    {
        /// <summary>
        /// Clears global highlight marks and rider or picker previews even when no manager is
        /// passed. With a manager, it also restores equipped clothing, both hand weapons and the
        /// temporary prop. Any exception silently ends the remaining steps.
        /// </summary>
        public static void ResetAllEditorPropsAndHighlights(Landfall.TABS.UnitEditor.UnitEditorManager mgr)
        {
            try
            {
                // 1. Clear HoverXRayGlobalManager marks if it was used
                if (HoverXRayGlobalManager.Instance != null)
                {
                    HoverXRayGlobalManager.Instance.ClearHighlight();
                    HoverXRayGlobalManager.Instance.ClearAllMarks();
                }

                // 2. Clear physical rider equip highlight and ghost preview
                SQOLUnitModeManager.ClearEquippedRiderHighlight();
                SQOLUnitModeManager.ClearPickerGhostPreview();

                if (mgr == null) return;

                // 3. Restore non-ghost defaults on all actually equipped items and tool items
                var equippedField = typeof(Landfall.TABS.UnitEditor.UnitEditorManager).GetField("equipedClothes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var list = equippedField?.GetValue(mgr) as System.Collections.IList;
                if (list != null)
                {
                    foreach (var o in list)
                    {
                        // Only entries that are EquipedWrapper are restored; any other entries are
                        // ignored.
                        if (o is Landfall.TABS.UnitEditor.UnitEditorManager.EquipedWrapper wrapper)
                        {
                            RestoreCharacterItemDefaults(wrapper.spawnedProp);
                        }
                    }
                }

                if (mgr.RightHandedWeapon != null) RestoreCharacterItemDefaults(mgr.RightHandedWeapon.spawnedProp);
                if (mgr.LeftHandedWeapon != null) RestoreCharacterItemDefaults(mgr.LeftHandedWeapon.spawnedProp);

                // tempProp is likewise read by name, and it is restored only when it resolves to a
                // CharacterItem.
                var tempPropField = typeof(Landfall.TABS.UnitEditor.UnitEditorManager).GetField("tempProp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var tempProp = tempPropField?.GetValue(mgr) as Landfall.TABS.CharacterItem;
                if (tempProp != null)
                {
                    RestoreCharacterItemDefaults(tempProp);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Makes the item visible and copies each default material onto the matching
        /// shared-material slot. Unmatched slots on either side are left alone: 4 materials and 3
        /// defaults update slots 0 to 2.
        /// </summary>
        public static void RestoreCharacterItemDefaults(Landfall.TABS.CharacterItem ci)
        {
            if (ci == null) return;
            try
            {
                ci.SetVisibility(true, true);
                var mats = ci.SharedMaterials;
                var defaults = ci.DefaultColors;
                if (mats != null && defaults != null)
                {
                    int count = Mathf.Min(mats.Length, defaults.Length);
                    for (int i = 0; i < count; i++)
                    {
                        // Null slots or null defaults are skipped one at a time, so the remaining
                        // slots are still updated.
                        if (mats[i] != null && defaults[i] != null && defaults[i].m_material != null)
                        {
                            mats[i].SetMaterial(defaults[i].m_material);
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
