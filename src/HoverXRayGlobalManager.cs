/*
 * Highlights props in the unit editor by swapping their renderers' shared materials for one cyan
 * material, and restores the saved originals when the highlight is cleared. The work only happens
 * while Main.Instance.IsUCActive() reports the editor as active. Every 1.5 seconds it scans the
 * equipped-clothing cells and content-grid buttons and attaches hover listeners to them. While
 * scanning it also records which wrapper object each cell shows, so wrapper-based calls can
 * recolour the right cell. It keeps three mark sets keyed by wrapper (deletion, copy, group) and
 * mirrors them as cell colours. Marks are consumed by mass delete, by saving props as an
 * OutfitCartridge, or by group snapshots whose averaged pivot the group transform code reads;
 * saved cartridges are later re-equipped through the editor manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameMode.Interactions;
using Landfall.TABS.GameMode.Stages;
using Landfall.TABS.Stats;
using Landfall.TABS.UnitEditor;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CalviLor
{
    /// <summary>
    /// One instance is reachable through Instance. Callers use it to highlight props, mark them,
    /// and run mass delete, copy and cartridge apply.
    /// </summary>
    public class HoverXRayGlobalManager : MonoBehaviour
    {
        /// <summary>
        /// Shared by every tinted renderer. It stays null if the shader is not found, and then
        /// every highlight method returns without doing anything.
        /// </summary>
        private Material xrayMaterial;
        /// <summary>
        /// Holds each tinted renderer's shared materials from before it was tinted. A renderer
        /// having a key here means it is currently tinted, which stops a second tint from
        /// overwriting the saved originals with the cyan array.
        /// </summary>
        private Dictionary<Renderer, Material[]> originalMaterials = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Unscaled time after which Update may rescan the grids.
        /// </summary>
        private float nextInjectionTime = 0f;
        /// <summary>
        /// The three mark sets hold wrapper objects, not cells. One wrapper can be in several sets
        /// at once, and the cell shows the colour of whichever toggle ran last.
        /// </summary>
        public HashSet<object> markedForDeletion = new HashSet<object>();
        public HashSet<object> markedForCopy = new HashSet<object>();
        public HashSet<object> markedForGroup = new HashSet<object>();
        /// <summary>
        /// Each group member's scale, position and rotation as decoded at the last rebake. It is
        /// rebuilt from scratch on every rebake and emptied by ClearAllMarks.
        /// </summary>
        public Dictionary<object, PropTransformSnapshot> groupBaseSnapshots = new Dictionary<object, PropTransformSnapshot>();
        /// <summary>
        /// Mean decoded position of the group members that have prop data. It is Vector3.zero when
        /// there are none.
        /// </summary>
        public Vector3 groupPivot = Vector3.zero;
        /// <summary>
        /// Filled during cell scans and by the cell-based toggles. Wrapper-based toggles use it to
        /// find the cell to tint, and mass delete uses it to find the cell to destroy.
        /// </summary>
        public Dictionary<object, UnitEditorEquipedClothingCell> wrapperToCell = new Dictionary<object, UnitEditorEquipedClothingCell>();
        /// <summary>
        /// Maps an item name to a loaded CharacterItem. It is built once, on the first cartridge
        /// apply, and the first item found with a given name wins.
        /// </summary>
        private Dictionary<string, CharacterItem> itemCache = new Dictionary<string, CharacterItem>();
        /// <summary>
        /// Looked up once through reflection. If the private "wrapper" field does not exist this is
        /// null, and scans skip the wrapper-to-cell mapping.
        /// </summary>
        private static readonly System.Reflection.FieldInfo cellWrapperField =
            typeof(UnitEditorEquipedClothingCell).GetField("wrapper",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Set in Awake, so the most recently awakened instance wins.
        /// </summary>
        public static HoverXRayGlobalManager Instance { get; private set; }

        private void Awake() => Instance = this;

        private void Start()
        {
            // The built-in "GUI/Text Shader" gives one flat colour. The tint is cyan (0, 1, 1) at
            // alpha 0.8.
            Shader shader = Shader.Find("GUI/Text Shader");
            if (shader != null)
            {
                xrayMaterial = new Material(shader);
                xrayMaterial.color = new Color(0f, 1f, 1f, 0.8f);
            }
        }

        /// <summary>
        /// Found once with FindObjectOfType and reused until Update resets it after the editor
        /// closes.
        /// </summary>
        private UnitEditorEquipedClothingGrid cachedGrid = null;

        /// <summary>
        /// Caches the CharacterItem-typed fields per script type, so each button script type is
        /// reflected over only once.
        /// </summary>
        private static readonly Dictionary<Type, System.Reflection.FieldInfo[]> cachedCharItemFieldsByType =
            new Dictionary<Type, System.Reflection.FieldInfo[]>();

        /// <summary>
        /// Returns the instance fields whose type is CharacterItem or a subclass of it. GetFields
        /// without DeclaredOnly also returns inherited public and protected fields, but not private
        /// fields declared on base types. Empty results are cached too, so scripts without item
        /// fields are not scanned again.
        /// </summary>
        private static System.Reflection.FieldInfo[] GetCharacterItemFields(Type t)
        {
            System.Reflection.FieldInfo[] cached;
            if (cachedCharItemFieldsByType.TryGetValue(t, out cached)) return cached;
            System.Reflection.FieldInfo[] all = t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            List<System.Reflection.FieldInfo> matching = new List<System.Reflection.FieldInfo>();
            for (int i = 0; i < all.Length; i++)
            {
                if (typeof(CharacterItem).IsAssignableFrom(all[i].FieldType))
                {
                    matching.Add(all[i]);
                }
            }
            System.Reflection.FieldInfo[] result = matching.ToArray();
            cachedCharItemFieldsByType[t] = result;
            return result;
        }

        private readonly HashSet<int> inspectedButtonIds = new HashSet<int>();

        /// <summary>
        /// Each frame, checks whether the editor is active and, if so, rescans the grids at most
        /// every 1.5 seconds. If InjectPointerEventsToCells throws, nextInjectionTime is not
        /// advanced, so the scan is retried on the next frame rather than 1.5 seconds later.
        /// </summary>
        private void Update()
        {
            try
            {
                if (Main.Instance != null && !Main.Instance.IsUCActive())
                {
                    // When the editor is inactive, the reset runs once: after it,
                    // inspectedButtonIds is empty and the check fails. Clearing the IDs lets
                    // buttons be inspected again the next time the editor opens.
                    if (inspectedButtonIds.Count > 0)
                    {
                        inspectedButtonIds.Clear();
                        wrapperToCell.Clear();
                        cachedGrid = null;
                    }
                    return;
                }
                // Uses unscaled time, so scans continue while timeScale is zero. Example: a scan
                // at t=10.0 sets the next one for 11.5.
                if (Time.unscaledTime > nextInjectionTime)
                {
                    InjectPointerEventsToCells();
                    nextInjectionTime = Time.unscaledTime + 1.5f;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs two passes. The clothing-cell pass runs whenever the editor is active and keeps
        /// wrapperToCell current. The weapon-button pass additionally needs both x-ray flags to be
        /// on. The select-all methods also call this directly so the mapping is fresh before they
        /// tint cells.
        /// </summary>
        private void InjectPointerEventsToCells()
        {
            if (Main.Instance != null && Main.Instance.IsUCActive())
            {
                if (cachedGrid == null)
                    cachedGrid = FindObjectOfType<UnitEditorEquipedClothingGrid>();

                if (cachedGrid != null)
                {
                    // Collects inactive children too, but only cells active in the hierarchy are
                    // processed below.
                    UnitEditorEquipedClothingCell[] cells = cachedGrid.GetComponentsInChildren<UnitEditorEquipedClothingCell>(true);
                    for (int i = 0; i < cells.Length; i++)
                    {
                        UnitEditorEquipedClothingCell cell = cells[i];
                        if (cell != null && cell.gameObject.activeInHierarchy)
                        {
                            if (cellWrapperField != null)
                            {
                                object wrapper = cellWrapperField.GetValue(cell);
                                // Remapping on every pass follows cells that now show a different
                                // wrapper. An entry for a wrapper no longer shown stays until it
                                // is removed or cleared.
                                if (wrapper != null) wrapperToCell[wrapper] = cell;
                            }
                            // The GetComponent check keeps listener attachment idempotent. Setup
                            // runs only on a newly added listener.
                            XRayCellListener listener = cell.gameObject.GetComponent<XRayCellListener>();
                            if (listener == null)
                            {
                                listener = cell.gameObject.AddComponent<XRayCellListener>();
                                listener.Setup(cell);
                            }
                        }
                    }
                }

                if (!Main.isHoverXRayEnabled || !SQOLUnitModeManager.enableWeaponXRay) return;

                UnitEditorContentGrid[] contentGrids = FindObjectsOfType<UnitEditorContentGrid>();
                for (int gIdx = 0; gIdx < contentGrids.Length; gIdx++)
                {
                    UnitEditorContentGrid grid = contentGrids[gIdx];
                    if (grid == null || !grid.gameObject.activeInHierarchy) continue;

                    // Passing false returns only active buttons. Inactive ones are not recorded,
                    // so they are inspected once they become active.
                    Button[] buttons = grid.GetComponentsInChildren<Button>(false);
                    for (int b = 0; b < buttons.Length; b++)
                    {
                        Button btn = buttons[b];
                        if (btn == null) continue;

                        int uid = btn.GetInstanceID();
                        // An ID is recorded before the weapon check, so a button with no weapon
                        // item is never rescanned until the IDs are cleared.
                        if (inspectedButtonIds.Contains(uid)) continue;
                        inspectedButtonIds.Add(uid);

                        if (btn.gameObject.GetComponent<SQOLWeaponHoverListener>() != null) continue;

                        // Reads every CharacterItem field of every script on the button. Within
                        // one script, the first item that has a Weapon component gets a listener
                        // that shares xrayMaterial.
                        MonoBehaviour[] scripts = btn.GetComponents<MonoBehaviour>();
                        for (int s = 0; s < scripts.Length; s++)
                        {
                            MonoBehaviour script = scripts[s];
                            if (script == null) continue;
                            System.Reflection.FieldInfo[] fields = GetCharacterItemFields(script.GetType());
                            for (int f = 0; f < fields.Length; f++)
                            {
                                CharacterItem item = fields[f].GetValue(script) as CharacterItem;
                                if (item != null && item.GetComponent<Weapon>() != null)
                                {
                                    SQOLWeaponHoverListener listener = btn.gameObject.AddComponent<SQOLWeaponHoverListener>();
                                    listener.Setup(item, xrayMaterial);
                                    // This break only leaves the field loop of the current script.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        public void HighlightPropFromCell(UnitEditorEquipedClothingCell cell)
        {
            if (!Main.isHoverXRayEnabled) return;

            // Reads the cell's private wrapper and passes it on. If the field does not exist,
            // nothing happens.
            System.Reflection.FieldInfo wrapperField = typeof(UnitEditorEquipedClothingCell).GetField("wrapper", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (wrapperField == null) return;

            object wrapper = wrapperField.GetValue(cell);
            this.HighlightPropFromWrapper(wrapper);
        }

        public void HighlightPropFromWrapper(object wrapper)
        {
            // Returns for a null wrapper, when x-ray is disabled, or when no material was created.
            if (wrapper == null || !Main.isHoverXRayEnabled || xrayMaterial == null) return;

            // feat: Filtro de categoría en X-Ray
            UnitEditorManager.EquipedClothingWrapper clothWrapper = wrapper as UnitEditorManager.EquipedClothingWrapper;
            if (clothWrapper != null && clothWrapper.propData != null)
            {
                int equipInt = (int)clothWrapper.propData.m_equip;
                // A filter of -1 lets every equip type through. Otherwise the prop's equip value
                // must equal the filter; for example, filter 2 with m_equip 0 returns. This check
                // runs before ClearHighlight, so a filtered-out hover leaves the previous
                // highlight in place.
                if (Main.xrayFilterMode != -1 && equipInt != Main.xrayFilterMode)
                {
                    return;
                }
            }

            // Restores the previous prop first, so only one hovered prop is tinted at a time.
            this.ClearHighlight();

            // Solo resaltamos las mallas del prop actualmente equipado
            if (clothWrapper != null && clothWrapper.spawnedProp != null)
            {
                HashSet<Renderer> propRenderers = CollectAllPropRenderers(clothWrapper.spawnedProp);
                foreach (var r in propRenderers)
                {
                    this.ApplyXRayToRenderer(r);
                }
            }
        }

        /// <summary>
        /// Tints every given wrapper's prop at once. Unlike the single-prop path, it ignores the
        /// enabled flag and the category filter. A renderer shared by several props is tinted and
        /// saved only once, thanks to the ContainsKey check in ApplyXRayToRenderer.
        /// </summary>
        public void HighlightPropGroupWrappers(IEnumerable<object> wrappers)
        {
            // Clears before the null checks, so passing null or having no material still removes
            // any current tint.
            ClearHighlight();
            if (wrappers == null || xrayMaterial == null) return;

            foreach (var wrapper in wrappers)
            {
                UnitEditorManager.EquipedClothingWrapper clothWrapper = wrapper as UnitEditorManager.EquipedClothingWrapper;
                if (clothWrapper != null && clothWrapper.spawnedProp != null)
                {
                    HashSet<Renderer> propRenderers = CollectAllPropRenderers(clothWrapper.spawnedProp);
                    foreach (var r in propRenderers)
                    {
                        this.ApplyXRayToRenderer(r);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the union of every renderer under the prop's GameObject, including inactive
        /// ones, and renderers reachable through the fields of the prop's own types. It walks up
        /// the type chain with DeclaredOnly so that private fields of each base class are reached.
        /// It stops at MonoBehaviour, so Unity's base classes are never read.
        /// </summary>
        private HashSet<Renderer> CollectAllPropRenderers(CharacterItem spawnedProp)
        {
            HashSet<Renderer> renderers = new HashSet<Renderer>();
            if (spawnedProp == null) return renderers;

            // Añadir las mallas del prop en su GameObject raíz
            if (spawnedProp.gameObject != null)
            {
                Renderer[] rootChildRenderers = spawnedProp.gameObject.GetComponentsInChildren<Renderer>(true);
                foreach (var cr in rootChildRenderers)
                {
                    if (cr != null) renderers.Add(cr);
                }
            }

            // Inspección de campos para props con contenedores anidados
            Type type = spawnedProp.GetType();
            while (type != null && type != typeof(MonoBehaviour) && type != typeof(Component) && type != typeof(object))
            {
                System.Reflection.FieldInfo[] fields = type.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                foreach (var field in fields)
                {
                    try
                    {
                        // Lowercased, so the substring tests here and in
                        // ExtractRenderersFromFieldObject ignore case. For example,
                        // "RightHandObject" becomes "righthandobject", which matches "right" and
                        // "obj".
                        string name = field.Name.ToLower();
                        // Omitimos referencias a unidad, jerarquías base o catálogos que rompan el X-Ray
                        if (name.Contains("unit") || name.Contains("root") || name.Contains("parent") || name.Contains("catalog"))
                        {
                            continue;
                        }

                        object val = field.GetValue(spawnedProp);
                        if (val == null) continue;

                        // An exception from one field is discarded and the walk continues with the
                        // remaining fields.
                        ExtractRenderersFromFieldObject(val, name, renderers);
                    }
                    catch (Exception) { }
                }
                type = type.BaseType;
            }

            return renderers;
        }

        /// <summary>
        /// Handles three value shapes. A Renderer is added directly. A GameObject contributes all
        /// its child renderers, but only if it is not a unit or rig object and its field name
        /// contains one of the listed words. For a collection, each element is either a Renderer, a
        /// GameObject (checked without the name rule), or any other object whose Renderer-typed
        /// fields are read one level deep. Values of any other type add nothing.
        /// </summary>
        private void ExtractRenderersFromFieldObject(object val, string fieldName, HashSet<Renderer> renderers)
        {
            if (val == null) return;

            Renderer directRenderer = val as Renderer;
            if (directRenderer != null)
            {
                renderers.Add(directRenderer);
                return;
            }

            GameObject go = val as GameObject;
            if (go != null)
            {
                if (IsSafePropSubObject(go))
                {
                    if (fieldName.Contains("right") || fieldName.Contains("left") || fieldName.Contains("rig") || fieldName.Contains("obj") || fieldName.Contains("prop") || fieldName.Contains("mesh"))
                    {
                        Renderer[] r = go.GetComponentsInChildren<Renderer>(true);
                        foreach (var rend in r)
                        {
                            if (rend != null) renderers.Add(rend);
                        }
                    }
                }
                return;
            }

            System.Collections.IEnumerable enumerable = val as System.Collections.IEnumerable;
            // Strings are skipped so their characters are not iterated. Transforms are skipped
            // because enumerating a Transform yields its children.
            if (enumerable != null && !(val is string) && !(val is Transform))
            {
                foreach (var item in enumerable)
                {
                    if (item == null) continue;

                    Renderer itemRenderer = item as Renderer;
                    if (itemRenderer != null)
                    {
                        renderers.Add(itemRenderer);
                        continue;
                    }

                    GameObject itemGo = item as GameObject;
                    if (itemGo != null)
                    {
                        if (IsSafePropSubObject(itemGo))
                        {
                            Renderer[] r = itemGo.GetComponentsInChildren<Renderer>(true);
                            foreach (var rend in r)
                            {
                                if (rend != null) renderers.Add(rend);
                            }
                        }
                        continue;
                    }

                    System.Reflection.FieldInfo[] itemFields = item.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    foreach (var f in itemFields)
                    {
                        if (typeof(Renderer).IsAssignableFrom(f.FieldType))
                        {
                            Renderer r = f.GetValue(item) as Renderer;
                            if (r != null) renderers.Add(r);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rejects an object only if it carries a Unit or UnitRig component itself. Its parents and
        /// children are not checked.
        /// </summary>
        private bool IsSafePropSubObject(GameObject go)
        {
            if (go == null) return false;
            if (go.GetComponent<Unit>() != null || go.GetComponent<UnitRig>() != null) return false;
            return true;
        }

        /// <summary>
        /// The first call for a renderer saves its current array, then fills a new array of the
        /// same length with the x-ray material, so every material slot is tinted. Later calls for
        /// the same renderer do nothing until ClearHighlight. Using sharedMaterials avoids creating
        /// per-renderer material instances.
        /// </summary>
        private void ApplyXRayToRenderer(Renderer r)
        {
            if (r == null || xrayMaterial == null) return;
            if (!originalMaterials.ContainsKey(r))
            {
                originalMaterials[r] = r.sharedMaterials;
                Material[] cyanMats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < cyanMats.Length; i++) cyanMats[i] = xrayMaterial;
                r.sharedMaterials = cyanMats;
            }
        }

        /// <summary>
        /// Puts back every saved array and empties the map. Renderers destroyed since they were
        /// tinted compare equal to null and are skipped.
        /// </summary>
        public void ClearHighlight()
        {
            foreach (var kvp in originalMaterials)
                if (kvp.Key != null) kvp.Key.sharedMaterials = kvp.Value;
            originalMaterials.Clear();
        }

        // feat: Selección y marcado visual de celdas por color
        private void TintCell(UnitEditorEquipedClothingCell cell, Color color)
        {
            if (cell == null) return;
            Image img = cell.GetComponent<Image>();
            if (img != null) img.color = color;

            System.Reflection.FieldInfo iconField = typeof(UnitEditorEquipedClothingCell).GetField("icon", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (iconField != null)
            {
                Image icon = iconField.GetValue(cell) as Image;
                if (icon != null) icon.color = color;
            }
        }

        /// <summary>
        /// Whitens every mapped cell, not only the marked ones, then empties all three sets and the
        /// snapshots and resets the pivot.
        /// </summary>
        public void ClearAllMarks()
        {
            // Restauramos los colores visuales de las celdas
            foreach (var cell in wrapperToCell.Values)
            {
                if (cell != null) TintCell(cell, Color.white);
            }

            markedForDeletion.Clear();
            markedForCopy.Clear();
            markedForGroup.Clear();
            groupBaseSnapshots.Clear();
            groupPivot = Vector3.zero;
        }

        /// <summary>
        /// Rebuilds snapshots and the pivot from the current group. Wrappers that are not
        /// equipped-clothing wrappers, or that have no prop data, get no snapshot and do not count
        /// toward the average. Example: members at (0, 1, 0) and (0, 3, 2) give a pivot of (0, 2,
        /// 1).
        /// </summary>
        public void RebakeGroupSnapshots()
        {
            groupBaseSnapshots.Clear();
            if (this.markedForGroup.Count == 0)
            {
                groupPivot = Vector3.zero;
                return;
            }

            Vector3 avgPos = Vector3.zero;
            int count = 0;

            foreach (object selWrapper in this.markedForGroup)
            {
                UnitEditorManager.EquipedClothingWrapper clothWrapper = selWrapper as UnitEditorManager.EquipedClothingWrapper;
                if (clothWrapper != null && clothWrapper.propData != null)
                {
                    // Decodificar la posición actual del prop
                    Vector3 utilRot;
                    Vector3 currentPos;
                    // Splits the stored encoded offset into the rotation and position outputs
                    // named here. The snapshot stores them separately.
                    Main.DecodePositionOffset(clothWrapper.propData.m_positionOffset, out utilRot, out currentPos);

                    // Capturar los componentes locales puros para rebase
                    PropTransformSnapshot snap = new PropTransformSnapshot
                    {
                        scale = clothWrapper.propData.m_scale,
                        pos = currentPos,
                        rot = utilRot
                    };

                    groupBaseSnapshots[selWrapper] = snap;

                    avgPos += currentPos;
                    count++;
                }
            }

            groupPivot = count > 0 ? avgPos / count : Vector3.zero;
        }

        /// <summary>
        /// Records the cell-to-wrapper mapping before delegating, so the toggle tints this cell.
        /// </summary>
        public void ToggleMarkForGroup(UnitEditorEquipedClothingCell cell)
        {
            System.Reflection.FieldInfo wrapperField = typeof(UnitEditorEquipedClothingCell).GetField("wrapper", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (wrapperField == null) return;

            object wrapper = wrapperField.GetValue(cell);
            if (wrapper == null) return;

            this.wrapperToCell[wrapper] = cell;
            this.ToggleMarkForGroupWrapper(wrapper);
        }

        /// <summary>
        /// When the group is already non-empty, its current state is baked and the sliders are
        /// zeroed before membership changes. After the toggle, the group is baked again for the new
        /// membership, the group undo stack is emptied and the sliders are zeroed again, so no undo
        /// entry outlives a membership change.
        /// </summary>
        public void ToggleMarkForGroupWrapper(object wrapper)
        {
            if (wrapper == null) return;

            // Si vamos a añadir un prop a un grupo que ya está siendo editado,
            // reseteamos los sliders principales antes de añadirlo para que conserve su tamaño/posición original actual en vez de heredar los sliders activos.
            if (this.markedForGroup.Count > 0 && Main.Instance != null)
            {
                RebakeGroupSnapshots();
                Main.Instance.ResetGroupSlidersToNeutral();
            }

            if (this.markedForGroup.Contains(wrapper))
            {
                this.markedForGroup.Remove(wrapper);
                UnitEditorEquipedClothingCell c;
                if (this.wrapperToCell.TryGetValue(wrapper, out c)) this.TintCell(c, Color.white);
            }
            else
            {
                this.markedForGroup.Add(wrapper);
                UnitEditorEquipedClothingCell c;
                if (this.wrapperToCell.TryGetValue(wrapper, out c)) this.TintCell(c, new Color(1f, 0.85f, 0.3f));

                // Adding a member turns the transform UI on. Removing the last member leaves the
                // UI as it is.
                if (Main.Instance != null && !Main.Instance.showTransformUI)
                    Main.Instance.showTransformUI = true;
            }

            // Rebaseo total tras cualquier alteración de pertenencia, resetear el historial de cambios del grupo
            RebakeGroupSnapshots();
            if (Main.Instance != null)
            {
                Main.Instance.groupUndoStack.Clear();
                Main.Instance.ResetGroupSlidersToNeutral();
            }
        }

        /// <summary>
        /// Replaces the group with every wrapper in currentEquippedWrappers. It rescans first so
        /// cells currently shown are in wrapperToCell and can be tinted. Unlike a single toggle, it
        /// does not turn on the transform UI.
        /// </summary>
        public void SelectAllForGroup()
        {
            if (Main.Instance == null) return;
            InjectPointerEventsToCells();
            this.markedForGroup.Clear();

            foreach (object wrapper in Main.Instance.currentEquippedWrappers)
            {
                if (wrapper == null) continue;
                this.markedForGroup.Add(wrapper);

                UnitEditorEquipedClothingCell c;
                if (this.wrapperToCell.TryGetValue(wrapper, out c))
                {
                    this.TintCell(c, new Color(1f, 0.85f, 0.3f));
                }
            }

            RebakeGroupSnapshots();
            Main.Instance.groupUndoStack.Clear();
            Main.Instance.ResetGroupSlidersToNeutral();
        }

        /// <summary>
        /// Records the cell mapping so the wrapper toggle can colour this cell red or white.
        /// </summary>
        public void ToggleMarkForDeletion(UnitEditorEquipedClothingCell cell)
        {
            System.Reflection.FieldInfo wrapperField = typeof(UnitEditorEquipedClothingCell).GetField("wrapper", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (wrapperField == null) return;

            object wrapper = wrapperField.GetValue(cell);
            if (wrapper == null) return;

            this.wrapperToCell[wrapper] = cell;
            this.ToggleMarkForDeletionWrapper(wrapper);
        }

        /// <summary>
        /// Adds the wrapper if it is absent and removes it if present. The cell is recoloured only
        /// when a mapping exists.
        /// </summary>
        public void ToggleMarkForDeletionWrapper(object wrapper)
        {
            if (wrapper == null) return;

            if (this.markedForDeletion.Contains(wrapper))
            {
                this.markedForDeletion.Remove(wrapper);
                UnitEditorEquipedClothingCell c;
                if (this.wrapperToCell.TryGetValue(wrapper, out c)) this.TintCell(c, Color.white);
            }
            else
            {
                this.markedForDeletion.Add(wrapper);
                UnitEditorEquipedClothingCell c;
                if (this.wrapperToCell.TryGetValue(wrapper, out c)) this.TintCell(c, new Color(1f, 0.4f, 0.4f));
            }
        }

        /// <summary>
        /// Rescans, then marks every equipped wrapper for deletion and tints their cells red.
        /// Previous deletion marks are dropped first.
        /// </summary>
        public void SelectAllForDeletion()
        {
            if (Main.Instance == null) return;
            InjectPointerEventsToCells();
            this.markedForDeletion.Clear();

            foreach (object wrapper in Main.Instance.currentEquippedWrappers)
            {
                if (wrapper == null) continue;
                this.markedForDeletion.Add(wrapper);

                UnitEditorEquipedClothingCell c;
                if (this.wrapperToCell.TryGetValue(wrapper, out c))
                {
                    this.TintCell(c, new Color(1f, 0.4f, 0.4f));
                }
            }
        }

        /// <summary>
        /// Deletes every wrapper marked for deletion. Highlights are restored first, so no saved
        /// material array points at a renderer about to be destroyed. Each wrapper is removed
        /// through the manager's RemoveProp when possible. Afterwards the marks, the highlight
        /// manager state, the item counts, the unit and the clothing grid are all refreshed.
        /// </summary>
        public void ExecuteMassDelete()
        {
            ClearHighlight();
            UnitEditorManager mgr = FindObjectOfType<UnitEditorManager>();
            if (mgr == null) return;

            // Si el prop activo va a ser eliminado, se olvida la selección
            if (Main.Instance != null && Main.Instance.lastSelectedWrapper != null)
            {
                if (markedForDeletion.Contains(Main.Instance.lastSelectedWrapper))
                {
                    Main.Instance.lastSelectedWrapper = null;
                }
            }

            System.Reflection.FieldInfo equipedField = typeof(UnitEditorManager).GetField("equipedClothes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Captured once before the loop. It is used for the manual fallback and for
            // repopulating the grid at the end.
            IList equipedList = equipedField != null ? equipedField.GetValue(mgr) as IList : null;
            System.Reflection.MethodInfo removePropMethod = AccessTools.Method(typeof(UnitEditorManager), "RemoveProp");

            // Iterates a copy of the set. The set itself is emptied by ClearAllMarks after the
            // loop.
            List<object> deletionList = new List<object>(this.markedForDeletion);
            foreach (object wrapper in deletionList)
            {
                if (wrapper == null) continue;

                if (Main.Instance != null)
                {
                    // Drops this mod's own alias and equipped-list entries, whichever removal path
                    // is taken afterwards.
                    Main.Instance.customPropNames.Remove(wrapper);
                    Main.Instance.currentEquippedWrappers.Remove(wrapper);
                }

                bool removedViaMethod = false;
                if (removePropMethod != null)
                {
                    try
                    {
                        // If RemoveProp is missing, or the invoke throws, the manual fallback
                        // below runs instead.
                        removePropMethod.Invoke(mgr, new object[] { wrapper });
                        removedViaMethod = true;
                    }
                    catch (Exception) { }
                }

                if (!removedViaMethod)
                {
                    // The fallback takes the wrapper out of equipedClothes, destroys the spawned
                    // prop's GameObject and destroys the grid cell.
                    if (equipedList != null) equipedList.Remove(wrapper);

                    System.Reflection.FieldInfo spawnedField = wrapper.GetType().GetField("spawnedProp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    if (spawnedField != null)
                    {
                        Component spawned = spawnedField.GetValue(wrapper) as Component;
                        if (spawned != null && spawned.gameObject != null) Destroy(spawned.gameObject);
                    }

                    UnitEditorEquipedClothingCell c;
                    if (this.wrapperToCell.TryGetValue(wrapper, out c) && c != null)
                    {
                        Destroy(c.gameObject);
                    }
                }

                this.wrapperToCell.Remove(wrapper);
            }

            // Deleted wrappers were already removed from wrapperToCell, so only surviving cells
            // are whitened here.
            ClearAllMarks();

            // feat: Limpieza del gestor de resaltado tras el borrado masivo
            try
            {
                // Stops the highlighting manager's coroutines. It then clears every list or
                // dictionary field on it and nulls every reference field whose type name contains
                // "Wrapper". Value-type and string fields are left alone. An exception stops the
                // remaining fields and is discarded.
                UnitEditorHighlightingManager hm = FindObjectOfType<UnitEditorHighlightingManager>();
                if (hm != null)
                {
                    hm.StopAllCoroutines();
                    System.Reflection.FieldInfo[] hfields = typeof(UnitEditorHighlightingManager).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    foreach (var hf in hfields)
                    {
                        if (!hf.FieldType.IsValueType && hf.FieldType != typeof(string))
                        {
                            if (typeof(IList).IsAssignableFrom(hf.FieldType))
                            {
                                IList collection = hf.GetValue(hm) as IList;
                                if (collection != null) collection.Clear();
                            }
                            else if (typeof(IDictionary).IsAssignableFrom(hf.FieldType))
                            {
                                IDictionary collection = hf.GetValue(hm) as IDictionary;
                                if (collection != null) collection.Clear();
                            }
                            else if (hf.FieldType.Name.Contains("Wrapper"))
                            {
                                hf.SetValue(hm, null);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            if (mgr.UIManager != null)
            {
                mgr.UIManager.UpdateItemCounts();
            }

            System.Reflection.MethodInfo setupUnitMethod = typeof(UnitEditorManager).GetMethod("SetupUnit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // Rebuilds the unit with argument false. This call sits outside any try, so an
            // exception here reaches the caller and the grid repopulation below does not run.
            if (setupUnitMethod != null) setupUnitMethod.Invoke(mgr, new object[] { false });

            try
            {
                UnitEditorEquipedClothingGrid grid = FindObjectOfType<UnitEditorEquipedClothingGrid>();
                if (grid != null && equipedList != null)
                {
                    // Uses the first method found among Populate, Setup and Refresh. It is called
                    // with equipedClothes if it takes one parameter, with no arguments if it takes
                    // none, and skipped for any other parameter count.
                    System.Reflection.MethodInfo repopMethod =
                        AccessTools.Method(typeof(UnitEditorEquipedClothingGrid), "Populate") ??
                        AccessTools.Method(typeof(UnitEditorEquipedClothingGrid), "Setup") ??
                        AccessTools.Method(typeof(UnitEditorEquipedClothingGrid), "Refresh");

                    if (repopMethod != null)
                    {
                        System.Reflection.ParameterInfo[] ps = repopMethod.GetParameters();
                        if (ps.Length == 1) repopMethod.Invoke(grid, new object[] { equipedList });
                        else if (ps.Length == 0) repopMethod.Invoke(grid, null);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Records the cell mapping, then toggles the copy mark with green or white tinting.
        /// </summary>
        public void ToggleMarkForCopy(UnitEditorEquipedClothingCell cell)
        {
            System.Reflection.FieldInfo wrapperField = typeof(UnitEditorEquipedClothingCell).GetField("wrapper", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (wrapperField == null) return;

            object wrapper = wrapperField.GetValue(cell);
            if (wrapper == null) return;

            this.wrapperToCell[wrapper] = cell;
            this.ToggleMarkForCopyWrapper(wrapper);
        }

        public void ToggleMarkForCopyWrapper(object wrapper)
        {
            if (wrapper == null) return;

            if (this.markedForCopy.Contains(wrapper))
            {
                this.markedForCopy.Remove(wrapper);
                UnitEditorEquipedClothingCell c;
                if (this.wrapperToCell.TryGetValue(wrapper, out c)) this.TintCell(c, Color.white);
            }
            else
            {
                this.markedForCopy.Add(wrapper);
                UnitEditorEquipedClothingCell c;
                if (this.wrapperToCell.TryGetValue(wrapper, out c)) this.TintCell(c, new Color(0.4f, 1f, 0.4f));
            }
        }

        // Guarda todos los props equipados como un nuevo cartucho
        public void ExecuteSaveAllAsCartridge()
        {
            if (Main.Instance == null || Main.Instance.currentEquippedWrappers.Count == 0) return;
            SaveWrappersToNewCartridge(Main.Instance.currentEquippedWrappers);
        }

        /// <summary>
        /// The cartridge is stored only if at least one wrapper yielded a blueprint. Afterwards all
        /// marks, not just copy marks, are cleared and copy mode is switched off.
        /// </summary>
        public void ExecuteMassCopy()
        {
            SaveWrappersToNewCartridge(markedForCopy);
            ClearAllMarks();
            Main.isMassCopyModeEnabled = false;
        }

        /// <summary>
        /// Builds one cartridge from the given wrappers. Its name is numbered from the current
        /// count; with 3 saved cartridges it is "Outfit Set 4". A wrapper contributes a blueprint
        /// only if it has public prop and propData fields and both hold values. The new cartridge
        /// is appended to Main.savedCartridges only if it holds at least one prop.
        /// </summary>
        private void SaveWrappersToNewCartridge(IEnumerable<object> wrappers)
        {
            OutfitCartridge cartridge = new OutfitCartridge();
            cartridge.cartridgeName = "Outfit Set " + (Main.savedCartridges.Count + 1);
            cartridge.showDeleteConfirm = false;

            foreach (object wrapper in wrappers)
            {
                if (wrapper == null) continue;
                System.Reflection.FieldInfo itemField = wrapper.GetType().GetField("prop", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                System.Reflection.FieldInfo propField = wrapper.GetType().GetField("propData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

                if (itemField != null && propField != null)
                {
                    CharacterItem item = itemField.GetValue(wrapper) as CharacterItem;
                    object propData = propField.GetValue(wrapper);

                    if (item != null && propData != null)
                    {
                        SavedPropBlueprint blueprint = new SavedPropBlueprint();
                        blueprint.itemBase = item;
                        // The item's name is stored next to the reference, so apply can find the
                        // item by name when the reference is null.
                        blueprint.itemNameForSave = item.name;

                        if (Main.Instance != null)
                        {
                            blueprint.customAlias = Main.Instance.GetPropAlias(wrapper);
                            blueprint.attachBone = Main.Instance.GetPropCustomBone(wrapper);
                            PropAnimConfig animConfig;
                            if (Main.Instance.customPropAnims.TryGetValue(wrapper, out animConfig) && animConfig != null)
                            {
                                blueprint.hasAnim = true;
                                // A clone is stored, so later edits to the live animation do not
                                // change the saved blueprint.
                                blueprint.animConfig = Main.ClonePropAnimConfig(animConfig);
                            }
                        }

                        System.Type dataType = propData.GetType();
                        System.Reflection.FieldInfo scaleField = dataType.GetField("m_scale", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        // These unboxing casts need the field to be exactly Vector3. The (int)
                        // cast on m_equip works when the enum's underlying type is int.
                        if (scaleField != null) blueprint.scale = (Vector3)scaleField.GetValue(propData);

                        System.Reflection.FieldInfo posOffsetField = dataType.GetField("m_positionOffset", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        if (posOffsetField != null)
                        {
                            Vector3 encodedOff = (Vector3)posOffsetField.GetValue(propData);
                            // The position offset is saved as separate rotation and position
                            // values. Apply re-encodes them with EncodePositionOffset.
                            Main.DecodePositionOffset(encodedOff, out blueprint.rot, out blueprint.pos);
                        }

                        System.Reflection.FieldInfo equipField = dataType.GetField("m_equip", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        if (equipField != null) blueprint.equipMode = (int)equipField.GetValue(propData);

                        System.Reflection.FieldInfo colorsField = dataType.GetField("m_colors", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        if (colorsField != null)
                        {
                            int[] origColors = colorsField.GetValue(propData) as int[];
                            if (origColors != null)
                            {
                                // The colour and team-colour arrays are copied, so recolouring the
                                // equipped prop later does not alter the blueprint.
                                blueprint.colors = new int[origColors.Length];
                                Array.Copy(origColors, blueprint.colors, origColors.Length);
                            }
                        }

                        System.Reflection.FieldInfo teamColorsField = dataType.GetField("m_isTeamColor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        if (teamColorsField != null)
                        {
                            bool[] origTeam = teamColorsField.GetValue(propData) as bool[];
                            if (origTeam != null)
                            {
                                blueprint.isTeamColors = new bool[origTeam.Length];
                                Array.Copy(origTeam, blueprint.isTeamColors, origTeam.Length);
                            }
                        }

                        cartridge.props.Add(blueprint);
                    }
                }
            }

            if (cartridge.props.Count > 0)
            {
                Main.savedCartridges.Add(cartridge);
            }
        }

        /// <summary>
        /// Equips every resolvable prop of the cartridge on the current unit, restores its alias,
        /// bone and animation, then rebuilds the unit once. Any exception is discarded and abandons
        /// the remaining props; props already equipped stay in place.
        /// </summary>
        public void ExecuteApplyCartridge(OutfitCartridge cartridge)
        {
            try
            {
                UnitEditorManager mgr = FindObjectOfType<UnitEditorManager>();
                if (mgr == null || cartridge.props.Count == 0) return;

                // Built only on the first apply, from every loaded CharacterItem, including ones
                // not in a scene. Items loaded later are never added, so looking them up by name
                // fails.
                if (itemCache.Count == 0)
                {
                    CharacterItem[] all = Resources.FindObjectsOfTypeAll<CharacterItem>();
                    foreach (var item in all)
                    {
                        if (!itemCache.ContainsKey(item.name)) itemCache[item.name] = item;
                    }
                }

                System.Reflection.FieldInfo equipedField = typeof(UnitEditorManager).GetField("equipedClothes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                IList equipedList = equipedField != null ? equipedField.GetValue(mgr) as IList : null;

                int missingCount = 0;
                foreach (var savedProp in cartridge.props)
                {
                    if (savedProp == null) continue;
                    // A prop counts as missing only when its reference is null and its name is
                    // empty or not in the cache. Example: 2 unresolvable props out of 5 produce
                    // "Missing 2/5 props!".
                    bool isMissing = (savedProp.itemBase == null && (string.IsNullOrEmpty(savedProp.itemNameForSave) || !itemCache.ContainsKey(savedProp.itemNameForSave)));
                    if (isMissing) missingCount++;
                }

                if (Main.Instance != null)
                {
                    if (missingCount > 0)
                    {
                        Main.Instance.outfitWarningMessage = string.Format("⚠️ Missing {0}/{1} props! Required mods (e.g. HiddenUnits / UCM) may be missing.", missingCount, cartridge.props.Count);
                        // Aviso en la barra de estado del taller
                        SQOLWorkshopManager.statusMessage = Main.Instance.outfitWarningMessage;
                        SQOLWorkshopManager.statusColor = new Color(1f, 0.45f, 0.35f);
                    }
                    else
                    {
                        // A fully resolvable cartridge clears the warning. The workshop status
                        // message is left unchanged in that case.
                        Main.Instance.outfitWarningMessage = "";
                    }
                }

                foreach (var savedProp in cartridge.props)
                {
                    CharacterItem targetItem = savedProp.itemBase;
                    if (targetItem == null && !string.IsNullOrEmpty(savedProp.itemNameForSave))
                    {
                        CharacterItem cachedItem;
                        if (itemCache.TryGetValue(savedProp.itemNameForSave, out cachedItem))
                        {
                            targetItem = cachedItem;
                        }
                    }

                    // Unresolvable props are skipped here. They are reported only through the
                    // count above.
                    if (targetItem == null) continue;

                    // Each equip gets a fresh PropItemData with copied arrays, so one cartridge
                    // can be applied repeatedly without sharing arrays with equipped props.
                    PropItemData data = new PropItemData();
                    data.m_scale = savedProp.scale;
                    data.m_positionOffset = Main.EncodePositionOffset(savedProp.rot, savedProp.pos);
                    data.m_equip = (UnitRig.EquipType)savedProp.equipMode;

                    if (savedProp.colors != null)
                    {
                        data.m_colors = new int[savedProp.colors.Length];
                        Array.Copy(savedProp.colors, data.m_colors, savedProp.colors.Length);
                    }
                    if (savedProp.isTeamColors != null)
                    {
                        data.m_isTeamColor = new bool[savedProp.isTeamColors.Length];
                        Array.Copy(savedProp.isTeamColors, data.m_isTeamColor, savedProp.isTeamColors.Length);
                    }

                    mgr.EquipNewProp(targetItem, data);

                    // Asignar alias, hueso y animación del cartucho al prop recién generado
                    if (Main.Instance != null && equipedList != null && equipedList.Count > 0)
                    {
                        // Takes the last entry of equipedClothes as the wrapper that EquipNewProp
                        // just created, and gives it the saved alias, bone and animation.
                        object newWrapper = equipedList[equipedList.Count - 1];
                        if (newWrapper != null)
                        {
                            if (!string.IsNullOrWhiteSpace(savedProp.customAlias))
                            {
                                Main.Instance.SetPropAlias(newWrapper, savedProp.customAlias);
                            }
                            if (!string.IsNullOrWhiteSpace(savedProp.attachBone))
                            {
                                Main.Instance.SetPropCustomBone(newWrapper, savedProp.attachBone, false);
                            }
                            if (savedProp.hasAnim && savedProp.animConfig != null)
                            {
                                // Stores a clone, so editing this prop's animation leaves the
                                // cartridge untouched. While the preview is playing it is
                                // refreshed after each animated prop is added.
                                Main.Instance.customPropAnims[newWrapper] = Main.ClonePropAnimConfig(savedProp.animConfig);
                                if (Main.Instance.isAnimPreviewPlaying)
                                {
                                    Main.Instance.RefreshEditorAnimPreview(mgr);
                                }
                            }
                        }
                    }
                }

                System.Reflection.MethodInfo setupUnitMethod = typeof(UnitEditorManager).GetMethod("SetupUnit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // The unit is rebuilt once after all props are equipped, not after each one.
                if (setupUnitMethod != null) setupUnitMethod.Invoke(mgr, new object[] { false });
            }
            catch (Exception) { }
        }
    }
}
