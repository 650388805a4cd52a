// Stand-in for TABS' UnitEditorEquipedClothingCell: one equipped item in the equipped-items panel.
// The plug-in reads its private fields "wrapper" (the item) and "icon" (the icon Image); hovering
// it outlines the item on the unit.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorEquipedClothingCell : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private UnitEditorManager.EquipedClothingWrapper wrapper;
        [SerializeField] private Image icon;
        [SerializeField] private UnitEditorHighlightingManager highlighter;

        internal void Setup(UnitEditorManager.EquipedClothingWrapper wrapper, Image icon, UnitEditorHighlightingManager highlighter)
        {
            this.wrapper = wrapper;
            this.icon = icon;
            this.highlighter = highlighter;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            highlighter.Highlight(wrapper);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            highlighter.Unhighlight(wrapper);
        }
    }
}
