using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Records a transform's original parent, localPosition and localRotation once, before it is moved.
    /// </summary>
    public class SQOLOriginalMountPose : MonoBehaviour
    {
        public Transform origParent;
        public Vector3 origLocalPos;
        public Quaternion origLocalRot;
        public bool captured = false;

        public void Capture(Transform tf)
        {
            // Only the first capture with a non-null transform is kept. Later calls are ignored,
            // so the stored pose stays the one recorded before any move.
            if (captured || tf == null) return;
            captured = true;
            origParent = tf.parent;
            origLocalPos = tf.localPosition;
            origLocalRot = tf.localRotation;
        }
    }
}
