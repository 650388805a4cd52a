using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Client of the SQOL workshop web service whose URL the user saves in the Workshop window's SERVER
    /// tab. Requests run on worker threads; their results are queued and applied on the main thread by
    /// DrainMainThreadQueue, which Main.Update calls every frame. isBusy and the status line follow each
    /// request. Routes (JSON bodies are the Workshop* models): GET /list, POST /upload, GET /download?id=,
    /// GET /thumbnail?id= (PNG bytes), POST /like, POST /update, POST /delete.
    /// </summary>
    public static class SQOLWorkshopManager
    {
        public static WorkshopConfig config = new WorkshopConfig();
        public static List<WorkshopItemSummary> remoteItems = new List<WorkshopItemSummary>();
        /// <summary>Ids armed for deletion by a first DEL click. A finished delete request disarms its id.</summary>
        public static HashSet<string> pendingDeleteIds = new HashSet<string>();
        public static bool isBusy = false;
        public static string statusMessage = "";
        public static Color statusColor = Color.white;

        private const int MaxOutfitProps = 300;
        private const string UnitSetTag = "UnitSet";
        // A share code never expands beyond this, so a crafted code can't fill the memory.
        private const int MaxShareCodeBytes = 16 * 1024 * 1024;

        private static readonly Color OkColor = new Color(0.4f, 1f, 0.5f);
        private static readonly Color ErrorColor = new Color(1f, 0.4f, 0.4f);
        private static readonly Color BusyColor = new Color(1f, 0.9f, 0.4f);
        private static readonly Color LikeColor = new Color(1f, 0.55f, 0.75f);

        // The timeout keeps a dead or silent server from leaving isBusy set.
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static readonly Queue<Action> mainThreadQueue = new Queue<Action>();
        private static int activeRequests = 0;

        private static readonly HashSet<string> likedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool likedLoaded = false;
        private static WorkshopOwnerSecretsStore ownerSecrets = new WorkshopOwnerSecretsStore();
        private static bool secretsLoaded = false;

        // ==========================================
        // FILES (ZalnelorQoLSaves/Workshop)
        // ==========================================

        /// <summary>
        /// A subfolder of the saves folder, so the outfit loader, which reads every *.txt directly in
        /// ZalnelorQoLSaves, never picks these files up.
        /// </summary>
        private static string GetWorkshopFolder()
        {
            string folder = Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves", "Workshop");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return folder;
        }

        public static void LoadConfig()
        {
            try
            {
                // Starts from the defaults, so fields missing from the file keep their default values.
                WorkshopConfig loaded = new WorkshopConfig();
                string path = Path.Combine(GetWorkshopFolder(), "workshop_config.json");
                if (File.Exists(path))
                {
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(path, Encoding.UTF8), loaded);
                }
                // The window's text fields can't take null.
                if (loaded.serverUrl == null) loaded.serverUrl = "";
                if (loaded.creatorName == null) loaded.creatorName = "";
                if (loaded.adminKey == null) loaded.adminKey = "";
                config = loaded;
            }
            catch (Exception)
            {
            }
        }

        public static void SaveConfig()
        {
            string error = WriteConfigFile();
            if (error == null) SetStatus("Settings saved.", OkColor);
            else SetStatus("Could not save settings: " + error, ErrorColor);
        }

        /// <summary>Null when written, else the reason.</summary>
        private static string WriteConfigFile()
        {
            try
            {
                string path = Path.Combine(GetWorkshopFolder(), "workshop_config.json");
                File.WriteAllText(path, JsonUtility.ToJson(config, true));
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>Liked ids, one per line. false loads only once; true reads the file again.</summary>
        public static void LoadLikedSets(bool forceReload)
        {
            if (likedLoaded && !forceReload) return;
            likedLoaded = true;
            try
            {
                likedIds.Clear();
                string path = Path.Combine(GetWorkshopFolder(), "liked_sets.txt");
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (!string.IsNullOrWhiteSpace(line)) likedIds.Add(line.Trim());
                }
            }
            catch (Exception)
            {
            }
        }

        private static void SaveLikedSets()
        {
            try
            {
                string path = Path.Combine(GetWorkshopFolder(), "liked_sets.txt");
                File.WriteAllLines(path, new List<string>(likedIds).ToArray());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Secrets of the sets uploaded from this PC; a secret lets its owner update or delete the set.
        /// false loads only once; true reads the file again.
        /// </summary>
        public static void LoadOwnerSecrets(bool forceReload)
        {
            if (secretsLoaded && !forceReload) return;
            secretsLoaded = true;
            try
            {
                WorkshopOwnerSecretsStore loaded = new WorkshopOwnerSecretsStore();
                string path = Path.Combine(GetWorkshopFolder(), "owner_secrets.json");
                if (File.Exists(path))
                {
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(path, Encoding.UTF8), loaded);
                }
                if (loaded.entries == null) loaded.entries = new List<WorkshopOwnerSecretEntry>();
                loaded.entries.RemoveAll(e => e == null || string.IsNullOrEmpty(e.id) || string.IsNullOrEmpty(e.secret));
                ownerSecrets = loaded;
            }
            catch (Exception)
            {
            }
        }

        private static void SaveOwnerSecrets()
        {
            try
            {
                string path = Path.Combine(GetWorkshopFolder(), "owner_secrets.json");
                File.WriteAllText(path, JsonUtility.ToJson(ownerSecrets, true));
            }
            catch (Exception)
            {
            }
        }

        private static WorkshopOwnerSecretEntry FindSecretEntry(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            LoadOwnerSecrets(false);
            return ownerSecrets.entries.Find(e => e != null && string.Equals(e.id, id, StringComparison.OrdinalIgnoreCase));
        }

        private static void RememberSecret(string id, string name, string secret)
        {
            WorkshopOwnerSecretEntry entry = FindSecretEntry(id);
            if (entry == null)
            {
                entry = new WorkshopOwnerSecretEntry { id = id };
                ownerSecrets.entries.Add(entry);
            }
            entry.name = name ?? "";
            entry.secret = secret;
            SaveOwnerSecrets();
        }

        private static void ForgetSecret(string id)
        {
            LoadOwnerSecrets(false);
            if (ownerSecrets.entries.RemoveAll(e => e != null && string.Equals(e.id, id, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                SaveOwnerSecrets();
            }
        }

        /// <summary>Icon cache file of an id, or null when the id leaves no usable file name.</summary>
        private static string GetIconCachePath(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            string clean = id.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) clean = clean.Replace(c.ToString(), "");
            clean = clean.Replace("..", "");
            if (clean.Length == 0) return null;
            string folder = Path.Combine(GetWorkshopFolder(), "IconCache");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return Path.Combine(folder, clean + ".png");
        }

        public static void SaveCachedIconToDisk(string id, string b64)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(b64)) return;
                string path = GetIconCachePath(id);
                if (path == null) return;
                File.WriteAllBytes(path, Convert.FromBase64String(b64.Trim()));
            }
            catch (Exception)
            {
            }
        }

        public static Texture2D LoadCachedIconFromDisk(string id)
        {
            try
            {
                string path = GetIconCachePath(id);
                if (path == null || !File.Exists(path)) return null;
                byte[] bytes = File.ReadAllBytes(path);
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(tex, bytes)) return tex;
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception)
            {
            }
            return null;
        }

        // ==========================================
        // STATE QUERIES
        // ==========================================

        /// <summary>
        /// The saved URL without a trailing '/', or "" when none is set. A URL typed without a scheme
        /// gets https://, or http:// for localhost and 127.x addresses.
        /// </summary>
        public static string GetActiveServerUrl()
        {
            string url = (config != null && config.serverUrl != null) ? config.serverUrl.Trim() : "";
            if (url.Length == 0) return "";
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                bool local = url.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) || url.StartsWith("127.");
                url = (local ? "http://" : "https://") + url;
            }
            return url.TrimEnd('/');
        }

        public static bool HasLikedSet(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            LoadLikedSets(false);
            return likedIds.Contains(id);
        }

        /// <summary>True when this PC holds the set's owner secret.</summary>
        public static bool IsOwnedSet(string id)
        {
            return FindSecretEntry(id) != null;
        }

        /// <summary>Own sets, or any set while an admin key is entered (the server checks the key).</summary>
        public static bool CanManageSet(WorkshopItemSummary item)
        {
            if (item == null || string.IsNullOrEmpty(item.id)) return false;
            return IsOwnedSet(item.id) || !string.IsNullOrWhiteSpace(config.adminKey);
        }

        // ==========================================
        // MAIN THREAD QUEUE & REQUESTS
        // ==========================================

        public static void DrainMainThreadQueue()
        {
            while (true)
            {
                Action action;
                lock (mainThreadQueue)
                {
                    if (mainThreadQueue.Count == 0) return;
                    action = mainThreadQueue.Dequeue();
                }
                // One failing result must not stop the others or the caller's Update.
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    SetStatus("Workshop error: " + ex.Message, ErrorColor);
                }
            }
        }

        private static void EnqueueMainThread(Action action)
        {
            lock (mainThreadQueue)
            {
                mainThreadQueue.Enqueue(action);
            }
        }

        private static void SetStatus(string message, Color color)
        {
            statusMessage = message;
            statusColor = color;
        }

        /// <summary>
        /// Sends one request on a worker thread. onReply gets the HTTP status and body on the main
        /// thread; onFailure gets a message when the server can't be reached or doesn't answer in time
        /// (null: the message goes to the status line). A request with a busyText sets isBusy and the
        /// status line; one without (thumbnails) is silent. Returns false when no server URL is set.
        /// </summary>
        private static bool SendRequest(string method, string route, string jsonBody, string busyText, Action<int, byte[]> onReply, Action<string> onFailure)
        {
            bool tracked = busyText != null;
            string baseUrl = GetActiveServerUrl();
            if (baseUrl.Length == 0)
            {
                if (tracked) SetStatus("No server URL set. Enter it in the SERVER tab and click SAVE SETTINGS & CONNECT.", ErrorColor);
                return false;
            }
            string url = baseUrl + route;
            if (tracked)
            {
                activeRequests++;
                isBusy = true;
                SetStatus(busyText, BusyColor);
            }

            Task.Run(async () =>
            {
                int code = 0;
                byte[] body = null;
                string failure = null;
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url))
                    {
                        if (jsonBody != null) request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                        using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false))
                        {
                            code = (int)response.StatusCode;
                            body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    failure = "Server did not answer in time (" + baseUrl + ").";
                }
                catch (Exception ex)
                {
                    Exception inner = ex;
                    while (inner.InnerException != null) inner = inner.InnerException;
                    failure = "Server unreachable (" + baseUrl + "): " + inner.Message;
                }

                EnqueueMainThread(() =>
                {
                    if (tracked)
                    {
                        activeRequests = Math.Max(0, activeRequests - 1);
                        isBusy = activeRequests > 0;
                    }
                    if (failure == null) onReply(code, body);
                    else if (onFailure != null) onFailure(failure);
                    else if (tracked) SetStatus(failure, ErrorColor);
                });
            });
            return true;
        }

        /// <summary>
        /// The parsed reply, or null after putting the reason on the status line (not JSON, or ok is
        /// false; a reply without ok counts as a refusal).
        /// </summary>
        private static T ReadReply<T>(int code, byte[] body, string what) where T : class
        {
            T reply = null;
            try
            {
                reply = JsonUtility.FromJson<T>(Encoding.UTF8.GetString(body ?? new byte[0]).TrimStart('\uFEFF'));
            }
            catch (Exception)
            {
            }
            if (reply == null)
            {
                SetStatus(what + " failed: unreadable reply from the server (HTTP " + code + ").", ErrorColor);
                return null;
            }

            bool ok = false;
            string error = "";
            if (reply is WorkshopListResponse list) { ok = list.ok; error = list.error; }
            else if (reply is WorkshopUploadResponse upload) { ok = upload.ok; error = upload.error; }
            else if (reply is WorkshopDownloadResponse download) { ok = download.ok; error = download.error; }
            if (!ok)
            {
                SetStatus(what + " failed: " + (string.IsNullOrEmpty(error) ? "the server refused it (HTTP " + code + ")." : error), ErrorColor);
                return null;
            }
            return reply;
        }

        private static string CleanCreator(string creator)
        {
            return string.IsNullOrWhiteSpace(creator) ? "Anonymous" : creator.Trim();
        }

        // ==========================================
        // BROWSE
        // ==========================================

        public static void FetchListAsync()
        {
            SendRequest("GET", "/list", null, "Loading workshop sets...", delegate(int code, byte[] body)
            {
                WorkshopListResponse reply = ReadReply<WorkshopListResponse>(code, body, "Refresh");
                if (reply == null) return;

                // Decoded icons survive a refresh; failed thumbnail attempts are tried again.
                Dictionary<string, WorkshopItemSummary> old = new Dictionary<string, WorkshopItemSummary>();
                foreach (WorkshopItemSummary it in remoteItems)
                {
                    if (it != null && !string.IsNullOrEmpty(it.id)) old[it.id] = it;
                }
                List<WorkshopItemSummary> fresh = new List<WorkshopItemSummary>();
                HashSet<string> ids = new HashSet<string>();
                if (reply.items != null)
                {
                    foreach (WorkshopItemSummary it in reply.items)
                    {
                        if (it == null || string.IsNullOrEmpty(it.id)) continue;
                        if (old.TryGetValue(it.id, out WorkshopItemSummary prev))
                        {
                            if (string.IsNullOrEmpty(it.icon)) it.icon = prev.icon;
                            it.iconTexture = prev.iconTexture;
                        }
                        fresh.Add(it);
                        ids.Add(it.id);
                    }
                }
                remoteItems.Clear();
                remoteItems.AddRange(fresh);
                pendingDeleteIds.RemoveWhere(id => !ids.Contains(id));
                SetStatus("Loaded " + fresh.Count + " workshop sets.", OkColor);
            }, null);
        }

        /// <summary>Fetches a unit set's portrait once; the window decodes and caches it on the next draw.</summary>
        public static void RequestThumbnailAsync(WorkshopItemSummary item)
        {
            if (item == null || item.triedFetchIcon) return;
            item.triedFetchIcon = true;
            if (string.IsNullOrEmpty(item.id)) return;
            SendRequest("GET", "/thumbnail?id=" + Uri.EscapeDataString(item.id), null, null, delegate(int code, byte[] body)
            {
                if (code != 200 || body == null || body.Length == 0) return;
                item.icon = Convert.ToBase64String(body);
                item.iconTexture = null;
            }, null);
        }

        /// <summary>One like per set from this PC; the liked ids are kept on disk.</summary>
        public static void LikeItemAsync(WorkshopItemSummary item)
        {
            if (item == null || string.IsNullOrEmpty(item.id)) return;
            if (HasLikedSet(item.id))
            {
                SetStatus("You already liked '" + item.name + "'.", LikeColor);
                return;
            }
            string id = item.id;
            // Marked at once, so a second click while the like is on its way sends nothing.
            likedIds.Add(id);
            WorkshopLikeRequest request = new WorkshopLikeRequest { id = id };
            bool sent = SendRequest("POST", "/like", JsonUtility.ToJson(request), "Sending like...", delegate(int code, byte[] body)
            {
                WorkshopUploadResponse reply = ReadReply<WorkshopUploadResponse>(code, body, "Like");
                if (reply == null)
                {
                    likedIds.Remove(id);
                    return;
                }
                item.likes = (reply.item != null) ? reply.item.likes : item.likes + 1;
                SaveLikedSets();
                SetStatus("Liked '" + item.name + "'!", LikeColor);
            }, delegate(string failure)
            {
                likedIds.Remove(id);
                SetStatus(failure, ErrorColor);
            });
            if (!sent) likedIds.Remove(id);
        }

        /// <summary>
        /// Outfits go to onOutfit (the window names, saves and lists them); unit sets become a saved
        /// unit set in Unit Mode > SETS and never reach onOutfit.
        /// </summary>
        public static void DownloadItemAsync(WorkshopItemSummary item, Action<OutfitCartridge> onOutfit)
        {
            if (item == null || string.IsNullOrEmpty(item.id)) return;
            SendRequest("GET", "/download?id=" + Uri.EscapeDataString(item.id), null, "Downloading '" + item.name + "'...", delegate(int code, byte[] body)
            {
                WorkshopDownloadResponse reply = ReadReply<WorkshopDownloadResponse>(code, body, "Download");
                if (reply == null) return;
                if (string.IsNullOrWhiteSpace(reply.data))
                {
                    SetStatus("Download failed: the set has no data.", ErrorColor);
                    return;
                }
                // The server counted the download; the list shows it before the next refresh.
                item.downloads++;
                string tag = !string.IsNullOrEmpty(reply.tag) ? reply.tag : item.tag;
                // The listed name wins over the name inside the data, which an edit doesn't change.
                string name = !string.IsNullOrWhiteSpace(reply.name) ? reply.name.Trim() : item.name;
                if (string.Equals(tag, UnitSetTag, StringComparison.OrdinalIgnoreCase))
                {
                    InstallDownloadedUnitSet(reply.data, name);
                }
                else
                {
                    InstallDownloadedOutfit(reply.data, name, onOutfit);
                }
            }, null);
        }

        private static void InstallDownloadedOutfit(string data, string name, Action<OutfitCartridge> onOutfit)
        {
            OutfitCartridge cart = null;
            try
            {
                cart = Main.ParseCartridgeFromString(data);
            }
            catch (Exception)
            {
            }
            if (cart == null || cart.props == null || cart.props.Count == 0)
            {
                SetStatus("Download failed: the data is not a valid outfit set.", ErrorColor);
                return;
            }
            if (cart.props.Count > MaxOutfitProps)
            {
                SetStatus($"Blocked: Set has {cart.props.Count} props (Max {MaxOutfitProps}).", ErrorColor);
                return;
            }
            if (!string.IsNullOrWhiteSpace(name)) cart.cartridgeName = name;
            if (onOutfit != null) onOutfit(cart);
            SetStatus($"Downloaded '{cart.cartridgeName}' ({cart.props.Count} props) -> Saved Outfit Sets!", OkColor);
        }

        /// <summary>The same steps as an SQOLU1: code import in the SERVER tab.</summary>
        private static void InstallDownloadedUnitSet(string data, string name)
        {
            UnitModePreset preset = null;
            try
            {
                if (data.TrimStart().StartsWith("===UNITSET"))
                {
                    preset = SQOLUnitModeManager.ParsePresetFromRawText(data, string.IsNullOrWhiteSpace(name) ? "Workshop Unit Set" : name);
                }
            }
            catch (Exception)
            {
            }
            if (preset == null)
            {
                SetStatus("Download failed: the data is not a valid unit set.", ErrorColor);
                return;
            }
            if (!string.IsNullOrWhiteSpace(name)) preset.presetName = name;
            SQOLUnitModeManager.EnsurePresetRidersInstalled(preset);

            string baseName = preset.presetName;
            int suffix = 2;
            while (SQOLUnitModeManager.savedPresets.Exists(x => x != null && string.Equals(x.presetName, preset.presetName, StringComparison.OrdinalIgnoreCase)))
            {
                preset.presetName = $"{baseName} ({suffix})";
                suffix++;
            }
            SQOLUnitModeManager.SaveSinglePreset(preset);
            SQOLUnitModeManager.savedPresets.Add(preset);
            if (Main.Instance != null) Main.Instance.OpenUnitModeSetsTab();
            SetStatus("Downloaded '" + preset.presetName + "' -> Unit Mode > SETS (Click APPLY)!", OkColor);
        }

        // ==========================================
        // UPLOAD
        // ==========================================

        public static void UploadCartridgeAsync(OutfitCartridge cart, string creator, string tag, string mods, string desc)
        {
            if (cart == null) return;
            int count = (cart.props != null) ? cart.props.Count : 0;
            if (count == 0)
            {
                SetStatus("Upload refused: the set has no props.", ErrorColor);
                return;
            }
            if (count > MaxOutfitProps)
            {
                SetStatus($"Upload refused: {count} props (Max {MaxOutfitProps}).", ErrorColor);
                return;
            }
            // The UnitSet tag belongs to unit sets only.
            string cleanTag = (string.IsNullOrWhiteSpace(tag) || string.Equals(tag.Trim(), UnitSetTag, StringComparison.OrdinalIgnoreCase)) ? "Other" : tag.Trim();
            WorkshopUploadRequest request = new WorkshopUploadRequest
            {
                name = string.IsNullOrWhiteSpace(cart.cartridgeName) ? "Untitled Set" : cart.cartridgeName.Trim(),
                creator = CleanCreator(creator),
                tag = cleanTag,
                mods = (mods ?? "").Trim(),
                desc = (desc ?? "").Trim(),
                count = count,
                data = Main.SerializeCartridgeToString(cart)
            };
            Upload(request);
        }

        public static void UploadUnitPresetAsync(UnitModePreset preset, string creator, string mods, string desc)
        {
            if (preset == null) return;
            string cleanDesc = (desc ?? "").Trim();
            // The browse list shows a leading "[Base: ...]" as a header line of the set.
            if (!string.IsNullOrWhiteSpace(preset.unitBaseName) && !cleanDesc.StartsWith("[Base:"))
            {
                cleanDesc = ("[Base: " + preset.unitBaseName.Trim() + "] " + cleanDesc).Trim();
            }
            WorkshopUploadRequest request = new WorkshopUploadRequest
            {
                name = string.IsNullOrWhiteSpace(preset.presetName) ? "Unit Set" : preset.presetName.Trim(),
                creator = CleanCreator(creator),
                tag = UnitSetTag,
                mods = (mods ?? "").Trim(),
                desc = cleanDesc,
                // Items of a unit set: its props plus its riders.
                count = preset.mainPropCount + (preset.riders != null ? preset.riders.Count : 0),
                icon = preset.unitIconB64 ?? "",
                data = SQOLUnitModeManager.SerializePresetToCompressedString(preset, true)
            };
            Upload(request);
        }

        private static void Upload(WorkshopUploadRequest request)
        {
            // The creator name is typed on the UPLOAD tab; an upload keeps it for the next session.
            WriteConfigFile();
            // The secret is made here and kept on this PC once the server confirms the upload.
            request.secret = Guid.NewGuid().ToString("N");
            string secret = request.secret;
            SendRequest("POST", "/upload", JsonUtility.ToJson(request), "Uploading '" + request.name + "'...", delegate(int code, byte[] body)
            {
                WorkshopUploadResponse reply = ReadReply<WorkshopUploadResponse>(code, body, "Upload");
                if (reply == null) return;
                if (reply.item == null || string.IsNullOrEmpty(reply.item.id))
                {
                    SetStatus("Upload failed: the server sent no set id.", ErrorColor);
                    return;
                }
                RememberSecret(reply.item.id, reply.item.name, secret);
                remoteItems.RemoveAll(x => x != null && x.id == reply.item.id);
                remoteItems.Insert(0, reply.item);
                SetStatus("Uploaded '" + reply.item.name + "' (ID: " + reply.item.id + ")!", OkColor);
            }, null);
        }

        // ==========================================
        // MANAGE (own sets, or any set with the admin key)
        // ==========================================

        public static void UpdateOwnedSetAsync(WorkshopItemSummary item, string name, string creator, string tag, string mods, string desc)
        {
            if (item == null || string.IsNullOrEmpty(item.id)) return;
            string cleanName = (name ?? "").Trim();
            if (cleanName.Length == 0)
            {
                SetStatus("Save refused: the set needs a name.", ErrorColor);
                return;
            }
            // A unit set keeps its UnitSet tag, and an outfit can't take it.
            bool isUnit = string.Equals(item.tag, UnitSetTag, StringComparison.OrdinalIgnoreCase);
            string cleanTag = isUnit ? UnitSetTag : ((string.IsNullOrWhiteSpace(tag) || string.Equals(tag.Trim(), UnitSetTag, StringComparison.OrdinalIgnoreCase)) ? "Other" : tag.Trim());

            WorkshopOwnerSecretEntry entry = FindSecretEntry(item.id);
            WorkshopUpdateRequest request = new WorkshopUpdateRequest
            {
                id = item.id,
                secret = entry != null ? entry.secret : "",
                adminKey = (config.adminKey ?? "").Trim(),
                name = cleanName,
                // An empty creator keeps the one on the server.
                creator = (creator ?? "").Trim(),
                tag = cleanTag,
                mods = (mods ?? "").Trim(),
                desc = (desc ?? "").Trim()
            };
            if (request.secret.Length == 0 && request.adminKey.Length == 0)
            {
                SetStatus("This set was not uploaded from this PC. Enter the admin key in the SERVER tab to change it.", ErrorColor);
                return;
            }
            SendRequest("POST", "/update", JsonUtility.ToJson(request), "Saving '" + cleanName + "'...", delegate(int code, byte[] body)
            {
                WorkshopUploadResponse reply = ReadReply<WorkshopUploadResponse>(code, body, "Save");
                if (reply == null) return;
                WorkshopItemSummary live = reply.item;
                item.name = live != null ? live.name : request.name;
                item.creator = live != null ? live.creator : request.creator;
                item.tag = live != null ? live.tag : request.tag;
                item.mods = live != null ? live.mods : request.mods;
                item.desc = live != null ? live.desc : request.desc;
                item.SyncEditDraftFromLive();
                if (entry != null) RememberSecret(entry.id, item.name, entry.secret);
                SetStatus("Saved '" + item.name + "' to the workshop.", OkColor);
            }, null);
        }

        public static void DeleteOwnedSetAsync(WorkshopItemSummary item)
        {
            if (item == null || string.IsNullOrEmpty(item.id)) return;
            string id = item.id;
            WorkshopOwnerSecretEntry entry = FindSecretEntry(id);
            WorkshopDeleteRequest request = new WorkshopDeleteRequest
            {
                id = id,
                secret = entry != null ? entry.secret : "",
                adminKey = (config.adminKey ?? "").Trim()
            };
            if (request.secret.Length == 0 && request.adminKey.Length == 0)
            {
                pendingDeleteIds.Remove(id);
                SetStatus("This set was not uploaded from this PC. Enter the admin key in the SERVER tab to delete it.", ErrorColor);
                return;
            }
            bool sent = SendRequest("POST", "/delete", JsonUtility.ToJson(request), "Deleting '" + item.name + "'...", delegate(int code, byte[] body)
            {
                pendingDeleteIds.Remove(id);
                WorkshopUploadResponse reply = ReadReply<WorkshopUploadResponse>(code, body, "Delete");
                if (reply == null) return;
                remoteItems.RemoveAll(x => x != null && x.id == id);
                ForgetSecret(id);
                SetStatus("Deleted '" + item.name + "' from the workshop.", OkColor);
            }, delegate(string failure)
            {
                pendingDeleteIds.Remove(id);
                SetStatus(failure, ErrorColor);
            });
            if (!sent) pendingDeleteIds.Remove(id);
        }

        // ==========================================
        // OFFLINE SHARE CODES (SQOL1:)
        // ==========================================

        /// <summary>"SQOL1:" + base64 of the gzipped outfit text, like the SQOLU1: unit-set codes.</summary>
        public static string EncodeShareCode(OutfitCartridge cart)
        {
            if (cart == null) return "";
            byte[] rawBytes = Encoding.UTF8.GetBytes(Main.SerializeCartridgeToString(cart));
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    gz.Write(rawBytes, 0, rawBytes.Length);
                }
                return "SQOL1:" + Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Null for text without the "SQOL1:" prefix. Like DecodeUnitSetShareCode, malformed base64 or
        /// gzip data throws, and the caller reports it.
        /// </summary>
        public static OutfitCartridge DecodeShareCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            string trimmed = code.Trim();
            if (!trimmed.StartsWith("SQOL1:")) return null;

            byte[] gzBytes = Convert.FromBase64String(trimmed.Substring(6).Trim());
            using (MemoryStream msCompressed = new MemoryStream(gzBytes))
            using (GZipStream gz = new GZipStream(msCompressed, CompressionMode.Decompress))
            using (MemoryStream msRaw = new MemoryStream())
            {
                byte[] buf = new byte[4096];
                int read;
                while ((read = gz.Read(buf, 0, buf.Length)) > 0)
                {
                    msRaw.Write(buf, 0, read);
                    if (msRaw.Length > MaxShareCodeBytes) throw new InvalidDataException("Share code too large.");
                }
                return Main.ParseCartridgeFromString(Encoding.UTF8.GetString(msRaw.ToArray()));
            }
        }
    }
}
