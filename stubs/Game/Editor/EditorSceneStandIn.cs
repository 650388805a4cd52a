// Stand-in only (no game counterpart): builds the game's unit-editor scene from the stand-in game -
// content database, spawn point, camera rig with the main camera, the editor manager editing the
// Knight (three props), its UI (equipped-items panel with the clothing counter, item grid, item
// page, unit name) - and returns the manager. The host and the tests call it before adding the
// plug-in; the editor loads its unit on its first frame (Start).
using DM;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Landfall.TABS.UnitEditor
{
    public static class EditorSceneStandIn
    {
        public static UnitEditorManager Build()
        {
            UnitEditorManager.isTestingUnit = false;
            GameObject prefabs = new GameObject("Content Prefabs");
            prefabs.SetActive(false);
            ContentDatabase db = ContentStandIn.Create(prefabs.transform);

            GameObject spawnPoint = new GameObject("UnitSpawnPoint");
            GameObject rig = new GameObject("CameraSpinner");
            rig.transform.position = new Vector3(0f, 1.2f, 0f);
            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.SetParent(rig.transform, false);
            cameraObject.transform.localPosition = new Vector3(0f, 0f, -5.1f);
            rig.AddComponent<CameraSpinner>().renderingCamera = cameraObject.AddComponent<Camera>();

            GameObject editorObject = new GameObject("UnitEditorManager");
            UnitEditorManager editor = editorObject.AddComponent<UnitEditorManager>();
            UnitEditorHighlightingManager highlighter = editorObject.AddComponent<UnitEditorHighlightingManager>();
            UnitEditorPhotoUI photo = editorObject.AddComponent<UnitEditorPhotoUI>();
            photo.Setup(spawnPoint.transform);
            editor.photoUI = photo;
            editor.UnitSpawnPoint = spawnPoint.transform;
            LandfallContentDatabase content = db.LandfallContentDatabase;
            editor.UnitBases = new UnitEditorUnitBase[3];
            for (int i = 0; i < editor.UnitBases.Length; i++)
            {
                editor.UnitBases[i] = new UnitEditorUnitBase { BaseDisplayName = content.UnitBases[i].name, UnitBaseBlueprint = ContentStandIn.BaseBlueprint(content.UnitBases[i]) };
            }
            editor.unitToEdit = db.GetUnitBlueprint(new DatabaseID(4002));

            // UI: a screen-space canvas, positions in pixels from its top-left corner.
            GameObject canvas = new GameObject("UnitEditorCanvas", typeof(RectTransform));
            RectTransform canvasRect = (RectTransform)canvas.transform;
            canvasRect.anchorMin = Vector2.zero;
            canvasRect.anchorMax = Vector2.zero;
            canvasRect.pivot = Vector2.zero;
            canvasRect.sizeDelta = new Vector2(Screen.width, Screen.height);
            canvasRect.anchoredPosition = Vector2.zero;
            // This canvas object gets no Canvas component, which real uGUI needs on an ancestor
            // before the Image and Text elements under it are drawn.
            UnitEditorUIManager ui = canvas.AddComponent<UnitEditorUIManager>();
            editor.UIManager = ui;

            Text unitName = EditorUI.Text("UnitName", canvasRect, new Vector2(40f, -20f), "unit name");
            EditorUI.Button("PropsTab", canvasRect, new Vector2(360f, -40f), new Vector2(100f, 30f), "PROPS", () => ui.NavigateToPage("CLOTHINGTYPES"));
            EditorUI.Button("WeaponsTab", canvasRect, new Vector2(470f, -40f), new Vector2(100f, 30f), "WEAPONS", () => ui.NavigateToPage("WEAPONS"));

            RectTransform panel = EditorUI.Rect("EquipedClothing", canvasRect, new Vector2(40f, -80f), new Vector2(280f, 700f));
            UnitEditorEquipedClothing equiped = panel.gameObject.AddComponent<UnitEditorEquipedClothing>();
            RectTransform counterRect = EditorUI.Rect("ClothingCounter", panel, Vector2.zero, new Vector2(280f, 30f));
            PageCounter counter = counterRect.gameObject.AddComponent<PageCounter>();
            counter.PageNumber = EditorUI.Rect("PageNumber", counterRect, Vector2.zero, new Vector2(60f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
            counter.Count = EditorUI.Rect("Count", counterRect, new Vector2(80f, 0f), new Vector2(60f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
            RectTransform gridRect = EditorUI.Rect("EquipedGrid", panel, new Vector2(0f, -40f), new Vector2(280f, 660f));
            UnitEditorEquipedClothingGrid grid = gridRect.gameObject.AddComponent<UnitEditorEquipedClothingGrid>();
            RectTransform cells = EditorUI.Rect("Cells", gridRect, Vector2.zero, new Vector2(280f, 620f));
            Button add = EditorUI.Button("AddItem", gridRect, Vector2.zero, new Vector2(260f, 36f), "ADD ITEM", () => ui.NavigateToPage("CLOTHINGTYPES"));
            grid.Setup(cells, (RectTransform)add.transform, ui, highlighter);

            RectTransform itemPage = EditorUI.Rect("EQUIPEDCLOTHING", canvasRect, new Vector2(360f, -80f), new Vector2(350f, 400f));
            Text selected = EditorUI.Text("SelectedItem", itemPage, Vector2.zero, "");
            EditorUI.Button("Remove", itemPage, new Vector2(0f, -40f), new Vector2(160f, 36f), "REMOVE", () => equiped.RemoveSelected());
            itemPage.gameObject.SetActive(false);
            equiped.Setup(editor, grid, selected);

            RectTransform gridPanel = EditorUI.Rect("ItemGrid", canvasRect, new Vector2(360f, -80f), new Vector2(350f, 400f));
            gridPanel.gameObject.AddComponent<Image>();
            ScrollRect scroll = gridPanel.gameObject.AddComponent<ScrollRect>();
            RectTransform viewport = EditorUI.Rect("Viewport", gridPanel, Vector2.zero, Vector2.zero);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.anchoredPosition = Vector2.zero;
            RectTransform contentRect = EditorUI.Rect("Content", viewport, Vector2.zero, Vector2.zero);
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = Vector2.one;
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            scroll.viewport = viewport;
            scroll.content = contentRect;
            UnitEditorContentGrid contentGrid = gridPanel.gameObject.AddComponent<UnitEditorContentGrid>();
            contentGrid.Setup(contentRect, scroll, editor);

            ui.Setup(editor, equiped, contentGrid, itemPage.gameObject, counter, unitName);
            ui.NavigateToPage("CLOTHINGTYPES");
            return editor;
        }
    }

    /// <summary>Small helpers that make the stand-in's uGUI objects (anchored at their parent's top-left).</summary>
    internal static class EditorUI
    {
        internal static RectTransform Rect(string name, Transform parent, Vector2 topLeft, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = size;
            rt.anchoredPosition = topLeft;
            return rt;
        }

        internal static Text Text(string name, Transform parent, Vector2 topLeft, string text)
        {
            Text label = Rect(name, parent, topLeft, new Vector2(200f, 30f)).gameObject.AddComponent<Text>();
            label.text = text;
            return label;
        }

        internal static Button Button(string name, Transform parent, Vector2 topLeft, Vector2 size, string label, UnityAction onClick)
        {
            RectTransform rt = Rect(name, parent, topLeft, size);
            rt.gameObject.AddComponent<Image>();
            Button button = rt.gameObject.AddComponent<Button>();
            Text(name + "Label", rt, Vector2.zero, label);
            button.onClick.AddListener(onClick);
            return button;
        }
    }
}
