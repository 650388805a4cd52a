// Stand-in for TABS' UnitEditorEquipedClothingGrid: the list of equipped items, one cell per item
// (background Image, icon, name, Button), followed by the "ADD ITEM" button.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorEquipedClothingGrid : MonoBehaviour
    {
        private const float CellHeight = 40f;

        [SerializeField] private RectTransform cellContainer;
        [SerializeField] private RectTransform addButton;
        [SerializeField] private UnitEditorUIManager ui;
        [SerializeField] private UnitEditorHighlightingManager highlighter;

        private readonly List<GameObject> cells = new List<GameObject>();

        internal void Setup(RectTransform cellContainer, RectTransform addButton, UnitEditorUIManager ui, UnitEditorHighlightingManager highlighter)
        {
            this.cellContainer = cellContainer;
            this.addButton = addButton;
            this.ui = ui;
            this.highlighter = highlighter;
        }

        public void Populate(List<UnitEditorManager.EquipedClothingWrapper> wrappers)
        {
            foreach (GameObject old in cells)
            {
                if (old != null)
                {
                    old.SetActive(false);
                    Destroy(old);
                }
            }
            cells.Clear();
            for (int i = 0; i < wrappers.Count; i++)
            {
                UnitEditorManager.EquipedClothingWrapper wrapper = wrappers[i];
                RectTransform cell = EditorUI.Rect("Cell " + (i + 1), cellContainer, new Vector2(0f, -i * CellHeight), new Vector2(260f, CellHeight - 4f));
                cell.gameObject.AddComponent<Image>();
                Button button = cell.gameObject.AddComponent<Button>();
                Image icon = EditorUI.Rect("Icon", cell, Vector2.zero, new Vector2(CellHeight - 4f, CellHeight - 4f)).gameObject.AddComponent<Image>();
                icon.sprite = wrapper.prop != null && wrapper.prop.Entity != null ? wrapper.prop.Entity.SpriteIcon : null;
                EditorUI.Text("Label", cell, new Vector2(CellHeight, 0f), wrapper.prop != null ? wrapper.prop.name : "");
                UnitEditorEquipedClothingCell cellComponent = cell.gameObject.AddComponent<UnitEditorEquipedClothingCell>();
                cellComponent.Setup(wrapper, icon, highlighter);
                button.onClick.AddListener(() =>
                {
                    ui.SetupEquipedClothing(wrapper);
                    ui.NavigateToPage("EQUIPEDCLOTHING");
                });
                cells.Add(cell.gameObject);
            }
            addButton.anchoredPosition = new Vector2(0f, -wrappers.Count * CellHeight);
        }
    }
}
