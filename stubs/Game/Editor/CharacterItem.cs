// Stand-in for TABS' CharacterItem: a piece of equipment (clothing prop or weapon). The content
// database keeps one prefab per item; a spawned copy hangs on a bone of a unit. Paired items
// (gloves, boots) also put a mirrored twin on the other side, which the equip type can hide.
using System;
using UnityEngine;

namespace Landfall.TABS
{
    public class CharacterItem : MonoBehaviour
    {
        private static readonly Color[] palette =
        {
            new Color(0.85f, 0.85f, 0.85f), new Color(0.2f, 0.2f, 0.2f), new Color(0.55f, 0.35f, 0.2f), new Color(0.8f, 0.65f, 0.2f),
            new Color(0.25f, 0.55f, 0.25f), new Color(0.6f, 0.6f, 0.65f), new Color(0.5f, 0.2f, 0.6f), new Color(0.9f, 0.5f, 0.1f)
        };

        public DatabaseEntity Entity;

        [SerializeField] private string attachBone = "Head";
        [SerializeField] private bool pairedLeftRight;
        [SerializeField] private int[] defaultColors = new int[0];
        [SerializeField] private bool[] defaultTeamColors = new bool[0];

        private GameObject mirroredObject;

        /// <summary>On a spawned copy: the data it was dressed from.</summary>
        public PropItemData PropData { get; private set; }

        internal void Setup(DatabaseEntity entity, string bone, bool paired, int[] colors, bool[] teamColors)
        {
            Entity = entity;
            attachBone = bone;
            pairedLeftRight = paired;
            defaultColors = colors;
            defaultTeamColors = teamColors;
        }

        /// <summary>Data for a freshly equipped copy: default slot, no offset, the item's colours.</summary>
        internal PropItemData DefaultPropData()
        {
            return new PropItemData { m_colors = (int[])defaultColors.Clone(), m_isTeamColor = (bool[])defaultTeamColors.Clone() };
        }

        public void SetEquipType(UnitRig.EquipType type)
        {
            if (!pairedLeftRight)
            {
                return;
            }
            // Primary wears both sides, Secondary only the left twin, Utility only the right item.
            SetMeshesActive(gameObject, type != UnitRig.EquipType.Secondary);
            if (mirroredObject != null)
            {
                mirroredObject.SetActive(type != UnitRig.EquipType.Utility);
            }
        }

        /// <summary>Shows or hides the item's meshes (and, with includeMirror, its mirrored twin).</summary>
        public void SetVisibility(bool visible, bool includeMirror)
        {
            SetMeshesActive(gameObject, visible);
            if (includeMirror && mirroredObject != null)
            {
                mirroredObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Spawns a copy of this prefab on the matching bone of a unit (the mirrored bone for the
        /// left hand) and dresses it from the data: offset, scale, colours, equip type.
        /// </summary>
        internal CharacterItem SpawnOn(GameObject unitRoot, PropItemData data, Team team, bool leftHand = false)
        {
            if (data == null)
            {
                data = DefaultPropData();
            }
            string boneName = leftHand ? MirrorName(attachBone) : attachBone;
            CharacterItem spawned = Instantiate(this, FindBone(unitRoot, boneName), false);
            Transform t = spawned.transform;
            t.localPosition = data.m_positionOffset;
            t.localRotation = Quaternion.identity;
            t.localScale = data.m_scale;
            spawned.PropData = data;
            spawned.ApplyColors(spawned.gameObject, data, team);
            if (pairedLeftRight)
            {
                MeshFilter mesh = spawned.GetComponentInChildren<MeshFilter>(true);
                if (mesh != null)
                {
                    GameObject twin = Instantiate(mesh.gameObject, FindBone(unitRoot, MirrorName(boneName)), false);
                    twin.name = name + " (Mirror)";
                    twin.transform.localPosition = data.m_positionOffset;
                    twin.transform.localRotation = Quaternion.identity;
                    twin.transform.localScale = new Vector3(-data.m_scale.x, data.m_scale.y, data.m_scale.z);
                    spawned.ApplyColors(twin, data, team);
                    spawned.mirroredObject = twin;
                }
            }
            spawned.SetEquipType(data.m_equip);
            return spawned;
        }

        /// <summary>Destroys a spawned copy together with its mirrored twin.</summary>
        internal void Despawn()
        {
            if (mirroredObject != null)
            {
                Destroy(mirroredObject);
            }
            Destroy(gameObject);
        }

        private void ApplyColors(GameObject target, PropItemData data, Team team)
        {
            Color teamColor = team == Team.Red ? new Color(0.8f, 0.15f, 0.15f) : new Color(0.15f, 0.3f, 0.85f);
            foreach (Renderer r in target.GetComponentsInChildren<Renderer>(true))
            {
                Material[] source = r.sharedMaterials;
                Material[] mats = new Material[source.Length];
                for (int i = 0; i < source.Length; i++)
                {
                    mats[i] = new Material(source[i].shader) { name = source[i].name, color = source[i].color };
                    if (data.m_isTeamColor != null && i < data.m_isTeamColor.Length && data.m_isTeamColor[i])
                    {
                        mats[i].color = teamColor;
                    }
                    else if (data.m_colors != null && i < data.m_colors.Length)
                    {
                        mats[i].color = palette[Mathf.Clamp(data.m_colors[i], 0, palette.Length - 1)];
                    }
                }
                r.sharedMaterials = mats;
            }
        }

        private static void SetMeshesActive(GameObject root, bool active)
        {
            foreach (MeshFilter mesh in root.GetComponentsInChildren<MeshFilter>(true))
            {
                mesh.gameObject.SetActive(active);
            }
        }

        private static string MirrorName(string bone)
        {
            if (bone.EndsWith("Left", StringComparison.Ordinal))
            {
                return bone.Substring(0, bone.Length - 4) + "Right";
            }
            if (bone.EndsWith("Right", StringComparison.Ordinal))
            {
                return bone.Substring(0, bone.Length - 5) + "Left";
            }
            return bone;
        }

        /// <summary>The unit's bone of that name (Head, Torso, HandRight, ...), else the unit's root.</summary>
        internal static Transform FindBone(GameObject unitRoot, string boneName)
        {
            foreach (Transform t in unitRoot.GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(t.name, boneName, StringComparison.OrdinalIgnoreCase))
                {
                    return t;
                }
            }
            return unitRoot.transform;
        }
    }
}
