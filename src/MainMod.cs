/*
 * Draws the contents of the workshop window on every IMGUI event: a section switch (outfit prop
 * sets or full unit sets) combined with four tabs for browsing, uploading, managing the user's own
 * uploads, and server and share-code settings. The browse and my-uploads tabs filter the shared
 * SQOLWorkshopManager.remoteItems list each pass. The upload tabs read savedCartridges or
 * SQOLUnitModeManager.savedPresets. Buttons only start manager calls or change fields, so their
 * results show on later frames through remoteItems, statusMessage and statusColor. Every Begin
 * call has a matching End on each path, because IMGUI needs the same layout on the Layout and
 * Repaint passes.
 */
using BepInEx;
using UnityEngine;
using System;
using UnityEngine.UI;
using HarmonyLib;
using System.Linq;
using BepInEx.Logging;
using UnityEngine.Networking;
using UnityEngine.EventSystems;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the window function; the id parameter is never read. All state lives in fields
        /// such as workshopSection (0 outfits, 1 units) and workshopTab (0 browse, 1 upload, 2 my
        /// uploads, anything else server), so the window looks the same again on the next call.
        /// </summary>
        private void DrawWorkshopWindow(int id)
        {
            // Builds the shared ws* label styles before any of them are read below.
            // wsBigSectionStyle is built here from GUI.skin instead, and GUI.skin can only be read
            // inside an OnGUI call.
            EnsureWorkshopStyles();

            if (wsBigSectionStyle == null)
            {
                wsBigSectionStyle = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 13,
                    fontStyle = FontStyle.Bold
                };
            }

            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // The highlight color shows which section is active. The state changes only when the
            // user picks the other section, so clicking the active section again keeps the current
            // filter.
            GUI.backgroundColor = (workshopSection == 0) ? new Color(0.35f, 0.95f, 1f) : new Color(0.75f, 0.8f, 0.85f);
            if (GUILayout.Button("👕 OUTFITS & PROPS\n(Clothing / Weapons)", wsBigSectionStyle, GUILayout.Height(38)))
            {
                // The tag filter goes back to "ALL" because the two sections have different tag
                // lists. For example, "Weapon" left over from outfits would match no button in the
                // unit list and would hide every unit set.
                if (workshopSection != 0)
                {
                    workshopSection = 0;
                    workshopTagFilter = "ALL";
                    // Only the outfit section resets the upload tag index, because it indexes
                    // workshopOutfitTags, which is used only when uploading outfits.
                    workshopUploadTagIdx = 0;
                }
            }
            GUI.backgroundColor = (workshopSection == 1) ? new Color(0.45f, 1f, 0.55f) : new Color(0.75f, 0.85f, 0.78f);
            if (GUILayout.Button("🧬 FULL UNITS & RIDERS\n(Complete Units + Portrait)", wsBigSectionStyle, GUILayout.Height(38)))
            {
                if (workshopSection != 1)
                {
                    workshopSection = 1;
                    workshopTagFilter = "ALL";
                }
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // The tab row's labels depend on the section, but the same workshopTab value is kept
            // when the section changes.
            GUI.backgroundColor = (workshopTab == 0) ? Color.cyan : Color.white;
            if (GUILayout.Button((workshopSection == 0) ? "🌐 BROWSE OUTFITS" : "🌐 BROWSE UNITS", GUILayout.Height(24))) workshopTab = 0;
            GUI.backgroundColor = (workshopTab == 1) ? new Color(0.5f, 1f, 0.5f) : Color.white;
            if (GUILayout.Button((workshopSection == 0) ? "⬆ UPLOAD OUTFIT" : "⬆ UPLOAD UNIT", GUILayout.Height(24))) workshopTab = 1;
            GUI.backgroundColor = (workshopTab == 2) ? new Color(1f, 0.75f, 0.95f) : Color.white;
            if (GUILayout.Button("📁 MY UPLOADS", GUILayout.Height(24))) 
            {
                workshopTab = 2;
                // Entering My Uploads reloads ownership data with false, while the SYNC button in
                // that tab passes true and then fetches the list.
                SQOLWorkshopManager.LoadOwnerSecrets(false);
            }
            GUI.backgroundColor = (workshopTab == 3) ? new Color(1f, 0.85f, 0.35f) : Color.white;
            if (GUILayout.Button("🔑 SERVER", GUILayout.Height(24))) workshopTab = 3;
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.Space(4);

            if (workshopTab == 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("🔍", GUILayout.Width(20));
                // The named control gives the search field an identity. The X button then calls
                // FocusControl(null), because a focused IMGUI text field keeps showing its own
                // edit buffer and would not show the cleared string.
                GUI.SetNextControlName("WorkshopSearchField");
                workshopSearchQuery = GUILayout.TextField(workshopSearchQuery, GUILayout.Height(22));
                
                if (!string.IsNullOrEmpty(workshopSearchQuery))
                {
                    GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                    if (GUILayout.Button("X", GUILayout.Width(24), GUILayout.Height(22)))
                    {
                        workshopSearchQuery = "";
                        GUI.FocusControl(null);
                    }
                }

                GUI.backgroundColor = new Color(0.45f, 0.85f, 1f);
                if (GUILayout.Button("🔄 REFRESH", GUILayout.Width(78), GUILayout.Height(22)))
                {
                    // The fetch is asynchronous. This frame still draws the old remoteItems, and
                    // the new list appears once the manager replaces it.
                    SQOLWorkshopManager.FetchListAsync();
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.Space(3);
                GUILayout.BeginHorizontal();
                // In outfits the tag buttons are matched exactly against item.tag. In units they
                // choose keyword groups that are searched in the text, because every unit set has
                // the same tag.
                string[] tagList = (workshopSection == 0) ? new string[] { "ALL", "Vanilla", "Weapon", "Armor", "Vehicle", "Effect", "Other" } : new string[] { "ALL", "Vanilla", "Aircraft", "Tank", "Infantry", "Boss" };
                for (int i = 0; i < tagList.Length; i++)
                {
                    GUI.backgroundColor = (workshopTagFilter == tagList[i]) ? Color.cyan : Color.white;
                    if (GUILayout.Button(tagList[i], GUILayout.Height(20)))
                    {
                        workshopTagFilter = tagList[i];
                    }
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.Space(4);
                // The list area has a fixed height of 395, so a long result list scrolls inside it
                // and does not stretch the window.
                workshopBrowseScroll = GUILayout.BeginScrollView(workshopBrowseScroll, GUILayout.Height(395));

                // The query is trimmed, so " tank " searches for "tank". A query of only spaces
                // counts as no search and shows every item that passes the filters.
                string searchQ = workshopSearchQuery.Trim();
                bool hasSearch = !string.IsNullOrEmpty(searchQ);

                int visibleCount = 0;
                // Each item goes through the checks in order: null, section, tag filter, then text
                // search. Only items that pass all of them are counted in visibleCount, which
                // decides the empty-list message.
                for (int i = 0; i < SQOLWorkshopManager.remoteItems.Count; i++)
                {
                    var item = SQOLWorkshopManager.remoteItems[i];
                    if (item == null) continue;

                    // An item counts as a unit set only when its tag equals "UnitSet" ignoring
                    // case. Every other tag, including null, is treated as an outfit set.
                    bool isItemUnit = string.Equals(item.tag, "UnitSet", StringComparison.OrdinalIgnoreCase);
                    if (workshopSection == 0 && isItemUnit) continue;
                    if (workshopSection == 1 && !isItemUnit) continue;

                    if (workshopTagFilter == "Vanilla")
                    {
                        // The Vanilla filter works the same way in both sections. It keeps items
                        // whose mods field is blank or contains "vanilla" anywhere, so "Vanilla +
                        // HiddenUnits" passes and "HiddenUnits" does not.
                        bool isVanilla = string.IsNullOrWhiteSpace(item.mods) || item.mods.IndexOf("vanilla", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!isVanilla) continue;
                    }
                    else if (workshopTagFilter != "ALL")
                    {
                        if (workshopSection == 0)
                        {
                            // Outfit filtering is a full tag comparison that ignores case, so the
                            // "Armor" button keeps items tagged "armor".
                            if (!string.Equals(item.tag, workshopTagFilter, StringComparison.OrdinalIgnoreCase)) continue;
                        }
                        else
                        {
                            // Null parts join as empty text in C# string concatenation, so an item
                            // with no description still gets a searchable string. For example, a
                            // set named "Heavy Flak Battery" has text that includes "flak".
                            string keywordText = (item.name + " " + item.desc + " " + item.mods).ToLowerInvariant();
                            string filterTag = workshopTagFilter.ToLowerInvariant();
                            // Only the line whose filterTag matches does anything; it skips the
                            // item when none of its keywords appear. With the Tank filter, "Heavy
                            // Flak Battery" stays because it contains "flak", while a set whose
                            // text has none of tank, cannon, flak or vehicle is skipped.
                            if (filterTag == "aircraft" && !keywordText.Contains("aircraft") && !keywordText.Contains("plane") && !keywordText.Contains("jet") && !keywordText.Contains("heli") && !keywordText.Contains("su-") && !keywordText.Contains("f-")) continue;
                            if (filterTag == "tank" && !keywordText.Contains("tank") && !keywordText.Contains("cannon") && !keywordText.Contains("flak") && !keywordText.Contains("vehicle")) continue;
                            if (filterTag == "infantry" && !keywordText.Contains("infantry") && !keywordText.Contains("squad") && !keywordText.Contains("soldier") && !keywordText.Contains("troop")) continue;
                            if (filterTag == "boss" && !keywordText.Contains("boss") && !keywordText.Contains("mammoth") && !keywordText.Contains("giant")) continue;
                        }
                    }

                    if (hasSearch)
                    {
                        // The search is a substring match, ignoring case, over id, name, creator,
                        // mods and description. Empty or null fields are skipped, so a search for
                        // "abc" finds an item whose share id contains it even if its name does
                        // not.
                        bool matches = (!string.IsNullOrEmpty(item.id) && item.id.IndexOf(searchQ, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                       (!string.IsNullOrEmpty(item.name) && item.name.IndexOf(searchQ, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                       (!string.IsNullOrEmpty(item.creator) && item.creator.IndexOf(searchQ, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                       (!string.IsNullOrEmpty(item.mods) && item.mods.IndexOf(searchQ, StringComparison.OrdinalIgnoreCase) >= 0) ||
                                       (!string.IsNullOrEmpty(item.desc) && item.desc.IndexOf(searchQ, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (!matches) continue;
                    }

                    visibleCount++;
                    GUILayout.BeginHorizontal("box");

                    // Only unit sets get a 58-pixel icon column. Outfit rows start directly with
                    // the text block.
                    if (workshopSection == 1)
                    {
                        var iconTex = item.GetOrLoadIconTexture();
                        if (iconTex == null && !item.triedFetchIcon)
                        {
                            // The thumbnail request is sent only on the Repaint pass, so the
                            // Layout and input passes of the same frame do not send extra
                            // requests. The triedFetchIcon flag is the condition checked on later
                            // frames.
                            if (Event.current.type == EventType.Repaint)
                            {
                                SQOLWorkshopManager.RequestThumbnailAsync(item);
                            }
                        }

                        if (iconTex != null)
                        {
                            GUILayout.Box(iconTex, GUILayout.Width(58), GUILayout.Height(58));
                        }
                        else
                        {
                            // The placeholder has the same 58x58 size as a real icon, so a row
                            // keeps its width and height whether or not the thumbnail has arrived.
                            GUIStyle placeholderStyle = new GUIStyle(GUI.skin.box) { fontSize = 10, alignment = TextAnchor.MiddleCenter };
                            placeholderStyle.normal.textColor = new Color(0.65f, 0.85f, 0.95f);
                            GUILayout.Box("🧬\nUNIT", placeholderStyle, GUILayout.Width(58), GUILayout.Height(58));
                        }
                    }

                    GUILayout.BeginVertical();
                    GUILayout.Label(item.name, wsTitleStyle);
                    
                    GUILayout.BeginHorizontal();
                    GUILayout.Label($"by {item.creator} • ⬇{item.downloads}", wsMetaStyle);
                    // One wsCountStyle instance is shared by all rows, so its text color is set
                    // again just before each use from the item's count. This line tints it for
                    // this row only.
                    wsCountStyle.normal.textColor = GetPropLoadColor(item.count);
                    // Unit sets label the count as items and outfit sets as props, for example
                    // "[12 Items]" or "[240P]".
                    GUILayout.Label((workshopSection == 1) ? $"[{item.count} Items]" : $"[{item.count}P]", wsCountStyle, GUILayout.Width(64));
                    GUILayout.EndHorizontal();

                    if (!string.IsNullOrWhiteSpace(item.mods))
                    {
                        GUILayout.Label("🧩 Mods: " + item.mods, wsModsStyle);
                    }
                    if (!string.IsNullOrWhiteSpace(item.desc))
                    {
                        string trimDesc = item.desc.Trim();
                        // A description like "[Base: Tiger] Fast and armored" is split into a
                        // green header "Base: Tiger" and body text "Fast and armored". The
                        // Substring starts after '[' and stops before ']', which drops both
                        // brackets.
                        if (trimDesc.StartsWith("[Base:"))
                        {
                            int closeIdx = trimDesc.IndexOf(']');
                            // closeIdx is -1 when there is no ']', and the text then falls through
                            // to a plain label. It cannot be 0, because the text starts with '['.
                            if (closeIdx > 0)
                            {
                                string bracketText = trimDesc.Substring(1, closeIdx - 1);
                                string restText = trimDesc.Substring(closeIdx + 1).Trim();

                                GUIStyle headerStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold };
                                headerStyle.normal.textColor = new Color(0.55f, 1f, 0.72f);
                                GUILayout.Label("🧬 " + bracketText, headerStyle);

                                // When ']' is the last character, restText is empty, so only the
                                // header is drawn.
                                if (!string.IsNullOrEmpty(restText))
                                {
                                    GUILayout.Label(restText, wsDescStyle);
                                }
                            }
                            else
                            {
                                GUILayout.Label(trimDesc, wsDescStyle);
                            }
                        }
                        else
                        {
                            GUILayout.Label(trimDesc, wsDescStyle);
                        }
                    }
                    GUILayout.EndVertical();

                    bool hasLiked = SQOLWorkshopManager.HasLikedSet(item.id);
                    // The heart's color shows whether HasLikedSet reports this id. The click is
                    // passed to LikeItemAsync in both states.
                    GUI.backgroundColor = hasLiked ? new Color(1f, 0.45f, 0.65f) : new Color(0.95f, 0.8f, 0.88f);
                    if (GUILayout.Button($"❤\uFE0F{item.likes}", GUILayout.Width(42), GUILayout.Height(42)))
                    {
                        SQOLWorkshopManager.LikeItemAsync(item);
                    }

                    GUI.backgroundColor = new Color(0.7f, 0.9f, 1f);
                    if (GUILayout.Button("📋 ID", GUILayout.Width(40), GUILayout.Height(42)))
                    {
                        // A null id copies an empty string, so the clipboard is never given null.
                        GUIUtility.systemCopyBuffer = item.id ?? "";
                        SQOLWorkshopManager.statusMessage = "Copied Share ID: " + item.id;
                        SQOLWorkshopManager.statusColor = new Color(0.55f, 0.95f, 1f);
                    }

                    // Outfit sets with more than 300 props are shown as "MAX" and the click does
                    // nothing. The cap of 300 is also checked on upload and on share-code import.
                    // Unit sets have no cap here.
                    bool isItemMax = (workshopSection == 0 && item.count > 300);
                    GUI.backgroundColor = isItemMax ? Color.gray : new Color(0.4f, 1f, 0.4f);
                    string downloadLabel = isItemMax ? "MAX" : (workshopSection == 1 ? "⬇ UNIT" : "⬇ GET");
                    if (GUILayout.Button(downloadLabel, GUILayout.Width(54), GUILayout.Height(42)))
                    {
                        if (!isItemMax)
                        {
                            // The callback runs when the download finishes. The name is made
                            // unique before SaveSingleCartridge so the saved copy does not reuse
                            // an existing cartridge name. The cartridge is then added to the
                            // in-memory list, and the outfit UI is opened so the new entry is
                            // visible.
                            SQOLWorkshopManager.DownloadItemAsync(item, delegate(OutfitCartridge downloadedCartridge) 
                            {
                                downloadedCartridge.cartridgeName = EnsureUniqueCartridgeName(downloadedCartridge.cartridgeName);
                                SaveSingleCartridge(downloadedCartridge);
                                savedCartridges.Add(downloadedCartridge);
                                if (!showOutfitUI)
                                {
                                    showOutfitUI = true;
                                }
                            });
                        }
                    }

                    // Deleting takes two clicks. The first click adds the id to pendingDeleteIds
                    // and turns the button into a red "SURE?". The second click calls
                    // DeleteOwnedSetAsync. The same set is used by the My Uploads tab, so a delete
                    // confirmed in one tab is shown in the other.
                    if (SQOLWorkshopManager.IsOwnedSet(item.id))
                    {
                        bool confirming = SQOLWorkshopManager.pendingDeleteIds.Contains(item.id);
                        GUI.backgroundColor = confirming ? Color.red : new Color(1f, 0.45f, 0.45f);
                        if (GUILayout.Button(confirming ? "SURE?" : "🗑 DEL", GUILayout.Width(46), GUILayout.Height(42)))
                        {
                            if (!confirming)
                                SQOLWorkshopManager.pendingDeleteIds.Add(item.id);
                            else
                                SQOLWorkshopManager.DeleteOwnedSetAsync(item);
                        }
                    }
                    GUI.backgroundColor = Color.white;

                    GUILayout.EndHorizontal();
                }

                // The empty message tells apart "nothing fetched at all" (remoteItems is empty)
                // from "everything was filtered out" in the current section.
                if (visibleCount == 0)
                {
                    GUILayout.Space(20);
                    GUI.contentColor = Color.gray;
                    GUILayout.Label((SQOLWorkshopManager.remoteItems.Count == 0) ? " No sets loaded yet. Click 'REFRESH' or check SERVER tab." : (workshopSection == 0 ? " No Outfit sets match your search/filter." : " No Full Unit sets match your search/filter."));
                    GUI.contentColor = Color.white;
                }
                GUILayout.EndScrollView();
            }
            else if (workshopTab == 1)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Creator Name:", GUILayout.Width(95));
                GUI.SetNextControlName("WorkshopCreatorField");
                // The creator name is bound directly to the shared config, so it updates as the
                // user types. This tab never calls SaveConfig; the SERVER tab's button does.
                SQOLWorkshopManager.config.creatorName = GUILayout.TextField(SQOLWorkshopManager.config.creatorName, GUILayout.Height(22));
                GUILayout.EndHorizontal();

                if (workshopSection == 0)
                {
                    GUILayout.Space(2);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Category Tag:", GUILayout.Width(95));
                    // The index is clamped before it reaches Toolbar, so a stored value outside
                    // the tag array is brought back into range. For example, 7 with five tags
                    // becomes 4.
                    workshopUploadTagIdx = GUILayout.Toolbar(Mathf.Clamp(workshopUploadTagIdx, 0, workshopOutfitTags.Length - 1), workshopOutfitTags);
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(2);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Required Mods:", GUILayout.Width(95));
                GUI.SetNextControlName("WorkshopModsField");
                workshopUploadMods = GUILayout.TextField(workshopUploadMods, GUILayout.Height(22));
                if (!string.IsNullOrEmpty(workshopUploadMods))
                {
                    GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                    if (GUILayout.Button("X", GUILayout.Width(22), GUILayout.Height(22)))
                    {
                        workshopUploadMods = "";
                        GUI.FocusControl(null);
                    }
                    GUI.backgroundColor = Color.white;
                }
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Space(98);
                // The quick buttons append a mod name, joined with " + ", only if it is not
                // already present as a substring ignoring case. An empty field with Vanilla gives
                // "Vanilla", then HiddenUnits gives "Vanilla + HiddenUnits", and pressing Vanilla
                // again changes nothing.
                string[] tags = new string[] { "Vanilla", "HiddenUnits" };
                for (int i = 0; i < tags.Length; i++)
                {
                    GUI.backgroundColor = new Color(0.75f, 0.92f, 1f);
                    if (GUILayout.Button(tags[i], GUILayout.Height(18)))
                    {
                        if (string.IsNullOrWhiteSpace(workshopUploadMods)) workshopUploadMods = tags[i];
                        else if (workshopUploadMods.IndexOf(tags[i], StringComparison.OrdinalIgnoreCase) < 0) 
                            workshopUploadMods += " + " + tags[i];
                    }
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.Space(2);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Description:", GUILayout.Width(95));
                GUI.SetNextControlName("WorkshopDescField");
                workshopUploadDesc = GUILayout.TextArea(workshopUploadDesc, GUILayout.Height(42));
                GUILayout.EndHorizontal();

                GUILayout.Space(3);
                if (workshopSection == 1)
                {
                    GUILayout.Label("* Uploads complete Unit (Base, Stats, Weapons, Clothes, Riders + Portrait Icon)", wsLimitNoteStyle);
                }
                else
                {
                    // The interpolated 300 is the same prop limit that the browse, upload and
                    // import checks enforce.
                    GUILayout.Label($"* Max {300} props per outfit set (anti-lag protection)", wsLimitNoteStyle);
                }
                
                workshopUploadScroll = GUILayout.BeginScrollView(workshopUploadScroll, GUILayout.Height(265));
                // Unit uploads list the presets saved in Unit Mode. Outfit uploads list
                // savedCartridges. Both lists share the mods and description fields typed above.
                if (workshopSection == 1)
                {
                    if (SQOLUnitModeManager.savedPresets.Count == 0)
                    {
                        GUILayout.Space(15);
                        GUI.contentColor = Color.gray;
                        GUILayout.Label(" Save a Full Unit Set in 'Unit Mode > SETS' first before uploading.");
                        GUI.contentColor = Color.white;
                    }
                    else
                    {
                        for (int i = 0; i < SQOLUnitModeManager.savedPresets.Count; i++)
                        {
                            var preset = SQOLUnitModeManager.savedPresets[i];
                            if (preset == null) continue;

                            int ridersCount = preset.riders != null ? preset.riders.Count : 0;
                            int locksCount = preset.partLocks != null ? preset.partLocks.Count : 0;
                            // For unit presets the only upload condition is that the manager is
                            // not busy; there is no prop limit.
                            bool canUp = !SQOLWorkshopManager.isBusy;

                            GUILayout.BeginHorizontal("box");
                            Texture2D iconTex = preset.GetOrDecodeIconTexture();
                            if (iconTex != null)
                            {
                                GUILayout.Box(iconTex, GUILayout.Width(48), GUILayout.Height(48));
                            }
                            else
                            {
                                GUIStyle placeholderStyle = new GUIStyle(GUI.skin.box) { fontSize = 10, alignment = TextAnchor.MiddleCenter };
                                GUILayout.Box("🧬\nUNIT", placeholderStyle, GUILayout.Width(48), GUILayout.Height(48));
                            }
                            GUILayout.BeginVertical();
                            // Renaming here edits the in-memory preset directly. The new name is
                            // what the upload sends, but this code does not save the preset to
                            // disk.
                            preset.presetName = GUILayout.TextField(preset.presetName, GUILayout.Height(22));
                            wsCountStyle.normal.textColor = new Color(0.55f, 1f, 0.75f);
                            // A preset with a stored main blueprint shows "Full Unit (NP)" with
                            // its prop count. One without a blueprint shows "Setup Only". An empty
                            // base name is shown as "Any".
                            string unitTag = !string.IsNullOrEmpty(preset.mainUnitBlueprintB64) ? $"Full Unit ({preset.mainPropCount}P)" : "Setup Only";
                            GUILayout.Label($"🧬 {unitTag} | Base: {(string.IsNullOrEmpty(preset.unitBaseName) ? "Any" : preset.unitBaseName)} | Riders: {ridersCount} | Locks: {locksCount}", wsCountStyle);
                            GUILayout.EndVertical();
                            GUI.backgroundColor = canUp ? new Color(0.45f, 0.9f, 1f) : Color.gray;
                            if (GUILayout.Button("⬆ UPLOAD\nUNIT", GUILayout.Width(76), GUILayout.Height(48)))
                            {
                                if (canUp)
                                {
                                    // Units are uploaded without a category tag, unlike outfits,
                                    // which are sorted by tag on the browse side.
                                    SQOLWorkshopManager.UploadUnitPresetAsync(preset, SQOLWorkshopManager.config.creatorName, workshopUploadMods, workshopUploadDesc);
                                }
                            }
                            GUI.backgroundColor = Color.white;
                            GUILayout.EndHorizontal();
                        }
                    }
                }
                else
                {
                    if (savedCartridges.Count == 0)
                    {
                        GUILayout.Space(15);
                        GUI.contentColor = Color.gray;
                        GUILayout.Label(" Save an Outfit Set first before uploading.");
                        GUI.contentColor = Color.white;
                    }
                    else
                    {
                        for (int i = 0; i < savedCartridges.Count; i++)
                        {
                            var cart = savedCartridges[i];
                            int count = (cart.props != null) ? cart.props.Count : 0;
                            // A cartridge can be uploaded only with 1 to 300 props while the
                            // manager is not busy. For example, 0 props or 301 props grey the
                            // button out, and 300 is still allowed.
                            bool canUp = count > 0 && count <= 300 && !SQOLWorkshopManager.isBusy;

                            GUILayout.BeginHorizontal("box");
                            GUILayout.BeginVertical();
                            cart.cartridgeName = GUILayout.TextField(cart.cartridgeName, GUILayout.Height(22));
                            wsCountStyle.normal.textColor = GetPropLoadColor(count);
                            // This text shows "OVER LIMIT" only above 300, so an empty cartridge
                            // still gets the check mark even though its upload button is grey.
                            string stat = count > 300 ? $"⛔ {count} / {300} Props (OVER LIMIT)" : $"✓ {count} / {300} Props";
                            GUILayout.Label(stat, wsCountStyle);
                            GUILayout.EndVertical();
                            GUI.backgroundColor = canUp ? new Color(0.45f, 0.9f, 1f) : Color.gray;
                            if (GUILayout.Button("⬆ UPLOAD", GUILayout.Width(76), GUILayout.Height(40)))
                            {
                                if (canUp)
                                {
                                    // The index is clamped again at click time, in case the tag
                                    // array no longer covers the stored value.
                                    string tag = workshopOutfitTags[Mathf.Clamp(workshopUploadTagIdx, 0, workshopOutfitTags.Length - 1)];
                                    SQOLWorkshopManager.UploadCartridgeAsync(cart, SQOLWorkshopManager.config.creatorName, tag, workshopUploadMods, workshopUploadDesc);
                                }
                            }
                            GUI.backgroundColor = Color.white;
                            GUILayout.EndHorizontal();
                        }
                    }
                }
                GUILayout.EndScrollView();
            }
            else if (workshopTab == 2)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label((workshopSection == 0) ? "📁 MY OUTFIT UPLOADS" : "📁 MY UNIT UPLOADS", wsMyHeaderStyle);
                GUI.backgroundColor = new Color(0.45f, 0.85f, 1f);
                // SYNC reloads ownership data with true before fetching. The list below depends on
                // both remoteItems and CanManageSet.
                if (GUILayout.Button("🔄 SYNC", GUILayout.Width(65), GUILayout.Height(20)))
                {
                    SQOLWorkshopManager.LoadOwnerSecrets(true);
                    SQOLWorkshopManager.FetchListAsync();
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.Space(4);
                workshopMyUploadsScroll = GUILayout.BeginScrollView(workshopMyUploadsScroll, GUILayout.Height(415));
                int ownedCount = 0;
                for (int i = 0; i < SQOLWorkshopManager.remoteItems.Count; i++)
                {
                    var item = SQOLWorkshopManager.remoteItems[i];
                    // Only sets that CanManageSet allows are listed, and they are split by the
                    // same "UnitSet" tag test as in the browse tab.
                    if (item == null || !SQOLWorkshopManager.CanManageSet(item)) continue;

                    bool isItemUnit = string.Equals(item.tag, "UnitSet", StringComparison.OrdinalIgnoreCase);
                    if (workshopSection == 0 && isItemUnit) continue;
                    if (workshopSection == 1 && !isItemUnit) continue;

                    // EnsureEditDraft runs before any edit field is read. The edit fields hold the
                    // user's changes, which are only sent to UpdateOwnedSetAsync when SAVE TO WEB
                    // is clicked.
                    item.EnsureEditDraft();
                    ownedCount++;

                    GUILayout.BeginVertical("box");
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Name:", wsFieldLblStyle, GUILayout.Width(55));
                    item.editName = GUILayout.TextField(item.editName, GUILayout.Height(21));
                    wsCountStyle.normal.textColor = GetPropLoadColor(item.count);
                    // The shared count style is recolored for this row, the same way as in the
                    // browse list.
                    GUILayout.Label($"[{item.count}P] ⬇{item.downloads} ❤\uFE0F{item.likes}", wsCountStyle, GUILayout.Width(105));
                    
                    GUI.backgroundColor = new Color(0.7f, 0.9f, 1f);
                    if (GUILayout.Button("ID", GUILayout.Width(28), GUILayout.Height(21)))
                    {
                        GUIUtility.systemCopyBuffer = item.id ?? "";
                        SQOLWorkshopManager.statusMessage = "Copied Share ID: " + item.id;
                        SQOLWorkshopManager.statusColor = new Color(0.55f, 0.95f, 1f);
                    }
                    GUI.backgroundColor = Color.white;
                    GUILayout.EndHorizontal();

                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Creator:", wsFieldLblStyle, GUILayout.Width(55));
                    item.editCreator = GUILayout.TextField(item.editCreator, GUILayout.Height(21));
                    GUILayout.EndHorizontal();

                    if (workshopSection == 0)
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.Label("Tag:", wsFieldLblStyle, GUILayout.Width(55));
                        for (int tIdx = 0; tIdx < workshopOutfitTags.Length; tIdx++)
                        {
                            // The tag buttons act as a radio group. The one equal to editTag,
                            // ignoring case, is shown in cyan, and a click replaces editTag.
                            GUI.backgroundColor = string.Equals(item.editTag, workshopOutfitTags[tIdx], StringComparison.OrdinalIgnoreCase) ? Color.cyan : new Color(0.85f, 0.85f, 0.85f);
                            if (GUILayout.Button(workshopOutfitTags[tIdx], GUILayout.Height(19)))
                            {
                                item.editTag = workshopOutfitTags[tIdx];
                            }
                        }
                        GUI.backgroundColor = Color.white;
                        GUILayout.EndHorizontal();
                    }

                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Mods:", wsFieldLblStyle, GUILayout.Width(55));
                    item.editMods = GUILayout.TextField(item.editMods, GUILayout.Height(21));
                    GUILayout.EndHorizontal();

                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Desc:", wsFieldLblStyle, GUILayout.Width(55));
                    item.editDesc = GUILayout.TextArea(item.editDesc, GUILayout.Height(36));
                    GUILayout.EndHorizontal();

                    GUILayout.Space(2);
                    GUILayout.BeginHorizontal();
                    // While the manager is busy the button is still drawn, but grey, and the click
                    // is ignored.
                    GUI.backgroundColor = SQOLWorkshopManager.isBusy ? Color.gray : new Color(0.35f, 1f, 0.5f);
                    if (GUILayout.Button("💾 SAVE TO WEB", GUILayout.Height(24)))
                    {
                        if (!SQOLWorkshopManager.isBusy)
                        {
                            SQOLWorkshopManager.UpdateOwnedSetAsync(item, item.editName, item.editCreator, item.editTag, item.editMods, item.editDesc);
                        }
                    }

                    // This is the same two-click delete as in the browse list, using the shared
                    // pendingDeleteIds set.
                    bool confirming = SQOLWorkshopManager.pendingDeleteIds.Contains(item.id);
                    GUI.backgroundColor = confirming ? Color.red : new Color(1f, 0.45f, 0.45f);
                    if (GUILayout.Button(confirming ? "CONFIRM DEL?" : "🗑 DELETE", GUILayout.Width(95), GUILayout.Height(24)))
                    {
                        if (!confirming)
                        {
                            SQOLWorkshopManager.pendingDeleteIds.Add(item.id);
                        }
                        else
                        {
                            SQOLWorkshopManager.DeleteOwnedSetAsync(item);
                        }
                    }
                    GUI.backgroundColor = Color.white;
                    GUILayout.EndHorizontal();

                    GUILayout.EndVertical();
                    GUILayout.Space(3);
                }

                // The hint covers both ways a set can become manageable: uploading from this PC,
                // or entering an admin key in the SERVER tab.
                if (ownedCount == 0)
                {
                    GUILayout.Space(20);
                    GUI.contentColor = Color.gray;
                    GUILayout.Label(" No uploaded sets found in this section on this PC yet.\n Upload a set in the UPLOAD tab, or enter your Admin Key in SERVER tab.");
                    GUI.contentColor = Color.white;
                }
                GUILayout.EndScrollView();
            }
            else
            {
                GUILayout.Label("🌐 Cloudflare Worker Server URL:");
                GUI.SetNextControlName("WorkshopUrlField");
                // The server URL and admin key edit the shared config directly. The key is masked
                // with '*' and is coalesced from null so the field always gets a string.
                SQOLWorkshopManager.config.serverUrl = GUILayout.TextField(SQOLWorkshopManager.config.serverUrl, GUILayout.Height(22));

                GUILayout.Space(3);
                GUILayout.Label("🛡 Creator Admin Key (Optional — unlocks all sets on any PC):");
                GUI.SetNextControlName("WorkshopAdminKeyField");
                SQOLWorkshopManager.config.adminKey = GUILayout.PasswordField(SQOLWorkshopManager.config.adminKey ?? "", '*', GUILayout.Height(22));

                GUILayout.Space(3);
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.4f, 1f, 0.4f);
                if (GUILayout.Button("💾 SAVE SETTINGS & CONNECT", GUILayout.Height(24)))
                {
                    // Saving comes before fetching, so the list is loaded from the server address
                    // the user just entered.
                    SQOLWorkshopManager.SaveConfig();
                    SQOLWorkshopManager.FetchListAsync();
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.Space(8);
                GUILayout.Label("🔑 Offline Share Code (Copy / Paste Code):");
                
                if (savedCartridges.Count > 0)
                {
                    // The exported cartridge is the first one whose name contains the outfit
                    // search query, or the first saved one if nothing matches. For example, the
                    // query "desert" with ["Base", "Desert Camo"] exports "Desert Camo".
                    int exportIdx = 0;
                    if (!string.IsNullOrEmpty(outfitSearchQuery.Trim()))
                    {
                        int matchFilterIdx = savedCartridges.FindIndex(c => c != null && !string.IsNullOrEmpty(c.cartridgeName) && c.cartridgeName.IndexOf(outfitSearchQuery.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                        if (matchFilterIdx >= 0) exportIdx = matchFilterIdx;
                    }
                    var cartToExport = savedCartridges[exportIdx];
                    
                    GUILayout.BeginHorizontal();
                    GUI.backgroundColor = new Color(0.45f, 0.85f, 1f);
                    if (GUILayout.Button("📋 COPY CODE (" + cartToExport.cartridgeName + ")", GUILayout.Height(22)))
                    {
                        try
                        {
                            // Encoding, copying and the status update all happen together. An
                            // exception drops the whole step silently and leaves the previous
                            // status text unchanged.
                            shareCodeOutput = SQOLWorkshopManager.EncodeShareCode(cartToExport);
                            GUIUtility.systemCopyBuffer = shareCodeOutput;
                            SQOLWorkshopManager.statusMessage = "Copied Share Code for '" + cartToExport.cartridgeName + "'!";
                            SQOLWorkshopManager.statusColor = new Color(0.4f, 1f, 0.5f);
                        }
                        catch (Exception) { }
                    }
                    GUI.backgroundColor = Color.white;
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(4);
                GUILayout.Label("Paste 'SQOL1:...' or 'SQOLU1:...' code below to import:");
                GUI.SetNextControlName("ShareCodeImportField");
                shareCodeInput = GUILayout.TextArea(shareCodeInput, GUILayout.Height(110));

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("📋 PASTE FROM CLIPBOARD", GUILayout.Height(24)))
                {
                    shareCodeInput = GUIUtility.systemCopyBuffer ?? "";
                }

                GUI.backgroundColor = new Color(0.4f, 1f, 0.4f);
                if (GUILayout.Button("📥 IMPORT CODE", GUILayout.Height(24)))
                {
                    try
                    {
                        string incoming = (shareCodeInput ?? "").Trim();
                        // A code starting with "SQOLU1:" goes to the unit decoder. Any other text
                        // goes to the outfit decoder, which reports it as invalid if it returns
                        // null or a set with no props.
                        if (incoming.StartsWith("SQOLU1:"))
                        {
                            var decodedUnit = SQOLUnitModeManager.DecodeUnitSetShareCode(incoming);
                            if (decodedUnit != null)
                            {
                                string baseName = decodedUnit.presetName;
                                int suffix = 2;
                                // Name clashes are resolved by adding a number to the original
                                // name: "Tank" becomes "Tank (2)", then "Tank (3)" if that is also
                                // taken. Building from baseName keeps the suffixes from piling up,
                                // as in "Tank (2) (3)".
                                while (SQOLUnitModeManager.savedPresets.Exists(x => x != null && string.Equals(x.presetName, decodedUnit.presetName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    decodedUnit.presetName = $"{baseName} ({suffix})";
                                    suffix++;
                                }
                                // The preset is saved and added to the list before the Sets tab
                                // opens, so it is already listed there when the tab appears.
                                SQOLUnitModeManager.SaveSinglePreset(decodedUnit);
                                SQOLUnitModeManager.savedPresets.Add(decodedUnit);
                                OpenUnitModeSetsTab();
                                SQOLWorkshopManager.statusMessage = "Imported '" + decodedUnit.presetName + "' -> Unit Mode > SETS (Click APPLY)!";
                                SQOLWorkshopManager.statusColor = new Color(0.4f, 1f, 0.5f);
                                shareCodeInput = "";
                            }
                            else
                            {
                                SQOLWorkshopManager.statusMessage = "Invalid SQOLU1 unit share code.";
                                SQOLWorkshopManager.statusColor = new Color(1f, 0.4f, 0.4f);
                            }
                        }
                        else
                        {
                            var decoded = SQOLWorkshopManager.DecodeShareCode(incoming);
                            if (decoded != null && decoded.props.Count > 0)
                            {
                                // A code with more than 300 props, for example 301, is rejected
                                // with its count and nothing is saved.
                                if (decoded.props.Count > 300)
                                {
                                    SQOLWorkshopManager.statusMessage = $"Blocked: Code has {decoded.props.Count} props (Max {300}).";
                                    SQOLWorkshopManager.statusColor = new Color(1f, 0.4f, 0.4f);
                                }
                                else
                                {
                                    // An accepted outfit code follows the same steps as a workshop
                                    // download: unique name, save, add, open the outfit UI. The
                                    // input is then cleared.
                                    decoded.cartridgeName = EnsureUniqueCartridgeName(decoded.cartridgeName);
                                    SaveSingleCartridge(decoded);
                                    savedCartridges.Add(decoded);
                                    if (!showOutfitUI)
                                    {
                                        showOutfitUI = true;
                                    }
                                    SQOLWorkshopManager.statusMessage = $"Imported '{decoded.cartridgeName}' ({decoded.props.Count} props)!";
                                    SQOLWorkshopManager.statusColor = new Color(0.4f, 1f, 0.5f);
                                    shareCodeInput = "";
                                }
                            }
                            else
                            {
                                SQOLWorkshopManager.statusMessage = "Invalid SQOL1 / SQOLU1 share code.";
                                SQOLWorkshopManager.statusColor = new Color(1f, 0.4f, 0.4f);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception while decoding or saving ends with this general failure
                        // message, whichever kind of code was pasted.
                        SQOLWorkshopManager.statusMessage = "Failed to decode share code.";
                        SQOLWorkshopManager.statusColor = new Color(1f, 0.4f, 0.4f);
                    }
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();
            }

            // The flexible space pushes the status line to the bottom of the window whatever the
            // tab content's height is.
            GUILayout.FlexibleSpace();
            wsStatusStyle.normal.textColor = SQOLWorkshopManager.statusColor;
            GUILayout.Label(SQOLWorkshopManager.statusMessage, wsStatusStyle);
            
            // Only a strip 25 pixels high across the top can drag the window. The 10000 width
            // covers any window size, and this call comes after all controls, so the buttons still
            // get their clicks.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }
    }
}
