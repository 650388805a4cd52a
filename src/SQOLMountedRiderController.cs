using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Mounted rider: snaps the rider's hip to the seat while the joint attaches, then damps vertical velocity while mounted.
    /// Movement, optionally legs, and hover/fly scripts are suppressed; an optional timer dismounts the rider in battle or unit testing,
    /// after which everything is restored and the rider falls via SQOLParachuteController.
    /// </summary>
    public class SQOLMountedRiderController : MonoBehaviour
    {
        private Unit riderUnit;
        private Mount mountComp;
        private DataHandler riderData;

        private Transform seatTargetTf;
        private Transform riderHipTf;
        private Transform riderTorsoTf;
        private Component riderTorsoRb;
        private Component riderHipRb;

        private List<MonoBehaviour> suppressedFlightScripts = new List<MonoBehaviour>();
        private bool restoredOnDismount = false;
        private bool lockedLegsConfigured = false;
        private bool isAnimDriven = false;
        private bool severedJointsForAnim = false;
        private Vector3 animTargetWorldPos = Vector3.zero;
        private Quaternion animTargetWorldRot = Quaternion.identity;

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
        /// In seconds. The grip is enforced per frame for 0.4 s; the joint hold lasts 0.16 s of
        /// physics time, about 8 steps at 0.02.
        /// </summary>
        private float twoHandGripTimer = 0.4f;
        private float jointAttachHoldTimer = 0.16f;
        private bool releasedJointHold = false;

        /// <summary>
        /// Zero or less means no timed dismount.
        /// </summary>
        private float autoDismountDelay = 0f;
        private float parachuteFallSpeed = 0f;
        private bool hasTriggeredTimedDismount = false;

        public void Init(Unit u, Transform targetSeat, bool lockLegs = true, float dismountAfterSec = 0f, float paraSpeed = 0f)
        {
            riderUnit = u;
            seatTargetTf = targetSeat;
            lockedLegsConfigured = lockLegs;
            autoDismountDelay = dismountAfterSec;
            parachuteFallSpeed = paraSpeed;
            hasTriggeredTimedDismount = false;

            mountComp = base.GetComponentInChildren<Mount>(true);
            riderData = base.GetComponentInChildren<DataHandler>();
            if (riderData != null)
            {
                riderHipTf = SQOLUnitModeManager.ResolveTransformField(riderData, "hip");
                riderTorsoTf = SQOLUnitModeManager.ResolveTransformField(riderData, "torso");
                if (riderTorsoTf != null)
                {
                    riderTorsoRb = SQOLPhysicsHelper.GetRigidbody(riderTorsoTf);
                }
            }
            if (riderHipTf == null)
            {
                riderHipTf = transform;
            }
            riderHipRb = SQOLPhysicsHelper.GetRigidbody(riderHipTf);

            MovementHandler moveHandler = base.GetComponentInChildren<MovementHandler>();
            if (moveHandler != null)
            {
                moveHandler.enabled = false;
            }

            if (lockedLegsConfigured)
            {
                StepHandler stepper = base.GetComponentInChildren<StepHandler>();
                if (stepper != null)
                {
                    stepper.enabled = false;
                }
                Balance bal = base.GetComponentInChildren<Balance>();
                if (bal != null)
                {
                    bal.enabled = false;
                }
            }

            suppressedFlightScripts.Clear();
            MonoBehaviour[] scripts = base.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < scripts.Length; i++)
            {
                MonoBehaviour s = scripts[i];
                // Only scripts that are enabled now are recorded, so restoring never turns on one
                // that started disabled.
                if (s == null || !s.enabled)
                {
                    continue;
                }
                string typeName = s.GetType().Name;
                // A case-insensitive substring match: any type whose name contains "Hover" or
                // "Fly" is suppressed.
                if (typeName.IndexOf("Hover", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Fly", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    s.enabled = false;
                    suppressedFlightScripts.Add(s);
                }
            }

            // Hip and torso are held kinematic after the snap so the joint attaches in place. They
            // are released once jointAttachHoldTimer runs out.
            if (seatTargetTf != null)
            {
                SnapRiderToSeat();
                if (riderHipRb != null) SQOLPhysicsHelper.SetKinematic(riderHipRb, true);
                if (riderTorsoRb != null) SQOLPhysicsHelper.SetKinematic(riderTorsoRb, true);
            }

            SQOLUnitModeManager.EnforceTwoHandedWeaponGrip(riderUnit);
        }

        private void SnapRiderToSeat()
        {
            if (seatTargetTf == null || riderHipTf == null)
            {
                return;
            }
            // Rotate first, then translate, since rotating the unit moves the hip. The translation
            // is measured after the rotation.
            Quaternion rotDiff = seatTargetTf.rotation * Quaternion.Inverse(riderHipTf.rotation);
            base.transform.rotation = rotDiff * base.transform.rotation;
            Vector3 posDiff = seatTargetTf.position - riderHipTf.position;
            SQOLPhysicsHelper.TranslateUnitHierarchy(base.gameObject, posDiff);
            SQOLPhysicsHelper.SyncTransforms();
        }

        private void FixedUpdate()
        {
            if (restoredOnDismount || riderUnit == null)
            {
                return;
            }
            if (mountComp == null)
            {
                mountComp = base.GetComponent<Mount>();
            }
            if (mountComp == null || !mountComp.IsMounted)
            {
                return;
            }

            if (riderData != null && riderTorsoTf != null)
            {
                // The recorded position follows the torso for as long as the rider is mounted.
                riderData.lastPos = riderTorsoTf.position;
            }

            if (!releasedJointHold && seatTargetTf != null)
            {
                // During the hold the rider is snapped every physics step and the damping below is
                // skipped.
                jointAttachHoldTimer -= Time.fixedDeltaTime;
                SnapRiderToSeat();
                if (jointAttachHoldTimer <= 0f)
                {
                    releasedJointHold = true;
                    if (riderHipRb != null) SQOLPhysicsHelper.SetKinematic(riderHipRb, false);
                    if (riderTorsoRb != null) SQOLPhysicsHelper.SetKinematic(riderTorsoRb, false);
                }
                return;
            }

            if (riderTorsoRb != null)
            {
                Vector3 torsoVel = SQOLPhysicsHelper.GetVelocity(riderTorsoRb);
                // Only vertical velocity is damped. 4 becomes 1.8; 10 becomes 4.5, clamped to 2.5.
                torsoVel.y = Mathf.Clamp(torsoVel.y * 0.45f, -2.5f, 2.5f);
                SQOLPhysicsHelper.SetVelocity(riderTorsoRb, torsoVel);
            }
            if (riderHipRb != null)
            {
                Vector3 hipVel = SQOLPhysicsHelper.GetVelocity(riderHipRb);
                hipVel.y = Mathf.Clamp(hipVel.y * 0.45f, -2.5f, 2.5f);
                SQOLPhysicsHelper.SetVelocity(riderHipRb, hipVel);
            }
        }

        /// <summary>
        /// Looked up once. If a member is absent it stays null and that dismount step is skipped.
        /// </summary>
        private static readonly MethodInfo mountDismountMethod =
            typeof(Mount).GetMethod("Dismount", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo mountIsMountedField =
            typeof(Mount).GetField("isMounted", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo mountPosField =
            typeof(Mount).GetField("mountPos", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

        private void Update()
        {
            if (riderUnit == null)
            {
                base.enabled = false;
                return;
            }

            // Runs for the first 0.4 s whatever the mount state, including after dismount.
            if (twoHandGripTimer > 0f)
            {
                twoHandGripTimer -= Time.deltaTime;
                SQOLUnitModeManager.EnforceTwoHandedWeaponGrip(riderUnit);
            }

            if (restoredOnDismount)
            {
                // The controller stays enabled until the grip window ends.
                if (twoHandGripTimer <= 0f)
                {
                    base.enabled = false;
                }
                return;
            }

            if (mountComp == null)
            {
                mountComp = base.GetComponentInChildren<Mount>(true);
            }

            // The countdown runs on frame time and only in battle or unit testing.
            if (autoDismountDelay > 0f && !hasTriggeredTimedDismount && (SQOLGameStateHelper.IsBattleState() || Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit))
            {
                autoDismountDelay -= Time.deltaTime;
                if (autoDismountDelay <= 0f)
                {
                    // Set before the attempt, so a failed dismount is not retried. The restore
                    // below still runs this frame.
                    hasTriggeredTimedDismount = true;
                    // Any exception in these steps is swallowed. Because the flag is already set,
                    // the restore block still runs.
                    try
                    {
                        if (seatTargetTf != null)
                        {
                            MountPos seatPos = seatTargetTf.GetComponent<MountPos>();
                            // neverLetGo is cleared on both the seat's MountPos and the mount's
                            // own, so neither keeps hold.
                            if (seatPos != null) seatPos.neverLetGo = false;
                        }
                        if (mountComp != null)
                        {
                            MountPos mPos = mountPosField?.GetValue(mountComp) as MountPos;
                            if (mPos != null) mPos.neverLetGo = false;
                            if (mountDismountMethod != null)
                            {
                                // Dismount is invoked only if it takes no arguments or a single
                                // bool. Any other signature is skipped.
                                ParameterInfo[] ps = mountDismountMethod.GetParameters();
                                if (ps.Length == 0)
                                {
                                    mountDismountMethod.Invoke(mountComp, null);
                                }
                                else if (ps.Length == 1 && ps[0].ParameterType == typeof(bool))
                                {
                                    mountDismountMethod.Invoke(mountComp, new object[] { true });
                                }
                            }
                            if (mountIsMountedField != null)
                            {
                                // isMounted is forced false regardless of whether Dismount ran.
                                mountIsMountedField.SetValue(mountComp, false);
                            }
                        }
                        SQOLPhysicsHelper.DestroyExternalJoints(base.gameObject);
                        if (riderUnit != null)
                        {
                            riderUnit.IsRider = false;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (!hasTriggeredTimedDismount && mountComp != null && mountComp.IsMounted && seatTargetTf != null && riderHipTf != null)
            {
                float dist = Vector3.Distance(riderHipTf.position, seatTargetTf.position);
                // Only large drift is corrected: a hip more than 3.5 from the seat is moved back,
                // and smaller gaps are left to the joint.
                if (dist > 3.5f)
                {
                    Vector3 deltaTranslation = seatTargetTf.position - riderHipTf.position;
                    SQOLPhysicsHelper.TranslateUnitHierarchy(base.gameObject, deltaTranslation);
                }
            }

            // Restore runs once, on a timed dismount or when the mount reports it is no longer
            // mounted.
            if (hasTriggeredTimedDismount || (mountComp != null && !mountComp.IsMounted))
            {
                restoredOnDismount = true;
                if (riderHipRb != null)
                {
                    SQOLPhysicsHelper.SetKinematic(riderHipRb, false);
                }
                if (riderTorsoRb != null)
                {
                    SQOLPhysicsHelper.SetKinematic(riderTorsoRb, false);
                }
                riderUnit.SetMassMultiplier(1f);

                if (riderTorsoRb != null)
                {
                    Vector3 torsoVel = SQOLPhysicsHelper.GetVelocity(riderTorsoRb);
                    // Horizontal speed is cut to a quarter and any upward speed removed. For
                    // example, (8, 3, -4) becomes (2, 0, -1).
                    SQOLPhysicsHelper.SetVelocity(riderTorsoRb, new Vector3(
                        torsoVel.x * 0.25f,
                        Mathf.Min(torsoVel.y, 0f),
                        torsoVel.z * 0.25f));
                }
                if (riderHipRb != null)
                {
                    Vector3 hipVel = SQOLPhysicsHelper.GetVelocity(riderHipRb);
                    SQOLPhysicsHelper.SetVelocity(riderHipRb, new Vector3(
                        hipVel.x * 0.25f,
                        Mathf.Min(hipVel.y, 0f),
                        hipVel.z * 0.25f));
                }

                // Balance and StepHandler are re-enabled even when lockLegs was false and they
                // were never disabled here.
                Balance bal = base.GetComponentInChildren<Balance>();
                if (bal != null)
                {
                    bal.enabled = true;
                }
                StepHandler stepper = base.GetComponentInChildren<StepHandler>();
                if (stepper != null)
                {
                    stepper.enabled = true;
                }
                MovementHandler moveHandler = base.GetComponentInChildren<MovementHandler>();
                if (moveHandler != null)
                {
                    moveHandler.enabled = true;
                }
                for (int i = 0; i < suppressedFlightScripts.Count; i++)
                {
                    if (suppressedFlightScripts[i] != null)
                    {
                        suppressedFlightScripts[i].enabled = true;
                    }
                }
                suppressedFlightScripts.Clear();

                SQOLParachuteController para = base.gameObject.GetComponent<SQOLParachuteController>();
                if (para == null)
                {
                    // An existing parachute controller is reused rather than adding a second one.
                    para = base.gameObject.AddComponent<SQOLParachuteController>();
                }
                para.Init(parachuteFallSpeed);

                // If the grip window is still open, the controller stays enabled and the top of
                // Update disables it later.
                if (twoHandGripTimer <= 0f)
                {
                    base.enabled = false;
                }
            }
        }
    }
}
