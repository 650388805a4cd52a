/*
 * Defines the saved form of prop animation groups. Each group lists its member props with their
 * base transforms, holds keyframes whose poses line up with the members by index, and carries
 * playback, trigger and aim settings; UnitPropAnimRecord keeps the groups for one unit.
 * PropAnimGroup also works out where a group pivots: ResolvePivotAnchorTransform picks a bone on
 * the live unit, and ComputePivotLocalPos returns the pivot point, which is either the custom
 * point or the centre of the members' positions. Both read live props from each member's wrapper
 * or from the editor's hand weapons, which exist only at runtime and are not serialized.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS; 
using Landfall.TABS.UnitEditor;

namespace CalviLor
{
    // =========================================================
    // 【数据层】道具动画组数据结构
    // =========================================================
    [Serializable]
    public class PropAnimMember
    {
        public int propIndex;
        public string itemName = "";
        public Vector3 baseScale = Vector3.one;
        public Vector3 basePos = Vector3.zero;
        public Vector3 baseRot = Vector3.zero;
        public Vector3 encodedPosOffset = Vector3.zero;
        public int equipType = 0; // 0:Hidden, 1:Attachment, 2:Weapon
        public bool hasExactPropMeta = false;
        public int weaponHand = 0; // 0: Static, 1: Right, 2: Left
        public int riderIndex = -1; // 绑在 UnitComponentRider 上时的索引 (-1 表示普通组件)
        /// <summary>
        /// This live editor reference is left out of the JSON. After a load it is null until
        /// something assigns it, and the pivot code then uses hand weapons or the stored basePos
        /// instead.
        /// </summary>
        [NonSerialized] public UnitEditorManager.EquipedClothingWrapper wrapper;
    }

    [Serializable]
    public class PropKeyframePose
    {
        public Vector3 posDelta = Vector3.zero;
        public Vector3 rotDelta = Vector3.zero;
        /// <summary>
        /// The defaults form the identity pose, with zero offsets and a scale factor of one, the
        /// same values EnsureFrame1Exists fills in.
        /// </summary>
        public Vector3 scaleMult = Vector3.one;
    }

    [Serializable]
    public class PropAnimKeyframe
    {
        public float duration = 0.6f;
        /// <summary>
        /// Each pose belongs to the member at the same index in the group's members list, and
        /// EnsureFrame1Exists keeps frame 0 at least as long as that list.
        /// </summary>
        public List<PropKeyframePose> poses = new List<PropKeyframePose>();
    }

    [Serializable]
    public class PropAnimGroup
    {
        public string groupName = "Anim Group 1";
        public bool isSpinMode = false;
        public bool useGroupPivot = true; // 统一解析：从骨骼几何中心 (Bounding Box Center) 旋转 vs 局部轴原地旋转
        public bool hasCustomPivot = false; // 自定义锚点（从几何中心拖拽设定后生效）
        public string pivotBone = "Auto"; // 轨迹中心骨骼：Auto / Core / Spine / Chest / Waist
        public Vector3 customPivotLocalPos = Vector3.zero; // 自定义归一化支轴点坐标
        public Vector3 customPivotLocalRot = Vector3.zero; // 自定义归一化支轴点旋转欧拉角
        public Vector3 spinEulerPerCycle = new Vector3(0f, 360f, 0f);
        
        // 高级触发与过渡状态机
        public int triggerMode = 0; // 0: Custom, 1: Walk, 2: Run, 3: OnHit (受击触发), 4: Aim (枪口标记触发)
        public int hitPartFilter = 0; // 部位过滤：0: All Parts, 1: Head/Face, 2: Body/Chest, 3: Legs
        public int onEndAction = 0; // 0: 回归集合原点, 1: 悬挂末尾姿态, 2: 独立结束
        public int repeatMode = 0; // 0: 一次性播放, 1: 循环播放, 2: 来回反弹
        public int curveMode = 0; // 0: 快速起动(EaseIn), 1: 匀速线性(Linear), 2: 丝滑物理(Smooth), 3: 弹性震荡(Elastic), 4: 软弹舞蹈(Bouncy), 5: 脉冲节拍(Pulse)
        public float curveStrength = 1.0f; // 力度倍率
        public float startDelay = 0f; // 帧0起播前的等待时间 (秒)。0.0 表示一套循环完毕后立刻开始，0.5 表示等 0.5 秒再开始
        public float cycleDuration = 1.2f; // 单帧播放模式的基准周转时长
        public bool stopOnDeath = true; // 死亡停止

        public bool isAdditive = false; // 是否作为独立子轨道叠加融合 (如呼吸)
        public int parentGroupIndex = -1; // 父层级组别索引
        public bool isAimTarget = false; // 【精准瞄准自锁】是否作为动态瞄准目标锚点
        public float aimTurnSpeed = 180f; // 瞄准转动速度 (度/秒)
        public int aimAxisMode = 0; // 瞄准旋转轴向：0-自动(Auto), 1-Vertical (Y轴), 2-Horizontal (X轴)
        public float aimMaxAngle = 180f; // 瞄准最大限制度数 (axial limit for vertical 360 mode info)
        public float aimMaxUpAngle = 60f; // 瞄准最大向上限位角度度数 (符合挑战赛规则的默认安全值)
        public float aimMaxDownAngle = 15f; // 瞄准最大向下限位角度度数 (默认 15°)

        public List<PropAnimMember> members = new List<PropAnimMember>();
        public List<PropAnimKeyframe> keyframes = new List<PropAnimKeyframe>();

        // 解析锚点变换：输出支轴所在骨骼 / 组件 Transform（从中轨结合自定义偏移计算）
        public Transform ResolvePivotAnchorTransform(GameObject unitObj, UnitEditorManager edMgr = null)
        {
            if (unitObj == null) return null;
            // A blank pivotBone counts as Auto, and the name is trimmed and compared without case,
            // so " auto " also takes the voting path.
            string requestedBone = string.IsNullOrWhiteSpace(pivotBone) ? "Auto" : pivotBone.Trim();
            if (!string.Equals(requestedBone, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                // A named bone that the unit lacks falls back to the unit's own root transform
                // instead of to voting.
                return SQOLUnitModeManager.GetBoneTransformOnUnit(unitObj, requestedBone)
                    ?? unitObj.transform;
            }

            UnitEditorManager resolvedEditor = edMgr ?? (Main.Instance != null ? Main.Instance.GetCachedEditorManager() : null);
            string[] order = SQOLUnitModeManager.AttachBoneKeys;
            Transform[] candidates = new Transform[order.Length];
            int[] votes = new int[order.Length];
            // Candidates follow the order of AttachBoneKeys; any entry missing on this unit stays
            // null and cannot win.
            for (int i = 0; i < order.Length; i++)
            {
                candidates[i] = SQOLUnitModeManager.GetExactBoneTransformOnUnit(unitObj, order[i]);
            }
            if (members != null)
            {
                for (int mi = 0; mi < members.Count; mi++)
                {
                    PropAnimMember member = members[mi];
                    if (member == null) continue;
                    Transform liveTransform = null;
                    // Members with no live wrapper prop and no hand setting of 1 or 2 cast no
                    // vote.
                    if (member.wrapper != null && member.wrapper.spawnedProp != null)
                        liveTransform = member.wrapper.spawnedProp.transform;
                    else if (member.weaponHand == 1 || member.weaponHand == 2)
                    {
                        UnitEditorManager.EquipedWeaponWrapper wrapper = member.weaponHand == 1 ? resolvedEditor?.RightHandedWeapon : resolvedEditor?.LeftHandedWeapon;
                        if (wrapper != null && wrapper.spawnedProp != null) liveTransform = wrapper.spawnedProp.transform;
                    }
                    if (liveTransform == null) continue;
                    for (int bi = 0; bi < candidates.Length; bi++)
                    {
                        Transform bone = candidates[bi];
                        if (bone != null && (liveTransform == bone || liveTransform.IsChildOf(bone)))
                        {
                            votes[bi]++;
                            // Each prop votes once, for the first candidate in key order that is
                            // the prop itself or an ancestor of it. A prop under nested bones
                            // therefore counts for whichever bone comes first in AttachBoneKeys.
                            break;
                        }
                    }
                }
            }

            int bestIndex = -1;
            int bestVotes = 0;
            for (int i = 0; i < votes.Length; i++)
            {
                // The strict comparison keeps the earliest candidate on a tie. Example: votes {1,
                // 2, 2} pick index 1, while all zeros leave bestIndex at -1 and the torso-or-root
                // fallback is used.
                if (votes[i] > bestVotes)
                {
                    bestVotes = votes[i];
                    bestIndex = i;
                }
            }
            if (bestIndex >= 0 && candidates[bestIndex] != null)
                return candidates[bestIndex];
            Transform fallback = SQOLUnitModeManager.GetTorsoOrRootTransform(unitObj);
            return fallback ?? unitObj.transform;
        }

        // 解析逻辑支轴点（兼容自定义与回退几何中心）
        public Vector3 ComputePivotLocalPos(Transform unifiedRoot = null, UnitEditorManager edMgr = null)
        {
            // A custom pivot wins outright and is returned as stored, whatever unifiedRoot is.
            if (hasCustomPivot) return customPivotLocalPos;

            if (members == null || members.Count == 0) return Vector3.zero;
            bool found = false;
            Vector3 minP = Vector3.zero, maxP = Vector3.zero;
            UnitEditorManager resolvedEditor = edMgr ?? (Main.Instance != null ? Main.Instance.GetCachedEditorManager() : null);

            for (int i = 0; i < members.Count; i++)
            {
                PropAnimMember m = members[i];
                if (m == null) continue;
                Vector3 localPos = m.basePos;
                // Without unifiedRoot every member uses its stored basePos. With it, the position
                // of a live prop, hand weapon or rider preview is converted into unifiedRoot's
                // local space, and basePos is kept only when none of these is found.
                if (unifiedRoot != null)
                {
                    if (m.wrapper != null && m.wrapper.spawnedProp != null)
                        localPos = unifiedRoot.InverseTransformPoint(m.wrapper.spawnedProp.transform.position);
                    else if (m.weaponHand == 1 || m.weaponHand == 2)
                    {
                        UnitEditorManager.EquipedWeaponWrapper actWrapper = (m.weaponHand == 1) ? resolvedEditor?.RightHandedWeapon : resolvedEditor?.LeftHandedWeapon;
                        if (actWrapper != null && actWrapper.spawnedProp != null)
                            localPos = unifiedRoot.InverseTransformPoint(actWrapper.spawnedProp.transform.position);
                    }
                    else if (m.riderIndex >= 0 && m.riderIndex < SQOLUnitModeManager.ucRiderPreviewObjects.Count)
                    {
                        // riderIndex is checked against the bounds of the preview list first, so
                        // an index outside the list keeps basePos.
                        GameObject riderPreview = SQOLUnitModeManager.ucRiderPreviewObjects[m.riderIndex];
                        if (riderPreview != null) localPos = unifiedRoot.InverseTransformPoint(riderPreview.transform.position);
                    }
                }

                if (!found) { minP = localPos; maxP = localPos; found = true; }
                else
                {
                    minP = Vector3.Min(minP, localPos);
                    maxP = Vector3.Max(maxP, localPos);
                }
            }
            // Returns the centre of the axis-aligned box around all positions, not their average.
            // Example: (0,0,0), (2,4,0) and (1,1,6) give min (0,0,0), max (2,4,6) and pivot
            // (1,2,3). Null members are skipped, and if every member is null the result is zero.
            return found ? (minP + maxP) * 0.5f : Vector3.zero;
        }

        // 兜底确保第一帧永远存在且包含所有装备
        public void EnsureFrame1Exists()
        {
            // A new frame 1 gets one identity pose per member and lasts cycleDuration, clamped to
            // at least 0.05 seconds, so a cycleDuration of zero gives 0.05.
            if (keyframes == null) keyframes = new List<PropAnimKeyframe>();
            if (keyframes.Count == 0)
            {
                PropAnimKeyframe firstFrame = new PropAnimKeyframe { duration = Mathf.Max(0.05f, cycleDuration) };
                for (int m = 0; m < members.Count; m++)
                {
                    firstFrame.poses.Add(new PropKeyframePose { posDelta = Vector3.zero, rotDelta = Vector3.zero, scaleMult = Vector3.one });
                }
                keyframes.Add(firstFrame);
            }
            else
            {
                // Existing frames get padding only on frame 0 and never lose poses, so frame 0 may
                // hold more poses than there are members and later frames may hold fewer.
                while (keyframes[0].poses.Count < members.Count)
                {
                    keyframes[0].poses.Add(new PropKeyframePose { posDelta = Vector3.zero, rotDelta = Vector3.zero, scaleMult = Vector3.one });
                }
            }
        }
    }

    [Serializable]
    public class UnitPropAnimRecord
    {
        public string unitGuid = ""; // 机甲唯一 GUID，用于绝对匹配
        public string unitName = ""; // 机甲名称，用于模糊降级匹配
        public List<PropAnimGroup> groups = new List<PropAnimGroup>();
    }

    /// <summary>
    /// A plain runtime holder that pairs a spawned item with its unit root and source prop data. It
    /// is not marked Serializable, unlike the saved types above.
    /// </summary>
    public class SpawnedPropEquipEntry
    {
        public CharacterItem item;
        public GameObject unitRoot;
        public PropItemData sourcePropData;
    }
}
