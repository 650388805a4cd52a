/*
 * Extends the game through a plugin that, at start-up, hooks the unit editor, the custom-unit save
 * call, the content database and layout placement with Harmony patches, then loads its themes,
 * presets, alias and unit-mode records and workshop data. The hooks tie the game's load and save
 * events to static managers. Loading a unit in the editor restores its saved prop nicknames and
 * unit-mode settings, and saving writes them back under the unit's identity and refreshes cached
 * and placed copies. Placing a layout swaps each unit's blueprint for its latest version. A unit's
 * identity is a text id plus a name, and ids that read as zero or end in "_0" count as absent.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;




namespace CalviLor
{
    [BepInPlugin("com.zalnelor.qolmod", "Zalnelor QoL Mod", "2.3.1")]
    public partial class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake. The static hooks reach instance members through it, and two of them return
        /// early while it is still null.
        /// </summary>
        public static Main Instance { get; private set; }

        /// <summary>
        /// Unity calls Awake once, when the plugin component is created. Each manual patch below
        /// sits in its own try block, so a target that cannot be found or patched skips only that
        /// hook. The outer catch swallows everything else, and a throw there also stops every
        /// loading step after it.
        /// </summary>
        private void Awake()
        {
            try
            {
                Instance = this;
                Logger.LogInfo("Zalnelor QoL Mod (v2.3.1) is loading...");
                
                // PatchAll applies every attribute-declared patch in this assembly. The hooks
                // added afterwards are patched by hand because their targets are looked up at
                // runtime by name.
                var harmony = new Harmony("com.zalnelor.qolmod.patch");
                harmony.PatchAll();

                // Zakładamy Harmony Postfix hooki dynamicznie, aby przechwycić wczytywanie jednostek gry
                try
                {
                    // v2.3.6.6: Przewidywanie i obsługa zmiany sygnatury LoadUnit(Unit) w TABS v2.0
                    var loadUnitMethod = AccessTools.Method(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), "LoadUnit", new Type[] { typeof(Landfall.TABS.UnitBlueprint) }) 
                                      ?? AccessTools.Method(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), "LoadUnit");
                    // The target is the LoadUnit overload that takes a UnitBlueprint, or else
                    // whatever the name-only lookup returns. The prefix is optional and is passed
                    // as null when it is absent. The postfix is required, because it restores
                    // aliases and unit-mode data after the editor loads a unit.
                    var unitLoadedPrefix = typeof(Main).GetMethod("OnUnitLoadedPrefix", BindingFlags.NonPublic | BindingFlags.Static);
                    var unitLoadedPostfix = typeof(Main).GetMethod("OnUnitLoadedPostfix", BindingFlags.NonPublic | BindingFlags.Static);
                    if (loadUnitMethod != null && unitLoadedPostfix != null)
                    {
                        harmony.Patch(loadUnitMethod, 
                            unitLoadedPrefix != null ? new HarmonyMethod(unitLoadedPrefix) : null, 
                            new HarmonyMethod(unitLoadedPostfix));
                    }
                }
                catch (Exception) { }
                
                // Zakładamy Harmony Postfix na natywne UnitEditorManager.SetRider
                try
                {
                    // Patches the editor's SetRider with a postfix. Nothing is patched if either
                    // the method or the handler cannot be found.
                    var vanillaSetRiderMethod = AccessTools.Method(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), "SetRider");
                    var vanillaSetRiderPostfix = typeof(Main).GetMethod("OnVanillaSetRiderPostfix", BindingFlags.NonPublic | BindingFlags.Static);
                    if (vanillaSetRiderMethod != null && vanillaSetRiderPostfix != null)
                    {
                        harmony.Patch(vanillaSetRiderMethod, null, new HarmonyMethod(vanillaSetRiderPostfix));
                    }
                }
                catch (Exception) { }

                // Zakładamy Harmony Postfix dla statycznej metody zapisu CustomUnitHandler.SaveUnit dla nadpisywania Custom Rider
                try
                {
                    // The handler type is looked up first by its full name and then by its bare
                    // name, so it is still found outside that namespace.
                    var customUnitHandlerType = AccessTools.TypeByName("Landfall.TABS.Workshop.CustomUnitHandler") 
                                             ?? AccessTools.TypeByName("CustomUnitHandler");
                    if (customUnitHandlerType != null)
                    {
                        // Only static methods are searched. Every one named SaveUnit gets the same
                        // postfix, so each overload of the save call feeds
                        // OnCustomUnitSavedPostfix.
                        var methods = customUnitHandlerType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                        foreach (var m in methods)
                        {
                            if (m.Name == "SaveUnit")
                            {
                                var customSavedPostfix = typeof(Main).GetMethod("OnCustomUnitSavedPostfix", BindingFlags.NonPublic | BindingFlags.Static);
                                if (customSavedPostfix != null)
                                {
                                    harmony.Patch(m, null, new HarmonyMethod(customSavedPostfix));
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }

                // v2.8.0: Hook na rejestrację nowo zapisanej jednostki
                try
                {
                    // Hooks the instance method that adds a user unit blueprint to the content
                    // database. Its postfix drops the picker cache and updates team layouts
                    // whenever a saved unit is registered.
                    var contentDatabaseType = AccessTools.TypeByName("DM.ContentDatabase");
                    var addUserUnitMethod = contentDatabaseType?.GetMethod("AddUserUnitBlueprint", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    var contentDatabaseAddPostfixInfo = typeof(Main).GetMethod("OnContentDatabaseUserUnitAddedPostfix", BindingFlags.NonPublic | BindingFlags.Static);

                    if (addUserUnitMethod != null && contentDatabaseAddPostfixInfo != null)
                    {
                        harmony.Patch(addUserUnitMethod, null, new HarmonyMethod(contentDatabaseAddPostfixInfo));
                    }
                    
                    // v2.9.0: Dodatkowy hook na natywne odświeżenie bazy modów (Refresh / QuickRefresh)
                    var loaderType = AccessTools.TypeByName("CustomContentLoaderModIO") ?? AccessTools.TypeByName("Landfall.TABS.Workshop.CustomContentLoaderModIO");
                    // Refresh and QuickRefresh get a postfix whose body is empty. Because this
                    // code shares a try block with the database hook, an exception there skips
                    // these patches too.
                    var refreshPostfixInfo = typeof(Main).GetMethod("OnCustomContentRefreshedPostfix", BindingFlags.NonPublic | BindingFlags.Static);
                    if (loaderType != null && refreshPostfixInfo != null)
                    {
                        foreach (var m in loaderType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            if (m.Name == "Refresh" || m.Name == "QuickRefresh")
                            {
                                harmony.Patch(m, null, new HarmonyMethod(refreshPostfixInfo));
                            }
                        }
                    }
                }
                catch (Exception) {}

                // Prefixes the placement brush's PlaceLayout, so the layout's units are rewritten
                // to their current blueprints before the game places them.
                try
                {
                    var unitBrushType = AccessTools.TypeByName("Landfall.TABS.UnitPlacement.UnitPlacementBrush");
                    var placeLayoutMethod = unitBrushType?.GetMethod("PlaceLayout", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    var placeLayoutPrefixInfo = typeof(Main).GetMethod("OnPlaceLayoutPrefix", BindingFlags.NonPublic | BindingFlags.Static);
                    if (placeLayoutMethod != null && placeLayoutPrefixInfo != null)
                    {
                        harmony.Patch(placeLayoutMethod, new HarmonyMethod(placeLayoutPrefixInfo), null);
                    }
                }
                catch (Exception) { }

                
                // Instalujemy globalny X-Ray Manager
                var xrayGlobalObj = new GameObject("ZalnelorXRayManager");
                // The manager lives on its own GameObject marked DontDestroyOnLoad, so it survives
                // scene changes for the rest of the session.
                xrayGlobalObj.AddComponent<HoverXRayGlobalManager>();
                UnityEngine.Object.DontDestroyOnLoad(xrayGlobalObj);
                
                // Wczytywanie własnego motywu UI SQOL
                SQOLThemeManager.LoadTheme();
                
                // v2.6.2: Wczytywanie krokowych presetów
                SQOLStepPresetManager.LoadPresets();

                SQOLUnitAliasManager.Load();

                // v2.7.4: Load Unit Mode simulation records
                SQOLUnitModeManager.Load();

                    // v2.6.3: Załadowanie konfiguracji i lajkowanych kart warsztatowych
                    SQOLWorkshopManager.LoadConfig();
                    SQOLWorkshopManager.LoadLikedSets(false);
                    RefreshAvailableImages();
                    
                    // v2.8.5: Wstępnie załaduj niestandardowe tło głównego menu gry
                    LoadCustomBackgroundTexture();

                    LoadAllCartridgesFromFolder();

                    LoadLogoImage();
                }
            catch (Exception)
            {
            }
        }

        // v2.9.0: Po dodaniu nowej jednostki do bazy odbudowujemy cache pickera i synchronizujemy layouty drużyn
        private static void OnContentDatabaseUserUnitAddedPostfix(object[] __args)
        {
            try
            {
                // Runs after the database has added the blueprint. Nothing happens unless the
                // plugin instance exists and IsUCActive reports true. The picker cache is
                // invalidated even when the first argument is missing or is not a UnitBlueprint,
                // with null passed in that case. Syncing team layouts needs an actual blueprint.
                if (Instance == null || !Instance.IsUCActive()) return;
                
                UnitBlueprint bp = (__args != null && __args.Length > 0) ? __args[0] as UnitBlueprint : null;
                SQOLUnitModeManager.InvalidateUnitPickerCache(bp);
                
                if (bp != null)
                {
                    SQOLUnitModeManager.SyncTeamLayoutsWithLatestBlueprints(bp);
                }
            }
            catch (Exception) { }
        }

        private static void OnCustomContentRefreshedPostfix()
        {
            // Celowo puste.
            // Wszystkie inkorporacje rozstrzygamy w locie przez DM.ContentDatabase.AddUserUnitBlueprint.
        }

        // v2.9.0: Podmienianie blueprintów w ładowanym layoucie na aktualne wersje tej samej jednostki
        private static void OnPlaceLayoutPrefix(object[] __args)
        {
            try
            {
                // As a Harmony prefix, this receives the original call's arguments in __args and
                // runs before PlaceLayout. The first argument must be an array; anything else
                // leaves the call untouched.
                if (__args == null || __args.Length == 0) return;
                Array pickedUnits = __args[0] as Array;
                if (pickedUnits == null) return;
                
                for (int i = 0; i < pickedUnits.Length; i++)
                {
                    object uData = pickedUnits.GetValue(i);
                    if (uData == null) continue;
                    
                    // Each element's blueprint is read through a field named m_unitBlueprint,
                    // looked up on the element's own runtime type. Elements without that field
                    // yield null and are skipped.
                    System.Reflection.FieldInfo ubField = uData.GetType().GetField("m_unitBlueprint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    UnitBlueprint bp = ubField?.GetValue(uData) as UnitBlueprint;
                    
                    if (bp != null)
                    {
                        string guid, name;
                        ExtractUnitBlueprintIdentity(bp, out guid, out name);
                        // Units whose id is empty or a sentinel are left as they are. Otherwise
                        // the manager resolves the newest blueprint for that id and name, and the
                        // field is overwritten only when a different instance comes back.
                        if (!IsInvalidOrDefaultGuid(guid))
                        {
                            UnitBlueprint latestBp = SQOLUnitModeManager.ResolveUnitBlueprint(guid, name);
                            if (latestBp != null && latestBp != bp)
                            {
                                ubField.SetValue(uData, latestBp);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        private static void OnUnitLoadedPrefix()
        {
            try
            {
                // Clears the custom base prefab and name before every LoadUnit, so values left
                // from the previously loaded unit are not applied to the one being loaded.
                SQOLUnitModeManager.customUnitBasePrefab = null;
                SQOLUnitModeManager.customUnitBaseName = "";
            }
            catch (Exception) { }
        }

        private static void OnUnitLoadedPostfix(Landfall.TABS.UnitEditor.UnitEditorManager __instance, object[] __args)
        {
            try
            {
                // __instance is the editor that ran LoadUnit. Aliases are restored from the loaded
                // blueprint first, then its unit-mode data.
                if (Instance == null || __instance == null || __args == null || __args.Length == 0) return;
                UnitBlueprint bp = __args[0] as UnitBlueprint;
                if (bp != null)
                {
                    Instance.RestoreAliasesFromUnitBlueprint(__instance, bp);
                    Instance.RestoreUnitModeFromBlueprint(__instance, bp);
                }
            }
            catch (Exception) { }
        }

        private static void OnCustomUnitSavedPostfix(object[] __args)
        {
            try
            {
                // Returns at once while isSuppressingSaveHook is set, so saves made with that flag
                // raised skip all the bookkeeping below.
                if (SQOLUnitModeManager.isSuppressingSaveHook) return;
                if (__args == null || __args.Length == 0) return;

                UnitBlueprint bp = null;
                DatabaseID assignedGuid = default(DatabaseID);
                // Scans every argument. The first UnitBlueprint found is the saved unit, and each
                // non-default DatabaseID replaces assignedGuid, so with several such ids the last
                // one wins.
                for (int i = 0; i < __args.Length; i++)
                {
                    UnitBlueprint loopBp = __args[i] as UnitBlueprint;
                    if (loopBp != null && bp == null) bp = loopBp;
                    else if (__args[i] is DatabaseID && (DatabaseID)__args[i] != default(DatabaseID)) assignedGuid = (DatabaseID)__args[i];
                }

                if (bp == null) return;

                string guid, name;
                ExtractUnitBlueprintIdentity(bp, out guid, out name);
                // An id handed to SaveUnit takes priority over the one read from the blueprint, as
                // long as its text is not a sentinel such as a trailing "_0".
                if (assignedGuid != default(DatabaseID))
                {
                    string asg = assignedGuid.ToString();
                    if (!IsInvalidOrDefaultGuid(asg))
                    {
                        guid = asg;
                    }
                }

                // Unit-mode data is written only when something was edited or active changes
                // exist. The first rider slot alone decides the blueprint's custom rider, and only
                // if that slot's blueprint resolves to an entity with a non-default id. The record
                // still stores the whole rider list under the resolved id and name.
                if (SQOLUnitModeManager.isUnitModeEdited || SQOLUnitModeManager.HasAnyActiveUnitModeChanges())
                {
                    if (SQOLUnitModeManager.activeRiders.Count > 0)
                    {
                        RiderSlotConfig r0 = SQOLUnitModeManager.activeRiders[0];
                        UnitBlueprint riderBp = SQOLUnitModeManager.ResolveUnitBlueprint(r0.riderGuid, r0.riderName);
                        if (riderBp != null && riderBp.Entity != null && riderBp.Entity.GUID != default(DatabaseID))
                        {
                            bp.SetCustomRider(riderBp.Entity.GUID);
                        }
                    }

                    SQOLUnitModeManager.SaveUnitRecord(guid, name, SQOLUnitModeManager.activeRiders);
                }

                // v2.9.9: Wszystkie postawione instancje tej samej postaci automatycznie przebudowują blueprint na świeży.
                // MUSI być WYWOŁYWANE ZAWSZE po zapisie, niezależnie od isUnitModeEdited.
                SQOLUnitModeManager.InvalidateUnitPickerCache(bp);
                
                // Sandbox units already placed from this blueprint are refreshed right after the
                // picker cache drops it. The alias record that follows uses the cached editor
                // manager. If none is cached, the slot list comes back empty.
                SQOLUnitModeManager.RefreshPlacedSandboxUnitsForBlueprint(bp);

                // The editor's prop nicknames are filed under the unit as saved; a unit left with none drops its record.
                SQOLUnitAliasManager.SaveUnitRecord(guid, name, Instance.BuildCurrentAliasSlots(Instance.GetCachedEditorManager()));
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Treats blank text and the listed zero and minus-one forms as no id. The suffix test is
        /// broad: "12345_0" is rejected just like "0_0", while "12345_1" passes.
        /// </summary>
        public static bool IsInvalidOrDefaultGuid(string g)
        {
            if (string.IsNullOrWhiteSpace(g)) return true;
            string trimmed = g.Trim();
            if (trimmed == "0" || trimmed == "-1" || trimmed == "0_0" || trimmed == "-1_0" || trimmed == "0,0" || trimmed == "(0, 0)" || trimmed == "[0, 0]") return true;
            if (trimmed == "00000000-0000-0000-0000-000000000000") return true;
            if (trimmed.EndsWith("_0")) return true;
            return false;
        }

        /// <summary>
        /// Reads a blueprint's id and name by reflection. Both outputs start as "" and stay that
        /// way for a null blueprint.
        /// </summary>
        public static void ExtractUnitBlueprintIdentity(UnitBlueprint bp, out string guid, out string unitName)
        {
            guid = "";
            unitName = "";
            if (bp == null) return;

            try
            {
                // The entity is read through the cached blueprint property if there is one,
                // otherwise through the cached field. When neither exists, both outputs stay
                // empty.
                object entityObj = bpEntityProp != null ? bpEntityProp.GetValue(bp, null) : bpEntityField?.GetValue(bp);
                if (entityObj != null)
                {
                    // The entity's id and name members are looked up once, from the type of the
                    // first entity seen, and reused on every later call. A field named m_GUID is
                    // preferred over a GUID property. For the name, a Name or m_name field is
                    // preferred over a Name property.
                    if (!cachedEntReflectionInit)
                    {
                        cachedEntReflectionInit = true;
                        Type entType = entityObj.GetType();
                        cachedEntGuidField = entType.GetField("m_GUID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        cachedEntGuidProp = entType.GetProperty("GUID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        cachedEntNameField = entType.GetField("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ?? entType.GetField("m_name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        cachedEntNameProp = entType.GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    }

                    object guidObj = cachedEntGuidField != null ? cachedEntGuidField.GetValue(entityObj) : cachedEntGuidProp?.GetValue(entityObj, null);
                    // The id object is turned into text with ToString, so the sentinel checks work
                    // on its printed form. A name that is not a string becomes "".
                    if (guidObj != null) guid = guidObj.ToString();

                    unitName = cachedEntNameField != null ? (cachedEntNameField.GetValue(entityObj) as string) ?? "" : (cachedEntNameProp?.GetValue(entityObj, null) as string ?? "");
                }
            }
            catch (Exception) { }

            // Sentinel ids are normalized to "", so callers get either a usable id or an empty
            // string. A reflection error keeps whatever was read before it.
            if (IsInvalidOrDefaultGuid(guid)) guid = "";
        }

        private const int MaxUndoSteps = 50;

        private PropTransformSnapshot preDragSnapshot;

        public void OpenUnitModeSetsTab()
        {
            showUnitModeUI = true;
            unitModeTab = 4;
        }

        public void SyncSelectedRiderFields()
        {
            // Copies the selected rider's values into the editor's text fields using the invariant
            // culture, so the decimal separator is always a dot. Positions keep two decimals,
            // rotations none, and drop delay and parachute speed one. A posX of 1.256 shows as
            // "1.26" and a rotY of 89.6 as "90". An index outside the rider list resets every
            // field to zero text.
            if (selectedRiderIndex >= 0 && selectedRiderIndex < SQOLUnitModeManager.activeRiders.Count)
            {
                RiderSlotConfig r = SQOLUnitModeManager.activeRiders[selectedRiderIndex];
                riderPosXStr = r.posX.ToString("F2", CultureInfo.InvariantCulture);
                riderPosYStr = r.posY.ToString("F2", CultureInfo.InvariantCulture);
                riderPosZStr = r.posZ.ToString("F2", CultureInfo.InvariantCulture);
                riderRotXStr = r.rotX.ToString("F0", CultureInfo.InvariantCulture);
                riderRotYStr = r.rotY.ToString("F0", CultureInfo.InvariantCulture);
                riderRotZStr = r.rotZ.ToString("F0", CultureInfo.InvariantCulture);
                riderDropDelayStr = r.dropDelay.ToString("F1", CultureInfo.InvariantCulture);
                riderParachuteSpeedStr = r.parachuteSpeed.ToString("F1", CultureInfo.InvariantCulture);
            }
            else
            {
                riderPosXStr = "0.00"; riderPosYStr = "0.00"; riderPosZStr = "0.00";
                riderRotXStr = "0"; riderRotYStr = "0"; riderRotZStr = "0";
                riderDropDelayStr = "0.0"; riderParachuteSpeedStr = "0.0";
            }
        }

        public void SyncUnitPosFields()
        {
            // Uses the same formatting as the rider fields: positions to two decimals, rotations
            // to whole degrees, invariant culture.
            unitPosXStr = SQOLUnitModeManager.activeUnitPos.x.ToString("F2", CultureInfo.InvariantCulture);
            unitPosYStr = SQOLUnitModeManager.activeUnitPos.y.ToString("F2", CultureInfo.InvariantCulture);
            unitPosZStr = SQOLUnitModeManager.activeUnitPos.z.ToString("F2", CultureInfo.InvariantCulture);
            unitRotXStr = SQOLUnitModeManager.activeUnitRot.x.ToString("F0", CultureInfo.InvariantCulture);
            unitRotYStr = SQOLUnitModeManager.activeUnitRot.y.ToString("F0", CultureInfo.InvariantCulture);
            unitRotZStr = SQOLUnitModeManager.activeUnitRot.z.ToString("F0", CultureInfo.InvariantCulture);
        }

        public void SyncSelectedBoneFields()
        {
            // Refreshes only the unit pose fields; no separate bone fields are written.
            SyncUnitPosFields();
        }

        // v2.7.8.8 — Undo history pushes
        private void PushRiderUndo(RiderSlotConfig r)
        {
            // Pushes a field-by-field copy rather than the slot itself, so later edits to the live
            // slot cannot change the stored undo state. A field added to RiderSlotConfig must also
            // be copied here, or undo will not restore it.
            if (r == null) return;
            RiderSlotConfig copy = new RiderSlotConfig();
            copy.riderGuid = r.riderGuid;
            copy.riderName = r.riderName;
            copy.attachBone = r.attachBone;
            copy.posX = r.posX;
            copy.posY = r.posY;
            copy.posZ = r.posZ;
            copy.rotX = r.rotX;
            copy.rotY = r.rotY;
            copy.rotZ = r.rotZ;
            copy.mountType = r.mountType;
            copy.lockedLegs = r.lockedLegs;
            copy.killWithMain = r.killWithMain;
            copy.freeWalkMode = r.freeWalkMode;
            copy.preserveNativeMountSettings = r.preserveNativeMountSettings;
            copy.dropOnBattleStart = r.dropOnBattleStart;
            copy.dropDelay = r.dropDelay;
            copy.parachuteSpeed = r.parachuteSpeed;
            riderUndoStack.Push(copy);
        }

        private void PushUnitPosUndo()
        {
            // Position and rotation go onto two separate stacks in the same order, so an undo must
            // pop both together to keep them paired.
            unitPosUndoStack.Push(SQOLUnitModeManager.activeUnitPos);
            unitRotUndoStack.Push(SQOLUnitModeManager.activeUnitRot);
        }

        public void AutoSaveActiveUnitMode(Landfall.TABS.UnitEditor.UnitEditorManager manager)
        {
            // Only marks the unit-mode state as unsaved, and the manager argument is not used. The
            // record itself is written by the SaveUnit postfix when the unit is saved.
            SQOLUnitModeManager.lastSaveStatus = "* Unsaved changes (Save Unit in TABS or click SAVE TO CURRENT UNIT)";
        }

        public bool IsMouseInAnyWindow => isMouseInAnyWindow;

        public bool IsEquippedCardsOpen => showPropListUI;

        public void ResetGridScrollPosition()
        {
            // Clears the forced scroll, so the grid keeps its own position again.
            forcedGridScrollY = 0f;
            hasForcedGridScroll = false;
        }

        public void SelectLatestEquippedItem()
        {
            // Uses the cached editor if there is one and otherwise searches the scene. With no
            // editor nothing happens, and the panel does not open either.
            var editorManager = cachedEditorManager ?? UnityEngine.Object.FindObjectOfType<Landfall.TABS.UnitEditor.UnitEditorManager>();
            if (editorManager == null) return;
            
            // equipedClothes is a private field read by reflection. Its last entry is taken as the
            // newest equipped item and selected.
            var equipedClothesField = typeof(Landfall.TABS.UnitEditor.UnitEditorManager).GetField("equipedClothes", BindingFlags.Instance | BindingFlags.NonPublic);
            var list = equipedClothesField?.GetValue(editorManager) as System.Collections.IList;
            
            if (list != null && list.Count > 0)
            {
                var latestWrapper = list[list.Count - 1];
                if (latestWrapper != null)
                {
                    UpdateSelectedWrapper(latestWrapper);
                }
            }
            
            if (autoOpenEquippedCards)
            {
                showPropListUI = true;
                propListCardGridMode = true; // Always open in card mode
                UnityEngine.GUI.BringWindowToFront(propListID);
            }
            
            // 999999 is a scroll offset far past any real content, so it pins both the list and
            // the card grid to their bottom, where the last entry sits.
            propListScrollPos = new UnityEngine.Vector2(0f, 999999f); // Auto-scroll down to bottom!
            forcedGridScrollY = 999999f;
            hasForcedGridScroll = true;

            ApplyGridScrollDelta(0f);
        }

        // v2.7.4: Load/Save custom graphic prop alias assignments per-unit (over multiple sessions!)
        public void RestoreAliasesFromUnitBlueprint(Landfall.TABS.UnitEditor.UnitEditorManager manager, UnitBlueprint bp)
        {
            // Reapplies the nicknames saved for this unit, looked up by its id and name, to the
            // props now equipped in the editor. A slot is matched by its index in the equipped
            // list. When the slot stores an item name, it matches only if the prop at that index
            // still has that name. A slot (2, "Helmet") whose index 2 now holds another prop is
            // skipped, as are blank aliases and out-of-range indexes.
            if (manager == null || bp == null) return;
            
            string guid, unitName;
            ExtractUnitBlueprintIdentity(bp, out guid, out unitName);
            
            var record = SQOLUnitAliasManager.FindUnitRecord(guid, unitName);
            if (record == null || record.slots == null || record.slots.Count == 0) return;
            
            var equipedClothesField = typeof(Landfall.TABS.UnitEditor.UnitEditorManager).GetField("equipedClothes", BindingFlags.Instance | BindingFlags.NonPublic);
            var list = equipedClothesField?.GetValue(manager) as System.Collections.IList;
            if (list == null) return;
            
            foreach (var slot in record.slots)
            {
                if (slot == null || string.IsNullOrWhiteSpace(slot.alias)) continue;
                
                if (slot.index >= 0 && slot.index < list.Count)
                {
                    var wrapper = list[slot.index] as Landfall.TABS.UnitEditor.UnitEditorManager.EquipedClothingWrapper;
                    if (wrapper != null)
                    {
                        string currentPropName = wrapper.prop != null ? wrapper.prop.name : "";
                        if (string.IsNullOrEmpty(slot.itemName) || currentPropName == slot.itemName)
                        {
                            customPropNames[wrapper] = slot.alias;
                        }
                    }
                }
            }
        }

        public List<PropAliasSlot> BuildCurrentAliasSlots(Landfall.TABS.UnitEditor.UnitEditorManager manager)
        {
            // Works in reverse of the restore step. It walks the equipped list and, for each prop
            // with a non-blank nickname, records its index, its current prop name and the trimmed
            // nickname. Props without a nickname add nothing, so indexes can have gaps. A null
            // manager or an unreadable list gives an empty list.
            List<PropAliasSlot> list = new List<PropAliasSlot>();
            if (manager == null) return list;
            
            var equipedClothesField = typeof(Landfall.TABS.UnitEditor.UnitEditorManager).GetField("equipedClothes", BindingFlags.Instance | BindingFlags.NonPublic);
            var equipedList = equipedClothesField?.GetValue(manager) as System.Collections.IList;
            if (equipedList == null) return list;
            
            for (int i = 0; i < equipedList.Count; i++)
            {
                var wrapper = equipedList[i] as Landfall.TABS.UnitEditor.UnitEditorManager.EquipedClothingWrapper;
                if (wrapper == null) continue;
                
                if (customPropNames.TryGetValue(wrapper, out string alias) && !string.IsNullOrWhiteSpace(alias))
                {
                    list.Add(new PropAliasSlot()
                    {
                        index = i,
                        itemName = wrapper.prop != null ? wrapper.prop.name : "",
                        alias = alias.Trim()
                    });
                }
            }
            return list;
        }

        // v2.7.9: Re-skin, refined UI, and unified highlights
        private GUIStyle wsTitleStyle;
        private GUIStyle wsMetaStyle;
        private GUIStyle wsModsStyle;
        private GUIStyle wsDescStyle;
        private GUIStyle wsCountStyle;
        private GUIStyle wsLimitNoteStyle;
        private GUIStyle wsMyHeaderStyle;
        private GUIStyle wsFieldLblStyle;
        private GUIStyle wsStatusStyle;
        private GUIStyle wsBigSectionStyle;

        /// <summary>
        /// Returns the item's sprite texture plus the sprite's area inside it as a normalized UV
        /// rect. Results are cached per item, including a null texture when no sprite was found, so
        /// a failed lookup is not retried.
        /// </summary>
        private Texture2D GetPropIconTexture(CharacterItem item, out Rect uvRect)
        {
            uvRect = new Rect(0, 0, 1, 1);
            if (item == null) return null;

            if (propIconTexCache.TryGetValue(item, out Texture2D cachedTex))
            {
                if (propIconUvCache.TryGetValue(item, out Rect cachedRect)) uvRect = cachedRect;
                return cachedTex;
            }

            Texture2D tex = null;
            try
            {
                // Pobieramy referencję do bazy TABS
                object entity = null;
                // The entity is found through an Entity property, or else an m_entity or Entity
                // field. The icon comes from the entity's SpriteIcon property or field.
                var entityProp = item.GetType().GetProperty("Entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (entityProp != null) entity = entityProp.GetValue(item, null);
                else
                {
                    var entityField = item.GetType().GetField("m_entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) 
                                     ?? item.GetType().GetField("Entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (entityField != null) entity = entityField.GetValue(item);
                }

                if (entity != null)
                {
                    Sprite s = null;
                    var spriteProp = entity.GetType().GetProperty("SpriteIcon", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (spriteProp != null) s = spriteProp.GetValue(entity, null) as Sprite;
                    else
                    {
                        var spriteField = entity.GetType().GetField("SpriteIcon", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (spriteField != null) s = spriteField.GetValue(entity) as Sprite;
                    }

                    if (s != null && s.texture != null)
                    {
                        tex = s.texture;
                        Rect r = s.textureRect;
                        // Zabezpieczenie przed NaN i dzieleniem przez 0
                        if (tex.width > 0 && tex.height > 0 && r.width > 0f && r.height > 0f)
                        {
                            // textureRect is in pixels, so each part is divided by the texture
                            // size. A 64x64 sprite at (256, 128) in a 1024x512 texture gives
                            // (0.25, 0.25, 0.0625, 0.125). Otherwise the full rect (0, 0, 1, 1)
                            // set at the start is kept.
                            uvRect = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
                        }
                    }
                }
            }
            catch (Exception) { }

            propIconTexCache[item] = tex;
            propIconUvCache[item] = uvRect;
            return tex;
        }

        public void OpenColorEditorForWrapper(object wrapper)
        {
            // Anything other than an equipped clothing wrapper is ignored. The wrapper becomes the
            // selection first, so it stays selected even if opening the game's page fails.
            Landfall.TABS.UnitEditor.UnitEditorManager.EquipedClothingWrapper equipedWrapper = wrapper as Landfall.TABS.UnitEditor.UnitEditorManager.EquipedClothingWrapper;
            if (equipedWrapper == null) return;
            
            UpdateSelectedWrapper(equipedWrapper);
            
            try
            {
                var editorManager = cachedEditorManager ?? UnityEngine.Object.FindObjectOfType<Landfall.TABS.UnitEditor.UnitEditorManager>();
                if (editorManager != null && editorManager.UIManager != null)
                {
                    editorManager.UIManager.NavigateToPage("EQUIPEDCLOTHING");
                    editorManager.UIManager.SetupEquipedClothing(equipedWrapper);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Holds the editor manager once one has been cached. Methods here fall back to
        /// FindObjectOfType when it is null, while GetCachedEditorManager returns it as is,
        /// possibly null.
        /// </summary>
        private Landfall.TABS.UnitEditor.UnitEditorManager cachedEditorManager = null;
        public Landfall.TABS.UnitEditor.UnitEditorManager GetCachedEditorManager() { return cachedEditorManager; }
        private Landfall.TABS.UnitEditor.UnitEditorEquipedClothing cachedEquipedUI = null;

        public void OpenAddClothesMenu()
        {
            try
            {
                // Looks for the editor's add button on screen and clicks it, so the game runs its
                // own handler.
                var editorManager = cachedEditorManager ?? UnityEngine.Object.FindObjectOfType<Landfall.TABS.UnitEditor.UnitEditorManager>();
                if (editorManager == null || editorManager.UIManager == null) return;

                // Clean search: prevent finding clone slots by verifying they are not clothes cells (UnitEditorEquipedClothingCell)
                UnityEngine.UI.Button targetBtn = null;
                // A button qualifies when it is active in the hierarchy and its first child Text,
                // inactive children included, reads "+" or "ADD ITEM", ignoring case and
                // surrounding spaces. Its position must also be left of the screen's middle, and
                // it must have no equipped clothing cell component. The first match in search
                // order is clicked. If none qualifies, the UI goes straight to the clothing types
                // page.
                foreach (var btn in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>())
                {
                    if (btn == null || !btn.gameObject.activeInHierarchy) continue;
                    
                    UnityEngine.UI.Text txt = btn.GetComponentInChildren<UnityEngine.UI.Text>(true);
                    if (txt != null && (txt.text.Trim().Equals("+", StringComparison.OrdinalIgnoreCase) || txt.text.Trim().Equals("ADD ITEM", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Check if it's in the left panel and is NOT a clothes panel item
                        if (btn.transform.position.x < UnityEngine.Screen.width * 0.5f)
                        {
                            if (btn.GetComponent<Landfall.TABS.UnitEditor.UnitEditorEquipedClothingCell>() == null)
                            {
                                targetBtn = btn;
                                break;
                            }
                        }
                    }
                }
                
                if (targetBtn != null)
                {
                    targetBtn.onClick.Invoke();
                }
                else
                {
                    // Direct, safe fallback switch to CLOTHINGTYPES page
                    editorManager.UIManager.NavigateToPage("CLOTHINGTYPES");
                }
            }
            catch (Exception) { }
        }
 }
}
