/*
 * Positions a unit in one of several modes, chosen by whichever configuration method was called
 * last. Editor preview pins the root to an anchor on every physics step and frame. Delayed lift
 * waits until SQOLGameStateHelper reports battle, then shifts the unit and its linked riders once.
 * Hover overwrites body velocities each FixedUpdate to pull the torso toward targetWorldPos. Timed
 * hover freezes the bodies for a countdown, then releases them to SQOLParachuteController. Every
 * mode shares the body references filled lazily by CacheBodyRefs, and the component disables
 * itself once its work is done.
 */
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Main unit position controller:
    ///   - Editor preview: FixedUpdate and LateUpdate place the unit at spawnAnchor with the given offset and rotation.
    ///   - Delayed battle lift: once the battle state is reached, the unit and its linked riders are translated by the lift delta.
    ///   - Hover: FixedUpdate steers body velocities toward the target world position.
    ///   - Timed hover then drop: hold kinematic for hoverSecondsThenDrop, then drop via SQOLParachuteController.
    /// </summary>
    public class SQOLMainUnitPositionController : MonoBehaviour
    {
        private bool isEditorMode = false;
        private bool hoverEnabled = false;

        /// <summary>
        /// A value of zero or less means no timed drop. A positive value is a number of seconds,
        /// counted down only during battle or unit testing.
        /// </summary>
        private float timedHoverDuration = -1f;
        private float timedDropParachuteSpeed = 0f;

        /// <summary>
        /// Hover target. ConfigureBattleHover sets it to the torso's x and z with a new height;
        /// after a lift it becomes the lifted torso position.
        /// </summary>
        private Vector3 targetWorldPos = Vector3.zero;
        private Transform spawnAnchor;
        private Vector3 localOffset;
        private Vector3 localEuler;

        private bool hasPendingBattleLift = false;
        private Vector3 pendingBattleLiftDelta = Vector3.zero;
        private List<GameObject> linkedRiderObjects = new List<GameObject>();

        private Transform cachedTorsoTf;
        private Component torsoRb;
        private Component[] allBodyRbs;
        private DataHandler dataHandler;
        private MovementHandler moveHandler;
        /// <summary>
        /// True while the bodies are held kinematic for a timed drop. It lets that hold be set once
        /// and undone once, whichever way hover ends.
        /// </summary>
        private bool holdingKinematicForTimedDrop = false;

        /// <summary>
        /// Fills only references that are still missing. The rigidbody array is fetched again when
        /// it is null or empty, so calling this after a lift can pick up bodies that were absent
        /// earlier.
        /// </summary>
        private void CacheBodyRefs()
        {
            if (dataHandler == null)
            {
                dataHandler = base.GetComponentInChildren<DataHandler>();
            }
            if (moveHandler == null)
            {
                moveHandler = base.GetComponentInChildren<MovementHandler>();
            }
            if (cachedTorsoTf == null)
            {
                cachedTorsoTf = SQOLUnitModeManager.GetTorsoOrRootTransform(base.gameObject);
            }
            if (torsoRb == null && cachedTorsoTf != null)
            {
                torsoRb = SQOLPhysicsHelper.GetRigidbody(cachedTorsoTf);
            }
            if (allBodyRbs == null || allBodyRbs.Length == 0)
            {
                allBodyRbs = SQOLPhysicsHelper.GetAllRigidbodies(base.gameObject);
            }
        }

        /// <summary>
        /// Clearing the pending lift lets the preview take precedence over any earlier battle
        /// configuration. The unit is placed immediately instead of waiting for the next physics
        /// step.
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
            // Only the height changes. A torso at (4, 1, -2) with worldY 10 gives the target (4,
            // 10, -2).
            Vector3 current = cachedTorsoTf != null ? cachedTorsoTf.position : base.transform.position;
            targetWorldPos = new Vector3(current.x, worldY, current.z);
        }

        public void ConfigureDelayedBattleLift(Vector3 worldLiftDelta, bool hoverAfterLift, List<GameObject> attachedRiders,
            float hoverSecondsThenDrop = -1f, float parachuteFallSpeed = 0f)
        {
            isEditorMode = false;
            hasPendingBattleLift = true;
            pendingBattleLiftDelta = worldLiftDelta;
            hoverEnabled = hoverAfterLift;
            timedHoverDuration = hoverSecondsThenDrop;
            timedDropParachuteSpeed = parachuteFallSpeed;
            // A null rider list becomes an empty one, so the loop in TryExecuteBattleLift can
            // iterate it without a null check.
            linkedRiderObjects = attachedRiders ?? new List<GameObject>();
            CacheBodyRefs();
        }

        /// <summary>
        /// Called from both Update and FixedUpdate, and runs only once the battle state is seen.
        /// </summary>
        private void TryExecuteBattleLift()
        {
            if (!hasPendingBattleLift || isEditorMode)
            {
                return;
            }
            if (!SQOLGameStateHelper.IsBattleState())
            {
                return;
            }
            // The flag is cleared before translating, so the lift happens exactly once even when
            // both update loops reach it in the same frame.
            hasPendingBattleLift = false;
            SQOLPhysicsHelper.TranslateUnitHierarchy(base.gameObject, pendingBattleLiftDelta);
            for (int i = 0; i < linkedRiderObjects.Count; i++)
            {
                if (linkedRiderObjects[i] != null)
                {
                    SQOLPhysicsHelper.TranslateUnitHierarchy(linkedRiderObjects[i], pendingBattleLiftDelta);
                }
            }
            // Transforms are synced before the torso position is read, so the new target reflects
            // the moved bodies.
            SQOLPhysicsHelper.SyncTransforms();
            CacheBodyRefs();
            // Hover then holds the unit where the lift left it, not at any earlier height.
            targetWorldPos = cachedTorsoTf != null ? cachedTorsoTf.position : base.transform.position;
            if (!hoverEnabled)
            {
                base.enabled = false;
            }
        }

        private void UpdateEditorTransform()
        {
            if (spawnAnchor == null)
            {
                return;
            }
            // The offset is interpreted in the anchor's local space, and the euler offset is
            // applied on top of the anchor's rotation.
            base.transform.position = spawnAnchor.TransformPoint(localOffset);
            base.transform.rotation = spawnAnchor.rotation * Quaternion.Euler(localEuler);
        }

        private bool IsDead()
        {
            return SQOLPhysicsHelper.IsDataHandlerDead(dataHandler);
        }

        /// <summary>
        /// Checking every frame lets the lift fire on the first frame the battle state appears, not
        /// just on physics steps.
        /// </summary>
        private void Update()
        {
            if (!isEditorMode && hasPendingBattleLift)
            {
                TryExecuteBattleLift();
            }
        }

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
                // While the lift is still waiting, none of the hover logic runs.
                if (hasPendingBattleLift)
                {
                    return;
                }
            }

            if (!hoverEnabled)
            {
                // Covers a hover switched off by reconfiguration during a timed hold: the bodies
                // are made dynamic again and their constraints cleared, once.
                if (holdingKinematicForTimedDrop)
                {
                    holdingKinematicForTimedDrop = false;
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(base.gameObject, false);
                    SQOLPhysicsHelper.ClearAllRigidbodyConstraints(base.gameObject);
                }
                return;
            }
            if (IsDead())
            {
                // Unlike the branch above, a dead unit's constraints are left in place; only the
                // kinematic hold is released before disabling.
                if (holdingKinematicForTimedDrop)
                {
                    holdingKinematicForTimedDrop = false;
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(base.gameObject, false);
                }
                base.enabled = false;
                return;
            }

            // The timed hold takes priority over velocity hover. Outside battle and unit testing
            // it is skipped, and the velocity hover below runs instead.
            if (timedHoverDuration > 0f && (SQOLGameStateHelper.IsBattleState() || UnitEditorManager.isTestingUnit))
            {
                if (!holdingKinematicForTimedDrop)
                {
                    holdingKinematicForTimedDrop = true;
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(base.gameObject, true);
                }
                // Each step, DataHandler sees a stationary unit with fall damage switched off.
                if (dataHandler != null && cachedTorsoTf != null)
                {
                    dataHandler.takeFallDamage = false;
                    dataHandler.lastPos = cachedTorsoTf.position;
                    dataHandler.currentVelocity = Vector3.zero;
                }
                // For example, a 2-second hold at a 0.02-second fixed step lasts 100 steps.
                timedHoverDuration -= Time.fixedDeltaTime;
                if (timedHoverDuration <= 0f)
                {
                    // On expiry the bodies are unfrozen, made dynamic and unconstrained. An
                    // existing parachute controller is reused or a new one added. The component is
                    // then disabled, so this branch never runs twice.
                    hoverEnabled = false;
                    holdingKinematicForTimedDrop = false;
                    Unit u = GetComponent<Unit>();
                    if (u != null)
                    {
                        u.UnfreezeBody();
                    }
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(base.gameObject, false);
                    SQOLPhysicsHelper.ClearAllRigidbodyConstraints(base.gameObject);
                    SQOLParachuteController para = base.gameObject.GetComponent<SQOLParachuteController>();
                    if (para == null)
                    {
                        para = base.gameObject.AddComponent<SQOLParachuteController>();
                    }
                    para.Init(timedDropParachuteSpeed);
                    base.enabled = false;
                }
                return;
            }

            if (cachedTorsoTf == null || torsoRb == null)
            {
                return;
            }

            Vector3 pos = cachedTorsoTf.position;
            float deltaY = targetWorldPos.y - pos.y;
            // A proportional pull with a 0.03 dead zone. Being 0.5 below the target gives 4
            // upward; being 2 below gives 16, which is clamped to 6.
            float correctionVelY = Mathf.Abs(deltaY) < 0.03f ? 0f : Mathf.Clamp(deltaY * 8f, -6f, 6f);

            // Horizontal steering applies only when there is no movement handler or it is
            // disabled, so an active handler keeps control of x and z.
            bool preserveHoriz = moveHandler == null || moveHandler.enabled == false;
            float deltaX = targetWorldPos.x - pos.x;
            float deltaZ = targetWorldPos.z - pos.z;
            // Horizontal gain is 6, capped at 4. For example, 0.5 off the target gives 3.
            float correctionVelX = Mathf.Abs(deltaX) < 0.03f ? 0f : Mathf.Clamp(deltaX * 6f, -4f, 4f);
            float correctionVelZ = Mathf.Abs(deltaZ) < 0.03f ? 0f : Mathf.Clamp(deltaZ * 6f, -4f, 4f);

            // Every body gets the same vertical correction so the limbs move with the torso. The
            // torso body alone is used when the array is empty.
            if (allBodyRbs != null && allBodyRbs.Length > 0)
            {
                for (int i = 0; i < allBodyRbs.Length; i++)
                {
                    Component rbC = allBodyRbs[i];
                    if (rbC == null)
                    {
                        continue;
                    }
                    Vector3 v = SQOLPhysicsHelper.GetVelocity(rbC);
                    v.y = correctionVelY;
                    if (preserveHoriz)
                    {
                        v.x = correctionVelX;
                        v.z = correctionVelZ;
                    }
                    SQOLPhysicsHelper.SetVelocity(rbC, v);
                }
            }
            else
            {
                Vector3 v = SQOLPhysicsHelper.GetVelocity(torsoRb);
                v.y = correctionVelY;
                if (preserveHoriz)
                {
                    v.x = correctionVelX;
                    v.z = correctionVelZ;
                }
                SQOLPhysicsHelper.SetVelocity(torsoRb, v);
            }

            // Each step the unit is reported as stationary with fall damage off, and a ground
            // touch is reported 1.5 below the torso with an upward normal.
            if (dataHandler != null)
            {
                dataHandler.takeFallDamage = false;
                dataHandler.lastPos = pos;
                dataHandler.currentVelocity = Vector3.zero;
                SQOLPhysicsHelper.CallTouchGround(dataHandler,
                    new Vector3(pos.x, pos.y - 1.5f, pos.z), Vector3.up);
            }
        }

        /// <summary>
        /// Applies the editor placement again after this frame's Update calls, so the preview ends
        /// the frame at the anchor pose.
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
