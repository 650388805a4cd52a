// Stand-in for TABS' UnitRig (the component on the rig object that holds a unit's bones; its EquipType
// says how a clothing prop is worn) and, stand-in only, UnitBaseBuilder: it builds a unit base prefab the
// way the game's prefabs are laid out, for the content database to hold.
using UnityEngine;

namespace Landfall.TABS
{
    public class UnitRig : MonoBehaviour
    {
        public enum EquipType
        {
            Primary,
            Secondary,
            Utility,
            Left,
            Right,
            MeatEquip_Left,
            MeatEquip_Right
        }
    }

    /// <summary>
    /// Builds an (inactive) unit base prefab: a root with Unit, DataHandler, HealthHandler, UnitInput,
    /// WeaponHandler, HoldingHandler and MovementHandler, and a "Rig" child (UnitRig, Balance, StepHandler)
    /// with the bones Hip > Torso > Head, ArmLeft > HandLeft, ArmRight > HandRight, and Hip > LegLeft >
    /// FootLeft, LegRight > FootRight. Every bone has a Rigidbody, a Collider and a renderer; the main
    /// bones carry their marker component. Seats (MountPos) sit on the torso, one behind the other.
    /// </summary>
    internal static class UnitBaseBuilder
    {
        internal static GameObject Build(string name, int seats = 0, float size = 1f)
        {
            GameObject root = new GameObject(name);
            root.SetActive(false);
            Unit unit = root.AddComponent<Unit>();
            DataHandler data = root.AddComponent<DataHandler>();
            data.healthHandler = root.AddComponent<HealthHandler>();
            data.input = root.AddComponent<UnitInput>();
            root.AddComponent<WeaponHandler>();
            unit.holdingHandler = root.AddComponent<HoldingHandler>();
            root.AddComponent<MovementHandler>();
            unit.data = data;

            GameObject rig = new GameObject("Rig");
            rig.transform.SetParent(root.transform, false);
            rig.transform.localScale = Vector3.one * size;
            rig.AddComponent<UnitRig>();
            rig.AddComponent<Balance>();
            rig.AddComponent<StepHandler>();
            data.characterForwardObject = rig.transform;

            Material body = new Material(Shader.Find("Standard"));
            body.name = name + " Body";
            body.color = new Color(0.8f, 0.7f, 0.55f);
            Mesh mesh = new Mesh();
            mesh.name = "Cube";

            data.hip = Bone<Hip>("Hip", rig.transform, new Vector3(0f, 1f, 0f), body, mesh);
            data.torso = Bone<Torso>("Torso", data.hip, new Vector3(0f, 0.45f, 0f), body, mesh);
            data.head = Bone<Head>("Head", data.torso, new Vector3(0f, 0.45f, 0f), body, mesh);
            data.leftArm = Bone<ArmLeft>("ArmLeft", data.torso, new Vector3(-0.3f, 0.3f, 0f), body, mesh);
            data.leftHand = Bone<Rigidbody>("HandLeft", data.leftArm, new Vector3(0f, -0.5f, 0.1f), body, mesh);
            data.rightArm = Bone<ArmRight>("ArmRight", data.torso, new Vector3(0.3f, 0.3f, 0f), body, mesh);
            data.rightHand = Bone<Rigidbody>("HandRight", data.rightArm, new Vector3(0f, -0.5f, 0.1f), body, mesh);
            data.legLeft = Bone<LegLeft>("LegLeft", data.hip, new Vector3(-0.15f, -0.1f, 0f), body, mesh);
            data.footLeft = Bone<Rigidbody>("FootLeft", data.legLeft, new Vector3(0f, -0.85f, 0.05f), body, mesh);
            data.legRight = Bone<LegRight>("LegRight", data.hip, new Vector3(0.15f, -0.1f, 0f), body, mesh);
            data.footRight = Bone<Rigidbody>("FootRight", data.legRight, new Vector3(0f, -0.85f, 0.05f), body, mesh);
            data.mainRig = data.hip.GetComponent<Rigidbody>();

            for (int i = 0; i < seats; i++)
            {
                GameObject seat = new GameObject(i == 0 ? "MountPos" : "MountPos (" + i + ")");
                seat.transform.SetParent(data.torso, false);
                seat.transform.localPosition = new Vector3(0f, 0.35f, -0.45f * i);
                seat.AddComponent<MountPos>();
            }
            return root;
        }

        private static Transform Bone<T>(string name, Transform parent, Vector3 localPosition, Material material, Mesh mesh) where T : Component
        {
            GameObject bone = new GameObject(name);
            bone.transform.SetParent(parent, false);
            bone.transform.localPosition = localPosition;
            bone.AddComponent<Rigidbody>();
            if (typeof(T) != typeof(Rigidbody))
            {
                bone.AddComponent<T>();
            }
            bone.AddComponent<Collider>();
            bone.AddComponent<MeshFilter>().sharedMesh = mesh;
            bone.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            return bone.transform;
        }
    }
}
