/*
 * Tracks hover X-ray highlighting and three sets of marked equipped props (delete, copy and group
 * transform) in the unit editor, and carries out the batch actions on them. Update calls
 * InjectPointerEventsToCells at most once every 1.5 seconds of unscaled time while the editor is
 * active. That pass fills wrapperToCell by reading each cell's private wrapper field and attaches
 * hover listeners to clothing cells and weapon buttons; leaving the editor resets those per-visit
 * caches. Highlighting swaps every collected renderer's shared materials for one cyan text-shader
 * material and records the originals so that ClearHighlight can restore them. Marking toggles
 * wrappers in the HashSets and tints their cells through wrapperToCell, while the delete, save and
 * apply actions reach the editor manager's private members through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using HarmonyLib;

namespace CalviLor
{
    /// <summary>
    /// Singleton MonoBehaviour whose public methods are called by cell and button listeners and by
    /// Main. The methods that look up editor objects with FindObjectOfType return early when none
    /// exists.
    /// </summary>
    public class HoverXRayGlobalManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the last instance to awake is the one published.
        /// </summary>
        public static HoverXRayGlobalManager Instance { get; private set; }
        
        // Record individual original materials per renderer to restore exactly when hover ends
        private Dictionary<Renderer, Material[]> originalMaterials = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Created in Start; it stays null if the shader is not found, and then both
        /// HighlightPropFromWrapper and ApplyXRayToRenderer do nothing.
        /// </summary>
        private Material xrayMaterial;

        /// <summary>
        /// Unscaled time after which Update may run the next injection pass; starting at zero makes
        /// the first active frame inject immediately.
        /// </summary>
        private float nextInjectionTime = 0f;
        
        /// <summary>
        /// Wrappers marked for deletion, with their cells tinted (1, 0.4, 0.4) while marked;
        /// ExecuteMassDelete consumes this set and then empties it.
        /// </summary>
        public HashSet<object> markedForDeletion = new HashSet<object>();
        /// <summary>
        /// Wrappers marked for copy, tinted (0.4, 1, 0.4); ExecuteMassCopy saves them into one
        /// cartridge and then clears all marks.
        /// </summary>
        public HashSet<object> markedForCopy = new HashSet<object>();
        /// <summary>
        /// Wrappers in the group-transform selection, tinted (1, 0.85, 0.3). Each membership change
        /// is followed by RebakeGroupSnapshots, or by ClearAllMarks, so groupBaseSnapshots and
        /// groupPivot follow this set.
        /// </summary>
        public HashSet<object> markedForGroup = new HashSet<object>();

        // Group Transform: shared pivot + base snapshot baked at mark time.
        // Slider always represents the ABSOLUTE additional buff on top of the snapshot,
        // never an accumulated delta, so it cannot drift across frames/scene changes.
        public Dictionary<object, PropTransformSnapshot> groupBaseSnapshots = new Dictionary<object, PropTransformSnapshot>();
        /// <summary>
        /// Mean of the decoded positions of the group wrappers that have propData, recomputed by
        /// RebakeGroupSnapshots and zero when none qualify. Example: positions (0,1,0) and (2,1,0)
        /// give a pivot of (1,1,0).
        /// </summary>
        public Vector3 groupPivot = Vector3.zero;
        
        // Reverse lookup: Wrapper -> UnitEditorEquipedClothingCell
        public Dictionary<object, UnitEditorEquipedClothingCell> wrapperToCell = new Dictionary<object, UnitEditorEquipedClothingCell>();
        
        // Cache for item lookup to avoid massive FindObjectsOfTypeAll lag spikes
        private Dictionary<string, CharacterItem> itemCache = new Dictionary<string, CharacterItem>();

        // Cache the target grid reference so we don't constantly scan for it in every frame
        private UnitEditorEquipedClothingGrid cachedGrid = null;

        // Cache which UnitEditorContentGrid button instance IDs we have already
        // inspected, so per-frame weapon re-caching only runs on first encounter.
        private readonly HashSet<int> inspectedButtonIds = new HashSet<int>();

        // Cached FieldInfo for the private 'wrapper' field. Avoids reflection
        // on every frame for every marked cell.
        private static readonly FieldInfo cellWrapperField =
            typeof(UnitEditorEquipedClothingCell)
                .GetField("wrapper", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Scans the live editor UI and attaches hover listeners in a repeatable way. Cells get an
        /// XRayCellListener only when they lack one, and weapon-library buttons are inspected once
        /// per instance ID. wrapperToCell is refreshed on every call. Runs from Update on a 1.5 s
        /// cadence, and directly from the SelectAll methods so the registry is current before they
        /// tint cells.
        /// </summary>
        private void InjectPointerEventsToCells()
        {
            // Only inject listeners while the editor is active.
            if (Main.Instance != null && Main.Instance.IsUCActive())
            {
                // 1. Inject listeners into the Equipped Clothing Grid
                if (cachedGrid == null)
                    cachedGrid = GameObject.FindObjectOfType<UnitEditorEquipedClothingGrid>();

                // Unity's overloaded == treats a destroyed grid as null, so a stale cache triggers
                // a fresh FindObjectOfType above, and a grid that is still missing skips cell
                // injection entirely.
                if (cachedGrid != null)
                {
                    // Passing true includes inactive children, but the loop then skips any cell
                    // not active in the hierarchy, so hidden cells neither register nor get
                    // listeners.
                    UnitEditorEquipedClothingCell[] cells = cachedGrid.GetComponentsInChildren<UnitEditorEquipedClothingCell>(true);
                    for (int i = 0; i < cells.Length; i++)
                    {
                        UnitEditorEquipedClothingCell cell = cells[i];
                        if (cell == null || !cell.gameObject.activeInHierarchy) continue;

                        // Always populate the wrapper registry for every visible cell.
                        // Once a prop is added to a marked list, RefreshCells stops
                        // firing PTR_Enter/Down/Up forever, so the registry would
                        // otherwise go stale and every consumer of wrapperToCell
                        // would silently fall through (SQOL transform, Ctrl+V, etc).
                        if (cellWrapperField != null)
                        {
                            // Reads the cell's private wrapper through the cached FieldInfo.
                            // Assigning by key means that a wrapper shown by a rebuilt cell points
                            // at the newest cell.
                            object w = cellWrapperField.GetValue(cell);
                            if (w != null) wrapperToCell[w] = cell;
                        }

                        // The GetComponent check keeps repeated passes from stacking listeners on
                        // one cell, and Setup runs only when the listener is first added.
                        XRayCellListener listener = cell.gameObject.GetComponent<XRayCellListener>();
                        if (listener == null)
                        {
                            listener = cell.gameObject.AddComponent<XRayCellListener>();
                            listener.Setup(cell);
                        }
                    }
                }

                // 2. Inject listeners into the Main Weapon Library + cache weapons on buttons
                if (!SQOLUnitModeManager.enableWeaponXRay) return;

                // Every content grid in the scene is scanned. Only buttons that are active now are
                // collected (GetComponentsInChildren with false), so a button revealed later is
                // picked up on a later pass.
                UnitEditorContentGrid[] grids = UnityEngine.Object.FindObjectsOfType<UnitEditorContentGrid>();
                for (int g = 0; g < grids.Length; g++)
                {
                    UnitEditorContentGrid grid = grids[g];
                    if (grid == null || !grid.gameObject.activeInHierarchy) continue;

                    Button[] btns = grid.GetComponentsInChildren<Button>(false);
                    for (int b = 0; b < btns.Length; b++)
                    {
                        Button btn = btns[b];
                        if (btn == null) continue;

                        // The instance ID is recorded before inspection, so a button is examined
                        // at most once until Update clears the set on leaving the editor; a button
                        // that held no weapon item when first seen is not re-examined before then.
                        int btnId = btn.GetInstanceID();
                        if (inspectedButtonIds.Contains(btnId)) continue;
                        inspectedButtonIds.Add(btnId);

                        // Already has listener (from a prior frame)
                        if (btn.gameObject.GetComponent<SQOLWeaponHoverListener>() != null) continue;

                        // Inspect components on this button for publicly serialized CharacterItems
                        MonoBehaviour[] comps = btn.GetComponents<MonoBehaviour>();
                        // Each MonoBehaviour on the button is searched for CharacterItem-typed
                        // fields. The first field in that component holding an item with a Weapon
                        // component gets a SQOLWeaponHoverListener wired to the shared X-ray
                        // material.
                        for (int i = 0; i < comps.Length; i++)
                        {
                            MonoBehaviour comp = comps[i];
                            if (comp == null) continue;

                            System.Type ctype = comp.GetType();
                            // Field lists are memoised per component type, so the reflection scan
                            // runs once per type rather than once per button.
                            FieldInfo[] cachedFields = GetCharacterItemFields(ctype);
                            for (int f = 0; f < cachedFields.Length; f++)
                            {
                                // The 'as' cast gives null for an empty field, and the check below
                                // skips it just like an item without a Weapon component.
                                CharacterItem item = cachedFields[f].GetValue(comp) as CharacterItem;
                                if (item != null && item.GetComponent<Weapon>() != null)
                                {
                                    SQOLWeaponHoverListener weaponListener = btn.gameObject.AddComponent<SQOLWeaponHoverListener>();
                                    // Passes the same material instance that prop highlighting
                                    // uses, so both hover paths share one look.
                                    weaponListener.Setup(item, xrayMaterial);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        // type별 캐시된 CharacterItem 타입 필드 목록
        private static readonly Dictionary<Type, FieldInfo[]> cachedCharItemFieldsByType =
            new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Returns, and caches per type, the instance fields (public and non-public) whose declared
        /// type is CharacterItem or derives from it. Without DeclaredOnly, reflection also returns
        /// inherited public and protected fields, but not private fields declared on base classes.
        /// </summary>
        private static FieldInfo[] GetCharacterItemFields(Type t)
        {
            FieldInfo[] cached;
            if (cachedCharItemFieldsByType.TryGetValue(t, out cached)) return cached;

            FieldInfo[] all = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            List<FieldInfo> filtered = new List<FieldInfo>();
            for (int k = 0; k < all.Length; k++)
            {
                // IsAssignableFrom also accepts fields typed as a subclass. Fields declared as
                // object or as an interface are excluded even when they hold an item.
                if (typeof(CharacterItem).IsAssignableFrom(all[k].FieldType))
                    filtered.Add(all[k]);
            }
            FieldInfo[] result = filtered.ToArray();
            // Empty results are cached as well, so types with no such fields are not reflected on
            // again.
            cachedCharItemFieldsByType[t] = result;
            return result;
        }

        /// <summary>
        /// Runs before Start, so Instance is available before xrayMaterial exists.
        /// </summary>
        void Awake()
        {
            Instance = this;
        }

        void Start()
        {
            Shader hiddenShader = Shader.Find("GUI/Text Shader");
            if (hiddenShader != null)
            {
                xrayMaterial = new Material(hiddenShader);
                // Cyan (R 0, G 1, B 1) at alpha 0.8. This one material replaces every slot on each
                // highlighted renderer.
                xrayMaterial.color = new Color(0f, 1f, 1f, 0.8f); 
            }
        }

        /// <summary>
        /// Has two modes. Outside the editor it resets the per-visit caches and returns. Inside the
        /// editor it throttles injection to one pass per 1.5 seconds. When Main.Instance is null
        /// the injection pass runs on schedule but does nothing, because InjectPointerEventsToCells
        /// also requires it.
        /// </summary>
        void Update()
        {
            // An exception from the lookups or reflection is swallowed before nextInjectionTime is
            // advanced, so the pass is attempted again on the next frame.
            try
            {
                if (Main.Instance != null && !Main.Instance.IsUCActive())
                {
                    // The Count check makes the reset run once after leaving the editor rather
                    // than on every inactive frame, because the set is empty afterwards.
                    if (inspectedButtonIds.Count > 0)
                    {
                        inspectedButtonIds.Clear();
                        wrapperToCell.Clear();

                        // Release the cached grid reference when leaving the editor.
                        // The grid is destroyed and recreated on every visit.
                        cachedGrid = null;
                    }

                    return;
                }

                // unscaledTime keeps the cadence running even when Time.timeScale is 0. Example: a
                // pass at t=10.0 allows the next pass only after t=11.5.
                if (Time.unscaledTime > nextInjectionTime)
                {
                    InjectPointerEventsToCells();
                    nextInjectionTime = Time.unscaledTime + 1.5f;
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }

        //==========================================================================
        // X-Ray Hover Connection
        //==========================================================================

        public void HighlightPropFromCell(UnitEditorEquipedClothingCell cell)
        {
            // Hover entry point for a cell: reads the cell's private wrapper by reflection on each
            // call and hands it on. It does nothing while Main.isHoverXRayEnabled is false.
            if (!Main.isHoverXRayEnabled) return;
            FieldInfo wrapperField = typeof(UnitEditorEquipedClothingCell).GetField("wrapper", BindingFlags.NonPublic | BindingFlags.Instance);
            if (wrapperField == null) return;
            object wrapperObj = wrapperField.GetValue(cell);
            HighlightPropFromWrapper(wrapperObj);
        }

        /// <summary>
        /// Highlights one prop at a time. It applies the equip-mode filter, releases the previous
        /// highlight, then recolours every renderer that CollectAllPropRenderers finds on the
        /// wrapper's spawned prop. A prop rejected by the filter returns before ClearHighlight, so
        /// any current highlight stays in place.
        /// </summary>
        public void HighlightPropFromWrapper(object wrapper)
        {
            if (wrapper == null || !Main.isHoverXRayEnabled || xrayMaterial == null) return;

            var uW = wrapper as UnitEditorManager.EquipedClothingWrapper;
            if (uW != null && uW.propData != null)
            {
                // m_equip is compared by its integer value, and a Main.xrayFilterMode of -1
                // disables the filter. Example: with the filter set to 2, a prop whose m_equip
                // casts to 0 returns without highlighting.
                int propMode = (int)uW.propData.m_equip;
                if (Main.xrayFilterMode != -1 && propMode != Main.xrayFilterMode)
                {
                    return;
                }
            }

            // Always release the previously-highlighted prop's materials
            // before applying xray to a new one.
            ClearHighlight();

            // Objects of any other wrapper type pass the filter above because uW was null, but
            // they highlight nothing, since only this type's spawnedProp is used.
            var uWFallback = wrapper as UnitEditorManager.EquipedClothingWrapper;
            if (uWFallback != null && uWFallback.spawnedProp != null)
            {
                HashSet<Renderer> allRenderers = CollectAllPropRenderers(uWFallback.spawnedProp);
                foreach (Renderer r in allRenderers)
                {
                    ApplyXRayToRenderer(r);
                }
            }
        }

        // Renderer could not always be found by direct GetComponent
        // (e.g. multiple GameObjects in the field, inactive leaf objects),
        // so collect ALL renderers:
        // Scan through every field on the spawned prop class and its base classes
        // Exclude any fields that point to the core unit
        // Use reflection to capture associations regardless of field name
        private HashSet<Renderer> CollectAllPropRenderers(CharacterItem spawnedProp)
        {
            // Builds the union of two sources, with duplicates removed by the HashSet: every
            // renderer under the item's own GameObject (inactive ones included) and the renderers
            // reachable from its fields. A null prop yields an empty set, which makes the caller's
            // loop a no-op.
            HashSet<Renderer> renderers = new HashSet<Renderer>();
            if (spawnedProp == null) return renderers;

            // 1. The item's own GameObject (for directly placed prop renderers)
            if (spawnedProp.gameObject != null)
            {
                Renderer[] ownRenderers = spawnedProp.gameObject.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in ownRenderers)
                {
                    if (r != null) renderers.Add(r);
                }
            }

            // 2. Scan through every field on the spawned prop class and its base classes
            Type type = spawnedProp.GetType();
            // Walks up the class chain and stops before MonoBehaviour or Component. With
            // DeclaredOnly, each level reports only its own fields, so private base-class fields
            // are visited too and no field is visited twice.
            while (type != null && type != typeof(MonoBehaviour) && type != typeof(Component) && type != typeof(object))
            {
                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (FieldInfo f in fields)
                {
                    // A reflection failure on one field is swallowed here, so the remaining fields
                    // are still scanned.
                    try
                    {
                        // Case-insensitive substring test on the field name. Example: fields named
                        // 'parentRig' or 'UnitOwner' are skipped whatever their type.
                        string lowerName = f.Name.ToLower();
                        // Ignore key structures that point to the core Unit, not the individual prop mesh
                        if (lowerName.Contains("unit") || lowerName.Contains("root") || lowerName.Contains("parent") || lowerName.Contains("catalog"))
                        {
                            continue;
                        }

                        // The lowered name is passed on because ExtractRenderersFromFieldObject
                        // filters single GameObjects by it.
                        object val = f.GetValue(spawnedProp);
                        if (val == null) continue;

                        ExtractRenderersFromFieldObject(val, lowerName, renderers);
                    }
                    catch (Exception)
                    {
                    }
                }
                type = type.BaseType;
            }

            return renderers;
        }

        // Value-type-aware extraction: accepts Renderer, GameObject, array/container
        private void ExtractRenderersFromFieldObject(object val, string fieldName, HashSet<Renderer> renderers)
        {
            // Dispatches on the value's runtime type. A Renderer is taken directly. A GameObject
            // contributes its renderers only if it passes IsSafePropSubObject and the field name
            // matches a listed substring. Any other enumerable, except a string or Transform, is
            // walked one level deep.
            if (val == null) return;

            if (val is Renderer singleRenderer)
            {
                renderers.Add(singleRenderer);
                return;
            }

            if (val is GameObject go)
            {
                // Both checks must pass. Example: a field 'leftHandObject' lowers to
                // 'lefthandobject' and matches 'left', while a GameObject in a field named
                // 'effect' matches nothing and is ignored.
                if (IsSafePropSubObject(go))
                {
                    // Accept if it belongs to standard physical parts (HiddenUnits included)
                    if (fieldName.Contains("right") || fieldName.Contains("left") || fieldName.Contains("rig") || fieldName.Contains("obj") || fieldName.Contains("prop") || fieldName.Contains("mesh"))
                    {
                        Renderer[] goRenderers = go.GetComponentsInChildren<Renderer>(true);
                        foreach (Renderer r in goRenderers)
                        {
                            if (r != null) renderers.Add(r);
                        }
                    }
                }
                return;
            }

            // Transform is enumerable over its children in Unity and a string enumerates
            // characters, so both are excluded. GameObjects found inside a collection are not
            // subject to the field-name filter that single GameObjects get.
            if (val is IEnumerable enumerable && !(val is string) && !(val is Transform))
            {
                foreach (object item in enumerable)
                {
                    if (item == null) continue;

                    if (item is Renderer itemRenderer)
                    {
                        renderers.Add(itemRenderer);
                    }
                    else if (item is GameObject itemGo)
                    {
                        if (IsSafePropSubObject(itemGo))
                        {
                            Renderer[] goRenderers = itemGo.GetComponentsInChildren<Renderer>(true);
                            foreach (Renderer r in goRenderers)
                            {
                                if (r != null) renderers.Add(r);
                            }
                        }
                    }
                    else
                    {
                        // Handle nested structural classes (e.g. Handgear containers)
                        FieldInfo[] itemFields = item.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // For other element types, only fields typed as Renderer or a subclass are
                        // read, public and private alike. Collections nested inside the element
                        // are not followed.
                        foreach (FieldInfo itemF in itemFields)
                        {
                            if (typeof(Renderer).IsAssignableFrom(itemF.FieldType))
                            {
                                Renderer r = itemF.GetValue(item) as Renderer;
                                if (r != null) renderers.Add(r);
                            }
                        }
                    }
                }
            }
        }

        // Whitelist-style SafeProp check definition
        private bool IsSafePropSubObject(GameObject go)
        {
            // Rejects null and any GameObject that has a Unit or UnitRig component on itself;
            // parents and children are not checked.
            if (go == null) return false;

            // Exclude any scripts/components associated with unit roots/rigs
            if (go.GetComponent<Unit>() != null || go.GetComponent<UnitRig>() != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the X-ray once per renderer: the original array is saved only on the first call,
        /// and every slot is replaced so multi-material meshes are covered. Example: a renderer
        /// with 3 materials receives a new 3-element array all pointing at xrayMaterial.
        /// </summary>
        private void ApplyXRayToRenderer(Renderer r)
        {
            if (r == null || xrayMaterial == null) return;

            if (!originalMaterials.ContainsKey(r))
            {
                // Working with shared materials avoids creating per-renderer material instances.
                // The getter returns a new array, so the saved array is unaffected by the swap
                // below.
                originalMaterials[r] = r.sharedMaterials;
                Material[] mats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    mats[i] = xrayMaterial;
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Restores each recorded renderer's original array and then empties the record; renderers
        /// destroyed in the meantime fail Unity's null check and are skipped. With nothing recorded
        /// it does nothing, which lets callers invoke it unconditionally.
        /// </summary>
        public void ClearHighlight()
        {
            foreach (var kvp in originalMaterials)
            {
                if (kvp.Key != null)
                {
                    kvp.Key.sharedMaterials = kvp.Value;
                }
            }
            originalMaterials.Clear();
        }

        /// <summary>
        /// Sets the same colour on the cell's background Image and on its private icon Image, with
        /// white as the unmarked colour. A wrapper marked in several sets shows the colour of its
        /// most recent toggle, and unmarking it from any set turns it white.
        /// </summary>
        private void TintCell(UnitEditorEquipedClothingCell cell, Color color)
        {
            if (cell == null) return;
            Image bgImage = cell.GetComponent<Image>();
            if (bgImage != null) bgImage.color = color;
            FieldInfo iconField = typeof(UnitEditorEquipedClothingCell).GetField("icon", BindingFlags.NonPublic | BindingFlags.Instance);
            if (iconField != null)
            {
                Image icon = iconField.GetValue(cell) as Image;
                if (icon != null) icon.color = color;
            }
        }

        /// <summary>
        /// Turns every cell known to wrapperToCell white, not only the marked ones, then empties
        /// all three mark sets and resets the group snapshot state.
        /// </summary>
        public void ClearAllMarks()
        {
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

        // Re-bakes the base snapshot for every wrapper currently in markedForGroup,
        // using their CURRENT transform as the new base. Called whenever the
        // selection changes (new wrapper marked / unmarked), so the slider starts
        // from neutral (zero buff) relative to the new baseline and cannot drift.
        public void RebakeGroupSnapshots()
        {
            // Only EquipedClothingWrapper entries with propData get a snapshot and count toward
            // the pivot; other wrappers stay in markedForGroup without a snapshot. Example: three
            // wrappers, one of them lacking propData, give a pivot averaged over two positions.
            groupBaseSnapshots.Clear();
            if (markedForGroup.Count == 0)
            {
                groupPivot = Vector3.zero;
                return;
            }

            Vector3 pivotAccum = Vector3.zero;
            int count = 0;
            foreach (var w in markedForGroup)
            {
                var uW = w as UnitEditorManager.EquipedClothingWrapper;
                if (uW != null && uW.propData != null)
                {
                    Vector3 rot, pos;
                    // m_positionOffset carries rotation and position in one Vector3.
                    // DecodePositionOffset splits it, and only the position feeds the pivot.
                    Main.DecodePositionOffset(uW.propData.m_positionOffset, out rot, out pos);
                    // The snapshot holds scale, position and rotation exactly as stored now, so
                    // the sliders' zero means no change from this state.
                    var snap = new PropTransformSnapshot { scale = uW.propData.m_scale, pos = pos, rot = rot };
                    groupBaseSnapshots[w] = snap;
                    pivotAccum += pos;
                    count++;
                }
            }
            // The guard avoids dividing by zero when no wrapper qualified.
            groupPivot = count > 0 ? pivotAccum / count : Vector3.zero;
        }

        /// <summary>
        /// Cell entry point. It resolves the wrapper and registers the cell in wrapperToCell so the
        /// tint applies even before the next injection pass. Null wrappers are ignored.
        /// </summary>
        public void ToggleMarkForGroup(UnitEditorEquipedClothingCell cell)
        {
            FieldInfo wrapperField = typeof(UnitEditorEquipedClothingCell).GetField("wrapper", BindingFlags.NonPublic | BindingFlags.Instance);
            if (wrapperField == null) return;
            object wrapperObj = wrapperField.GetValue(cell);
            if (wrapperObj == null) return;
            wrapperToCell[wrapperObj] = cell;
            ToggleMarkForGroupWrapper(wrapperObj);
        }

        public void ToggleMarkForGroupWrapper(object wrapper)
        {
            if (wrapper == null) return;

            // If the selection currently has wrappers marked, re-bake with the
            // existing set BEFORE changing membership so the in-progress buff
            // becomes the new baseline.
            if (markedForGroup.Count > 0 && Main.Instance != null)
            {
                RebakeGroupSnapshots();
                Main.Instance.ResetGroupSlidersToNeutral();
            }

            // Adding a wrapper also forces the transform UI open; removing one leaves the UI as it
            // is.
            if (markedForGroup.Contains(wrapper))
            {
                markedForGroup.Remove(wrapper);
                UnitEditorEquipedClothingCell cell;
                if (wrapperToCell.TryGetValue(wrapper, out cell)) TintCell(cell, Color.white);
            }
            else
            {
                markedForGroup.Add(wrapper);
                UnitEditorEquipedClothingCell cell;
                if (wrapperToCell.TryGetValue(wrapper, out cell)) TintCell(cell, new Color(1f, 0.85f, 0.3f));
                if (Main.Instance != null && !Main.Instance.showTransformUI)
                    Main.Instance.showTransformUI = true;
            }

            // This second re-bake reflects the new membership, so the pivot moves to the new mean
            // and the reset sliders start from the updated baseline.
            RebakeGroupSnapshots();

            if (Main.Instance != null)
            {
                // Different prop group = different undo context, so prior buffs can't
                // accidentally be replayed onto the newly selected prop.
                Main.Instance.groupUndoStack.Clear();
                Main.Instance.ResetGroupSlidersToNeutral();
            }
        }

        /// <summary>
        /// Replaces the group selection with every non-null wrapper in
        /// Main.Instance.currentEquippedWrappers. The injection pass runs first so that
        /// wrapperToCell is current for tinting; wrappers without a registered cell are still
        /// marked but not tinted.
        /// </summary>
        public void SelectAllForGroup()
        {
            if (Main.Instance == null) return;
            InjectPointerEventsToCells();
            markedForGroup.Clear();
            foreach (var w in Main.Instance.currentEquippedWrappers)
            {
                if (w != null)
                {
                    markedForGroup.Add(w);
                    UnitEditorEquipedClothingCell cell;
                    if(wrapperToCell.TryGetValue(w, out cell))
                    {
                        TintCell(cell, new Color(1f, 0.85f, 0.3f));
                    }
                }
            }
            RebakeGroupSnapshots();
            // Mirror ToggleMarkForGroupWrapper: a new selection gets a fresh undo
            // context and neutral sliders.
            Main.Instance.groupUndoStack.Clear();
            Main.Instance.ResetGroupSlidersToNeutral();
        }

        /// <summary>
        /// Same wrapper resolution as ToggleMarkForGroup, feeding the deletion set.
        /// </summary>
        public void ToggleMarkForDeletion(UnitEditorEquipedClothingCell cell)
        {
            FieldInfo wrapperField = typeof(UnitEditorEquipedClothingCell).GetField("wrapper", BindingFlags.NonPublic | BindingFlags.Instance);
            if (wrapperField == null) return;
            object wrapperObj = wrapperField.GetValue(cell);
            if (wrapperObj == null) return;
            wrapperToCell[wrapperObj] = cell;
            ToggleMarkForDeletionWrapper(wrapperObj);
        }

        /// <summary>
        /// Pure toggle with a tint. Membership uses the wrapper's Equals and GetHashCode, which is
        /// reference identity unless the wrapper type overrides them.
        /// </summary>
        public void ToggleMarkForDeletionWrapper(object wrapper)
        {
            if (wrapper == null) return;
            if (markedForDeletion.Contains(wrapper))
            {
                markedForDeletion.Remove(wrapper);
                UnitEditorEquipedClothingCell cell;
                if(wrapperToCell.TryGetValue(wrapper, out cell)) TintCell(cell, Color.white);
            }
            else
            {
                markedForDeletion.Add(wrapper);
                UnitEditorEquipedClothingCell cell;
                if(wrapperToCell.TryGetValue(wrapper, out cell)) TintCell(cell, new Color(1f, 0.4f, 0.4f));
            }
        }

        /// <summary>
        /// Fills the deletion set with every equipped wrapper, with no snapshot or undo handling;
        /// the injection pass first refreshes wrapperToCell so the red tints reach the visible
        /// cells.
        /// </summary>
        public void SelectAllForDeletion()
        {
            if (Main.Instance == null) return;
            InjectPointerEventsToCells();
            markedForDeletion.Clear();

            foreach (var w in Main.Instance.currentEquippedWrappers)
            {
                if (w != null)
                {
                    markedForDeletion.Add(w);
                    UnitEditorEquipedClothingCell cell;
                    if (wrapperToCell.TryGetValue(w, out cell))
                    {
                        TintCell(cell, new Color(1f, 0.4f, 0.4f));
                    }
                }
            }
        }

        /// <summary>
        /// Removes every wrapper in markedForDeletion from the editor, then resets the marks, the
        /// highlighting manager, the item counts, the unit and the clothing grid. For each wrapper
        /// it first tries the editor's RemoveProp. Only if that method is missing or throws does it
        /// remove the wrapper from equipedClothes and destroy the prop and cell itself. Without a
        /// UnitEditorManager it returns early and the marks are kept.
        /// </summary>
        public void ExecuteMassDelete()
        {
            // Restore original materials on any highlighted renderers before
            // modifying the equipped-clothing collection, so no renderer keeps
            // carrying the xray material.
            ClearHighlight();

            UnitEditorManager manager = GameObject.FindObjectOfType<UnitEditorManager>();
            if (manager == null) return;

            // Clear last-selected wrapper reference if it's being deleted
            if (Main.Instance != null && Main.Instance.lastSelectedWrapper != null && markedForDeletion.Contains(Main.Instance.lastSelectedWrapper))
            {
                // Dropped before the loop, so Main holds no reference to a wrapper that is about
                // to leave the editor.
                Main.Instance.lastSelectedWrapper = null;
            }

            FieldInfo eqClothesField = typeof(UnitEditorManager).GetField("equipedClothes", BindingFlags.NonPublic | BindingFlags.Instance);
            // Read once by reflection. A null here turns off both the list fallback and the final
            // grid refresh.
            IList eqClothes = eqClothesField != null ? eqClothesField.GetValue(manager) as IList : null;

            // AccessTools.Method finds the method regardless of its visibility and returns null
            // when no method named RemoveProp exists.
            MethodInfo removePropMethod = AccessTools.Method(typeof(UnitEditorManager), "RemoveProp");

            // Iterates over a copy so the mark set is never changed while it is being enumerated;
            // the set itself is emptied afterwards by ClearAllMarks.
            List<object> wrappersToProcess = new List<object>(markedForDeletion);
            foreach (object deletedWrapper in wrappersToProcess)
            {
                if (deletedWrapper == null) continue;

                if (Main.Instance != null)
                {
                    // Removes the wrapper from Main's alias and equipped lists whichever removal
                    // path follows.
                    Main.Instance.customPropNames.Remove(deletedWrapper);
                    Main.Instance.currentEquippedWrappers.Remove(deletedWrapper);
                }

                bool callBaseRemoved = false;
                // Use native RemoveProp for props
                if (removePropMethod != null)
                {
                    try
                    {
                        // If RemoveProp itself throws, Invoke raises TargetInvocationException.
                        // That is caught here and sends this wrapper to the manual fallback.
                        removePropMethod.Invoke(manager, new object[] { deletedWrapper });
                        callBaseRemoved = true;
                    }
                    catch (Exception) { }
                }

                if (!callBaseRemoved)
                {
                    // Fallback: Remove from manual collections
                    if (eqClothes != null)
                    {
                        eqClothes.Remove(deletedWrapper);
                    }

                    // spawnedProp is looked up by name on the wrapper's runtime type. Only a
                    // Component value is destroyed, together with its whole GameObject, and Unity
                    // defers the destruction to the end of the frame.
                    FieldInfo spawnedPropField = deletedWrapper.GetType().GetField("spawnedProp", BindingFlags.Public | BindingFlags.Instance);
                    if (spawnedPropField != null)
                    {
                        object spawnedProp = spawnedPropField.GetValue(deletedWrapper);
                        if (spawnedProp is Component cItem && cItem.gameObject != null)
                        {
                            UnityEngine.Object.Destroy(cItem.gameObject);
                        }
                    }

                    // The cell is found through wrapperToCell, so a wrapper whose cell was never
                    // registered leaves that cell for the later grid refresh.
                    UnitEditorEquipedClothingCell cell;
                    if (wrapperToCell.TryGetValue(deletedWrapper, out cell) && cell != null)
                    {
                        UnityEngine.Object.Destroy(cell.gameObject);
                    }
                }
                
                // Clean up wrapperToCell mapping
                wrapperToCell.Remove(deletedWrapper);
            }

            // Empty the marked lists before any post-deletion refresh, so there
            // is nothing left to re-apply state to.
            ClearAllMarks();

            // Force clean UI reset of highlighting manager using generic reflection
            try
            {
                // Stops the highlighting manager's coroutines, then uses reflection over its
                // fields to clear every list and dictionary and to null every field whose type
                // name contains 'Wrapper', so it keeps no deleted wrapper. Value-type and string
                // fields are left alone, and failures are ignored.
                UnitEditorHighlightingManager hmanager = GameObject.FindObjectOfType<UnitEditorHighlightingManager>();
                if (hmanager != null)
                {
                    hmanager.StopAllCoroutines();
                    FieldInfo[] hFields = typeof(UnitEditorHighlightingManager).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    foreach (var hf in hFields)
                    {
                        if (hf.FieldType.IsValueType || hf.FieldType == typeof(string)) continue;
                        if (typeof(IList).IsAssignableFrom(hf.FieldType))
                        {
                            IList list = hf.GetValue(hmanager) as IList;
                            if (list != null) list.Clear();
                        }
                        else if (typeof(IDictionary).IsAssignableFrom(hf.FieldType))
                        {
                            IDictionary dict = hf.GetValue(hmanager) as IDictionary;
                            if (dict != null) dict.Clear();
                        }
                        else if (hf.FieldType.Name.Contains("Wrapper"))
                        {
                            hf.SetValue(hmanager, null);
                        }
                    }
                }
            }
            catch (Exception) { }

            if (manager.UIManager != null)
            {
                manager.UIManager.UpdateItemCounts();
            }

            // Trigger the native unit setup refresh
            MethodInfo setupUnitMethod = typeof(UnitEditorManager).GetMethod("SetupUnit", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Looked up with both public and non-public flags so it is found whatever its
            // visibility; it is called with a single false argument.
            if (setupUnitMethod != null)
            {
                setupUnitMethod.Invoke(manager, new object[] { false });
            }

            // Refresh the Equipped Clothing UI grid using the FULL wrappers list
            try
            {
                UnitEditorEquipedClothingGrid equipGrid = GameObject.FindObjectOfType<UnitEditorEquipedClothingGrid>();
                if (equipGrid != null && eqClothes != null)
                {
                    // Tries Populate, then Setup, then Refresh, and uses the first that exists. It
                    // is invoked only if it takes one parameter (which receives the full
                    // equipedClothes list) or none; any other signature skips the refresh.
                    MethodInfo method = AccessTools.Method(typeof(UnitEditorEquipedClothingGrid), "Populate") ?? 
                                        AccessTools.Method(typeof(UnitEditorEquipedClothingGrid), "Setup") ?? 
                                        AccessTools.Method(typeof(UnitEditorEquipedClothingGrid), "Refresh");
                    
                    if (method != null)
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters.Length == 1) method.Invoke(equipGrid, new object[] { eqClothes });
                        else if (parameters.Length == 0) method.Invoke(equipGrid, null);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Cell-side counterpart of ToggleMarkForCopyWrapper, resolving and registering the wrapper
        /// the same way as the other Toggle methods.
        /// </summary>
        public void ToggleMarkForCopy(UnitEditorEquipedClothingCell cell)
        {
            FieldInfo wrapperField = typeof(UnitEditorEquipedClothingCell).GetField("wrapper", BindingFlags.NonPublic | BindingFlags.Instance);
            if (wrapperField == null) return;
            object wrapperObj = wrapperField.GetValue(cell);
            if (wrapperObj == null) return;
            wrapperToCell[wrapperObj] = cell;
            ToggleMarkForCopyWrapper(wrapperObj);
        }

        public void ToggleMarkForCopyWrapper(object wrapper)
        {
            if (wrapper == null) return;
            if (markedForCopy.Contains(wrapper))
            {
                markedForCopy.Remove(wrapper);
                UnitEditorEquipedClothingCell cell;
                if (wrapperToCell.TryGetValue(wrapper, out cell)) TintCell(cell, Color.white);
            }
            else
            {
                markedForCopy.Add(wrapper);
                UnitEditorEquipedClothingCell cell;
                if(wrapperToCell.TryGetValue(wrapper, out cell)) TintCell(cell, new Color(0.4f, 1f, 0.4f));
            }
        }

        /// <summary>
        /// Saves every currently equipped wrapper, marked or not, into a new cartridge. It returns
        /// early when Main is missing or nothing is equipped.
        /// </summary>
        public void ExecuteSaveAllAsCartridge()
        {
            if (Main.Instance == null || Main.Instance.currentEquippedWrappers.Count == 0) return;
            
            SaveWrappersToNewCartridge(Main.Instance.currentEquippedWrappers);
        }

        /// <summary>
        /// Saves the copy-marked wrappers, then clears all marks (deletion and group too) and turns
        /// mass-copy mode off. An empty selection creates no cartridge but still clears the marks
        /// and leaves the mode.
        /// </summary>
        public void ExecuteMassCopy()
        {
            SaveWrappersToNewCartridge(markedForCopy);
            ClearAllMarks();
            Main.isMassCopyModeEnabled = false;
        }

        /// <summary>
        /// Builds one OutfitCartridge holding a SavedPropBlueprint for each wrapper whose public
        /// prop and propData fields are both set. propData members are read by name, so a missing
        /// member keeps the blueprint's default. The name counts the existing cartridges: with 2
        /// saved, the new one is 'Outfit Set 3'. The cartridge is stored only if at least one
        /// blueprint was made.
        /// </summary>
        private void SaveWrappersToNewCartridge(IEnumerable<object> wrappers)
        {
            OutfitCartridge cartridge = new OutfitCartridge();
            cartridge.cartridgeName = "Outfit Set " + (Main.savedCartridges.Count + 1);
            cartridge.showDeleteConfirm = false;

            foreach (var w in wrappers)
            {
                if (w == null) continue;
                FieldInfo propField = w.GetType().GetField("prop", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo dataField = w.GetType().GetField("propData", BindingFlags.Public | BindingFlags.Instance);

                if (propField != null && dataField != null)
                {
                    CharacterItem item = propField.GetValue(w) as CharacterItem;
                    object data = dataField.GetValue(w);
                    if (item != null && data != null)
                    {
                        SavedPropBlueprint bp = new SavedPropBlueprint();
                        bp.itemBase = item;
                        // The name is stored alongside the reference so ExecuteApplyCartridge can
                        // find the item by name when the reference is null.
                        bp.itemNameForSave = item.name;
                        if (Main.Instance != null)
                        {
                            bp.customAlias = Main.Instance.GetPropAlias(w);
                        }

                        Type dt = data.GetType();
                        FieldInfo scaleField = dt.GetField("m_scale", BindingFlags.Public | BindingFlags.Instance);
                        // The unboxing cast requires m_scale to hold a Vector3.
                        if (scaleField != null) bp.scale = (Vector3)scaleField.GetValue(data);

                        FieldInfo posOffField = dt.GetField("m_positionOffset", BindingFlags.Public | BindingFlags.Instance);
                        if (posOffField != null)
                        {
                            // Stored as separate rot and pos; ExecuteApplyCartridge packs them
                            // back with Main.EncodePositionOffset.
                            Vector3 packed = (Vector3)posOffField.GetValue(data);
                            Main.DecodePositionOffset(packed, out bp.rot, out bp.pos);
                        }

                        FieldInfo equipField = dt.GetField("m_equip", BindingFlags.Public | BindingFlags.Instance);
                        // The enum is kept as its int value and cast back to UnitRig.EquipType
                        // when the cartridge is applied.
                        if (equipField != null) bp.equipMode = (int)equipField.GetValue(data);

                        FieldInfo colorsField = dt.GetField("m_colors", BindingFlags.Public | BindingFlags.Instance);
                        if (colorsField != null)
                        {
                            int[] colors = colorsField.GetValue(data) as int[];
                            if (colors != null)
                            {
                                // The array is copied, so later edits to the live prop's colours
                                // leave the saved blueprint unchanged; the team-colour flags below
                                // get the same treatment.
                                bp.colors = new int[colors.Length];
                                Array.Copy(colors, bp.colors, colors.Length);
                            }
                        }

                        FieldInfo teamColField = dt.GetField("m_isTeamColor", BindingFlags.Public | BindingFlags.Instance);
                        if (teamColField != null)
                        {
                            bool[] isTeam = teamColField.GetValue(data) as bool[];
                            if (isTeam != null)
                            {
                                bp.isTeamColors = new bool[isTeam.Length];
                                Array.Copy(isTeam, bp.isTeamColors, isTeam.Length);
                            }
                        }

                        cartridge.props.Add(bp);
                    }
                }
            }

            // A cartridge with no usable wrappers is discarded, so the name counter does not
            // advance either.
            if (cartridge.props.Count > 0)
            {
                Main.savedCartridges.Add(cartridge);
            }
        }


        /// <summary>
        /// Equips each blueprint onto the current unit through the editor's EquipNewProp, then
        /// calls SetupUnit once. Item references come from the blueprint or, when null, from
        /// itemCache by name. Unresolved blueprints are counted first for the warning and then
        /// skipped. Any exception, including one partway through equipping, ends the method
        /// silently, and props already equipped stay on the unit.
        /// </summary>
        public void ExecuteApplyCartridge(OutfitCartridge cartridge)
        {
            try
            {
                UnitEditorManager manager = GameObject.FindObjectOfType<UnitEditorManager>();
                if (manager == null || cartridge.props.Count == 0) return;

                // Populate fast lookup dictionary once
                if (itemCache.Count == 0)
                {
                    // Built only while the cache is empty, so items loaded later are not added.
                    // FindObjectsOfTypeAll also returns assets and inactive objects, and with
                    // duplicate names the first item found wins.
                    CharacterItem[] allItems = Resources.FindObjectsOfTypeAll<CharacterItem>();
                    foreach (var ci in allItems)
                    {
                        if (!itemCache.ContainsKey(ci.name)) itemCache[ci.name] = ci;
                    }
                }

                FieldInfo eqClothesField = typeof(UnitEditorManager).GetField("equipedClothes", BindingFlags.NonPublic | BindingFlags.Instance);
                // May be null; the alias restoration below then does nothing, but the props are
                // still equipped.
                IList eqClothes = eqClothesField?.GetValue(manager) as IList;

                // Pre-count missing props BEFORE applying; surface to warning banner
                int missingCount = 0;
                foreach (var bp in cartridge.props)
                {
                    if (bp == null) continue;
                    // A blueprint counts as missing when it has no reference and its saved name is
                    // empty or absent from the cache. Example: 5 props with 2 unresolved give the
                    // message 'Missing 2/5 props'.
                    if (bp.itemBase == null && (string.IsNullOrEmpty(bp.itemNameForSave) || !itemCache.ContainsKey(bp.itemNameForSave)))
                        missingCount++;
                }
                if (Main.Instance != null)
                {
                    if (missingCount > 0)
                    {
                        // The text goes to Main's outfit warning and to SQOLWorkshopManager's
                        // status line in a reddish colour; a fully resolvable cartridge clears
                        // only the outfit warning.
                        Main.Instance.outfitWarningMessage = string.Format(
                            "⚠️ Missing {0}/{1} props! Required mods (e.g. HiddenUnits / UCM) may be missing.",
                            missingCount, cartridge.props.Count);
                        SQOLWorkshopManager.statusMessage = Main.Instance.outfitWarningMessage;
                        SQOLWorkshopManager.statusColor = new Color(1f, 0.45f, 0.35f);
                    }
                    else
                    {
                        Main.Instance.outfitWarningMessage = "";
                    }
                }

                foreach (var bp in cartridge.props)
                {
                    CharacterItem item = bp.itemBase;

                    // If the instance reference is null, look it up from our dictionary cache
                    if (item == null && !string.IsNullOrEmpty(bp.itemNameForSave))
                    {
                        if (itemCache.TryGetValue(bp.itemNameForSave, out CharacterItem cachedItem))
                        {
                            item = cachedItem;
                        }
                    }

                    // Blueprints that could not be resolved are skipped quietly here; they were
                    // already counted in the warning.
                    if (item == null) continue;

                    // A fresh PropItemData is built for each prop, with rot and pos packed back
                    // into the single m_positionOffset value.
                    PropItemData data = new PropItemData();
                    data.m_scale = bp.scale;
                    data.m_positionOffset = Main.EncodePositionOffset(bp.rot, bp.pos);
                    data.m_equip = (UnitRig.EquipType)bp.equipMode;

                    if (bp.colors != null)
                    {
                        data.m_colors = new int[bp.colors.Length];
                        Array.Copy(bp.colors, data.m_colors, bp.colors.Length);
                    }

                    if (bp.isTeamColors != null)
                    {
                        data.m_isTeamColor = new bool[bp.isTeamColors.Length];
                        Array.Copy(bp.isTeamColors, data.m_isTeamColor, bp.isTeamColors.Length);
                    }

                    // Apply prop natively
                    manager.EquipNewProp(item, data);

                    // Restore Custom Names if any
                    if (Main.Instance != null && !string.IsNullOrWhiteSpace(bp.customAlias) && eqClothes != null && eqClothes.Count > 0)
                    {
                        // The alias goes to the last element of equipedClothes, which relies on
                        // EquipNewProp appending the new wrapper at the end.
                        object newWrapper = eqClothes[eqClothes.Count - 1];
                        if (newWrapper != null) Main.Instance.SetPropAlias(newWrapper, bp.customAlias);
                    }
                }

                // Re-trigger the native unit setup refresh
                MethodInfo setupUnitMethod = typeof(UnitEditorManager).GetMethod("SetupUnit", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Called once after all props are equipped rather than once per prop, with the
                // same false argument as in ExecuteMassDelete.
                if (setupUnitMethod != null)
                {
                    setupUnitMethod.Invoke(manager, new object[] { false });
                }
            }
            catch (Exception) { }
        }
    }
}
