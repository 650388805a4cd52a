// Stand-in for TABS' Unit (the component on a spawned unit's root), HoldingHandler (how the hands hold
// the weapons) and SpawnFreezeBody (keeps a placed unit's body still until the battle starts).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Landfall.TABS
{
    public class Unit : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        public GameObject[] spawnedObjects;
        public DataHandler data;
        public HoldingHandler holdingHandler;
        public bool IsRider;
        public bool CampaignUnit;

        private Team team;
        private float massMultiplier = 1f;

        public Team Team
        {
            get { return team; }
        }

        /// <summary>Called by UnitBlueprint.Spawn once the unit's body, props and weapons are in place.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeUnit(Team team)
        {
            this.team = team;
            if (data != null)
            {
                data.team = team;
                data.health = 100f;
                data.Dead = false;
                data.lastPos = data.torso != null ? data.torso.position : transform.position;
            }
        }

        /// <summary>Scales the weight of every body part (riders are made lighter while mounted).</summary>
        public void SetMassMultiplier(float multiplier)
        {
            massMultiplier = multiplier;
        }

        /// <summary>Holds every body part still (kinematic) until UnfreezeBody.</summary>
        public void FreezeBody()
        {
            SpawnFreezeBody freeze = GetComponent<SpawnFreezeBody>();
            if (freeze == null)
            {
                freeze = gameObject.AddComponent<SpawnFreezeBody>();
            }
            freeze.Freeze();
        }

        public void UnfreezeBody()
        {
            foreach (SpawnFreezeBody freeze in GetComponentsInChildren<SpawnFreezeBody>(true))
            {
                freeze.Release();
                Destroy(freeze);
            }
        }

        /// <summary>
        /// The unit died: riders on its seats die with it when the seat says so, otherwise they are let
        /// go unless the seat never lets go.
        /// </summary>
        internal void OnDied()
        {
            if (spawnedObjects == null)
            {
                return;
            }
            foreach (GameObject spawned in spawnedObjects)
            {
                Mount mount = spawned != null ? spawned.GetComponentInChildren<Mount>(true) : null;
                if (mount == null || !mount.IsMounted || mount.Seat == null || mount.Seat.GetComponentInParent<Unit>() != this)
                {
                    continue;
                }
                MountPos seat = mount.Seat;
                if (seat.killRiderIfVehicleDies)
                {
                    DataHandler riderData = spawned.GetComponentInChildren<DataHandler>(true);
                    if (riderData != null && riderData.healthHandler != null)
                    {
                        riderData.healthHandler.Die(this);
                    }
                }
                else if (!seat.neverLetGo)
                {
                    mount.Dismount();
                }
            }
        }
    }

    public class HoldingHandler : MonoBehaviour
    {
        public enum HandActivity
        {
            NotHolding,
            HandHold
        }

        public HandActivity rightHandActivity;
        public HandActivity leftHandActivity;
    }

    public class SpawnFreezeBody : MonoBehaviour
    {
        private readonly List<Rigidbody> frozen = new List<Rigidbody>();

        internal void Freeze()
        {
            foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>(true))
            {
                if (!rb.isKinematic)
                {
                    rb.isKinematic = true;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    frozen.Add(rb);
                }
            }
        }

        internal void Release()
        {
            foreach (Rigidbody rb in frozen)
            {
                if (rb != null)
                {
                    rb.isKinematic = false;
                }
            }
            frozen.Clear();
        }
    }
}
