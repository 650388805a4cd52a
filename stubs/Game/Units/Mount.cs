// Stand-in for TABS' riding parts: MountPos (a seat on a unit, with the settings of the joint that holds the
// rider), Mount (on a rider: which seat it sits on), RiderHolder (on a unit: the riders it carries) and
// Explosion (a seat can protect its rider from listed explosions). Joints are not simulated: a mounted
// rider is kept on its seat every physics step until it dismounts.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public class MountPos : MonoBehaviour
    {
        public enum MountType
        {
            Sitting,
            Standing,
            Hanging
        }

        public MountType mountType;
        public bool LockedLegs = true;
        public bool killRiderIfVehicleDies = true;
        public bool neverLetGo;
        public bool EnableCollision;
        public float jointStrength = 100f;
        public float angularJointStrength = 100f;
        public float angles = 10f;
        public Explosion[] explosionsToProtectAgainst = new Explosion[0];
    }

    public class Mount : MonoBehaviour
    {
        private bool isMounted;
        private MountPos mountPos;

        public bool IsMounted
        {
            get { return isMounted && mountPos != null; }
        }

        internal MountPos Seat
        {
            get { return mountPos; }
        }

        /// <summary>Seats the rider: its hip is moved onto the seat and its legs are locked if the seat says so.</summary>
        internal void MountOn(MountPos seat)
        {
            mountPos = seat;
            isMounted = seat != null;
            Unit rider = GetComponentInParent<Unit>();
            if (rider != null)
            {
                rider.IsRider = isMounted;
            }
            if (isMounted && seat.LockedLegs)
            {
                SetLegs(false);
            }
            FollowSeat();
        }

        public void Dismount()
        {
            if (!isMounted)
            {
                return;
            }
            isMounted = false;
            mountPos = null;
            Unit rider = GetComponentInParent<Unit>();
            if (rider != null)
            {
                rider.IsRider = false;
            }
            SetLegs(true);
        }

        private void FixedUpdate()
        {
            if (isMounted && mountPos == null)
            {
                // The seat is gone (its unit was removed): the rider falls off.
                Dismount();
                return;
            }
            FollowSeat();
        }

        private void FollowSeat()
        {
            if (!IsMounted)
            {
                return;
            }
            DataHandler data = GetComponentInChildren<DataHandler>(true);
            Transform hip = data != null && data.hip != null ? data.hip : transform;
            Vector3 delta = mountPos.transform.position - hip.position;
            if (delta.sqrMagnitude > 0.000001f)
            {
                transform.position += delta;
            }
        }

        private void SetLegs(bool on)
        {
            foreach (StepHandler step in GetComponentsInChildren<StepHandler>(true))
            {
                step.enabled = on;
            }
            foreach (Balance balance in GetComponentsInChildren<Balance>(true))
            {
                balance.enabled = on;
            }
        }
    }

    public class RiderHolder : MonoBehaviour
    {
        public List<GameObject> riders;
    }

    public class Explosion : MonoBehaviour
    {
    }
}
