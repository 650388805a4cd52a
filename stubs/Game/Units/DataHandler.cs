// Stand-in for TABS' DataHandler and its helpers (HealthHandler, the unit's input, the body-part marker
// components Head/Torso/Hip/ArmLeft/ArmRight/LegLeft/LegRight): the unit's live data - its bones, main
// rigidbody, team, health, target, fall and move timers. Physics and AI are not simulated, so target and
// input stay as set; the timers count down and death is real (health 0, Dead set, the body goes limp).
using UnityEngine;

namespace Landfall.TABS
{
    public class DataHandler : MonoBehaviour
    {
        public Team team;

        public Transform hip;
        public Transform torso;
        public Transform head;
        public Transform leftArm;
        public Transform rightArm;
        public Transform leftHand;
        public Transform rightHand;
        public Transform legLeft;
        public Transform legRight;
        public Transform footLeft;
        public Transform footRight;
        public Transform characterForwardObject;
        public Rigidbody mainRig;

        public float health = 100f;
        public bool Dead;
        public HealthHandler healthHandler;
        public UnitInput input;

        public DataHandler targetData;
        public Rigidbody targetMainRig;
        public bool inRange;
        public Unit unitToInheritDirectionFrom;

        public Vector3 lastPos;
        public Vector3 currentVelocity;
        public bool isGrounded = true;
        public bool takeFallDamage = true;
        public float immunityForSeconds;
        public float cantFallForSeconds;
        public float dontMoveFor;

        private void Update()
        {
            immunityForSeconds = Mathf.Max(0f, immunityForSeconds - Time.deltaTime);
            cantFallForSeconds = Mathf.Max(0f, cantFallForSeconds - Time.deltaTime);
            dontMoveFor = Mathf.Max(0f, dontMoveFor - Time.deltaTime);
        }

        /// <summary>A body part touched the ground: the unit counts as grounded again.</summary>
        public void TouchGround(Vector3 position, Vector3 normal, Rigidbody rig)
        {
            isGrounded = true;
            if (torso != null)
            {
                lastPos = torso.position;
            }
        }
    }

    /// <summary>Kills the unit.</summary>
    public class HealthHandler : MonoBehaviour
    {
        public void Die(Unit damager)
        {
            DataHandler data = GetComponentInParent<DataHandler>();
            if (data == null || data.Dead)
            {
                return;
            }
            data.health = 0f;
            data.Dead = true;
            // A dead unit stops moving and balancing; its body is left to fall.
            Unit unit = data.GetComponentInParent<Unit>();
            GameObject body = unit != null ? unit.gameObject : data.gameObject;
            foreach (MovementHandler m in body.GetComponentsInChildren<MovementHandler>(true))
            {
                m.enabled = false;
            }
            foreach (Balance b in body.GetComponentsInChildren<Balance>(true))
            {
                b.enabled = false;
            }
            foreach (StepHandler s in body.GetComponentsInChildren<StepHandler>(true))
            {
                s.enabled = false;
            }
            if (unit != null)
            {
                unit.OnDied();
            }
        }
    }

    /// <summary>The direction the unit's AI wants to go and whether it may turn.</summary>
    public class UnitInput : MonoBehaviour
    {
        public Vector3 inputDirection;
        public bool AllowRotationChange = true;
    }

    public class Head : MonoBehaviour
    {
    }

    public class Torso : MonoBehaviour
    {
    }

    public class Hip : MonoBehaviour
    {
    }

    public class ArmLeft : MonoBehaviour
    {
    }

    public class ArmRight : MonoBehaviour
    {
    }

    public class LegLeft : MonoBehaviour
    {
    }

    public class LegRight : MonoBehaviour
    {
    }
}
