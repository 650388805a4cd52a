// Stand-in for TABS' UnitEditorContentGrid: the unit editor's item catalog, a ScrollRect whose
// content ("contentContainer") holds one UnitEditorItemCell button per item, two to a row.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorContentGrid : MonoBehaviour
    {
        private const int Columns = 2;
        private static readonly Vector2 CellSize = new Vector2(170f, 150f);

        [SerializeField] private RectTransform contentContainer;
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private UnitEditorManager editor;

        internal void Setup(RectTransform contentContainer, ScrollRect scrollRect, UnitEditorManager editor)
        {
            this.contentContainer = contentContainer;
            this.scrollRect = scrollRect;
            this.editor = editor;
        }

        /// <summary>Replaces the cells with one per item and scrolls back to the top.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateCells(List<CharacterItem> items)
        {
            for (int i = contentContainer.childCount - 1; i >= 0; i--)
            {
                GameObject old = contentContainer.GetChild(i).gameObject;
                old.SetActive(false);
                old.transform.SetParent(null, false);
                Destroy(old);
            }
            for (int i = 0; i < items.Count; i++)
            {
                CharacterItem item = items[i];
                RectTransform cell = EditorUI.Rect(item.name, contentContainer, new Vector2(i % Columns * CellSize.x, -(i / Columns) * CellSize.y), CellSize - new Vector2(6f, 6f));
                cell.gameObject.AddComponent<Image>();
                Button button = cell.gameObject.AddComponent<Button>();
                EditorUI.Text("Label", cell, Vector2.zero, item.name);
                cell.gameObject.AddComponent<UnitEditorItemCell>().Setup(item);
                button.onClick.AddListener(() => editor.Equip(item));
            }
            int rows = (items.Count + Columns - 1) / Columns;
            contentContainer.sizeDelta = new Vector2(contentContainer.sizeDelta.x, rows * CellSize.y);
            contentContainer.anchoredPosition = new Vector2(contentContainer.anchoredPosition.x, 0f);
            scrollRect.velocity = Vector2.zero;
        }
    }
}
