/*
 * Keeps a companion unit near a formation point set relative to a leader unit, and ties its
 * lifetime to the leader's. Init caches the DataHandler and torso of each unit. A companion
 * spawned frozen for sandbox stays frozen until a battle starts or the unit editor is testing, and
 * then EnsureActiveInBattle releases its physics and movement once. After that, FixedUpdate
 * disables the component when either unit dies, optionally killing the companion with the leader,
 * and otherwise pulls the companion's torso toward the formation point when it strays too far.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CalviLor
{
    public class SQOLSquadCompanionController : MonoBehaviour
    {
        private Unit companionUnit;
        private Unit leaderUnit;
        private Vector3 formationLocalOffset;
        private bool killWithLeader;
        private DataHandler companionData;
        private DataHandler leaderData;
        private Transform companionTorsoTf;
        private Transform leaderTorsoTf;
        private Component companionTorsoRb;

        private bool wasFrozenForSandbox = false;
        private bool unfrozenForBattle = false;

        public void Init(Unit companion, Unit leader, Vector3 localOffset, bool dieWithLeader, bool frozenForSandbox = false)
        {
            companionUnit = companion;
            leaderUnit = leader;
            formationLocalOffset = localOffset;
            killWithLeader = dieWithLeader;
            wasFrozenForSandbox = frozenForSandbox;
            // A companion not frozen for sandbox counts as already released, so
            // EnsureActiveInBattle does nothing for it.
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
        }

        private void ForceFullPhysicsUnlock()
        {
            if (companionUnit == null) return;
            try
            {
                // The body is released in several ways at once: the unit's own unfreeze, cleared
                // constraints, dynamic bodies, and removal of every SpawnFreezeBody including
                // inactive ones. An exception is swallowed and leaves the later steps undone.
                companionUnit.UnfreezeBody();
                SQOLPhysicsHelper.ClearAllRigidbodyConstraints(companionUnit.gameObject);
                SQOLPhysicsHelper.SetAllRigidbodiesKinematic(companionUnit.gameObject, false);

                SpawnFreezeBody[] freezes = companionUnit.GetComponentsInChildren<SpawnFreezeBody>(true);
                foreach (SpawnFreezeBody sfb in freezes)
                {
                    if (sfb != null) UnityEngine.Object.Destroy(sfb);
                }
            }
            catch
            {
            }
        }

        private void EnsureActiveInBattle()
        {
            if (unfrozenForBattle || companionUnit == null) return;
            if (!SQOLGameStateHelper.IsBattleState() && !UnitEditorManager.isTestingUnit) return;

            // The flag is set before the work, so a failure inside the try is not retried on later
            // frames.
            unfrozenForBattle = true;
            try
            {
                ForceFullPhysicsUnlock();

                Balance bal = companionUnit.GetComponentInChildren<Balance>();
                if (bal != null) bal.enabled = true;
                StepHandler step = companionUnit.GetComponentInChildren<StepHandler>();
                if (step != null) step.enabled = true;
                MovementHandler mov = companionUnit.GetComponentInChildren<MovementHandler>();
                if (mov != null) mov.enabled = true;

                if (companionData != null)
                {
                    // dontMoveFor is reached by reflection and set to 0 only if the field exists.
                    FieldInfo fDontMove = AccessTools.Field(typeof(DataHandler), "dontMoveFor");
                    if (fDontMove != null) fDontMove.SetValue(companionData, 0f);
                    companionData.unitToInheritDirectionFrom = null;
                    if (companionData.input != null) companionData.input.AllowRotationChange = true;

                    if (companionTorsoTf != null) companionData.lastPos = companionTorsoTf.position;
                }
            }
            catch
            {
            }
        }

        private void Update()
        {
            if (!unfrozenForBattle)
            {
                // Release is checked in both Update and FixedUpdate, so it happens in whichever
                // runs first after the game state changes.
                EnsureActiveInBattle();
            }
        }

        private void FixedUpdate()
        {
            if (!unfrozenForBattle)
            {
                EnsureActiveInBattle();
                if (!unfrozenForBattle) return;
            }

            // A dead or missing companion gets a last full unlock, which leaves its body dynamic,
            // and then the component stops.
            if (companionUnit == null || companionData == null || SQOLPhysicsHelper.IsDataHandlerDead(companionData))
            {
                ForceFullPhysicsUnlock();
                enabled = false;
                return;
            }

            // A missing leader, or a leader without a DataHandler, counts as dead.
            bool leaderDead = (leaderUnit == null || leaderData == null || SQOLPhysicsHelper.IsDataHandlerDead(leaderData));
            if (leaderDead)
            {
                if (killWithLeader && companionData.healthHandler != null)
                {
                    companionData.healthHandler.Die(null);
                }
                enabled = false;
                return;
            }

            // Steering runs only while companionData.inRange is false, and it needs both torsos
            // and the companion's torso body.
            if (!companionData.inRange && leaderTorsoTf != null && companionTorsoTf != null && companionTorsoRb != null)
            {
                // TransformPoint reads the offset in the leader torso's local space, so the
                // formation point turns with the leader.
                Vector3 targetPos = leaderTorsoTf.TransformPoint(formationLocalOffset);
                Vector3 diff = targetPos - companionTorsoTf.position;
                // Height is ignored, so only horizontal distance counts and vertical velocity is
                // never changed.
                diff.y = 0f;
                float dist = diff.magnitude;

                if (dist > 6.5f)
                {
                    Vector3 vel = SQOLPhysicsHelper.GetVelocity(companionTorsoRb);
                    // Target speed grows by 2 per unit beyond 6.5 and is capped at 7: a distance
                    // of 8 gives 3, and a distance of 12 gives 11, clamped to 7.
                    Vector3 targetVel = diff.normalized * Mathf.Clamp((dist - 6.5f) * 2f, 0f, 7f);
                    // Velocity eases toward the target instead of jumping to it. At a 0.02 s step
                    // the factor is 0.05, so x moving from 0 toward 3 becomes 0.15.
                    vel.x = Mathf.Lerp(vel.x, targetVel.x, Time.fixedDeltaTime * 2.5f);
                    vel.z = Mathf.Lerp(vel.z, targetVel.z, Time.fixedDeltaTime * 2.5f);
                    SQOLPhysicsHelper.SetVelocity(companionTorsoRb, vel);
                }
            }
        }
    }
}
