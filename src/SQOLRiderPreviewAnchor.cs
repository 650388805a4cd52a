/*
 * Holds a previewed rider at a pose given in its mount's local space. Setup finds the hip through
 * DataHandler, falling back to the root, and snaps straight away. FixedUpdate and LateUpdate then
 * snap again on every call: the root is turned and shifted so the hip lands on the target, and the
 * hip body is moved to match. Once accumulated physics time reaches 0.06, every body is made
 * kinematic a single time and grip enforcement stops. If the mount transform turns null, the
 * GameObject carrying this component is destroyed.
 */
using Landfall.TABS;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Keeps a previewed rider posed at a local offset from its mount: the hip is aligned to the target in FixedUpdate and LateUpdate.
    /// After ~0.06s the whole body is made kinematic; the anchor destroys its unit once the mount is gone.
    /// </summary>
    public class SQOLRiderPreviewAnchor : MonoBehaviour
    {
        private Transform mountParent;
        private Vector3 localPos;
        private Vector3 localRot;

        private Transform hipTf;
        private Component hipRb;
        private Unit riderUnit;

        private float settleTimer = 0f;
        private bool frozenAfterSettle = false;

        public void Setup(Transform parent, RiderSlotConfig cfg, Unit u = null)
        {
            // The slot's pos fields become the position offset and its rot fields the euler
            // offset.
            Setup(parent, new Vector3(cfg.posX, cfg.posY, cfg.posZ), new Vector3(cfg.rotX, cfg.rotY, cfg.rotZ), u);
        }

        public void Setup(Transform parent, Vector3 posOffset, Vector3 eulerOffset, Unit u = null)
        {
            mountParent = parent;
            // With no unit passed, the Unit on this same GameObject is used.
            riderUnit = u ?? GetComponent<Unit>();
            localPos = posOffset;
            localRot = eulerOffset;

            DataHandler dh = GetComponentInChildren<DataHandler>();
            if (dh != null)
            {
                hipTf = SQOLUnitModeManager.ResolveTransformField(dh, "hip");
                if (hipTf != null)
                {
                    hipRb = SQOLPhysicsHelper.GetRigidbody(hipTf);
                }
            }
            if (hipTf == null)
            {
                hipTf = transform;
            }
            // If the hip has no body of its own, the root's body stands in while hipTf stays the
            // hip.
            if (hipRb == null)
            {
                hipRb = SQOLPhysicsHelper.GetRigidbody(transform);
            }
            SnapToMount();
        }

        public void SetMountParent(Transform parent)
        {
            // A null parent is ignored and the previous mount is kept, so this method can never
            // trigger the destroy in FixedUpdate.
            if (parent != null)
            {
                mountParent = parent;
            }
        }

        public void UpdateOffset(RiderSlotConfig cfg)
        {
            UpdateRawOffset(new Vector3(cfg.posX, cfg.posY, cfg.posZ), new Vector3(cfg.rotX, cfg.rotY, cfg.rotZ));
        }

        public void UpdateRawOffset(Vector3 posOffset, Vector3 eulerOffset)
        {
            localPos = posOffset;
            localRot = eulerOffset;
            SnapToMount();
        }

        private void SnapToMount()
        {
            if (mountParent == null) return;

            // For example, a local offset of (0, 1.2, 0) on an unrotated mount at (5, 0, 0) gives
            // the world point (5, 1.2, 0).
            Vector3 worldPos = mountParent.TransformPoint(localPos);
            Quaternion worldRot = mountParent.rotation * Quaternion.Euler(localRot);

            if (hipTf != null && hipTf != transform && hipTf.gameObject.activeInHierarchy)
            {
                Quaternion hipRot = hipTf.rotation;
                // A near-zero quaternion has no usable inverse, so the root is then placed
                // directly at the target instead.
                float hipMag = hipRot.x * hipRot.x + hipRot.y * hipRot.y + hipRot.z * hipRot.z + hipRot.w * hipRot.w;
                if (hipMag > 0.0001f)
                {
                    Quaternion rotDiff = worldRot * Quaternion.Inverse(hipRot);
                    transform.rotation = rotDiff * transform.rotation;
                    Vector3 hipOffset = hipTf.position - transform.position;
                    transform.position = worldPos - hipOffset;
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

            if (hipRb != null)
            {
                SQOLPhysicsHelper.SetKinematic(hipRb, true);
                SQOLPhysicsHelper.MoveBody(hipRb, worldPos, worldRot);
            }

            // The weapon grip is enforced on every snap until the freeze, after which it is no
            // longer touched.
            if (!frozenAfterSettle && riderUnit != null)
            {
                SQOLUnitModeManager.EnforceTwoHandedWeaponGrip(riderUnit);
            }
        }

        private void FixedUpdate()
        {
            // A destroyed mount compares equal to null, which removes the rider along with it.
            if (mountParent == null)
            {
                Destroy(gameObject);
                return;
            }

            settleTimer += Time.fixedDeltaTime;
            // At a 0.02-second fixed step this is reached after roughly three steps, and the flag
            // keeps the freeze from being repeated.
            if (settleTimer >= 0.06f && !frozenAfterSettle)
            {
                frozenAfterSettle = true;
                SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, true);
            }

            SnapToMount();
        }

        private void LateUpdate()
        {
            // Snapping again in LateUpdate keeps the rider on the mount even when the mount moved
            // during this frame's updates.
            if (mountParent != null)
            {
                SnapToMount();
            }
        }
    }
}
