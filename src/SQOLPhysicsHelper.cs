/*
 * Reaches Unity physics types and their members through reflection by name, trying the
 * UnityEngine.PhysicsModule-qualified name first and the bare name second, and caches each lookup
 * once in static readonly fields. Each public helper checks the members it needs for null and
 * returns a default or does nothing when a lookup failed, so bodies, colliders and joints pass in
 * and out as plain Component. It also reads DataHandler's Dead flag and invokes its TouchGround
 * method by reflection. The remaining helpers work on whole hierarchies: kinematic state,
 * constraints, colliders, moving a hierarchy and ignoring collisions between two of them.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;

namespace CalviLor
{
    public static class SQOLPhysicsHelper
    {
        /// <summary>
        /// The ?? fallback lets the lookup succeed under either name; if both fail, every member
        /// resolved from this type stays null.
        /// </summary>
        private static readonly Type physType = AccessTools.TypeByName("UnityEngine.Physics, UnityEngine.PhysicsModule") ?? AccessTools.TypeByName("UnityEngine.Physics");
        private static readonly MethodInfo syncTransformsMethod = physType?.GetMethod("SyncTransforms", BindingFlags.Public | BindingFlags.Static);

        private static readonly Type rbType = AccessTools.TypeByName("UnityEngine.Rigidbody, UnityEngine.PhysicsModule") ?? AccessTools.TypeByName("UnityEngine.Rigidbody");
        private static readonly Type colType = AccessTools.TypeByName("UnityEngine.Collider, UnityEngine.PhysicsModule") ?? AccessTools.TypeByName("UnityEngine.Collider");
        
        private static readonly PropertyInfo isKinematicProp = rbType?.GetProperty("isKinematic", BindingFlags.Public | BindingFlags.Instance);
        private static readonly PropertyInfo constraintsProp = rbType?.GetProperty("constraints", BindingFlags.Public | BindingFlags.Instance);
        private static readonly PropertyInfo rbPosProp = rbType?.GetProperty("position", BindingFlags.Public | BindingFlags.Instance);
        private static readonly PropertyInfo velocityProp = rbType?.GetProperty("velocity", BindingFlags.Public | BindingFlags.Instance);
        private static readonly PropertyInfo angularVelocityProp = rbType?.GetProperty("angularVelocity", BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// The exact parameter types select the single-argument overloads, and the result is null
        /// if no such overload exists.
        /// </summary>
        private static readonly MethodInfo movePosMethod = rbType?.GetMethod("MovePosition", new Type[] { typeof(Vector3) });
        private static readonly MethodInfo moveRotMethod = rbType?.GetMethod("MoveRotation", new Type[] { typeof(Quaternion) });
        private static readonly MethodInfo wakeUpMethod = rbType?.GetMethod("WakeUp", Type.EmptyTypes);
        private static readonly PropertyInfo colEnabledProp = colType?.GetProperty("enabled", BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Both public and non-public flags are used, so the members are found whatever their
        /// access level.
        /// </summary>
        private static readonly MethodInfo touchGroundMethod = typeof(DataHandler).GetMethod("TouchGround", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// Dead may be a field or a property, so both are fetched, and IsDataHandlerDead tries the
        /// field first.
        /// </summary>
        private static readonly FieldInfo dhDeadField = typeof(DataHandler).GetField("Dead", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        private static readonly PropertyInfo dhDeadProp = typeof(DataHandler).GetProperty("Dead", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        private static readonly Type cjType = AccessTools.TypeByName("UnityEngine.ConfigurableJoint, UnityEngine.PhysicsModule") ?? AccessTools.TypeByName("UnityEngine.ConfigurableJoint");
        private static readonly PropertyInfo connectedBodyProp = cjType?.GetProperty("connectedBody", BindingFlags.Public | BindingFlags.Instance);

        private static readonly MethodInfo ignoreColMethod = physType?.GetMethod("IgnoreCollision", new Type[] { colType, colType, typeof(bool) });

        public static bool IsDataHandlerDead(DataHandler dh)
        {
            // A null handler, a Dead member that is not bool, or any reflection error all read as
            // alive (false).
            if (dh == null) return false;
            try
            {
                if (dhDeadField != null && dhDeadField.FieldType == typeof(bool))
                    return (bool)dhDeadField.GetValue(dh);
                if (dhDeadProp != null && dhDeadProp.PropertyType == typeof(bool))
                    return (bool)dhDeadProp.GetValue(dh, null);
            }
            catch
            {
            }
            return false;
        }

        public static void CallTouchGround(DataHandler dh, Vector3 pos, Vector3 normal)
        {
            if (dh != null && touchGroundMethod != null)
            {
                // The third argument is passed as null for a three-parameter TouchGround. There is
                // no try/catch here, so an exception from the call reaches the caller.
                touchGroundMethod.Invoke(dh, new object[] { pos, normal, null });
            }
        }

        public static Component GetRigidbody(Transform tf)
        {
            if (tf == null || rbType == null) return null;
            // Only the component on this exact transform is returned, not one on a child.
            return tf.GetComponent(rbType);
        }

        public static Component[] GetAllRigidbodies(GameObject root)
        {
            // An empty array is returned instead of null, so callers can loop without a check;
            // inactive children are included.
            if (root == null || rbType == null) return new Component[0];
            return root.GetComponentsInChildren(rbType, true);
        }

        public static void DestroyExternalJoints(GameObject root)
        {
            if (root == null || cjType == null) return;
            try
            {
                // Only ConfigurableJoints whose connected body sits under a different top-level
                // root are removed, so joints inside the same hierarchy and joints with no
                // connected body are kept.
                Transform ownerTree = root.transform.root;
                Component[] joints = root.GetComponentsInChildren(cjType, true);
                for (int i = 0; i < joints.Length; i++)
                {
                    Component joint = joints[i];
                    if (joint == null) continue;

                    object connBody = connectedBodyProp?.GetValue(joint, null);
                    // The Unity null check on connComp also rejects destroyed components that are
                    // still referenced.
                    if (connBody is Component connComp && connComp != null)
                    {
                        Transform connTree = connComp.transform.root;
                        if (connTree != ownerTree)
                        {
                            // Unity's Destroy is deferred to the end of the frame, so the joint
                            // still exists for the rest of this one.
                            UnityEngine.Object.Destroy(joint);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public static Vector3 GetVelocity(Component rb)
        {
            // A missing body or property gives Vector3.zero, so a missing body looks the same as
            // one at rest.
            if (rb != null && velocityProp != null)
            {
                object v = velocityProp.GetValue(rb, null);
                if (v is Vector3 vel) return vel;
            }
            return Vector3.zero;
        }

        public static void SetVelocity(Component rb, Vector3 vel)
        {
            if (rb != null && velocityProp != null)
            {
                velocityProp.SetValue(rb, vel, null);
            }
        }

        public static void SetAngularVelocity(Component rb, Vector3 angVel)
        {
            if (rb != null && angularVelocityProp != null)
            {
                angularVelocityProp.SetValue(rb, angVel, null);
            }
        }

        public static void SetAllRigidbodiesKinematic(GameObject root, bool kinematic)
        {
            if (root == null || rbType == null || isKinematicProp == null) return;
            Component[] comps = root.GetComponentsInChildren(rbType, true);
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i] != null) isKinematicProp.SetValue(comps[i], kinematic, null);
            }
        }

        public static void ClearAllRigidbodyConstraints(GameObject root)
        {
            if (root == null || rbType == null || constraintsProp == null) return;
            Component[] comps = root.GetComponentsInChildren(rbType, true);
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i] != null)
                {
                    constraintsProp.SetValue(comps[i], 0, null);  // RigidbodyConstraints.None
                    // Waking the body makes it respond right away to its freed axes instead of
                    // staying asleep.
                    if (wakeUpMethod != null) wakeUpMethod.Invoke(comps[i], null);
                }
            }
        }

        public static void SetAllCollidersEnabled(GameObject root, bool enabled)
        {
            if (root == null || colType == null || colEnabledProp == null) return;
            // Inactive colliders are included, so they keep the new setting when they are
            // activated.
            Component[] comps = root.GetComponentsInChildren(colType, true);
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i] != null) colEnabledProp.SetValue(comps[i], enabled, null);
            }
        }

        public static void SetKinematic(Component rb, bool kinematic)
        {
            if (rb != null && isKinematicProp != null)
            {
                isKinematicProp.SetValue(rb, kinematic, null);
            }
        }

        public static void MoveBody(Component rb, Vector3 pos, Quaternion rot)
        {
            if (rb == null) return;
            // Position and rotation are applied through MovePosition and MoveRotation, and each is
            // skipped on its own if it was not found.
            if (movePosMethod != null) movePosMethod.Invoke(rb, new object[] { pos });
            if (moveRotMethod != null) moveRotMethod.Invoke(rb, new object[] { rot });
        }

        public static Component AddKinematicRigidbody(GameObject go)
        {
            if (go == null || rbType == null) return null;
            Component body = go.AddComponent(rbType);
            if (body != null)
            {
                if (isKinematicProp != null) isKinematicProp.SetValue(body, true, null);
                // useGravity is looked up on every call rather than cached. The new body is
                // kinematic and ignores gravity, so it moves only when code moves it.
                PropertyInfo gravProp = rbType.GetProperty("useGravity", BindingFlags.Public | BindingFlags.Instance);
                if (gravProp != null) gravProp.SetValue(body, false, null);
            }
            return body;
        }

        public static void TranslateUnitHierarchy(GameObject root, Vector3 delta)
        {
            if (root == null) return;
            // Moving the root carries every child transform along, and the loop then brings each
            // rigidbody into line with its transform.
            root.transform.position += delta;
            
            if (rbType == null) return;
            Component[] comps = root.GetComponentsInChildren(rbType, true);
            for (int i = 0; i < comps.Length; i++)
            {
                Component rb = comps[i];
                if (rb == null) continue;

                if (rbPosProp != null)
                {
                    // Each body's position is set to its moved transform, so physics continues
                    // from the new spot; a delta of (0, 5, 0) moves both the transform and the
                    // body five units up.
                    rbPosProp.SetValue(rb, rb.transform.position, null);
                }

                // If isKinematic cannot be read, the body is treated as dynamic. Dynamic bodies
                // lose all linear and angular speed and are woken, so they carry no momentum from
                // before the move.
                bool kin = isKinematicProp != null && (bool)isKinematicProp.GetValue(rb, null);
                if (!kin)
                {
                    if (velocityProp != null) velocityProp.SetValue(rb, Vector3.zero, null);
                    if (angularVelocityProp != null) angularVelocityProp.SetValue(rb, Vector3.zero, null);
                    if (wakeUpMethod != null) wakeUpMethod.Invoke(rb, null);
                }
            }
        }

        public static void IgnoreHierarchyCollisions(GameObject rootA, GameObject rootB)
        {
            if (rootA == null || rootB == null || colType == null || ignoreColMethod == null) return;
            // An exception at any pair ends the loop early and is swallowed, and the pairs already
            // set stay ignored.
            try
            {
                Component[] colsA = rootA.GetComponentsInChildren(colType, true);
                Component[] colsB = rootB.GetComponentsInChildren(colType, true);
                // Every collider of A is paired with every collider of B, so 20 and 30 colliders
                // make 600 calls.
                for (int i = 0; i < colsA.Length; i++)
                {
                    if (colsA[i] == null) continue;
                    for (int j = 0; j < colsB.Length; j++)
                    {
                        // A collider is never paired with itself, which matters when the two
                        // hierarchies overlap or are the same.
                        if (colsB[j] == null || colsA[i] == colsB[j]) continue;
                        ignoreColMethod.Invoke(null, new object[] { colsA[i], colsB[j], true });
                    }
                }
            }
            catch
            {
            }
        }

        public static void SyncTransforms()
        {
            try
            {
                // Physics.SyncTransforms pushes pending Transform changes to the physics scene, so
                // later queries in the same step see the moved positions.
                if (syncTransformsMethod != null) syncTransformsMethod.Invoke(null, null);
            }
            catch
            {
            }
        }
    }
}
