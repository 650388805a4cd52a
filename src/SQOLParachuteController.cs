/*
 * Caps how fast a unit falls by clamping the downward velocity of every rigidbody under it, and
 * turns itself off once the unit has landed. Init must run first: it caches the DataHandler, the
 * torso body and all bodies, and suppresses fall damage. If Init has not run, dh is null and the
 * first FixedUpdate disables the component. Drag is applied in both FixedUpdate and LateUpdate,
 * while only FixedUpdate tracks landing and the time limit.
 */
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
    public class SQOLParachuteController : MonoBehaviour
    {
        private DataHandler dh;
        private Transform torsoTf;
        private Component torsoRb;
        private Component[] allRbs;
        private float maxFallSpeed = 0f;
        private float elapsed = 0f;
        private float groundedTimer = 0f;
        private bool hasLeftGround = false;

        public void Init(float fallSpeed)
        {
            // Negative speeds become 0, and any limit at or below 0.05 makes ApplyParachuteDrag do
            // nothing, so Init(0) only grants the immunity below.
            maxFallSpeed = Mathf.Max(0f, fallSpeed);
            dh = GetComponentInChildren<DataHandler>();

            torsoTf = SQOLUnitModeManager.GetTorsoOrRootTransform(gameObject);
            if (torsoTf != null)
                torsoRb = SQOLPhysicsHelper.GetRigidbody(torsoTf);

            allRbs = SQOLPhysicsHelper.GetAllRigidbodies(gameObject);

            if (dh != null)
            {
                dh.takeFallDamage = false;
                // Max keeps a longer existing immunity or fall-lock window rather than shortening
                // it to 2.5 seconds.
                dh.immunityForSeconds = Mathf.Max(dh.immunityForSeconds, 2.5f);
                dh.cantFallForSeconds = Mathf.Max(dh.cantFallForSeconds, 2.5f);
            }
        }

        private void ApplyParachuteDrag()
        {
            if (maxFallSpeed <= 0.05f || allRbs == null) return;

            for (int i = 0; i < allRbs.Length; i++)
            {
                Component rb = allRbs[i];
                if (rb == null) continue;

                Vector3 vel = SQOLPhysicsHelper.GetVelocity(rb);
                // Only bodies falling faster than the limit are changed. With a limit of 4,
                // velocity (3, -10, 0) becomes (2.7, -4, 0), so each pass also removes 10% of
                // horizontal speed.
                if (vel.y < -maxFallSpeed)
                {
                    vel.y = -maxFallSpeed;
                    vel.x *= 0.9f;
                    vel.z *= 0.9f;
                    SQOLPhysicsHelper.SetVelocity(rb, vel);
                }
            }

            if (dh != null && torsoTf != null)
            {
                dh.lastPos = torsoTf.position;
            }
        }

        private void FixedUpdate()
        {
            elapsed += Time.fixedDeltaTime;

            if (dh == null || SQOLPhysicsHelper.IsDataHandlerDead(dh))
            {
                enabled = false;
                return;
            }

            dh.takeFallDamage = false;

            // With no torso body, landing is never detected, so the component runs until the unit
            // dies while LateUpdate keeps applying drag.
            if (torsoRb != null)
            {
                Vector3 vel = SQOLPhysicsHelper.GetVelocity(torsoRb);
                // Landing can be counted only after the torso has once dropped faster than 0.5, so
                // a unit that starts at rest is not treated as landed at once.
                if (vel.y < -0.5f) hasLeftGround = true;

                ApplyParachuteDrag();

                vel = SQOLPhysicsHelper.GetVelocity(torsoRb);
                // Velocity is read again after the clamp. Landing needs more than 0.45 s since
                // start and vertical speed under 0.25 held for 0.25 s in a row, and any faster
                // step resets groundedTimer.
                if (hasLeftGround && elapsed > 0.45f && Mathf.Abs(vel.y) < 0.25f)
                {
                    groundedTimer += Time.fixedDeltaTime;
                }
                else
                {
                    groundedTimer = 0f;
                }

                // 25 seconds is a hard limit. On either exit a 0.75 s immunity covers the
                // touchdown, and disabling stops both FixedUpdate and LateUpdate.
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
            if (dh != null && !SQOLPhysicsHelper.IsDataHandlerDead(dh))
            {
                ApplyParachuteDrag();
            }
        }
    }
}
