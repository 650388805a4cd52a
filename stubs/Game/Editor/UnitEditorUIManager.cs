// Stand-in for TABS' unit-editor UI manager (UnitEditorManager.UIManager): page switching (item
// catalog, weapons, the selected item's page), the unit's name and description boxes, the equipped
// items panel and the clothing counter.
using DM;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorUIManager : MonoBehaviour
    {
        [SerializeField] private UnitEditorManager editor;
        [SerializeField] private UnitEditorEquipedClothing equipedClothing;
        [SerializeField] private UnitEditorContentGrid contentGrid;
        [SerializeField] private GameObject equipedClothingPage;
        [SerializeField] private PageCounter clothingCounter;
        [SerializeField] private Text unitNameText;

        private string unitName = "";
        private string unitDescription = "";

        internal void Setup(UnitEditorManager editor, UnitEditorEquipedClothing equipedClothing, UnitEditorContentGrid contentGrid, GameObject equipedClothingPage, PageCounter clothingCounter, Text unitNameText)
        {
            this.editor = editor;
            this.equipedClothing = equipedClothing;
            this.contentGrid = contentGrid;
            this.equipedClothingPage = equipedClothingPage;
            this.clothingCounter = clothingCounter;
            this.unitNameText = unitNameText;
        }

        /// <summary>CLOTHINGTYPES and WEAPONS fill the item grid with that catalog; EQUIPEDCLOTHING shows the selected item's page.</summary>
        public void NavigateToPage(string pageName)
        {
            bool catalog = pageName == "CLOTHINGTYPES" || pageName == "WEAPONS";
            contentGrid.gameObject.SetActive(catalog);
            equipedClothingPage.SetActive(pageName == "EQUIPEDCLOTHING");
            if (catalog)
            {
                LandfallContentDatabase db = ContentDatabase.Instance().LandfallContentDatabase;
                contentGrid.PopulateCells(pageName == "WEAPONS" ? db.Weapons : db.Props);
            }
        }

        public void SetupEquipedClothing(UnitEditorManager.EquipedClothingWrapper wrapper)
        {
            equipedClothing.Setup(wrapper);
        }

        public string GetUnitName()
        {
            return unitName;
        }

        public string GetUnitDescrption()
        {
            return unitDescription;
        }

        /// <summary>What typing in the name box does; an empty box shows its "unit name" placeholder.</summary>
        public void SetName(string name)
        {
            unitName = name ?? "";
            unitNameText.text = unitName.Length > 0 ? unitName : "unit name";
        }

        internal void SetDescription(string description)
        {
            unitDescription = description ?? "";
        }

        public void UpdateItemCounts()
        {
            clothingCounter.Set(editor.EquipedClothes.Count, editor.GetMaxClothingCount());
        }

        internal void RefreshEquipedClothing()
        {
            equipedClothing.Grid.Populate(editor.EquipedClothes);
        }

        internal void OnPropRemoved(UnitEditorManager.EquipedClothingWrapper wrapper)
        {
            equipedClothing.OnPropRemoved(wrapper);
        }
    }
}
