/*
 * Drives the unit editor's left catalog scroll and the editing of equipped prop transforms and
 * equip types. Grid scrolling finds the left-side ScrollRect by score and caches it, then pins its
 * content to a stored forced offset. When no scrollable grid is found, it scrolls the prop list
 * instead. A 0.2 s poll reads the editor's private equipped list and the equipped-clothing panel's
 * wrapper by reflection, then loads that wrapper's scale, position and rotation into string fields
 * for editing. The apply methods parse those strings back into the prop data and the live spawned
 * prop, either for one wrapper or relative to snapshots for a marked group.
 */
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Forces a layout rebuild, then returns the largest of the rect height, the preferred
        /// height and each active child's bottom edge. Example: rect 300, preferred 280, a child at
        /// y -900 with height 120 gives 1020.
        /// </summary>
        private float MeasureTrueContentHeight(RectTransform rt)
        {
            if (rt == null) return 0f;
            
            // Rebuilding first makes the preferred height and child rects reflect changes made
            // earlier this frame rather than the last layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            
            float preferred = LayoutUtility.GetPreferredHeight(rt);
            float maxContentEnd = Mathf.Max(rt.rect.height, preferred);
            
            for (int i = 0; i < rt.childCount; i++)
            {
                RectTransform child = rt.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeInHierarchy) continue;
                
                // Treats children as stacked downward from the top, so the absolute anchored y is
                // the distance from the top and adding the height gives the bottom edge.
                float endY = Mathf.Abs(child.anchoredPosition.y) + child.rect.height;
                if (endY > maxContentEnd)
                {
                    maxContentEnd = endY;
                }
            }
            return maxContentEnd;
        }

        /// <summary>
        /// Uses the same max-of-heights rule as MeasureTrueContentHeight but skips the forced
        /// rebuild, so it reads the current layout state. This keeps it cheap enough to run on
        /// every candidate ScrollRect during the search.
        /// </summary>
        private float ComputeRealContentHeight(RectTransform contentRt)
        {
            if (contentRt == null) return 0f;

            float contentBottom = Mathf.Max(contentRt.rect.height, LayoutUtility.GetPreferredHeight(contentRt));

            for (int j = 0; j < contentRt.childCount; j++)
            {
                RectTransform child = contentRt.GetChild(j) as RectTransform;
                if (child == null || !child.gameObject.activeInHierarchy) continue;

                float bottom = Mathf.Abs(child.anchoredPosition.y) + child.rect.height;
                if (bottom > contentBottom)
                {
                    contentBottom = bottom;
                }
            }

            return contentBottom;
        }

        private void ApplyGridScrollDelta(float deltaPixels)
        {
            // While there is no usable cached rect and the search cooldown is still running, the
            // search is skipped and control falls through to the prop-list fallback.
            if ((cachedLeftCatalogSr == null || !cachedLeftCatalogSr.gameObject.activeInHierarchy) && Time.unscaledTime < nextCatalogSrSearchTime)
            {
                cachedLeftCatalogSr = null;
            }
            else if (cachedLeftCatalogSr == null || !cachedLeftCatalogSr.gameObject.activeInHierarchy)
            {
                // Rescans at most every 0.5 s of unscaled time, so the throttle keeps working when
                // the game's time scale is zero.
                nextCatalogSrSearchTime = Time.unscaledTime + 0.5f;

                cachedLeftCatalogSr = null;
                float bestScore = 0f;
                ScrollRect[] scrollRects = UnityEngine.Object.FindObjectsOfType<ScrollRect>();
                
                foreach (var sr in scrollRects)
                {
                    if (sr == null || !sr.gameObject.activeInHierarchy || sr.content == null) continue;

                    // Compares the object's world x with the screen's pixel width, keeping only
                    // rects whose position lies in the left 55% of the screen.
                    if (sr.transform.position.x > Screen.width * 0.55f)
                    {
                        continue;
                    }

                    float rawH = ComputeRealContentHeight(sr.content);
                    bool hasCells = sr.content.GetComponentInChildren<UnitEditorItemCell>(true) != null;
                    // The 10000 bonus makes a rect containing UnitEditorItemCell win unless a
                    // cell-less rect is more than 10000 taller. Example: a 2000-high grid with
                    // cells scores 12000 and beats a 9000-high plain list. Because bestScore
                    // starts at 0, a rect scoring 0 is never picked.
                    float score = rawH + (hasCells ? 10000f : 0f);

                    if (score > bestScore)
                    {
                        bestScore = score;
                        cachedLeftCatalogSr = sr;
                    }
                }
            }

            if (cachedLeftCatalogSr != null && cachedLeftCatalogSr.content != null)
            {
                RectTransform viewportRt = cachedLeftCatalogSr.viewport != null ? cachedLeftCatalogSr.viewport : cachedLeftCatalogSr.GetComponent<RectTransform>();
                // A viewport of 50 or less is treated as unusable, and 500 is used in its place.
                float trueViewportInner = (viewportRt != null && viewportRt.rect.height > 50f) ? viewportRt.rect.height : 500f;
                
                RectTransform contentRt = cachedLeftCatalogSr.content;
                float realCatalogContentH = ComputeRealContentHeight(contentRt);

                // Example: content 2400 with viewport 600 allows scrolling from 0 to 1800.
                float trueMaxScroll = Mathf.Max(0f, realCatalogContentH - trueViewportInner);

                // With one pixel or less to scroll, the grid is left alone and the delta goes to
                // the prop list below.
                if (trueMaxScroll > 1f)
                {
                    // The forced value persists between calls, so repeated deltas accumulate from
                    // the mod's own offset rather than from a position the ScrollRect may have
                    // reset.
                    float currentY = hasForcedGridScroll ? forcedGridScrollY : Mathf.Max(0f, contentRt.anchoredPosition.y);

                    if (Mathf.Abs(deltaPixels) > 0.001f)
                    {
                        // Positive deltas move the content up, which scrolls further down the
                        // list. The result is clamped to the valid range.
                        forcedGridScrollY = Mathf.Clamp(currentY + deltaPixels, 0f, trueMaxScroll);
                        hasForcedGridScroll = true;
                    }
                    else if (hasForcedGridScroll)
                    {
                        // A zero delta only re-clamps the offset, in case the content shrank, and
                        // the position is re-asserted below.
                        forcedGridScrollY = Mathf.Clamp(forcedGridScrollY, 0f, trueMaxScroll);
                    }

                    cachedLeftCatalogSr.enabled = true;
                    cachedLeftCatalogSr.vertical = true;
                    // Zeroing velocity stops ScrollRect inertia from drifting away from the forced
                    // offset.
                    cachedLeftCatalogSr.velocity = Vector2.zero;
                    
                    // Growing the content to the measured height lets the ScrollRect's own bounds
                    // reach the last rows.
                    if (contentRt.rect.height < realCatalogContentH)
                    {
                        contentRt.sizeDelta = new Vector2(contentRt.sizeDelta.x, realCatalogContentH);
                    }

                    // Normalized position 1 is the top. Example: offset 900 of 1800 gives 0.5. The
                    // anchored position is then written as well so both agree.
                    cachedLeftCatalogSr.verticalNormalizedPosition = Mathf.Clamp01(1f - (forcedGridScrollY / trueMaxScroll));
                    contentRt.anchoredPosition = new Vector2(contentRt.anchoredPosition.x, forcedGridScrollY);
                    return;
                }
            }
            
            // Fallback path: the delta scrolls the prop list, clamped only at 0, and the list is
            // shown first if autoOpenEquippedCards is set.
            if (Mathf.Abs(deltaPixels) > 0.001f)
            {
                if (autoOpenEquippedCards) showPropListUI = true;
                propListScrollPos.y = Mathf.Max(0f, propListScrollPos.y + deltaPixels);
            }
        }

        /// <summary>
        /// Only records the direction in pendingGridScrollDir; no scrolling happens here.
        /// </summary>
        private void PullCardGrid(float direction)
        {
            pendingGridScrollDir = direction;
        }

        /// <summary>
        /// Reads the wrapper's public "propData" and "prop" fields by name, and does nothing unless
        /// both exist and propData is non-null. Scale and position are formatted to three decimals
        /// and rotation to whole degrees. The position offset is split into rotation and
        /// translation by DecodePositionOffset, the inverse of the EncodePositionOffset call used
        /// when applying.
        /// </summary>
        public void UpdateSelectedWrapper(object wrapper)
        {
            if (wrapper == null) return;

            FieldInfo dataField = wrapper.GetType().GetField("propData", BindingFlags.Public | BindingFlags.Instance);
            FieldInfo propField = wrapper.GetType().GetField("prop", BindingFlags.Public | BindingFlags.Instance);

            if (dataField != null && propField != null)
            {
                object clothingData = dataField.GetValue(wrapper);
                CharacterItem characterItem = propField.GetValue(wrapper) as CharacterItem;

                if (clothingData != null)
                {
                    if (characterItem != null) currentPropName = characterItem.name;
                    else currentPropName = "UNKNOWN PROP";

                    FieldInfo scaleField = clothingData.GetType().GetField("m_scale", BindingFlags.Public | BindingFlags.Instance);
                    if (scaleField != null)
                    {
                        Vector3 s = (Vector3)scaleField.GetValue(clothingData);
                        scaleX = s.x.ToString("F3");
                        scaleY = s.y.ToString("F3");
                        scaleZ = s.z.ToString("F3");
                    }

                    FieldInfo posField = clothingData.GetType().GetField("m_positionOffset", BindingFlags.Public | BindingFlags.Instance);
                    if (posField != null)
                    {
                        Vector3 encoded = (Vector3)posField.GetValue(clothingData);
                        Vector3 extractedEuler, extractedTranslation;
                        DecodePositionOffset(encoded, out extractedEuler, out extractedTranslation);

                        posX = extractedTranslation.x.ToString("F3");
                        posY = extractedTranslation.y.ToString("F3");
                        posZ = extractedTranslation.z.ToString("F3");

                        rotX = extractedEuler.x.ToString("F0");
                        rotY = extractedEuler.y.ToString("F0");
                        rotZ = extractedEuler.z.ToString("F0");
                    }

                    // Runs before lastSelectedWrapper is updated. Switching to a different wrapper
                    // clears undo history, the active typed field and slider dragging, so edits do
                    // not carry over to the new prop.
                    if (lastSelectedWrapper != wrapper)
                    {
                        singleUndoStack.Clear();
                        activeTypedFieldName = "";
                        isDraggingSlider = false;
                    }

                    FieldInfo equipTypeField = clothingData.GetType().GetField("m_equip", BindingFlags.Public | BindingFlags.Instance);
                    if (equipTypeField != null)
                    {
                        UnitRig.EquipType currentEq = (UnitRig.EquipType)equipTypeField.GetValue(clothingData);
                        // Falls back to index 0 when the prop's equip type is not in equipTypes.
                        visibilityMode = 0;
                        for (int i = 0; i < equipTypes.Length; i++)
                        {
                            if (equipTypes[i] == currentEq)
                            {
                                visibilityMode = i;
                                break;
                            }
                        }
                    }

                    lastSelectedWrapper = wrapper;
                }
            }
        }

        /// <summary>
        /// Throttled to every 0.2 s of Time.time, which is scaled time. While Time.timeScale is
        /// zero, the next check time is not reached.
        /// </summary>
        private void CheckForSelectedPropUpdate()
        {
            if (Time.time < nextCheckTime) return;
            nextCheckTime = Time.time + 0.2f;

            // The manager is looked up on every check until one is found, then reused.
            if (cachedEditorManager == null)
            {
                cachedEditorManager = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            }

            // The panel search is limited to every 2 s because FindObjectOfType scans the whole
            // scene.
            if (cachedEquipedUI == null && Time.time > uiSearchTimer)
            {
                cachedEquipedUI = UnityEngine.Object.FindObjectOfType<UnitEditorEquipedClothing>();
                uiSearchTimer = Time.time + 2f;
            }

            if (cachedEditorManager != null)
            {
                FieldInfo listField = typeof(UnitEditorManager).GetField("equipedClothes", BindingFlags.Instance | BindingFlags.NonPublic);
                if (listField != null)
                {
                    System.Collections.IList equippedList = listField.GetValue(cachedEditorManager) as System.Collections.IList;
                    if (equippedList != null)
                    {
                        // Rebuilds the currentEquippedWrappers snapshot from the manager's private
                        // equipedClothes list. If the field or list cannot be read, the previous
                        // contents stay as they were.
                        currentEquippedWrappers.Clear();
                        foreach (object item in equippedList)
                        {
                            currentEquippedWrappers.Add(item);
                        }
                    }
                }
            }

            if (cachedEquipedUI != null && cachedEquipedUI.gameObject.activeInHierarchy)
            {
                FieldInfo wrapperField = typeof(UnitEditorEquipedClothing).GetField("wrapper", BindingFlags.Instance | BindingFlags.NonPublic);
                if (wrapperField != null)
                {
                    object currentWrapper = wrapperField.GetValue(cachedEquipedUI);
                    // The form is reloaded only when the panel's wrapper reference changes, so
                    // text being typed is not overwritten every poll.
                    if (currentWrapper != null && currentWrapper != nativeLastWrapper)
                    {
                        nativeLastWrapper = currentWrapper;
                        UpdateSelectedWrapper(currentWrapper);
                    }
                }
            }
            else
            {
                // Forgetting the last wrapper while the panel is hidden makes reopening it on the
                // same prop reload its values.
                nativeLastWrapper = null;
            }
        }

        /// <summary>
        /// Sets the prop's local scale, position and rotation. It then walks its fields, from its
        /// own type up through the base classes, to find transforms that live outside the prop's
        /// hierarchy but under a UnitRig. Those transforms get the same position and rotation with
        /// the x scale negated.
        /// </summary>
        public static void ApplyTransformToSpawnedProp(CharacterItem spawnedProp, Vector3 newScale, Vector3 newPos, Vector3 newRot)
        {
            if (spawnedProp == null) return;

            Transform primaryTf = spawnedProp.transform;
            if (primaryTf != null)
            {
                primaryTf.localScale = newScale;
                primaryTf.localPosition = newPos;
                primaryTf.localEulerAngles = newRot;
            }

            HashSet<Transform> deepDetachedRigBones = new HashSet<Transform>();
            Type propType = spawnedProp.GetType();
            // DeclaredOnly is used at each level because GetFields does not return private fields
            // declared in base types; the walk stops at MonoBehaviour, Component or object.
            while (propType != null && propType != typeof(MonoBehaviour) && propType != typeof(Component) && propType != typeof(object))
            {
                FieldInfo[] fields = propType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (FieldInfo field in fields)
                {
                    try
                    {
                        string fname = field.Name.ToLower();
                        // Fields whose lowercased names contain any of these words are skipped so
                        // references to the unit, rig or parents are not moved. Example: a field
                        // named m_OwnerRig is skipped.
                        if (fname.Contains("unit") || fname.Contains("root") || fname.Contains("parent") || fname.Contains("catalog") || 
                            fname.Contains("rig") || fname.Contains("stitcher") || fname.Contains("bone") || fname.Contains("owner") || 
                            fname.Contains("manager") || fname.Contains("blueprint") || fname.Contains("prefab") || fname.Contains("source"))
                        {
                            continue;
                        }

                        object val = field.GetValue(spawnedProp);
                        if (val == null) continue;

                        CollectDetachedPropTransforms(val, primaryTf, deepDetachedRigBones);
                    }
                    catch (Exception) { }
                }
                propType = propType.BaseType;
            }

            // Mirrored scale: (1, 2, 1) becomes (-1, 2, 1). The HashSet ensures a transform
            // reached through several fields is written once.
            Vector3 detachedInvertedScale = new Vector3(-newScale.x, newScale.y, newScale.z);

            foreach (Transform rigBone in deepDetachedRigBones)
            {
                if (rigBone == null) continue;
                
                rigBone.localScale = detachedInvertedScale;
                rigBone.localPosition = newPos;
                rigBone.localEulerAngles = newRot;
            }
        }

        /// <summary>
        /// Resolves val to a Transform if it is a CharacterItem, GameObject or Transform.
        /// Otherwise, if it is an enumerable other than a string, each element is checked the same
        /// way. Only one level deep is searched, so nested collections are not entered.
        /// </summary>
        private static void CollectDetachedPropTransforms(object val, Transform primaryTf, HashSet<Transform> results)
        {
            if (val == null || primaryTf == null) return;

            Transform tf = null;
            CharacterItem itemCast = val as CharacterItem;
            if (itemCast != null)
            {
                tf = itemCast.transform;
            }
            else
            {
                var goCast = val as GameObject;
                if (goCast != null)
                {
                    tf = goCast.transform;
                }
                else
                {
                    var tfCast = val as Transform;
                    if (tfCast != null)
                    {
                        tf = tfCast;
                    }
                }
            }

            if (tf != null)
            {
                TryAddDetachedTransform(tf, primaryTf, results);
            }
            else
            {
                System.Collections.IEnumerable enumVal = val as System.Collections.IEnumerable;
                if (enumVal != null && !(val is string) && !(val is Transform))
                {
                    foreach (object item in enumVal)
                    {
                        if (item == null) continue;

                        Transform itemTf = null;
                        CharacterItem entryItemCast = item as CharacterItem;
                        if (entryItemCast != null)
                        {
                            itemTf = entryItemCast.transform;
                        }
                        else
                        {
                            var entryGoCast = item as GameObject;
                            if (entryGoCast != null)
                            {
                                itemTf = entryGoCast.transform;
                            }
                            else
                            {
                                var entryTfCast = item as Transform;
                                if (entryTfCast != null)
                                {
                                    itemTf = entryTfCast;
                                }
                            }
                        }

                        if (itemTf != null)
                        {
                            TryAddDetachedTransform(itemTf, primaryTf, results);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A candidate is kept only if it is not the prop itself, nor its ancestor or descendant,
        /// and carries no Unit or UnitRig. Its parent, or something above that parent, must also
        /// have a UnitRig.
        /// </summary>
        private static void TryAddDetachedTransform(Transform candidate, Transform primaryTf, HashSet<Transform> results)
        {
            if (candidate == null || candidate == primaryTf) return;
            
            if (candidate.IsChildOf(primaryTf) || primaryTf.IsChildOf(candidate)) return;
            if (candidate.GetComponent<Unit>() != null || candidate.GetComponent<UnitRig>() != null) return;

            if (candidate.parent == null || candidate.parent.GetComponentInParent<UnitRig>() == null) return;

            results.Add(candidate);
        }

        /// <summary>
        /// Parsing is all-or-nothing: if any of the nine fields fails, nothing changes. On success,
        /// scale and the encoded rotation-plus-translation offset go into propData, and the live
        /// prop is updated to match.
        /// </summary>
        private void ApplyTransformToSelectedProp()
        {
            if (lastSelectedWrapper == null) return;
            
            float sx, sy, sz, pX, pY, pZ, rX, rY, rZ;
            if (TryParseFlexibleFloat(scaleX, out sx) &&
                TryParseFlexibleFloat(scaleY, out sy) &&
                TryParseFlexibleFloat(scaleZ, out sz) &&
                TryParseFlexibleFloat(posX, out pX) &&
                TryParseFlexibleFloat(posY, out pY) &&
                TryParseFlexibleFloat(posZ, out pZ) &&
                TryParseFlexibleFloat(rotX, out rX) &&
                TryParseFlexibleFloat(rotY, out rY) &&
                TryParseFlexibleFloat(rotZ, out rZ))
            {
                UnitEditorManager.EquipedClothingWrapper singleWrapper = lastSelectedWrapper as UnitEditorManager.EquipedClothingWrapper;
                if (singleWrapper != null && singleWrapper.propData != null)
                {
                    Vector3 newScale = new Vector3(sx, sy, sz);
                    Vector3 newTranslation = new Vector3(pX, pY, pZ);
                    Vector3 newEuler = new Vector3(rX, rY, rZ);

                    singleWrapper.propData.m_scale = newScale;
                    singleWrapper.propData.m_positionOffset = EncodePositionOffset(newEuler, newTranslation);

                    if (singleWrapper.spawnedProp != null)
                    {
                        ApplyTransformToSpawnedProp(singleWrapper.spawnedProp, newScale, newTranslation, newEuler);
                    }
                }
            }
        }

        /// <summary>
        /// Values are applied to each marked wrapper's stored snapshot, not its current state, so
        /// applying the same fields again does not compound. Scale multiplies per axis. Position is
        /// taken relative to the pivot, optionally scaled, then rotated, and finally re-offset by
        /// the pivot plus the additive translation.
        /// </summary>
        public void ApplyGroupTransform()
        {
            if (HoverXRayGlobalManager.Instance == null || HoverXRayGlobalManager.Instance.markedForGroup.Count == 0) return;

            float sx, sy, sz, pX, pY, pZ, rX, rY, rZ;
            if (TryParseFlexibleFloat(groupScaleX, out sx) &&
                TryParseFlexibleFloat(groupScaleY, out sy) &&
                TryParseFlexibleFloat(groupScaleZ, out sz) &&
                TryParseFlexibleFloat(groupPosX, out pX) &&
                TryParseFlexibleFloat(groupPosY, out pY) &&
                TryParseFlexibleFloat(groupPosZ, out pZ) &&
                TryParseFlexibleFloat(groupRotX, out rX) &&
                TryParseFlexibleFloat(groupRotY, out rY) &&
                TryParseFlexibleFloat(groupRotZ, out rZ))
            {
                Vector3 pivot = HoverXRayGlobalManager.Instance.groupPivot;
                Vector3 additivePos = new Vector3(pX, pY, pZ);
                Vector3 additiveEulerOff = new Vector3(rX, rY, rZ);

                // Rotations of 0.001 degrees or less count as none. This leaves the base euler
                // untouched rather than round-tripping it through a quaternion, which can change
                // its form, for example -10 becoming 350.
                bool rotationActive = Mathf.Abs(rX) > 0.001f || Mathf.Abs(rY) > 0.001f || Mathf.Abs(rZ) > 0.001f;
                Quaternion deltaRot = rotationActive ? Quaternion.Euler(additiveEulerOff) : Quaternion.identity;

                foreach (object wrapper in HoverXRayGlobalManager.Instance.markedForGroup)
                {
                    UnitEditorManager.EquipedClothingWrapper clWrapper = wrapper as UnitEditorManager.EquipedClothingWrapper;
                    if (clWrapper == null || clWrapper.propData == null) continue;

                    PropTransformSnapshot baseSnap;
                    // Wrappers with no base snapshot are skipped.
                    if (!HoverXRayGlobalManager.Instance.groupBaseSnapshots.TryGetValue(wrapper, out baseSnap))
                        continue;

                    Vector3 baseScale = baseSnap.scale;
                    Vector3 basePos = baseSnap.pos;
                    Vector3 baseRot = baseSnap.rot;

                    Vector3 newScale = new Vector3(baseScale.x * sx, baseScale.y * sy, baseScale.z * sz);

                    Vector3 newPosRelative = basePos - pivot;
                    if (scaleGroupDistance)
                    {
                        newPosRelative = new Vector3(newPosRelative.x * sx, newPosRelative.y * sy, newPosRelative.z * sz);
                    }

                    if (rotationActive)
                    {
                        newPosRelative = deltaRot * newPosRelative;
                    }

                    // Example: pivot (0,1,0), base pos (1,1,0), scale x 2 with scaleGroupDistance
                    // and rotation y 90. Relative (1,0,0) becomes (2,0,0), then (0,0,-2) after
                    // rotation, giving (0,1,-2).
                    Vector3 newPos = pivot + newPosRelative + additivePos;

                    Vector3 newRot;
                    if (rotationActive)
                    {
                        Quaternion baseRotQ = Quaternion.Euler(baseRot);
                        // Left-multiplying applies the group rotation on top of each prop's own
                        // rotation, in the same frame used to rotate the offsets.
                        newRot = (deltaRot * baseRotQ).eulerAngles;
                    }
                    else
                    {
                        newRot = baseRot;
                    }

                    clWrapper.propData.m_scale = newScale;
                    clWrapper.propData.m_positionOffset = EncodePositionOffset(newRot, newPos);

                    if (clWrapper.spawnedProp != null)
                    {
                        ApplyTransformToSpawnedProp(clWrapper.spawnedProp, newScale, newPos, newRot);
                    }
                }
            }
        }

        /// <summary>
        /// Clears any hover highlight, then writes the chosen equip type to propData and the
        /// spawned prop. In group mode with marked wrappers it goes to every marked wrapper;
        /// otherwise it goes only to the selected one.
        /// </summary>
        private void ApplyVisibilityAndRefresh()
        {
            if (HoverXRayGlobalManager.Instance != null)
            {
                HoverXRayGlobalManager.Instance.ClearHighlight();
            }

            // Clamping keeps an out-of-range visibilityMode from throwing. Example: mode 7 with
            // four types uses index 3.
            int safeIdx = Mathf.Clamp(visibilityMode, 0, equipTypes.Length - 1);
            UnitRig.EquipType selectedEq = equipTypes[safeIdx];

            if (isGroupModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForGroup.Count > 0)
            {
                foreach (object wrapper in HoverXRayGlobalManager.Instance.markedForGroup)
                {
                    UnitEditorManager.EquipedClothingWrapper singleWrapper = wrapper as UnitEditorManager.EquipedClothingWrapper;
                    if (singleWrapper != null && singleWrapper.propData != null)
                    {
                        singleWrapper.propData.m_equip = selectedEq;
                        if (singleWrapper.spawnedProp != null) singleWrapper.spawnedProp.SetEquipType(selectedEq);
                    }
                }
            }
            else
            {
                if (lastSelectedWrapper == null) return;
                UnitEditorManager.EquipedClothingWrapper singleWrapper = lastSelectedWrapper as UnitEditorManager.EquipedClothingWrapper;
                if (singleWrapper != null && singleWrapper.propData != null)
                {
                    singleWrapper.propData.m_equip = selectedEq;
                    if (singleWrapper.spawnedProp != null)
                    {
                        singleWrapper.spawnedProp.SetEquipType(selectedEq);
                    }
                }
            }
        }
    }
}
