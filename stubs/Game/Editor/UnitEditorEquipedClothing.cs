// Stand-in for TABS' UnitEditorEquipedClothing: the equipped-items panel of the unit editor. It is
// up while the editor is open and holds the selected equipped item (private field "wrapper", which
// the plug-in reads); its item page shows that item with a REMOVE button.
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorEquipedClothing : MonoBehaviour
    {
        private UnitEditorManager.EquipedClothingWrapper wrapper;

        [SerializeField] private UnitEditorManager editor;
        [SerializeField] private UnitEditorEquipedClothingGrid grid;
        [SerializeField] private Text selectedItemText;

        internal UnitEditorEquipedClothingGrid Grid => grid;

        internal void Setup(UnitEditorManager editor, UnitEditorEquipedClothingGrid grid, Text selectedItemText)
        {
            this.editor = editor;
            this.grid = grid;
            this.selectedItemText = selectedItemText;
        }

        internal void Setup(UnitEditorManager.EquipedClothingWrapper selected)
        {
            wrapper = selected;
            selectedItemText.text = selected != null && selected.prop != null ? selected.prop.name : "";
        }

        internal void OnPropRemoved(UnitEditorManager.EquipedClothingWrapper removed)
        {
            if (wrapper == removed)
            {
                Setup(null);
            }
        }

        /// <summary>The item page's REMOVE button.</summary>
        internal void RemoveSelected()
        {
            if (wrapper != null)
            {
                editor.RemoveProp(wrapper);
            }
        }
    }
}
