/*
 * Holds chosen body parts of a unit in place: mode 1 snaps bones back to the local rotation they
 * had when the locks were built, and mode 2 makes their rigidbodies kinematic and reports a ground
 * contact each step. Configure copies the settings and, in editor mode, builds the locks at once;
 * otherwise FixedUpdate waits out a short settle delay before BuildAndApplyLocks captures the
 * pose. After that, FixedUpdate and LateUpdate reapply the locks every step until the unit dies,
 * when all bodies are left kinematic or free depending on keepOnDeath.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace CalviLor
{
    public class SQOLPartLockController : MonoBehaviour
    {
        private List<PartLockConfig> rawConfigs = new List<PartLockConfig>();
        private List<LockedBoneEntry> lockedBones = new List<LockedBoneEntry>();
        private DataHandler dataHandler;
        private bool keepOnDeath = false;
        private bool isEditor = false;
        private bool settled = false;
        /// <summary>
        /// Seconds of physics steps to wait before capturing poses outside the editor; at a 0.02 s
        /// fixed step this is about four steps.
        /// </summary>
        private float settleTimer = 0.08f;

        public void Configure(List<PartLockConfig> configs, bool keepFrozenOnDeath, bool editorMode)
        {
            rawConfigs = new List<PartLockConfig>();
            if (configs != null)
            {
                for (int i = 0; i < configs.Count; i++)
                {
                    // Null entries and modes of 0 or less are dropped, and the kept ones are
                    // copied, so later edits to the caller's objects do not change the locks.
                    if (configs[i] != null && configs[i].lockMode > 0)
                    {
                        rawConfigs.Add(new PartLockConfig { partKey = configs[i].partKey, lockMode = configs[i].lockMode });
                    }
                }
            }

            keepOnDeath = keepFrozenOnDeath;
            isEditor = editorMode;
            dataHandler = GetComponentInChildren<DataHandler>();

            // In sandbox/editor mode, apply immediately.
            if (isEditor)
            {
                BuildAndApplyLocks();
            }
            else
            {
                // Calling Configure again outside the editor restarts the delay, and the locks are
                // rebuilt when it runs out.
                settled = false;
                settleTimer = 0.08f;
            }
        }

        private void BuildAndApplyLocks()
        {
            lockedBones.Clear();
            // Every body is freed first, so bones from an earlier build that are no longer
            // configured do not stay kinematic.
            SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, false);

            bool hasAnyLegLock = false;
            for (int i = 0; i < rawConfigs.Count; i++)
            {
                PartLockConfig cfg = rawConfigs[i];
                if (cfg == null || cfg.lockMode <= 0) continue;

                // Only a mode 2 lock on the hip or either leg counts as a leg lock, and the part
                // keys must match exactly.
                if (cfg.lockMode == 2 && (cfg.partKey == "Hip" || cfg.partKey == "LegLeft" || cfg.partKey == "LegRight"))
                    hasAnyLegLock = true;

                string[] bones = SQOLUnitModeManager.GetPartBoneGroup(cfg.partKey);
                for (int b = 0; b < bones.Length; b++)
                {
                    // Bones the unit lacks are skipped. A bone named in two configs gets two
                    // entries, and the later entry is applied after the earlier one on each step.
                    Transform bTf = SQOLUnitModeManager.GetExactBoneTransformOnUnit(gameObject, bones[b]);
                    if (bTf == null) continue;

                    Component rb = SQOLPhysicsHelper.GetRigidbody(bTf);
                    // Mode 1 leaves the body dynamic and relies on the per-step rotation reset
                    // instead.
                    if (cfg.lockMode == 2 && rb != null)
                    {
                        SQOLPhysicsHelper.SetKinematic(rb, true);
                    }

                    // The rotation captured here, after the settle delay when not in the editor,
                    // is the pose that mode 1 restores from then on.
                    lockedBones.Add(new LockedBoneEntry
                    {
                        tf = bTf,
                        rb = rb,
                        initLocalRot = bTf.localRotation,
                        initLocalPos = bTf.localPosition,
                        mode = cfg.lockMode
                    });
                }
            }

            // Outside the editor, a leg lock also turns off fall damage and the unit's Balance,
            // StepHandler and MovementHandler, and nothing in this class turns them back on.
            if (!isEditor && hasAnyLegLock)
            {
                if (dataHandler != null) dataHandler.takeFallDamage = false;
                Balance balance = GetComponentInChildren<Balance>();
                if (balance != null) balance.enabled = false;
                StepHandler step = GetComponentInChildren<StepHandler>();
                if (step != null) step.enabled = false;
                MovementHandler move = GetComponentInChildren<MovementHandler>();
                if (move != null) move.enabled = false;
            }
        }

        private bool IsDead()
        {
            if (isEditor || dataHandler == null) return false;
            return SQOLPhysicsHelper.IsDataHandlerDead(dataHandler);
        }

        private void FixedUpdate()
        {
            // While settling, FixedUpdate only counts down and returns, so no locks or death
            // checks run; the locks are built on the step where the timer reaches zero or below.
            if (!isEditor && !settled)
            {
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
                // On death the unit is left fully kinematic, frozen where it fell, or fully
                // dynamic. The component then disables itself, so the locks stop.
                if (keepOnDeath)
                {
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

                // Rotation is reset and spin removed here and again in LateUpdate, so the bone
                // shows its locked rotation even if something changes it after the physics step.
                if (entry.mode == 1)
                {
                    entry.tf.localRotation = entry.initLocalRot;
                    if (entry.rb != null) SQOLPhysicsHelper.SetAngularVelocity(entry.rb, Vector3.zero);
                }
                else if (entry.mode == 2 && entry.rb != null)
                {
                    SQOLPhysicsHelper.SetKinematic(entry.rb, true);
                    if (dataHandler != null && entry.tf != null)
                    {
                        // Each step zeroes the unit's current velocity and calls TouchGround with
                        // a point 1.2 units below the frozen bone and an upward normal.
                        dataHandler.takeFallDamage = false;
                        dataHandler.currentVelocity = Vector3.zero;
                        SQOLPhysicsHelper.CallTouchGround(dataHandler, entry.tf.position - Vector3.up * 1.2f, Vector3.up);
                    }
                }
            }
        }

        private void LateUpdate()
        {
            // Nothing is enforced until the locks have been built.
            if (!isEditor && !settled) return;

            for (int i = 0; i < lockedBones.Count; i++)
            {
                LockedBoneEntry entry = lockedBones[i];
                if (entry != null && entry.tf != null && entry.mode == 1)
                {
                    entry.tf.localRotation = entry.initLocalRot;
                }
            }
        }

        /// <summary>
        /// One resolved bone: its transform, its rigidbody (which may be null), the pose captured
        /// when the locks were built, and its lock mode.
        /// </summary>
        private class LockedBoneEntry
        {
            public Transform tf;
            public Component rb;
            public Quaternion initLocalRot;
            public Vector3 initLocalPos;
            public int mode;
        }
    }
}
