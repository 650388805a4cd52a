/*
 * Plain serializable shapes for the workshop exchange: a client config, list, upload, download and
 * response bodies, update, delete and like requests, and a local store of per-item owner secrets.
 * WorkshopItemSummary also carries NonSerialized client state, which holds a decoded icon and an
 * edit draft of its text fields that is kept separate from the live values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CalviLor;

[System.Serializable]
public class WorkshopConfig {
	public string serverUrl = "";
	public string creatorName = "ZalnelorPlayer";
	public string adminKey = "";
}

[System.Serializable]
public class WorkshopItemSummary {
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
	/// NonSerialized fields stay out of the serialized form, so a refreshed list does not carry the
	/// icon cache or edit drafts.
	/// </summary>
	[System.NonSerialized] public Texture2D iconTexture = null;
	[System.NonSerialized] public bool triedFetchIcon = false;
	[System.NonSerialized] public bool editInitialized = false;
	[System.NonSerialized] public string editName = "";
	[System.NonSerialized] public string editCreator = "";
	[System.NonSerialized] public string editTag = "Other";
	[System.NonSerialized] public string editMods = "";
	[System.NonSerialized] public string editDesc = "";

	// Decodes base64 lazily and caches the icon on disk; falls back to the disk cache.
	public Texture2D GetOrLoadIconTexture() {
		// The icon is decoded only on the first call and the cached texture is reused after that.
		// When the base64 is empty or can't be decoded, the icon is read from the disk cache by
		// id, and the result can still be null.
		if (iconTexture != null) return iconTexture;
		if (!string.IsNullOrEmpty(icon)) {
			iconTexture = SQOLUnitModeManager.DecodeBase64ToTexture(icon);
			if (iconTexture != null) {
				// The disk cache is written only after a successful decode, so text that fails to
				// decode is never cached.
				if (!string.IsNullOrEmpty(id)) SQOLWorkshopManager.SaveCachedIconToDisk(id, icon);
				return iconTexture;
			}
		}
		if (!string.IsNullOrEmpty(id)) {
			iconTexture = SQOLWorkshopManager.LoadCachedIconFromDisk(id);
		}
		return iconTexture;
	}

	public void EnsureEditDraft() {
		// Fills the drafts only once, so unsaved edits survive repeated calls, for example from UI
		// code that runs every frame.
		if (!editInitialized) {
			editName = name ?? "";
			editCreator = creator ?? "";
			editTag = string.IsNullOrEmpty(tag) ? "Other" : tag;
			editMods = mods ?? "";
			editDesc = desc ?? "";
			editInitialized = true;
		}
	}
	/// <summary>
	/// Overwrites the drafts from the live values every time, discarding any pending edits, and
	/// marks the draft as initialised.
	/// </summary>
	public void SyncEditDraftFromLive() {
		editName = name ?? "";
		editCreator = creator ?? "";
		// An empty tag shows as "Other", the same default the serialized tag fields use.
		editTag = string.IsNullOrEmpty(tag) ? "Other" : tag;
		editMods = mods ?? "";
		editDesc = desc ?? "";
		editInitialized = true;
	}
}

[System.Serializable]
public class WorkshopListResponse {
	public bool ok = false;
	public string error = "";
	public List<WorkshopItemSummary> items = new List<WorkshopItemSummary>();
}

[System.Serializable]
public class WorkshopUploadRequest {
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

[System.Serializable]
public class WorkshopUpdateRequest {
	public string id = "";
	public string secret = "";
	public string adminKey = "";
	public string name = "";
	public string creator = "";
	public string tag = "Other";
	public string mods = "";
	public string desc = "";
}

[System.Serializable]
public class WorkshopDeleteRequest {
	public string id = "";
	public string secret = "";
	public string adminKey = "";
}

[System.Serializable]
public class WorkshopLikeRequest {
	public string id = "";
}

[System.Serializable]
public class WorkshopUploadResponse {
	public bool ok = false;
	public string error = "";
	public WorkshopItemSummary item = null;
}

[System.Serializable]
public class WorkshopDownloadResponse {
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

[System.Serializable]
public class WorkshopOwnerSecretEntry {
	public string id = "";
	public string name = "";
	public string secret = "";
}

[System.Serializable]
public class WorkshopOwnerSecretsStore {
	/// <summary>
	/// Each entry links an item id to the secret that the update and delete request shapes carry
	/// for that item.
	/// </summary>
	public List<WorkshopOwnerSecretEntry> entries = new List<WorkshopOwnerSecretEntry>();
}
