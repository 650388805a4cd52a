/*
 * Defines the data shapes exchanged with a workshop server: connection settings, item summaries
 * and list results, and the upload, update, delete, like and download messages. All of them are
 * plain Serializable classes. WorkshopItemSummary also carries client-only state marked
 * NonSerialized: a lazily decoded icon texture, and an edit draft that is kept apart from the live
 * fields so in-progress edits are not part of its serialized form.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalviLor
{
    [Serializable]
    public class WorkshopConfig
    {
        public string serverUrl = "";
        public string creatorName = "ZalnelorPlayer";
        public string adminKey = "";
    }

    [Serializable]
    public class WorkshopItemSummary
    {
        public string id = "";
        public string name = "";
        public string creator = "";
        public string tag = "Other";
        public string mods = "";
        public string desc = "";
        public int count = 0;
        public int downloads = 0;
        public int likes = 0;
        public string createdAt = "";
        public string icon = "";

        /// <summary>
        /// NonSerialized keeps these fields out of JSON, so a freshly parsed summary starts with no
        /// texture and an uninitialized draft.
        /// </summary>
        [NonSerialized] public Texture2D iconTexture = null;
        [NonSerialized] public bool triedFetchIcon = false;

        [NonSerialized] public bool editInitialized = false;
        [NonSerialized] public string editName = "";
        [NonSerialized] public string editCreator = "";
        [NonSerialized] public string editTag = "Other";
        [NonSerialized] public string editMods = "";
        [NonSerialized] public string editDesc = "";

        /// <summary>Icon from the item's base64 data, or from the local cache.</summary>
        public Texture2D GetOrLoadIconTexture()
        {
            // A found texture is memoized; while the result is null, each call tries again. Base64
            // icon data is tried first, and a successful decode is also written to the disk cache
            // under the item id, so a later summary without icon data can still show it. If the
            // icon data is missing or fails to decode, the cached file for the id is tried. With
            // no id the result stays null.
            if (iconTexture != null) return iconTexture;
            if (!string.IsNullOrEmpty(icon))
            {
                iconTexture = SQOLUnitModeManager.DecodeBase64ToTexture(icon);
                if (iconTexture != null)
                {
                    if (!string.IsNullOrEmpty(id))
                        SQOLWorkshopManager.SaveCachedIconToDisk(id, icon);
                    return iconTexture;
                }
            }
            if (!string.IsNullOrEmpty(id))
            {
                // Attempt to load from cache
                iconTexture = SQOLWorkshopManager.LoadCachedIconFromDisk(id);
            }
            return iconTexture;
        }

        public void EnsureEditDraft()
        {
            // Copies the live fields only on the first call, so repeated calls from the UI keep
            // in-progress edits. Nulls become empty strings and an empty tag becomes "Other".
            if (!editInitialized)
            {
                editName = name ?? "";
                editCreator = creator ?? "";
                editTag = string.IsNullOrEmpty(tag) ? "Other" : tag;
                editMods = mods ?? "";
                editDesc = desc ?? "";
                editInitialized = true;
            }
        }

        /// <summary>
        /// Unlike EnsureEditDraft, this always overwrites the draft and discards any unsaved edits.
        /// </summary>
        public void SyncEditDraftFromLive()
        {
            editName = name ?? "";
            editCreator = creator ?? "";
            editTag = string.IsNullOrEmpty(tag) ? "Other" : tag;
            editMods = mods ?? "";
            editDesc = desc ?? "";
            editInitialized = true;
        }
    }

    [Serializable]
    public class WorkshopListResponse
    {
        public bool ok = false;
        public string error = "";
        public List<WorkshopItemSummary> items = new List<WorkshopItemSummary>();
    }

    [Serializable]
    public class WorkshopUploadRequest
    {
        public string name = "";
        public string creator = "";
        public string tag = "Other";
        public string mods = "";
        public string desc = "";
        public int count = 0;
        public string icon = "";
        public string data = "";
        public string secret = "";
        public string adminKey = "";
    }

    /// <summary>
    /// Carries the id, credentials and editable metadata only; count, icon and data are not part of
    /// an update.
    /// </summary>
    [Serializable]
    public class WorkshopUpdateRequest
    {
        public string id = "";
        public string secret = "";
        public string adminKey = "";
        public string name = "";
        public string creator = "";
        public string tag = "Other";
        public string mods = "";
        public string desc = "";
    }

    [Serializable]
    public class WorkshopDeleteRequest
    {
        public string id = "";
        public string secret = "";
        public string adminKey = "";
    }

    [Serializable]
    public class WorkshopLikeRequest
    {
        public string id = "";
    }

    [Serializable]
    public class WorkshopUploadResponse
    {
        public bool ok = false;
        public string error = "";
        public WorkshopItemSummary item = null;
    }

    [Serializable]
    public class WorkshopDownloadResponse
    {
        public bool ok = false;
        public string error = "";
        public string id = "";
        public string name = "";
        public string creator = "";
        public string tag = "";
        public string mods = "";
        public string desc = "";
        public int count = 0;
        public string data = "";
    }

    /// <summary>
    /// Pairs an item id and name with its secret; the store class holds the list inside an object.
    /// </summary>
    [Serializable]
    public class WorkshopOwnerSecretEntry
    {
        public string id = "";
        public string name = "";
        public string secret = "";
    }

    [Serializable]
    public class WorkshopOwnerSecretsStore
    {
        public List<WorkshopOwnerSecretEntry> entries = new List<WorkshopOwnerSecretEntry>();
    }
}
