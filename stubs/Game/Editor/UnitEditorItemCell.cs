// Stand-in for TABS' UnitEditorItemCell: one catalog item in the unit editor's item grid; it sits on
// the cell's Button and keeps the item it equips.
using UnityEngine;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorItemCell : MonoBehaviour
    {
        [SerializeField] private CharacterItem item;

        internal void Setup(CharacterItem item)
        {
            this.item = item;
        }
    }
}
