/*
 * Drives the Workshop window end to end against a workshop Service started in-process for each
 * test, using text commands to a plug-in Session ("click", "type", "select", "print", "clip").
 * Each test checks both the printed screen and the service's /list response. UploadAsAlice does
 * its uploads in its own fresh plug-in folder, so a later Session sees the uploaded sets but only
 * has the local ownership records if it reuses that folder. A Session reopened on a saved
 * PluginPath stands for a restart. Because requests finish in real time, WaitIdle polls
 * SQOLWorkshopManager.isBusy between frames, and tests that keep a service running stop it in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Host;
using UnityEngine;
using WorkshopServer;
using Xunit;

namespace CalviLor.Tests
{
    /// <summary>
    /// The Workshop window against the workshop service stand-in, started in-process on a free port for
    /// each test. Web requests finish in real time, so the tests let frames run until the plug-in is idle.
    /// </summary>
    public class WorkshopTests
    {
        /// <summary>
        /// The service is started with this key in StartService; typing it into the admin key field
        /// lets a session edit sets it does not own, and the server tab test expects it back in the
        /// saved config.
        /// </summary>
        private const string AdminKey = "ADMINKEY";

        // ---------- browse ----------

        [Fact]
        public void BrowseRefreshSearchFiltersThumbnailsAndId()
        {
            Service svc = StartService();
            try
            {
                // The upload runs in a separate folder, so this session has no ownership record
                // for either set.
                UploadAsAlice(svc);
                List<WorkshopItemSummary> items = Items(svc);
                // The id is taken from the service so the cached icon file name and the copied ID
                // can be checked against it.
                string unitId = items.Find(i => i.tag == "UnitSet").id;
                using (Session s = new Session())
                {
                    OpenWorkshop(s);
                    Connect(s, svc);
                    // The count of 2 covers the outfit and the unit set, but the default outfit
                    // list shows only the outfit, so "Knight" must be absent.
                    Do(s, "click SQOL Workshop | REFRESH");
                    WaitIdle(s);
                    string screen = Screen(s);
                    Assert.Contains("Loaded 2 workshop sets.", screen);
                    Assert.Contains("[Label] Outfit Set 1", screen);
                    Assert.DoesNotContain("[Label] Knight", screen);

                    // "zzz" matches nothing, while "alice" matches the set's creator even though
                    // its name does not contain it.
                    Do(s, "type SQOL Workshop | WorkshopSearchField | zzz");
                    Assert.Contains("No Outfit sets match your search/filter.", Screen(s));
                    Do(s, "type SQOL Workshop | WorkshopSearchField | alice");
                    Assert.Contains("[Label] Outfit Set 1", Screen(s));
                    // The Weapon filter hides the Armor-tagged set, and Armor brings it back.
                    Do(s, "click SQOL Workshop | X", "click SQOL Workshop | Weapon");
                    Assert.DoesNotContain("[Label] Outfit Set 1", Screen(s));
                    Do(s, "click SQOL Workshop | Armor");
                    Assert.Contains("[Label] Outfit Set 1", Screen(s));

                    // On the unit list the Tank filter hides the unit set and Boss shows it.
                    Do(s, "click SQOL Workshop | FULL UNITS", "click SQOL Workshop | Tank");
                    Assert.DoesNotContain("[Label] Knight", Screen(s));
                    Do(s, "click SQOL Workshop | Boss");
                    Assert.Contains("[Label] Knight", Screen(s));
                    // The list has no icons: the unit set's portrait comes from the service.
                    Stopwatch clock = Stopwatch.StartNew();
                    while (!Screen(s).Contains("[Box] (image)") && clock.ElapsedMilliseconds < 10000) s.Wait(50);
                    // The loop above polls every 50 ms for up to 10 s because the portrait
                    // downloads asynchronously. The image is also written to IconCache under the
                    // item id.
                    Assert.Contains("[Box] (image)", Screen(s));
                    Assert.True(File.Exists(Path.Combine(s.PluginPath, "ZalnelorQoLSaves", "Workshop", "IconCache", unitId + ".png")));

                    // The ID button puts the item id on the clipboard, which "clip" reads back.
                    Do(s, "click SQOL Workshop | 📋 ID");
                    Assert.Equal(unitId, s.Run("clip"));
                }
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion throws.
                svc.Stop();
            }
        }

        [Fact]
        public void ALikeCountsOnceAndIsRememberedAfterARestart()
        {
            Service svc = StartService();
            try
            {
                UploadAsAlice(svc);
                string folder;
                using (Session s = new Session())
                {
                    // The folder is kept so the second Session reopens the same plug-in data, as
                    // after a restart.
                    folder = s.PluginPath;
                    OpenWorkshop(s);
                    Connect(s, svc);
                    Do(s, "click SQOL Workshop | ❤");
                    WaitIdle(s);
                    // The label holds the heart, a U+FE0F variation selector, then the like count.
                    Assert.Contains("[Button] ❤\uFE0F1", Screen(s));
                }
                // Connect is not called again; the URL saved by the first session is used.
                using (Session s = new Session(folder))
                {
                    OpenWorkshop(s);
                    Do(s, "click SQOL Workshop | ❤");
                    WaitIdle(s);
                    // The refusal comes from the remembered like, and the check on the service's
                    // likes confirms the count stayed at 1.
                    Assert.Contains("You already liked 'Outfit Set 1'.", Screen(s));
                }
                Assert.Equal(1, Items(svc).Find(i => i.tag == "Armor").likes);
            }
            finally
            {
                svc.Stop();
            }
        }

        // ---------- upload ----------

        [Fact]
        public void UploadedOutfitAndUnitSetAppearWithTheirCounts()
        {
            Service svc = StartService();
            try
            {
                // The returned folder holds the uploader's ownership records.
                string alice = UploadAsAlice(svc);
                List<WorkshopItemSummary> items = Items(svc);
                WorkshopItemSummary outfit = items.Find(i => i.name == "Outfit Set 1");
                // The creator, tag, mods and description are compared as arrays in that order.
                Assert.Equal(new[] { "Alice", "Armor", "Vanilla", "Shiny knight armour" }, new[] { outfit.creator, outfit.tag, outfit.mods, outfit.desc });
                // Both counts are 3: the three props of the outfit, and the three items of the
                // unit set.
                Assert.Equal(3, outfit.count);
                WorkshopItemSummary unit = items.Find(i => i.name == "Knight");
                // The description was typed as "Giant boss knight"; the "[Base: Humanoid]" prefix
                // is added on the way to the service.
                Assert.Equal(new[] { "Alice", "UnitSet", "HiddenUnits", "[Base: Humanoid] Giant boss knight" }, new[] { unit.creator, unit.tag, unit.mods, unit.desc });
                Assert.Equal(3, unit.count);

                // Next start: the list shows both with their counts, and both are Alice's to delete.
                using (Session s = new Session(alice))
                {
                    // Reusing the uploader's folder is what makes the DEL buttons appear on both
                    // lists.
                    OpenWorkshop(s);
                    string screen = Screen(s);
                    Assert.Contains("[Label] Outfit Set 1", screen);
                    // The outfit list shows the count as "[3P]", and the unit list shows it as "[3
                    // Items]".
                    Assert.Contains("[Label] [3P]", screen);
                    Assert.Contains("[Button] 🗑 DEL", screen);
                    Do(s, "click SQOL Workshop | FULL UNITS");
                    screen = Screen(s);
                    Assert.Contains("[Label] [3 Items]", screen);
                    Assert.Contains("[Button] 🗑 DEL", screen);
                }
            }
            finally
            {
                svc.Stop();
            }
        }

        [Fact]
        public void EmptyAndOver300OutfitsAreRefusedAsTheWindowSays()
        {
            Service svc = StartService();
            try
            {
                // The save files are written before the Session starts, so the window finds them
                // when it opens.
                string folder = NewFolder();
                string saves = Path.Combine(folder, "ZalnelorQoLSaves");
                Directory.CreateDirectory(saves);
                // Big repeats one PROP block 301 times, one over the 300 limit; Empty has only the
                // header, so 0 props.
                File.WriteAllText(Path.Combine(saves, "Big.txt"), "===SET===\nBig\n" + string.Concat(System.Linq.Enumerable.Repeat("PROP|Boots\nS|1|1|1\nP|0|0|0\nR|0|0|0\nE|0\n", 301)));
                File.WriteAllText(Path.Combine(saves, "Empty.txt"), "===SET===\nEmpty\n");
                using (Session s = new Session(folder))
                {
                    OpenWorkshop(s);
                    Connect(s, svc);
                    // The upload tab shows each saved set with its prop count against the limit.
                    Do(s, "click SQOL Workshop | ⬆ UPLOAD OUTFIT");
                    string screen = Screen(s);
                    Assert.Contains("⛔ 301 / 300 Props (OVER LIMIT)", screen);
                    Assert.Contains("✓ 0 / 300 Props", screen);
                    // Both upload clicks must be refused: after WaitIdle the service still has no
                    // items.
                    Do(s, "click SQOL Workshop | ⬆ UPLOAD", "click SQOL Workshop | ⬆ UPLOAD@2");
                    WaitIdle(s);
                }
                Assert.Empty(Items(svc));
            }
            finally
            {
                svc.Stop();
            }
        }

        // ---------- download ----------

        [Fact]
        public void GetAddsTheOutfitAndUnitSavesTheUnitSet()
        {
            Service svc = StartService();
            try
            {
                UploadAsAlice(svc);
                using (Session s = new Session())
                {
                    string saves = Path.Combine(s.PluginPath, "ZalnelorQoLSaves");
                    OpenWorkshop(s);
                    Connect(s, svc);
                    // The first GET adds "Outfit Set 1". The second GET finds that name taken, so
                    // the new copy becomes "Outfit Set 1 (2)", saved as "Outfit_Set_1_(2).txt".
                    Do(s, "click SQOL Workshop | ⬇ GET");
                    WaitIdle(s);
                    Do(s, "click SQOL Workshop | ⬇ GET");
                    WaitIdle(s);
                    Assert.Contains("Downloaded 'Outfit Set 1 (2)' (3 props) -> Saved Outfit Sets!", Screen(s));
                    Assert.Equal(new[] { "Outfit Set 1", "Outfit Set 1 (2)" }, Main.savedCartridges.ConvertAll(c => c.cartridgeName));
                    Assert.Contains("PROP|Knight Helmet", File.ReadAllText(Path.Combine(saves, "Outfit_Set_1_(2).txt")));
                    // A successful outfit download also opens the Saved Outfit Sets window.
                    Assert.NotNull(IMGUIRecorder.FindWindow("Saved Outfit Sets"));

                    // A unit set goes to the Unit Mode presets and UnitModeSets, not to the saved
                    // outfit cartridges, as the check for "Knight" confirms.
                    Do(s, "click SQOL Workshop | FULL UNITS", "click SQOL Workshop | ⬇ UNIT");
                    WaitIdle(s);
                    Assert.Contains("Downloaded 'Knight' -> Unit Mode > SETS (Click APPLY)!", Screen(s));
                    Assert.Equal("Knight", SQOLUnitModeManager.savedPresets.Find(p => p != null).presetName);
                    Assert.True(File.Exists(Path.Combine(saves, "UnitModeSets", "Knight.txt")));
                    Assert.Empty(Main.savedCartridges.FindAll(c => c.cartridgeName == "Knight"));
                }
                // Two GET clicks gave a download count of 2, so each download is counted on the
                // service.
                Assert.Equal(2, Items(svc).Find(i => i.tag == "Armor").downloads);
            }
            finally
            {
                svc.Stop();
            }
        }

        // ---------- my uploads ----------

        [Fact]
        public void MyUploadsEditSavesToTheWebAndDelAsksSure()
        {
            Service svc = StartService();
            try
            {
                string alice = UploadAsAlice(svc);
                using (Session s = new Session(alice))
                {
                    OpenWorkshop(s);
                    // The form edits rename the set, retag it to Weapon and change its description
                    // before SAVE TO WEB sends them.
                    Do(s, "click SQOL Workshop | MY UPLOADS", "type SQOL Workshop | #1 | Renamed Set", "click SQOL Workshop | Weapon",
                        "type SQOL Workshop | #4 | New words", "click SQOL Workshop | SAVE TO WEB");
                    WaitIdle(s);
                    WorkshopItemSummary edited = Items(svc).Find(i => i.name == "Renamed Set");
                    Assert.Equal(new[] { "Weapon", "New words" }, new[] { edited.tag, edited.desc });

                    // The first DEL click only arms a confirmation; both items stay on the service
                    // until SURE? is clicked.
                    Do(s, "click SQOL Workshop | BROWSE OUTFITS", "click SQOL Workshop | 🗑 DEL");
                    WaitIdle(s);
                    Assert.Contains("[Button] SURE?", Screen(s));
                    Assert.Equal(2, Items(svc).Count);
                    Do(s, "click SQOL Workshop | SURE?");
                    WaitIdle(s);
                    Assert.Contains("Deleted 'Renamed Set' from the workshop.", Screen(s));
                    Assert.Null(Items(svc).Find(i => i.id == edited.id));
                    // After the delete, the item id is also gone from the local owner records
                    // file.
                    Assert.DoesNotContain(edited.id, File.ReadAllText(Path.Combine(alice, "ZalnelorQoLSaves", "Workshop", "owner_secrets.json")));
                }
            }
            finally
            {
                svc.Stop();
            }
        }

        [Fact]
        public void AnotherUsersSetChangesOnlyWithTheAdminKey()
        {
            Service svc = StartService();
            try
            {
                UploadAsAlice(svc);
                using (Session s = new Session())
                {
                    OpenWorkshop(s);
                    Connect(s, svc);
                    // With no local ownership record the browse list offers no delete, and MY
                    // UPLOADS is empty.
                    Assert.DoesNotContain("🗑 DEL", Screen(s));
                    Do(s, "click SQOL Workshop | MY UPLOADS");
                    Assert.Contains("No uploaded sets found in this section on this PC yet.", Screen(s));

                    // With a wrong admin key, MY UPLOADS shows the other user's set for editing.
                    // The service then answers both save and delete with "Not allowed", and the
                    // set remains.
                    Do(s, "click SQOL Workshop | SERVER", "type SQOL Workshop | WorkshopAdminKeyField | WRONGKEY",
                        "click SQOL Workshop | MY UPLOADS", "type SQOL Workshop | #1 | Hacked", "click SQOL Workshop | SAVE TO WEB");
                    WaitIdle(s);
                    Assert.Contains("Save failed: Not allowed", Screen(s));
                    Do(s, "click SQOL Workshop | DELETE", "click SQOL Workshop | CONFIRM DEL?");
                    WaitIdle(s);
                    Assert.Contains("Delete failed: Not allowed", Screen(s));
                    Assert.NotNull(Items(svc).Find(i => i.name == "Outfit Set 1"));

                    // With the right key the form, still holding "Hacked", saves to the service.
                    Do(s, "click SQOL Workshop | SERVER", "type SQOL Workshop | WorkshopAdminKeyField | " + AdminKey,
                        "click SQOL Workshop | MY UPLOADS", "click SQOL Workshop | SAVE TO WEB");
                    WaitIdle(s);
                    Assert.Contains("Saved 'Hacked' to the workshop.", Screen(s));
                    Assert.NotNull(Items(svc).Find(i => i.name == "Hacked"));
                }
            }
            finally
            {
                svc.Stop();
            }
        }

        // ---------- server tab ----------

        [Fact]
        public void ServerTabSettingsAreSavedAndReloaded()
        {
            Service svc = StartService();
            try
            {
                string folder;
                using (Session s = new Session())
                {
                    folder = s.PluginPath;
                    OpenWorkshop(s);
                    // The creator name typed here, before settings are saved, should show again
                    // after the restart.
                    Do(s, "click SQOL Workshop | ⬆ UPLOAD OUTFIT", "type SQOL Workshop | WorkshopCreatorField | Carol");
                    Connect(s, svc, AdminKey);
                    // The service is empty, so the fetch that follows SAVE SETTINGS loads 0 sets.
                    Assert.Contains("Loaded 0 workshop sets.", Screen(s));
                }
                using (Session s = new Session(folder))
                {
                    OpenWorkshop(s);
                    // The saved URL is used at once: opening the window fetched the list.
                    Assert.Contains("Loaded 0 workshop sets.", Screen(s));
                    Do(s, "click SQOL Workshop | SERVER");
                    // After the reload the URL is shown in plain text and the key masked, while
                    // config still holds the real key.
                    Assert.Contains("[TextField] \"" + svc.BaseUrl + "\" {WorkshopUrlField}", Screen(s));
                    Assert.Contains("[PasswordField] \"********\" {WorkshopAdminKeyField}", Screen(s));
                    Assert.Equal(AdminKey, SQOLWorkshopManager.config.adminKey);
                    Do(s, "click SQOL Workshop | ⬆ UPLOAD OUTFIT");
                    Assert.Contains("[TextField] \"Carol\" {WorkshopCreatorField}", Screen(s));
                }
            }
            finally
            {
                svc.Stop();
            }
        }

        [Fact]
        public void NoUrlOrAServiceDownIsReportedWithoutHanging()
        {
            // The service is started and stopped at once, so BaseUrl names a port where nothing
            // answers.
            Service svc = StartService();
            svc.Stop();
            using (Session s = new Session())
            {
                OpenWorkshop(s);
                // With no URL set, REFRESH reports at once and leaves isBusy false without any
                // wait.
                Do(s, "click SQOL Workshop | REFRESH");
                Assert.Contains("No server URL set. Enter it in the SERVER tab", Screen(s));
                Assert.False(SQOLWorkshopManager.isBusy);

                // Connect's WaitIdle asserts that the failed request ends within 10 s instead of
                // hanging.
                Connect(s, svc);
                Assert.Contains("Server unreachable (" + svc.BaseUrl + ")", Screen(s));
                Assert.Contains("No sets loaded yet.", Screen(s));
            }
        }

        // ---------- share codes ----------

        [Fact]
        public void CopyCodeThenImportCodeAddsTheOutfit()
        {
            // No service is started: share codes are made and read locally.
            using (Session s = new Session())
            {
                // SAVE ALL EQUIPPED creates "Outfit Set 1", which COPY CODE then encodes with the
                // "SQOL1:" prefix.
                Do(s, "click | OPEN", "click QoL Hub | Power Tools", "click Power Tools | SAVE ALL EQUIPPED", "click QoL Hub | Workshop",
                    "click SQOL Workshop | SERVER", "click SQOL Workshop | COPY CODE (Outfit Set 1)");
                Assert.StartsWith("SQOL1:", s.Run("clip"));
                // Importing the same set again gets the " (2)" suffix because the name is already
                // taken.
                Do(s, "click SQOL Workshop | PASTE FROM CLIPBOARD", "click SQOL Workshop | IMPORT CODE");
                Assert.Contains("Imported 'Outfit Set 1 (2)' (3 props)!", Screen(s));
                Assert.Equal(3, Main.savedCartridges.Find(c => c.cartridgeName == "Outfit Set 1 (2)").props.Count);
                Assert.Contains("PROP|Chest Plate", File.ReadAllText(Path.Combine(s.PluginPath, "ZalnelorQoLSaves", "Outfit_Set_1_(2).txt")));
            }
        }

        [Fact]
        public void MalformedShareCodesAreReportedNotImported()
        {
            using (Session s = new Session())
            {
                OpenWorkshop(s);
                // A correct prefix with a body that cannot be decoded gives the decode error. Text
                // with no known prefix gives the invalid-code message.
                Do(s, "click SQOL Workshop | SERVER", "type SQOL Workshop | ShareCodeImportField | SQOL1:notbase64!!", "click SQOL Workshop | IMPORT CODE");
                Assert.Contains("Failed to decode share code.", Screen(s));
                Do(s, "type SQOL Workshop | ShareCodeImportField | hello", "click SQOL Workshop | IMPORT CODE");
                Assert.Contains("Invalid SQOL1 / SQOLU1 share code.", Screen(s));
                // Neither bad code may add a cartridge or write a save file.
                Assert.Empty(Main.savedCartridges);
                Assert.Empty(Directory.GetFiles(Path.Combine(s.PluginPath, "ZalnelorQoLSaves"), "*.txt"));
            }
        }

        // ---------- helpers ----------

        private static Service StartService()
        {
            Service svc = new Service();
            // Port 0 lets the service pick a free port, which BaseUrl then reports.
            svc.Start(0, AdminKey);
            return svc;
        }

        private static List<WorkshopItemSummary> Items(Service svc)
        {
            using (HttpClient http = new HttpClient())
            {
                // This blocks on the request and parses the /list JSON with JsonUtility, the same
                // format the plug-in reads.
                return JsonUtility.FromJson<WorkshopListResponse>(http.GetStringAsync(svc.BaseUrl + "/list").Result).items;
            }
        }

        private static string NewFolder()
        {
            // Each call gives a new, unique temporary plug-in folder.
            return Path.Combine(Path.GetTempPath(), "sqol-ws-" + Guid.NewGuid().ToString("N"));
        }

        private static void Do(Session s, params string[] commands)
        {
            // Every command must return an empty string, so a command that fails stops the test at
            // that step.
            foreach (string c in commands) Assert.Equal("", s.Run(c));
        }

        private static string Screen(Session s)
        {
            // "print" returns the window contents as text, one line per control, which the
            // assertions search.
            return s.Run("print");
        }

        /// <summary>Lets frames run (bounded) until no workshop request is open.</summary>
        private static void WaitIdle(Session s)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The do-while always waits at least once before checking, giving a request that a
            // click just started frames to run.
            do s.Wait(30);
            while (SQOLWorkshopManager.isBusy && clock.ElapsedMilliseconds < 10000);
            // After the 10 s cap the test fails here instead of hanging.
            Assert.False(SQOLWorkshopManager.isBusy);
        }

        private static void OpenWorkshop(Session s)
        {
            // Opening the window may start a fetch, so the helper waits for it.
            Do(s, "click | OPEN", "click QoL Hub | Workshop");
            WaitIdle(s);
        }

        private static void Connect(Session s, Service svc, string adminKey = null)
        {
            // The admin key is typed only when one is given.
            Do(s, "click SQOL Workshop | SERVER", "type SQOL Workshop | WorkshopUrlField | " + svc.BaseUrl);
            if (adminKey != null) Do(s, "type SQOL Workshop | WorkshopAdminKeyField | " + adminKey);
            // Saving the settings starts a list fetch, so the helper waits before switching back
            // to BROWSE.
            Do(s, "click SQOL Workshop | SAVE SETTINGS");
            WaitIdle(s);
            Do(s, "click SQOL Workshop | 🌐 BROWSE");
        }

        /// <summary>
        /// Alice saves the Knight's 3 props as an outfit set and the Knight as a unit set, and uploads
        /// both. Returns her plug-in folder.
        /// </summary>
        private static string UploadAsAlice(Service svc)
        {
            // A fresh folder keeps the uploader's ownership records apart from the test's own
            // session.
            using (Session s = new Session(NewFolder()))
            {
                OpenWorkshop(s);
                Connect(s, svc);
                // This saves the equipped props as an outfit set, fills in its creator, tag, mods
                // and description, and uploads it.
                Do(s, "click QoL Hub | Power Tools", "click Power Tools | SAVE ALL EQUIPPED",
                    "click SQOL Workshop | ⬆ UPLOAD OUTFIT", "type SQOL Workshop | WorkshopCreatorField | Alice", "select SQOL Workshop | #1 | Armor",
                    "click SQOL Workshop | Vanilla", "type SQOL Workshop | WorkshopDescField | Shiny knight armour", "click SQOL Workshop | ⬆ UPLOAD");
                WaitIdle(s);
                // This saves the current unit as a set in Unit Mode and uploads it from the FULL
                // UNITS tab with its mods and description.
                Do(s, "click QoL Hub | Unit Mode", "click Unit Mode | SETS", "click Unit Mode | SAVE CURRENT FULL UNIT",
                    "click SQOL Workshop | FULL UNITS", "click SQOL Workshop | ⬆ UPLOAD UNIT", "type SQOL Workshop | WorkshopModsField | HiddenUnits",
                    "type SQOL Workshop | WorkshopDescField | Giant boss knight", "click SQOL Workshop | ⬆ UPLOAD@2");
                WaitIdle(s);
                // Both uploads must be on the service before the folder is returned.
                Assert.Equal(2, Items(svc).Count);
                return s.PluginPath;
            }
        }
    }
}
