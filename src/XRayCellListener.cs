using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CalviLor
{
    /// <summary>
    /// Added by HoverXRayGlobalManager to each equipped-item cell of the editor. Hovering the cell
    /// shows its prop in x-ray, leaving puts the prop's own materials back, and a right click marks
    /// or unmarks the prop in the active marking mode, as a right click on a prop-list row does.
    /// </summary>
    public class XRayCellListener : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        private UnitEditorEquipedClothingCell cell;
        private bool isHovered = false;

        public void Setup(UnitEditorEquipedClothingCell targetCell)
        {
            cell = targetCell;
        }

        private UnitEditorEquipedClothingCell GetCell()
        {
            if (cell == null) cell = GetComponent<UnitEditorEquipedClothingCell>();
            return cell;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (HoverXRayGlobalManager.Instance == null || GetCell() == null) return;
            isHovered = true;
            // The manager checks the x-ray toggle and the equip filter itself.
            if (Main.isHoverXRayEnabled) HoverXRayGlobalManager.Instance.HighlightPropFromCell(cell);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            LeaveCell();
        }

        /// <summary>
        /// Group, delete and copy modes are exclusive in that order, as in the prop list. Outside
        /// the marking modes a click is left to the game's own cell.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null || eventData.button != PointerEventData.InputButton.Right) return;
            if (HoverXRayGlobalManager.Instance == null || GetCell() == null) return;

            if (Main.isGroupModeEnabled)
            {
                // The group toggle also opens the transform panel when it marks.
                HoverXRayGlobalManager.Instance.ToggleMarkForGroup(cell);
            }
            else if (Main.isDeleteModeEnabled)
            {
                HoverXRayGlobalManager.Instance.ToggleMarkForDeletion(cell);
            }
            else if (Main.isMassCopyModeEnabled)
            {
                HoverXRayGlobalManager.Instance.ToggleMarkForCopy(cell);
            }
        }

        /// <summary>
        /// A cell hidden or removed while hovered gets no exit event, so it leaves here too.
        /// </summary>
        private void OnDisable()
        {
            LeaveCell();
        }

        private void LeaveCell()
        {
            if (!isHovered) return;
            isHovered = false;
            if (HoverXRayGlobalManager.Instance != null) HoverXRayGlobalManager.Instance.ClearHighlight();
        }
    }
}
