using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CalviLor
{
    /// <summary>
    /// Added by HoverXRayGlobalManager to a weapon button of the editor's item catalog. While the
    /// button is hovered the weapon is shown in x-ray: a weapon the edited unit already holds is
    /// tinted in place, any other weapon is shown as a tinted copy of its meshes in the unit's
    /// right hand. Leaving restores the held weapon's materials or removes the copy.
    /// </summary>
    public class SQOLWeaponHoverListener : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private CharacterItem weaponItem;
        private Material xrayMaterial;

        private GameObject ghostRoot;
        private readonly Dictionary<Renderer, Material[]> originalMaterials = new Dictionary<Renderer, Material[]>();

        public void Setup(CharacterItem item, Material material)
        {
            weaponItem = item;
            xrayMaterial = material;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            ClearPreview();
            if (!SQOLUnitModeManager.enableWeaponXRay || weaponItem == null || xrayMaterial == null) return;

            UnitEditorManager manager = FindObjectOfType<UnitEditorManager>();
            GameObject unitObj = SQOLUnitModeManager.GetEditorMainUnitObject(manager);
            if (unitObj == null) return;

            Weapon held = FindHeldWeapon(unitObj);
            if (held != null)
            {
                foreach (Renderer r in held.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || originalMaterials.ContainsKey(r)) continue;
                    originalMaterials[r] = r.sharedMaterials;
                    r.sharedMaterials = XRayMaterials(r.sharedMaterials.Length);
                }
                return;
            }

            // Placed in world space at the hand, not parented, so the unit's own hierarchy stays
            // untouched.
            Transform hand = SQOLUnitModeManager.GetBoneTransformOnUnit(unitObj, "WristRight");
            ghostRoot = new GameObject("SQOL_WeaponXRayGhost");
            ghostRoot.transform.position = hand.position;
            ghostRoot.transform.rotation = hand.rotation;
            BuildMeshCopy(weaponItem.transform, ghostRoot.transform);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            ClearPreview();
        }

        private void Update()
        {
            // Turning the toggle off while hovering ends the preview at once.
            if (!SQOLUnitModeManager.enableWeaponXRay && (ghostRoot != null || originalMaterials.Count > 0)) ClearPreview();
        }

        private void OnDisable()
        {
            ClearPreview();
        }

        private void ClearPreview()
        {
            foreach (var kvp in originalMaterials)
            {
                if (kvp.Key != null) kvp.Key.sharedMaterials = kvp.Value;
            }
            originalMaterials.Clear();

            if (ghostRoot != null) Destroy(ghostRoot);
            ghostRoot = null;
        }

        /// <summary>
        /// A held weapon is an instance of the catalog prefab, so it matches by name once Unity's
        /// "(Clone)" suffix is taken off.
        /// </summary>
        private Weapon FindHeldWeapon(GameObject unitObj)
        {
            WeaponHandler handler = unitObj.GetComponentInChildren<WeaponHandler>(true);
            if (handler == null) return null;
            string wanted = weaponItem.name;
            Weapon[] held = { handler.rightWeapon, handler.leftWeapon };
            foreach (Weapon w in held)
            {
                if (w != null && w.gameObject.name.Replace("(Clone)", "").Trim() == wanted) return w;
            }
            return null;
        }

        /// <summary>
        /// Copies only the meshes, so none of the prefab's scripts or physics run in the preview.
        /// Each piece keeps its pose relative to the prefab root and its world scale.
        /// </summary>
        private void BuildMeshCopy(Transform sourceRoot, Transform targetRoot)
        {
            foreach (Renderer r in sourceRoot.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr != null) mesh = smr.sharedMesh;
                else
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mf != null) mesh = mf.sharedMesh;
                }
                if (mesh == null) continue;

                GameObject piece = new GameObject("GhostMesh");
                piece.transform.SetParent(targetRoot, false);
                piece.transform.localPosition = sourceRoot.InverseTransformPoint(r.transform.position);
                piece.transform.localRotation = Quaternion.Inverse(sourceRoot.rotation) * r.transform.rotation;
                piece.transform.localScale = r.transform.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = XRayMaterials(r.sharedMaterials.Length);
            }
        }

        private Material[] XRayMaterials(int count)
        {
            Material[] mats = new Material[Mathf.Max(1, count)];
            for (int i = 0; i < mats.Length; i++) mats[i] = xrayMaterial;
            return mats;
        }
    }
}
