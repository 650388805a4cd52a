/*
 * Keeps a per-unit list of prop animation groups in memory and persists it to a pipe-separated
 * text file under the plugin folder. EnsureLoaded fills the static units list once, and every
 * later lookup or write goes through that list. SaveUnitRecord replaces a unit's groups with
 * clones and rewrites the whole file through Save. AppendGroupLines and TryParseGroupSubLine are
 * the shared text format: the writer emits an ANIMGRP line followed by its MEMBER, KFRAME and
 * KPOSE lines, and the parser attaches each sub-line to the last group it created.
 * RecordEquippedProp separately keeps a bounded log of recently equipped props with their unit
 * roots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace CalviLor;

public static class SQOLPropAnimManager {
	public static void RecordEquippedProp(Landfall.TABS.CharacterItem item, Landfall.TABS.PropItemData propData) {
		if (item == null) return;
		// The log is pruned only once it passes 2000 entries. Entries whose item reads as null are
		// removed first, and Unity's overloaded == also treats destroyed objects as null. If more
		// than 1500 still remain, the oldest are dropped so that 1000 stay; for example, 1800
		// survivors lose their first 800.
		if (recentEquippedProps.Count > 2000) {
			recentEquippedProps.RemoveAll(e => e == null || e.item == null);
			if (recentEquippedProps.Count > 1500) {
				recentEquippedProps.RemoveRange(0, recentEquippedProps.Count - 1000);
			}
		}
		// The transform root is stored as the owning unit, and the item's own GameObject is used
		// when no root is found.
		GameObject unitRoot = item.transform.root != null ? item.transform.root.gameObject : item.gameObject;
		recentEquippedProps.Add(new SpawnedPropEquipEntry {
			item = item,
			unitRoot = unitRoot,
			sourcePropData = propData
		});
	}
	/// <summary>
	/// Holds only records that have at least one group after load; other code shares it through
	/// EnsureLoaded, FindUnitRecord and SaveUnitRecord.
	/// </summary>
	public static List<UnitPropAnimRecord> units = new List<UnitPropAnimRecord>();
	/// <summary>
	/// Set before the read is attempted, so a load that throws is not retried and units stays as
	/// far as it got.
	/// </summary>
	private static bool loaded = false;
	// Set when the save file could not be read nor kept aside, so it is not overwritten.
	private static bool loadFailed;
	public static readonly List<SpawnedPropEquipEntry> recentEquippedProps = new List<SpawnedPropEquipEntry>(1024);
	private static string GetFilePath() {
		// Creates the save folder as a side effect, so both load and save may create the
		// directory.
		string folder = Path.Combine(BepInEx.Paths.PluginPath, "ZalnelorQoLSaves");
		if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
		return Path.Combine(folder, "unit_prop_anims.txt");
	}
	private static string SanitizePipe(string s) {
		if (string.IsNullOrEmpty(s)) return "";
		// Pipes become slashes and line breaks become spaces, so a name can never add a field or
		// split a record line.
		return s.Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim();
	}
	private static float ParseInvFloat(string s, float defVal = 0f) {
		if (string.IsNullOrWhiteSpace(s)) return defVal;
		float v;
		// Commas are turned into dots before the invariant parse, so "1,5" reads as 1.5; text that
		// still fails to parse, such as "1,234.5" becoming "1.234.5", returns defVal.
		if (float.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
		return defVal;
	}
	private static int RemapLegacyTriggerMode(int rawMode) {
		// Mode 4 folds into 2 and every mode from 5 up moves down by one, so 6 becomes 5. Only
		// values below 4 go through the clamp, which turns negatives into 0, so values of 5 and
		// above have no upper bound.
		if (rawMode == 4) return 2;
		if (rawMode >= 5) return rawMode - 1;
		return Mathf.Clamp(rawMode, 0, 8);
	}
	private static int ParseInvInt(string s, int defVal = 0) {
		if (string.IsNullOrWhiteSpace(s)) return defVal;
		int v;
		if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return v;
		return defVal;
	}
	// Deep-ish clone of a group with its members and keyframes.
	public static PropAnimGroup CloneGroup(PropAnimGroup src) {
		// A null source yields a default group, so callers always get a non-null result.
		if (src == null) return new PropAnimGroup();
		// Besides copying, this normalises values as the parser does: a curveStrength of 0 or
		// below becomes 1 and is then held within 0.5–3, cycleDuration is at least 0.05, and an
		// aimTurnSpeed of 0 or below becomes 180 and is then held within 1–1440.
		var g = new PropAnimGroup {
			groupName = src.groupName ?? "Anim Group",
			isSpinMode = src.isSpinMode,
			useGroupPivot = src.useGroupPivot,
			hasCustomPivot = src.hasCustomPivot,
			pivotBone = string.IsNullOrWhiteSpace(src.pivotBone) ? "Auto" : src.pivotBone,
			customPivotLocalPos = src.customPivotLocalPos,
			customPivotLocalRot = src.customPivotLocalRot,
			spinEulerPerCycle = src.spinEulerPerCycle,
			triggerMode = src.triggerMode,
			hitPartFilter = src.hitPartFilter,
			onEndAction = src.onEndAction,
			repeatMode = src.repeatMode,
			curveMode = src.curveMode,
			curveStrength = Mathf.Clamp(src.curveStrength <= 0f ? 1f : src.curveStrength, 0.5f, 3f),
			startDelay = src.startDelay,
			cycleDuration = Mathf.Max(0.05f, src.cycleDuration),
			stopOnDeath = src.stopOnDeath,
			isAdditive = src.isAdditive,
			parentGroupIndex = src.parentGroupIndex,
			isAimTarget = src.isAimTarget,
			aimTurnSpeed = Mathf.Clamp(src.aimTurnSpeed <= 0f ? 180f : src.aimTurnSpeed, 1f, 1440f),
			aimAxisMode = Mathf.Clamp(src.aimAxisMode, 0, 2),
			aimMaxAngle = Mathf.Clamp(src.aimMaxAngle <= 0f ? 180f : src.aimMaxAngle, 1f, 180f),
			aimMaxUpAngle = Mathf.Clamp(src.aimMaxUpAngle, 0f, 90f),
			aimMaxDownAngle = Mathf.Clamp(src.aimMaxDownAngle, 0f, 90f),
		};
		if (src.members != null) {
			for (int m = 0; m < src.members.Count; m++) {
				var sm = src.members[m];
				// Null members are skipped, so members after a null one move down one index in the
				// clone.
				if (sm == null) continue;
				g.members.Add(new PropAnimMember {
					propIndex = sm.propIndex,
					itemName = sm.itemName,
					baseScale = sm.baseScale,
					basePos = sm.basePos,
					baseRot = sm.baseRot,
					encodedPosOffset = sm.encodedPosOffset,
					equipType = sm.equipType,
					hasExactPropMeta = sm.hasExactPropMeta,
					weaponHand = sm.weaponHand,
					riderIndex = sm.riderIndex,
					wrapper = sm.wrapper
				});
			}
		}
		if (src.keyframes != null) {
			for (int k = 0; k < src.keyframes.Count; k++) {
				var srcKf = src.keyframes[k];
				if (srcKf == null) continue;
				var kf = new PropAnimKeyframe { duration = Mathf.Max(0.05f, srcKf.duration) };
				if (srcKf.poses != null) {
					for (int p = 0; p < srcKf.poses.Count; p++) {
						var sp = srcKf.poses[p];
						// Null poses are replaced by a default pose and not skipped, so each
						// keyframe keeps its pose count and the position of every pose.
						kf.poses.Add(sp != null
							? new PropKeyframePose {
								posDelta = sp.posDelta,
								rotDelta = sp.rotDelta,
								scaleMult = sp.scaleMult
							}
							: new PropKeyframePose());
					}
				}
				g.keyframes.Add(kf);
			}
		}
		return g;
	}

	// Same text as disk saves.
	public static void AppendGroupLines(List<string> lines, PropAnimGroup g) {
		if (lines == null || g == null) return;
		// Writes 32 pipe-separated fields, with the tag at index 0. The order must match the
		// indices read by TryParseGroupSubLine, and new fields only go on the end so that shorter
		// lines still parse with defaults. The trigger mode is written in the numbering that
		// RemapLegacyTriggerMode reads: 4 or more is raised by one, so it reads back unchanged.
		lines.Add(string.Format(CultureInfo.InvariantCulture,
			"ANIMGRP|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}|{16}|{17}|{18}|{19}|{20}|{21}|{22}|{23}|{24}|{25}|{26}|{27}|{28}|{29}|{30}",
			SanitizePipe(g.groupName),
			g.isSpinMode ? "1" : "0",
			g.useGroupPivot ? "1" : "0",
			g.hasCustomPivot ? "1" : "0",
			g.customPivotLocalPos.x, g.customPivotLocalPos.y, g.customPivotLocalPos.z,
			g.spinEulerPerCycle.x, g.spinEulerPerCycle.y, g.spinEulerPerCycle.z,
			g.triggerMode >= 4 ? g.triggerMode + 1 : g.triggerMode,
			g.repeatMode, g.curveMode,
			g.startDelay, g.cycleDuration,
			g.stopOnDeath ? "1" : "0",
			g.curveStrength,
			g.hitPartFilter,
			g.onEndAction,
			g.isAdditive ? "1" : "0",
			g.isAimTarget ? "1" : "0",
			g.aimTurnSpeed,
			g.aimAxisMode,
			g.aimMaxAngle,
			g.parentGroupIndex,
			g.aimMaxUpAngle,
			g.aimMaxDownAngle,
			g.customPivotLocalRot.x, g.customPivotLocalRot.y, g.customPivotLocalRot.z,
			SanitizePipe(string.IsNullOrWhiteSpace(g.pivotBone) ? "Auto" : g.pivotBone)));
		if (g.members != null) {
			for (int m = 0; m < g.members.Count; m++) {
				var mem = g.members[m];
				if (mem == null) continue;
				// Always writes 18 fields, so the reader sees exact metadata (16 or more fields),
				// the weapon hand (17) and the rider index (18).
				lines.Add(string.Format(CultureInfo.InvariantCulture,
					"MEMBER|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}|{16}",
					mem.propIndex, SanitizePipe(mem.itemName),
					mem.baseScale.x, mem.baseScale.y, mem.baseScale.z,
					mem.basePos.x, mem.basePos.y, mem.basePos.z,
					mem.baseRot.x, mem.baseRot.y, mem.baseRot.z,
					mem.encodedPosOffset.x, mem.encodedPosOffset.y, mem.encodedPosOffset.z,
					mem.equipType,
					mem.weaponHand,
					mem.riderIndex));
			}
		}
		if (g.keyframes != null) {
			for (int k = 0; k < g.keyframes.Count; k++) {
				var kf = g.keyframes[k];
				if (kf == null) continue;
				// A KFRAME line opens a keyframe, and the KPOSE lines that follow belong to it
				// because the parser adds each pose to the last keyframe.
				lines.Add(string.Format(CultureInfo.InvariantCulture, "KFRAME|{0}", kf.duration));
				if (kf.poses != null) {
					for (int p = 0; p < kf.poses.Count; p++) {
						var pose = kf.poses[p] ?? new PropKeyframePose();
						lines.Add(string.Format(CultureInfo.InvariantCulture,
							"KPOSE|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}",
							pose.posDelta.x, pose.posDelta.y, pose.posDelta.z,
							pose.rotDelta.x, pose.rotDelta.y, pose.rotDelta.z,
							pose.scaleMult.x, pose.scaleMult.y, pose.scaleMult.z));
					}
				}
			}
		}
	}

	// Parses ANIMGRP / MEMBER / KFRAME / KPOSE starting at the current tail of targetGroups.
	public static bool TryParseGroupSubLine(string line, List<PropAnimGroup> targetGroups) {
		// Returns true for any recognised prefix, even when the line is too short to use, and
		// false otherwise, so a caller can tell group lines apart from other record lines.
		if (string.IsNullOrEmpty(line) || targetGroups == null) return false;
		if (line.StartsWith("ANIMGRP|")) {
			var p = line.Split('|');
			// An ANIMGRP line with fewer than 17 fields is consumed but adds no group, so MEMBER,
			// KFRAME and KPOSE lines after it attach to the previous group, if there is one.
			if (p.Length >= 17) {
				bool isSpinMode    = p[2].Trim() == "1";
				bool useGroupPivot = p[3].Trim() == "1";
				bool hasCustomPiv  = p[4].Trim() == "1";
				var cPos = new Vector3(ParseInvFloat(p[5]), ParseInvFloat(p[6]), ParseInvFloat(p[7]));
				var spinEuler = new Vector3(ParseInvFloat(p[8]), ParseInvFloat(p[9]), ParseInvFloat(p[10]));
				int tMode = RemapLegacyTriggerMode(ParseInvInt(p[11]));
				int rMode = ParseInvInt(p[12]);
				int cMode = ParseInvInt(p[13]);
				float sDel = ParseInvFloat(p[14]);
				float cDur = Mathf.Max(0.05f, ParseInvFloat(p[15], 1.2f));
				bool stopOnDeath = p[16].Trim() == "1";
				// Each field from index 17 on is read only when the line is long enough. Otherwise
				// it takes a fixed default, for example aim up 60, aim down 15, parent index -1
				// and pivot bone "Auto".
				float curveStr = p.Length >= 18 ? Mathf.Clamp(ParseInvFloat(p[17], 1f), 0.5f, 3f) : 1f;
				int hitPartFilter = p.Length >= 19 ? ParseInvInt(p[18], 0) : 0;
				int onEndAction   = p.Length >= 20 ? ParseInvInt(p[19], 0) : 0;
				bool isAdditive   = p.Length >= 21 && p[20].Trim() == "1";
				bool isAimTarget  = p.Length >= 22 && p[21].Trim() == "1";
				float aimSpeed    = p.Length >= 23 ? Mathf.Clamp(ParseInvFloat(p[22], 180f), 1f, 1440f) : 180f;
				int aimAxis       = p.Length >= 24 ? Mathf.Clamp(ParseInvInt(p[23], 0), 0, 2) : 0;
				float aimMaxA     = p.Length >= 25 ? Mathf.Clamp(ParseInvFloat(p[24], 180f), 1f, 180f) : 180f;
				int parentIdx   = p.Length >= 26 ? ParseInvInt(p[25], -1) : -1;
				float aimUpA    = p.Length >= 27 ? Mathf.Clamp(ParseInvFloat(p[26], 60f), 0f, 90f) : 60f;
				float aimDownA  = p.Length >= 28 ? Mathf.Clamp(ParseInvFloat(p[27], 15f), 0f, 90f) : 15f;
				var cRot        = p.Length >= 31 ? new Vector3(ParseInvFloat(p[28]), ParseInvFloat(p[29]), ParseInvFloat(p[30])) : Vector3.zero;
				string gPivBone = p.Length >= 32 && !string.IsNullOrWhiteSpace(p[31]) ? p[31].Trim() : "Auto";
				targetGroups.Add(new PropAnimGroup {
					groupName        = p[1].Trim(),
					isSpinMode       = isSpinMode,
					useGroupPivot    = useGroupPivot,
					hasCustomPivot   = hasCustomPiv,
					customPivotLocalPos = cPos,
					spinEulerPerCycle = spinEuler,
					triggerMode      = tMode,
					repeatMode       = rMode,
					curveMode        = cMode,
					startDelay       = sDel,
					cycleDuration    = cDur,
					stopOnDeath      = stopOnDeath,
					curveStrength    = curveStr,
					hitPartFilter    = hitPartFilter,
					onEndAction      = onEndAction,
					isAdditive       = isAdditive,
					isAimTarget      = isAimTarget,
					aimTurnSpeed     = aimSpeed,
					aimAxisMode      = aimAxis,
					aimMaxAngle      = aimMaxA,
					parentGroupIndex = parentIdx,
					aimMaxUpAngle    = aimUpA,
					aimMaxDownAngle  = aimDownA,
					customPivotLocalRot = cRot,
					pivotBone        = gPivBone,
				});
			}
			return true;
		}
		// MEMBER, KFRAME and KPOSE lines that arrive before any ANIMGRP fail the Count check, fall
		// through and return false.
		if (line.StartsWith("MEMBER|") && targetGroups.Count > 0) {
			var p = line.Split('|');
			if (p.Length >= 12) {
				// A line of 12 to 15 fields carries no encoded offset or equip type, so both are
				// set to zero and hasExactPropMeta records that they are missing.
				bool exactMeta = p.Length >= 16;
				targetGroups[targetGroups.Count - 1].members.Add(new PropAnimMember {
					propIndex = ParseInvInt(p[1]),
					itemName  = p[2].Trim(),
					baseScale = new Vector3(ParseInvFloat(p[3], 1f), ParseInvFloat(p[4], 1f), ParseInvFloat(p[5], 1f)),
					basePos   = new Vector3(ParseInvFloat(p[6]), ParseInvFloat(p[7]), ParseInvFloat(p[8])),
					baseRot   = new Vector3(ParseInvFloat(p[9]), ParseInvFloat(p[10]), ParseInvFloat(p[11])),
					encodedPosOffset = exactMeta ? new Vector3(ParseInvFloat(p[12]), ParseInvFloat(p[13]), ParseInvFloat(p[14])) : Vector3.zero,
					equipType = exactMeta ? ParseInvInt(p[15]) : 0,
					hasExactPropMeta = exactMeta,
					weaponHand = p.Length >= 17 ? ParseInvInt(p[16]) : 0,
					riderIndex    = p.Length >= 18 ? ParseInvInt(p[17], -1) : -1,
				});
			}
			return true;
		}
		if (line.StartsWith("KFRAME|") && targetGroups.Count > 0) {
			var p = line.Split('|');
			float dur = p.Length > 1 ? Mathf.Max(0.05f, ParseInvFloat(p[1], 0.6f)) : 0.6f;
			targetGroups[targetGroups.Count - 1].keyframes.Add(new PropAnimKeyframe { duration = dur });
			return true;
		}
		if (line.StartsWith("KPOSE|") && targetGroups.Count > 0) {
			var g = targetGroups[targetGroups.Count - 1];
			// A pose that arrives before any KFRAME gets a 0.6-second keyframe created for it, so
			// the pose is kept.
			if (g.keyframes.Count == 0) g.keyframes.Add(new PropAnimKeyframe { duration = 0.6f });
			var p = line.Split('|');
			// A KPOSE line with fewer than 10 fields is dropped but still returns true.
			if (p.Length >= 10) {
				g.keyframes[g.keyframes.Count - 1].poses.Add(new PropKeyframePose {
					posDelta = new Vector3(ParseInvFloat(p[1]), ParseInvFloat(p[2]), ParseInvFloat(p[3])),
					rotDelta = new Vector3(ParseInvFloat(p[4]), ParseInvFloat(p[5]), ParseInvFloat(p[6])),
					scaleMult = new Vector3(ParseInvFloat(p[7], 1f), ParseInvFloat(p[8], 1f), ParseInvFloat(p[9], 1f))
				});
			}
			return true;
		}
		return false;
	}
	public static void EnsureLoaded() {
		if (loaded) return;
		loaded = true;
		try {
			units.Clear();
			string filePath = GetFilePath();
			if (!File.Exists(filePath)) return;
			var lines = File.ReadAllLines(filePath, System.Text.Encoding.UTF8);
			UnitPropAnimRecord current = null;
			for (int i = 0; i < lines.Length; i++) {
				// Expects a ===UNIT=== line and then an ID line, followed by group lines. Lines
				// before the first unit marker are ignored, and a unit is kept only if at least
				// one group was parsed for it.
				string line = (lines[i] ?? "").Trim();
				if (string.IsNullOrEmpty(line)) continue;
				if (line == "===UNIT===") {
					if (current != null && current.groups.Count > 0) units.Add(current);
					current = new UnitPropAnimRecord();
				} else if (current != null && line.StartsWith("ID|")) {
					var p = line.Split('|');
					if (p.Length > 1) current.unitGuid = p[1].Trim();
					if (p.Length > 2) current.unitName = p[2].Trim();
				} else if (current != null) {
					TryParseGroupSubLine(line, current.groups);
				}
			}
			// Adds the last unit, because a unit is otherwise only committed when the next marker
			// appears.
			if (current != null && current.groups.Count > 0) units.Add(current);
		} catch (Exception) {
			try {
				string filePath = GetFilePath();
				if (File.Exists(filePath)) File.Copy(filePath, filePath + ".bak", true);
			} catch (Exception) {
				loadFailed = true;
			}
		}
	}
	public static void Save() {
		if (loadFailed) return;
		try {
			var lines = new List<string>();
			for (int i = 0; i < units.Count; i++) {
				var u = units[i];
				if (u == null || u.groups == null || u.groups.Count == 0) continue;
				// A record with neither a GUID nor a name is not written, because it could never
				// be matched on load.
				if (string.IsNullOrWhiteSpace(u.unitGuid) && string.IsNullOrWhiteSpace(u.unitName)) continue;
				lines.Add("===UNIT===");
				lines.Add("ID|" + SanitizePipe(u.unitGuid) + "|" + SanitizePipe(u.unitName));
				for (int g = 0; g < u.groups.Count; g++)
					AppendGroupLines(lines, u.groups[g]);
			}
			// Rewrites the whole file from units each time, and a failing write is swallowed.
			File.WriteAllLines(GetFilePath(), lines.ToArray(), System.Text.Encoding.UTF8);
		} catch (Exception) {
		}
	}
	public static void SaveUnitRecord(string guid, string unitName, List<PropAnimGroup> groups) {
		EnsureLoaded();
		// GUIDs that Main.IsInvalidOrDefaultGuid rejects are treated as absent, so the record is
		// then keyed by name only.
		string cleanGuid = Main.IsInvalidOrDefaultGuid(guid) ? "" : guid.Trim();
		string cleanName = string.IsNullOrWhiteSpace(unitName) ? "" : unitName.Trim();
		if (string.IsNullOrEmpty(cleanGuid) && string.IsNullOrEmpty(cleanName)) return;
		UnitPropAnimRecord record = null;
		if (!string.IsNullOrEmpty(cleanGuid))
			record = units.Find(u => u != null && u.unitGuid == cleanGuid);
		// When the caller has a valid GUID, the name fallback matches only records without a valid
		// GUID. Another unit with the same name and its own GUID is therefore never overwritten.
		if (record == null && !string.IsNullOrEmpty(cleanName))
			record = units.Find(u => u != null
				&& string.Equals(u.unitName, cleanName, StringComparison.OrdinalIgnoreCase)
				&& (string.IsNullOrEmpty(cleanGuid) || Main.IsInvalidOrDefaultGuid(u.unitGuid)));
		// A null or empty group list deletes the matched record and saves, which is how a unit's
		// animations are cleared.
		if (groups == null || groups.Count == 0) {
			if (record != null) {
				units.Remove(record);
				Save();
			}
			return;
		}
		if (record == null) {
			record = new UnitPropAnimRecord();
			units.Add(record);
		}
		if (!string.IsNullOrEmpty(cleanGuid)) record.unitGuid = cleanGuid;
		if (!string.IsNullOrEmpty(cleanName)) record.unitName = cleanName;
		// Stores clones, so later edits the caller makes to its own groups don't change the saved
		// record until it is saved again.
		record.groups = new List<PropAnimGroup>(groups.Count);
		for (int g = 0; g < groups.Count; g++) {
			if (groups[g] == null) continue;
			record.groups.Add(CloneGroup(groups[g]));
		}
		Save();
	}
	// Falls back to the unit name when GUID matching fails.
	public static UnitPropAnimRecord FindUnitRecord(string guid, string unitName) {
		EnsureLoaded();
		// Uses the same matching as SaveUnitRecord, with GUID first and then a case-insensitive
		// name match limited to records without a valid GUID. Returns null when neither matches.
		bool hasGuid = !Main.IsInvalidOrDefaultGuid(guid);
		if (hasGuid) {
			var byGuid = units.Find(u => u != null && u.unitGuid == guid.Trim());
			if (byGuid != null) return byGuid;
		}
		if (!string.IsNullOrWhiteSpace(unitName)) {
			var byName = units.Find(u => u != null
				&& string.Equals(u.unitName, unitName.Trim(), StringComparison.OrdinalIgnoreCase)
				&& (!hasGuid || Main.IsInvalidOrDefaultGuid(u.unitGuid)));
			if (byName != null) return byName;
		}
		return null;
	}
}
