// Stand-in for TABS' WeaponHandler (the weapons a unit holds and the event raised when it attacks; the
// stand-in's units never attack, so nothing raises it) and Weapon (the component that makes an item a weapon).
using System;
using UnityEngine;

namespace Landfall.TABS
{
    public class WeaponHandler : MonoBehaviour
    {
        public enum ForceWeapon
        {
        }

        public Weapon rightWeapon;
        public Weapon leftWeapon;

        /// <summary>Raised when the unit starts an attack: attacker, hit point, hit body, push direction, weapon used.</summary>
        public event Action<Unit, Vector3, Rigidbody, Vector3, ForceWeapon> AttackStarted;
    }

    public class Weapon : MonoBehaviour
    {
    }
}
