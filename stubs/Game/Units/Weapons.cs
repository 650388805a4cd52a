// Stand-in for TABS' WeaponHandler (the weapons a unit holds and the event raised when it attacks) and
// Weapon (the component that makes an item a weapon).
using System;
using UnityEngine;

namespace Landfall.TABS
{
    public class WeaponHandler : MonoBehaviour
    {
        public enum ForceWeapon
        {
            None,
            Right,
            Left,
            Both
        }

        public Weapon rightWeapon;
        public Weapon leftWeapon;

        /// <summary>Raised when the unit starts an attack: attacker, hit point, hit body, push direction, weapon used.</summary>
        public event Action<Unit, Vector3, Rigidbody, Vector3, ForceWeapon> AttackStarted;

        /// <summary>Starts an attack with the held weapons on a target body (the AI's swing; nothing is simulated beyond the event).</summary>
        public void Attack(Rigidbody target, Vector3 forceDirection, ForceWeapon forceWeapon)
        {
            Unit unit = GetComponentInParent<Unit>();
            Vector3 position = target != null ? target.position : transform.position;
            if (AttackStarted != null)
            {
                AttackStarted(unit, position, target, forceDirection, forceWeapon);
            }
        }
    }

    public class Weapon : MonoBehaviour
    {
    }
}
