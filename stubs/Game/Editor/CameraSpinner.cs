// Stand-in for TABS' CameraSpinner: the unit editor's camera rig. The mouse wheel zooms (distance,
// with velocity, between minDistance and maxDistance). Zoomed in closer than the starting distance,
// holding the mouse near the top or bottom of the screen moves the view up or down within the
// zoomed-in limits, and the field of view narrows by m_zoomFieldOfViewFactor. Update places the
// rendering camera from these.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Landfall.TABS.UnitEditor
{
    public class CameraSpinner : MonoBehaviour
    {
        public Camera renderingCamera;
        public float m_zoomedInMaxY = 1.2f;
        public float m_zoomedInMinY = -0.6f;
        public float m_zoomFieldOfViewFactor = 15f;

        private float yPos;
        private float distance = StartDistance;
        private float minDistance = 1.5f;
        private float maxDistance = 9f;
        private float distanceVelocity;
        private float upDownVelocity;

        private const float BaseFieldOfView = 45f;
        private const float StartDistance = 5.1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            float dt = Time.deltaTime;
            distanceVelocity -= Input.mouseScrollDelta.y * 2f;
            distance = Mathf.Clamp(distance + distanceVelocity * dt, minDistance, maxDistance);
            distanceVelocity = Mathf.Lerp(distanceVelocity, 0f, Mathf.Clamp01(dt * 8f));

            float zoom = Mathf.InverseLerp(StartDistance, minDistance, distance);
            float mouse = Screen.height > 0 ? Input.mousePosition.y / Screen.height : 0.5f;
            float push = mouse > 0.85f ? 1f : (mouse < 0.15f ? -1f : 0f);
            upDownVelocity = Mathf.Lerp(upDownVelocity, push * 2f * zoom, Mathf.Clamp01(dt * 6f));
            yPos = Mathf.Clamp(yPos + upDownVelocity * dt, m_zoomedInMinY * zoom, m_zoomedInMaxY * zoom);

            if (renderingCamera != null)
            {
                renderingCamera.fieldOfView = BaseFieldOfView - zoom * m_zoomFieldOfViewFactor;
                renderingCamera.transform.localPosition = new Vector3(0f, yPos, -distance);
            }
        }
    }
}
