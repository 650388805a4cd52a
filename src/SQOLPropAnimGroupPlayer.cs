/*
 * Drives groups of unit parts (props, hand weapons and riders) through keyframed, spinning or
 * target-aiming poses once per frame. Setup runs through InitInEditor or InitInBattle. Each binds
 * every configured member to a live transform in index-aligned lists and caches each member's pose
 * relative to the group's anchor bone. LateUpdate then refreshes movement and damage sensing and
 * updates the groups in list order. For each group it first decides whether the trigger holds,
 * then writes new poses. Transforms written earlier in the same frame are recorded, so additive or
 * parented groups later in the list can build on them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Modding;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.AI.Components;

namespace CalviLor
{
    public class SQOLPropAnimGroupPlayer : MonoBehaviour
    {
        /// <summary>
        /// Per-group live state. resolvedItems, resolvedTfs, rootBasePositions and
        /// rootBaseRotations are index-aligned with cfg.members. A member that could not be bound
        /// still gets a null or placeholder entry, so index i always refers to the same member
        /// across all four lists.
        /// </summary>
        private class RuntimeGroupState
        {
            public PropAnimGroup cfg;
            /// <summary>
            /// Parent of the first bound member that has one; it is set once during setup and kept
            /// for the group's lifetime.
            /// </summary>
            public Transform refParentTf;
            /// <summary>
            /// Frame in which the cached base poses and the pivot are expressed; when null,
            /// GetGroupAnchorFrame falls back to the unit's root frame.
            /// </summary>
            public Transform anchorBoneTf;
            public Vector3 pivotLocalPos;
            public List<CharacterItem> resolvedItems = new List<CharacterItem>();
            public List<Transform> resolvedTfs = new List<Transform>();

            /// <summary>
            /// activeTime is seconds since the timeline (re)started, and delayElapsed counts toward
            /// cfg.startDelay. rampProgress is the 0..1 position used by ramp mode, and the two
            /// burst counters hold the seconds left for groups started by an attack or a hit.
            /// </summary>
            public float activeTime = 0f;
            public float delayElapsed = 0f;
            public float rampProgress = 0f;
            public float shotBurstRemaining = 0f;
            public float hitBurstRemaining = 0f;
            /// <summary>
            /// wasTriggered detects the rising and falling edge of the trigger, and onceCompleted
            /// keeps play-once end actions from firing more than once. propsHidden mirrors the last
            /// SetPropsVisible state, so repeated calls with the same state are skipped.
            /// </summary>
            public bool wasTriggered = false;
            public bool onceCompleted = false;
            public bool propsHidden = false;

            /// <summary>
            /// Smoothed aim rotation in the anchor frame; each frame it moves toward the desired
            /// aim at a capped angular speed.
            /// </summary>
            public Quaternion currentAimQuat = Quaternion.identity;

            /// <summary>
            /// Each member's position and rotation relative to the anchor at setup time, plus the
            /// group pivot in the same frame. Every pose is computed as an offset from these, so
            /// repeated frames do not accumulate drift.
            /// </summary>
            public List<Vector3> rootBasePositions = new List<Vector3>();
            public List<Quaternion> rootBaseRotations = new List<Quaternion>();
            public Vector3 pivotRootPos;
        }

        /// <summary>
        /// Groups run in this order every frame, so a group that builds on another group's pose
        /// must come after it in the list.
        /// </summary>
        private readonly List<RuntimeGroupState> runtimeGroups = new List<RuntimeGroupState>();
        /// <summary>
        /// Cleared at the start of every LateUpdate and filled by each pose writer. A later
        /// additive or parented group checks it so it can start from the pose already written this
        /// frame instead of the cached base.
        /// </summary>
        private readonly HashSet<Transform> modifiedThisFrame = new HashSet<Transform>();

        /// <summary>
        /// Set by InitInEditor. While true, every trigger counts as met, aim groups sweep instead
        /// of tracking an enemy, and pose writing skips the cached anchor-space path.
        /// </summary>
        private bool isEditor = false;
        private DataHandler hostData;
        private WeaponHandler hostWeapons;
        private Transform hostForwardTf;

        /// <summary>
        /// Body transforms read from the host's DataHandler in battle; they are used for hit
        /// classification, velocity sampling and as the preferred root frame.
        /// </summary>
        private Transform rootSpaceTf;
        private Transform headTf;
        private Transform torsoTf;
        private Transform hipTf;
        private Transform leftArmTf;
        private Transform rightArmTf;
        private Transform leftLegTf;
        private Transform rightLegTf;

        /// <summary>
        /// Guards the AttackStarted subscription, so repeated InitInBattle calls add the handler
        /// only once. lastHitFrame stops the damage fallback from firing in a frame where a
        /// collider hit already started groups. lastTrackedHealth is compared every frame to spot
        /// damage.
        /// </summary>
        private bool subscribedAttack = false;
        private int lastHitFrame = -1;
        private float lastTrackedHealth = -1f;

        /// <summary>
        /// Bone velocities from the previous LateUpdate, compared with current velocities to find
        /// which part changed speed most sharply.
        /// </summary>
        private Vector3 prevHeadVel;
        private Vector3 prevTorsoVel;
        private Vector3 prevLeftArmVel;
        private Vector3 prevRightArmVel;
        private Vector3 prevLeftLegVel;
        private Vector3 prevRightLegVel;

        /// <summary>
        /// Horizontal speed sensing: the last sampled root position, and an exponentially smoothed
        /// speed read by the walking and standing triggers.
        /// </summary>
        private Vector3 prevHorizSamplePos = Vector3.zero;
        private bool hasHorizSamplePos = false;
        private float smoothedHorizSpeed = 0f;

        /// <summary>
        /// Picks the frame that base poses and pivots use when a group has no anchor bone. It
        /// tries, in order: the cached torso, the DataHandler torso (then caches it), a root space
        /// other than this object, the manager's torso-or-root lookup (cached in both fields), and
        /// finally this transform. Because results are cached, later calls return the first frame
        /// found even if the sources change afterwards.
        /// </summary>
        private Transform GetUnifiedRootFrame()
        {
            if (torsoTf != null) return torsoTf;
            if (hostData != null && hostData.torso != null)
            {
                torsoTf = hostData.torso;
                return torsoTf;
            }
            if (rootSpaceTf != null && rootSpaceTf != transform) return rootSpaceTf;
            Transform unitRootTf = SQOLUnitModeManager.GetTorsoOrRootTransform(gameObject);
            if (unitRootTf != null && unitRootTf != transform)
            {
                torsoTf = unitRootTf;
                rootSpaceTf = unitRootTf;
                return unitRootTf;
            }
            return transform;
        }

        /// <summary>
        /// Returns the group's own anchor bone when one was resolved, otherwise the shared root
        /// frame, so poses of all groups without a bone share one space.
        /// </summary>
        private Transform GetGroupAnchorFrame(RuntimeGroupState st)
        {
            if (st != null && st.anchorBoneTf != null) return st.anchorBoneTf;
            return GetUnifiedRootFrame();
        }

        /// <summary>
        /// Snapshots each member's pose in the anchor's space and derives the group pivot. Rider
        /// members are measured at the hip or root reported by their preview anchor or mounted
        /// controller, so the pivot follows the rider's body rather than its outer object. Expects
        /// st.cfg to be non-null.
        /// </summary>
        private void ComputeRootSpaceBaseCache(RuntimeGroupState st)
        {
            Transform anchor = GetGroupAnchorFrame(st);
            st.rootBasePositions.Clear();
            st.rootBaseRotations.Clear();

            bool hasPoint = false;
            Vector3 minPt = Vector3.zero;
            Vector3 maxPt = Vector3.zero;

            for (int i = 0; i < st.resolvedTfs.Count; i++)
            {
                Transform tf = st.resolvedTfs[i];
                PropAnimMember member = (st.cfg != null && i < st.cfg.members.Count) ? st.cfg.members[i] : null;

                if (tf != null && member != null && member.riderIndex >= 0)
                {
                    SQOLRiderPreviewAnchor riderAnchor = tf.GetComponent<SQOLRiderPreviewAnchor>();
                    if (riderAnchor != null) tf = riderAnchor.GetHipOrRootTransform();
                    else
                    {
                        SQOLMountedRiderController mountCtrl = tf.GetComponent<SQOLMountedRiderController>();
                        if (mountCtrl != null) tf = mountCtrl.GetHipOrRootTransform();
                    }
                }

                // A placeholder keeps the list aligned with the members and is left out of the
                // pivot bounds.
                if (tf == null)
                {
                    st.rootBasePositions.Add(Vector3.zero);
                    st.rootBaseRotations.Add(Quaternion.identity);
                    continue;
                }

                Vector3 localPoint = anchor.InverseTransformPoint(tf.position);
                Quaternion localRot = Quaternion.Inverse(anchor.rotation) * tf.rotation;

                st.rootBasePositions.Add(localPoint);
                st.rootBaseRotations.Add(localRot);

                // Tracks the axis-aligned bounds of all bound members in anchor space.
                if (!hasPoint)
                {
                    minPt = localPoint;
                    maxPt = localPoint;
                    hasPoint = true;
                }
                else
                {
                    minPt = Vector3.Min(minPt, localPoint);
                    maxPt = Vector3.Max(maxPt, localPoint);
                }
            }

            // Without a custom pivot, the pivot is the centre of those bounds: members at (0,0,0)
            // and (2,1,0) give (1,0.5,0). When no member is bound, the pivot is the anchor origin.
            if (st.cfg.hasCustomPivot)
            {
                st.pivotRootPos = st.cfg.customPivotLocalPos;
            }
            else
            {
                st.pivotRootPos = hasPoint ? (minPt + maxPt) * 0.5f : Vector3.zero;
            }
        }

        /// <summary>
        /// Reports whether any group has a member tied to the given hand weapon, using hand code 1
        /// for right and 2 for left, as member resolution does. It checks configuration only, not
        /// whether the weapon was actually found.
        /// </summary>
        public bool IsWeaponDriven(bool isRightHand)
        {
            int hand = isRightHand ? 1 : 2;
            for (int gi = 0; gi < runtimeGroups.Count; gi++)
            {
                RuntimeGroupState st = runtimeGroups[gi];
                if (st == null || st.cfg == null || st.cfg.members == null) continue;
                for (int i = 0; i < st.cfg.members.Count; i++)
                {
                    if (st.cfg.members[i] != null && st.cfg.members[i].weaponHand == hand) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds all groups against the unit editor's preview objects. Rider members bind to the
        /// manager's preview object for their slot, and hand-weapon members bind to the editor's
        /// spawned weapon prop. Other members bind to the prop spawned for their equip wrapper.
        /// Anything missing is stored as null so indexes stay aligned, and groups with no members
        /// are left out.
        /// </summary>
        public void InitInEditor(List<PropAnimGroup> groups)
        {
            isEditor = true;
            rootSpaceTf = SQOLUnitModeManager.GetTorsoOrRootTransform(gameObject) ?? transform;
            runtimeGroups.Clear();
            if (groups == null) return;

            var uem = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            for (int gi = 0; gi < groups.Count; gi++)
            {
                PropAnimGroup cfg = groups[gi];
                if (cfg == null || cfg.members == null || cfg.members.Count == 0) continue;
                // Called before anything below reads the group's keyframes.
                cfg.EnsureFrame1Exists();

                RuntimeGroupState st = new RuntimeGroupState { cfg = cfg };
                for (int i = 0; i < cfg.members.Count; i++)
                {
                    PropAnimMember m = cfg.members[i];
                    CharacterItem it = null;
                    Transform tf = null;

                    if (m != null && m.riderIndex >= 0)
                    {
                        if (m.riderIndex < SQOLUnitModeManager.ucRiderPreviewObjects.Count && SQOLUnitModeManager.ucRiderPreviewObjects[m.riderIndex] != null)
                        {
                            tf = SQOLUnitModeManager.ucRiderPreviewObjects[m.riderIndex].transform;
                        }
                    }
                    else if (m != null && (m.weaponHand == 1 || m.weaponHand == 2))
                    {
                        var wrapper = m.weaponHand == 1 ? uem?.RightHandedWeapon : uem?.LeftHandedWeapon;
                        it = wrapper?.spawnedProp;
                        tf = it != null ? it.transform : null;
                    }
                    else
                    {
                        it = (m?.wrapper as UnitEditorManager.EquipedWrapper)?.spawnedProp;
                        tf = it != null ? it.transform : null;
                    }

                    if (st.refParentTf == null && tf != null && tf.parent != null) st.refParentTf = tf.parent;
                    st.resolvedItems.Add(it);
                    st.resolvedTfs.Add(tf);
                }
                // The configured pivot anchor wins, otherwise the torso-or-root frame is used. The
                // anchor must be chosen before ComputeRootSpaceBaseCache, because the base cache
                // is measured against it.
                st.anchorBoneTf = cfg.ResolvePivotAnchorTransform(gameObject, uem) ?? rootSpaceTf;
                st.pivotLocalPos = cfg.ComputePivotLocalPos(st.anchorBoneTf, uem);
                ComputeRootSpaceBaseCache(st);
                runtimeGroups.Add(st);
            }
        }

        /// <summary>
        /// Chooses the bone the group's poses are measured against in battle. A named bone is
        /// looked up directly, falling back to the root frame if absent. With an empty or Auto
        /// setting, each bound member votes for the first bone in AttachBoneKeys order that is it
        /// or contains it, and the bone with most votes wins. Ties go to the earlier key, since
        /// only a strictly higher score replaces the best. Example: two members under key 3 and one
        /// under key 0 select key 3.
        /// </summary>
        private Transform ResolveBattleGroupAnchorTransform(GameObject unitRoot, RuntimeGroupState st)
        {
            if (st != null && st.cfg != null)
            {
                string boneKey = string.IsNullOrWhiteSpace(st.cfg.pivotBone) ? "Auto" : st.cfg.pivotBone.Trim();
                if (!string.Equals(boneKey, "Auto", StringComparison.OrdinalIgnoreCase))
                {
                    return SQOLUnitModeManager.GetBoneTransformOnUnit(unitRoot, boneKey) ?? GetUnifiedRootFrame();
                }

                string[] bones = SQOLUnitModeManager.AttachBoneKeys;
                Transform[] exactTargets = new Transform[bones.Length];
                int[] scores = new int[bones.Length];

                for (int bi = 0; bi < bones.Length; bi++)
                {
                    exactTargets[bi] = SQOLUnitModeManager.GetExactBoneTransformOnUnit(unitRoot, bones[bi]);
                }

                for (int ti = 0; ti < st.resolvedTfs.Count; ti++)
                {
                    Transform tfi = st.resolvedTfs[ti];
                    if (tfi == null) continue;

                    for (int bi = 0; bi < exactTargets.Length; bi++)
                    {
                        Transform anchor = exactTargets[bi];
                        if (anchor != null && (tfi == anchor || tfi.IsChildOf(anchor)))
                        {
                            scores[bi]++;
                            break;
                        }
                    }
                }

                int bestAutoIndex = -1;
                int bestAutoScore = 0;
                for (int bi = 0; bi < scores.Length; bi++)
                {
                    if (scores[bi] > bestAutoScore)
                    {
                        bestAutoScore = scores[bi];
                        bestAutoIndex = bi;
                    }
                }

                // With no votes at all, for instance when every member is unbound or sits outside
                // all keyed bones, the root frame is used.
                if (bestAutoIndex >= 0 && exactTargets[bestAutoIndex] != null)
                {
                    return exactTargets[bestAutoIndex];
                }
            }

            return GetUnifiedRootFrame();
        }

        /// <summary>
        /// Per-axis comparison: each component must differ by at most tol. So (0,0,0) and
        /// (0.01,0.01,0.01) match at 0.02, while (0.03,0,0) does not.
        /// </summary>
        private static bool AreVectorsClose(Vector3 a, Vector3 b, float tol = 0.02f)
        {
            return Mathf.Abs(a.x - b.x) <= tol && Mathf.Abs(a.y - b.y) <= tol && Mathf.Abs(a.z - b.z) <= tol;
        }

        /// <summary>
        /// Binds each group member to the live battle unit and caches poses. It gathers the host's
        /// DataHandler and WeaponHandler and collects candidate props, then resolves members
        /// through a series of matching passes. Next it picks an anchor per group, snapshots base
        /// poses, and subscribes to attack events once. A null unit or group list leaves the player
        /// with no groups.
        /// </summary>
        public void InitInBattle(GameObject unitRoot, List<PropAnimGroup> groups, Dictionary<int, GameObject> spawnedRidersBySlot = null)
        {
            isEditor = false;
            runtimeGroups.Clear();
            if (unitRoot == null || groups == null) return;

            hostData = unitRoot.GetComponentInChildren<DataHandler>(true);
            hostWeapons = unitRoot.GetComponentInChildren<WeaponHandler>(true);

            // Reading health now sets the baseline for the per-frame damage check, so damage taken
            // before setup never counts as a hit.
            if (hostData != null)
            {
                lastTrackedHealth = hostData.health;
                headTf = hostData.head;
                torsoTf = hostData.torso;
                hipTf = hostData.hip != null ? hostData.hip.transform : null;
                leftArmTf = hostData.leftArm;
                rightArmTf = hostData.rightArm;
                leftLegTf = hostData.legLeft;
                rightLegTf = hostData.legRight;
                // The forward reference prefers the character's forward object, then the torso,
                // then the unit root.
                hostForwardTf = hostData.characterForwardObject != null ? hostData.characterForwardObject : (hostData.torso != null ? hostData.torso : unitRoot.transform);
            }
            else
            {
                hostForwardTf = unitRoot.transform;
            }

            // Recent equip records are matched by the unit's top-level object, and weapons are
            // excluded. recentClaimed drops repeated records for the same item, so each item
            // appears once, in record order.
            GameObject topRoot = unitRoot.transform.root != null ? unitRoot.transform.root.gameObject : unitRoot;
            List<SpawnedPropEquipEntry> recentMatches = new List<SpawnedPropEquipEntry>(256);
            HashSet<CharacterItem> recentClaimed = new HashSet<CharacterItem>();
            for (int i = 0; i < SQOLPropAnimManager.recentEquippedProps.Count; i++)
            {
                var entry = SQOLPropAnimManager.recentEquippedProps[i];
                if (entry == null || entry.item == null) continue;
                if (entry.unitRoot != topRoot) continue;
                if (entry.item.GetComponent<Weapon>() != null) continue;
                if (recentClaimed.Add(entry.item))
                {
                    recentMatches.Add(entry);
                }
            }

            // Fallback candidates: every non-weapon item under the unit, including inactive ones.
            CharacterItem[] allCis = unitRoot.GetComponentsInChildren<CharacterItem>(true);
            var structuralProps = new List<CharacterItem>(allCis.Length);
            for (int i = 0; i < allCis.Length; i++)
            {
                CharacterItem ci = allCis[i];
                if (ci == null || ci.GetComponent<Weapon>() != null) continue;
                structuralProps.Add(ci);
            }

            for (int gi = 0; gi < groups.Count; gi++)
            {
                PropAnimGroup cfg = groups[gi];
                if (cfg == null || cfg.members == null || cfg.members.Count == 0) continue;
                cfg.EnsureFrame1Exists();

                // Claims are per group: one group never binds the same item twice, but two groups
                // may bind the same item.
                HashSet<CharacterItem> localClaimed = new HashSet<CharacterItem>();

                RuntimeGroupState st = new RuntimeGroupState
                {
                    cfg = cfg,
                    pivotLocalPos = cfg.ComputePivotLocalPos(null, null)
                };

                for (int mi = 0; mi < cfg.members.Count; mi++)
                {
                    PropAnimMember m = cfg.members[mi];
                    CharacterItem ci = null;

                    // Rider members bind to the rider spawned for their slot, or to null when none
                    // was given; they never enter item matching.
                    if (m != null && m.riderIndex >= 0)
                    {
                        GameObject riderGo = null;
                        if (spawnedRidersBySlot != null && spawnedRidersBySlot.TryGetValue(m.riderIndex, out GameObject g))
                        {
                            riderGo = g;
                        }
                        st.resolvedItems.Add(null);
                        st.resolvedTfs.Add(riderGo != null ? riderGo.transform : null);
                        continue;
                    }

                    // Hand-weapon members take the item on the host's right (1) or left (2)
                    // weapon, searching its children when the weapon object itself has none.
                    if (m != null && (m.weaponHand == 1 || m.weaponHand == 2) && hostWeapons != null)
                    {
                        Weapon w = (m.weaponHand == 1) ? hostWeapons.rightWeapon : hostWeapons.leftWeapon;
                        if (w != null)
                        {
                            ci = w.gameObject.GetComponent<CharacterItem>() ?? w.GetComponentInChildren<CharacterItem>(true);
                        }
                    }

                    // Exact pass: a recent record must match the member's name prefix and equip
                    // type, with position offset within 0.05 and scale within 0.02. Among matching
                    // records, the one whose list index is closest to the member's propIndex wins,
                    // and an exact index match ends the search early. A match here replaces any
                    // weapon item found above.
                    if (m.hasExactPropMeta && recentMatches.Count > 0)
                    {
                        int bestRecentScore = int.MaxValue;
                        for (int ri = 0; ri < recentMatches.Count; ri++)
                        {
                            SpawnedPropEquipEntry entry = recentMatches[ri];
                            if (entry.item == null || localClaimed.Contains(entry.item) || entry.sourcePropData == null) continue;
                            if (!string.IsNullOrEmpty(m.itemName) && !entry.item.name.StartsWith(m.itemName, StringComparison.OrdinalIgnoreCase)) continue;
                            if ((int)entry.sourcePropData.m_equip != m.equipType) continue;
                            if (!AreVectorsClose(entry.sourcePropData.m_positionOffset, m.encodedPosOffset, 0.05f)) continue;
                            if (!AreVectorsClose(entry.sourcePropData.m_scale, m.baseScale, 0.02f)) continue;

                            int score = Mathf.Abs(ri - m.propIndex);
                            if (score < bestRecentScore)
                            {
                                bestRecentScore = score;
                                ci = entry.item;
                                if (score == 0) break;
                            }
                        }
                    }

                    // Index pass: if nothing matched yet, the record at propIndex is taken when it
                    // is unclaimed and its name fits the prefix; an empty prefix accepts any name.
                    if (ci == null && m.propIndex >= 0 && m.propIndex < recentMatches.Count)
                    {
                        SpawnedPropEquipEntry entry = recentMatches[m.propIndex];
                        if (entry.item != null && !localClaimed.Contains(entry.item) && (string.IsNullOrEmpty(m.itemName) || entry.item.name.StartsWith(m.itemName, StringComparison.OrdinalIgnoreCase)))
                        {
                            ci = entry.item;
                        }
                    }

                    // Name pass: among unclaimed non-weapon items whose name starts with the
                    // prefix, the one whose local transform best fits the stored base wins. Score
                    // = position distance + half the scale distance + a quarter of the rotation
                    // angle over 180. Example: 0.1 apart, scale 0.2 off and 90 degrees off gives
                    // 0.1 + 0.1 + 0.125 = 0.325.
                    if (ci == null && !string.IsNullOrEmpty(m.itemName))
                    {
                        string targetName = m.itemName;
                        float bestScore = float.MaxValue;
                        for (int ki = 0; ki < structuralProps.Count; ki++)
                        {
                            CharacterItem cand = structuralProps[ki];
                            if (cand == null || localClaimed.Contains(cand)) continue;
                            if (!cand.name.StartsWith(targetName, StringComparison.OrdinalIgnoreCase)) continue;

                            float dp = Vector3.Distance(cand.transform.localPosition, m.basePos);
                            float ds = Vector3.Distance(cand.transform.localScale, m.baseScale);
                            float dr = Quaternion.Angle(cand.transform.localRotation, Quaternion.Euler(m.baseRot)) / 180f;
                            float score = dp + (ds * 0.5f) + (dr * 0.25f);
                            if (score < bestScore) { bestScore = score; ci = cand; }
                        }
                    }

                    // The member's stored base scale, position and rotation are overwritten with
                    // the bound item's current local transform. Every later pose is then an offset
                    // from how the item actually sits on this unit. This writes into the group
                    // configuration object itself.
                    if (ci != null)
                    {
                        localClaimed.Add(ci);
                        m.baseScale = ci.transform.localScale;
                        m.basePos = ci.transform.localPosition;
                        m.baseRot = ci.transform.localEulerAngles;
                        if (st.refParentTf == null && ci.transform.parent != null)
                        {
                            st.refParentTf = ci.transform.parent;
                        }
                    }

                    st.resolvedItems.Add(ci);
                    st.resolvedTfs.Add(ci != null ? ci.transform : null);
                }

                // rootSpaceTf is only set once, from the first group processed.
                if (rootSpaceTf == null) rootSpaceTf = torsoTf != null ? torsoTf : unitRoot.transform;
                // The anchor must be chosen after members are bound, because Auto mode votes with
                // their transforms. It must also come before the base cache, which is measured
                // against it.
                st.anchorBoneTf = ResolveBattleGroupAnchorTransform(unitRoot, st);
                st.pivotLocalPos = cfg.ComputePivotLocalPos(st.anchorBoneTf, null);
                ComputeRootSpaceBaseCache(st);

                runtimeGroups.Add(st);
            }

            // The handler is subscribed only once per player and removed again in OnDestroy.
            if (hostWeapons != null && !subscribedAttack)
            {
                subscribedAttack = true;
                hostWeapons.AttackStarted += OnHostAttackStarted;
            }
        }

        /// <summary>
        /// Static entry point for collision code. It finds the player on or above the hit
        /// transform, classifies the struck body part and starts matching hit-triggered groups.
        /// Nothing happens when no player is in the hierarchy.
        /// </summary>
        public static void NotifyColliderHit(Transform hitTf, Vector3 hitWorldPos)
        {
            if (hitTf == null) return;
            var player = hitTf.GetComponentInParent<SQOLPropAnimGroupPlayer>();
            if (player == null) return;
            int code = player.ClassifyHitTransform(hitTf, hitWorldPos);
            player.TriggerOnHitGroups(code);
        }

        /// <summary>
        /// Returns 1 for head, 2 for torso or hip, 3 for an arm and 4 for a leg. Hierarchy tests
        /// run in the order head, arms, legs, torso, so a transform under both head and torso
        /// counts as head. If none match, the part whose bone is nearest the hit point wins,
        /// defaulting to 2 when no bone is known.
        /// </summary>
        private int ClassifyHitTransform(Transform hitTf, Vector3 hitWorldPos)
        {
            if (hitTf != null)
            {
                if (headTf != null && (hitTf == headTf || hitTf.IsChildOf(headTf))) return 1;
                if (hitTf.GetComponentInParent<Head>() != null) return 1;

                if ((leftArmTf != null && (hitTf == leftArmTf || hitTf.IsChildOf(leftArmTf))) ||
                    (rightArmTf != null && (hitTf == rightArmTf || hitTf.IsChildOf(rightArmTf))) ||
                    hitTf.GetComponentInParent<ArmLeft>() != null || hitTf.GetComponentInParent<ArmRight>() != null)
                    return 3;

                if ((leftLegTf != null && (hitTf == leftLegTf || hitTf.IsChildOf(leftLegTf))) ||
                    (rightLegTf != null && (hitTf == rightLegTf || hitTf.IsChildOf(rightLegTf))) ||
                    hitTf.GetComponentInParent<LegLeft>() != null || hitTf.GetComponentInParent<LegRight>() != null)
                    return 4;

                if ((torsoTf != null && (hitTf == torsoTf || hitTf.IsChildOf(torsoTf))) ||
                    (hipTf != null && (hitTf == hipTf || hitTf.IsChildOf(hipTf))) ||
                    hitTf.GetComponentInParent<Torso>() != null || hitTf.GetComponentInParent<Hip>() != null)
                    return 2;
            }

            float best = float.MaxValue;
            int returnPart = 2;
            CheckClosestPart(headTf, 1, hitWorldPos, ref best, ref returnPart);
            CheckClosestPart(torsoTf, 2, hitWorldPos, ref best, ref returnPart);
            CheckClosestPart(hipTf, 2, hitWorldPos, ref best, ref returnPart);
            CheckClosestPart(leftArmTf, 3, hitWorldPos, ref best, ref returnPart);
            CheckClosestPart(rightArmTf, 3, hitWorldPos, ref best, ref returnPart);
            CheckClosestPart(leftLegTf, 4, hitWorldPos, ref best, ref returnPart);
            CheckClosestPart(rightLegTf, 4, hitWorldPos, ref best, ref returnPart);
            return returnPart;
        }

        /// <summary>
        /// Keeps the nearest non-null part; ties keep the earlier part, since only a strictly
        /// smaller distance replaces it.
        /// </summary>
        private static void CheckClosestPart(Transform partTf, int partCode, Vector3 worldPt, ref float bestDist, ref int bestPart)
        {
            if (partTf == null) return;
            float dist = Vector3.Distance(partTf.position, worldPt);
            if (dist < bestDist)
            {
                bestDist = dist;
                bestPart = partCode;
            }
        }

        /// <summary>
        /// Guesses the struck part when no collider information exists: the bone whose rigidbody
        /// velocity changed most since the previous frame's sample wins. The hip is not sampled
        /// here. With no rigidbodies the answer stays 2. Because best starts at -1, any bone with a
        /// rigidbody beats that default even with zero change.
        /// </summary>
        private int DetectImpulsePart()
        {
            float best = -1f;
            int returnPart = 2;

            CheckBoneVelDelta(headTf, ref prevHeadVel, 1, ref best, ref returnPart);
            CheckBoneVelDelta(torsoTf, ref prevTorsoVel, 2, ref best, ref returnPart);
            CheckBoneVelDelta(leftArmTf, ref prevLeftArmVel, 3, ref best, ref returnPart);
            CheckBoneVelDelta(rightArmTf, ref prevRightArmVel, 3, ref best, ref returnPart);
            CheckBoneVelDelta(leftLegTf, ref prevLeftLegVel, 4, ref best, ref returnPart);
            CheckBoneVelDelta(rightLegTf, ref prevRightLegVel, 4, ref best, ref returnPart);
            return returnPart;
        }

        /// <summary>
        /// Compares the squared change in velocity, which ranks bones the same as the plain
        /// magnitude without a square root.
        /// </summary>
        private static void CheckBoneVelDelta(Transform tf, ref Vector3 prevVel, int partCode, ref float maxDelta, ref int bestPart)
        {
            if (tf == null) return;
            var rb = SQOLPhysicsHelper.GetRigidbody(tf);
            if (rb == null) return;

            Vector3 vel = SQOLPhysicsHelper.GetVelocity(rb);
            float delta = (vel - prevVel).sqrMagnitude;
            if (delta > maxDelta)
            {
                maxDelta = delta;
                bestPart = partCode;
            }
        }

        /// <summary>
        /// Stores current velocities for the next frame's comparison. LateUpdate calls it after the
        /// damage check, so DetectImpulsePart still compares against last frame's values.
        /// </summary>
        private void SampleBoneVelocities()
        {
            if (headTf != null) { var rb = SQOLPhysicsHelper.GetRigidbody(headTf); if (rb != null) prevHeadVel = SQOLPhysicsHelper.GetVelocity(rb); }
            if (torsoTf != null) { var rb = SQOLPhysicsHelper.GetRigidbody(torsoTf); if (rb != null) prevTorsoVel = SQOLPhysicsHelper.GetVelocity(rb); }
            if (leftArmTf != null) { var rb = SQOLPhysicsHelper.GetRigidbody(leftArmTf); if (rb != null) prevLeftArmVel = SQOLPhysicsHelper.GetVelocity(rb); }
            if (rightArmTf != null) { var rb = SQOLPhysicsHelper.GetRigidbody(rightArmTf); if (rb != null) prevRightArmVel = SQOLPhysicsHelper.GetVelocity(rb); }
            if (leftLegTf != null) { var rb = SQOLPhysicsHelper.GetRigidbody(leftLegTf); if (rb != null) prevLeftLegVel = SQOLPhysicsHelper.GetVelocity(rb); }
            if (rightLegTf != null) { var rb = SQOLPhysicsHelper.GetRigidbody(rightLegTf); if (rb != null) prevRightLegVel = SQOLPhysicsHelper.GetVelocity(rb); }
        }

        /// <summary>
        /// Health-drop path for hits. It defers to a collider hit already reported this frame, so
        /// the same hit is not counted twice.
        /// </summary>
        public void OnHostDamagedFallback()
        {
            if (Time.frameCount == lastHitFrame) return;
            int code = DetectImpulsePart();
            TriggerOnHitGroups(code);
        }

        /// <summary>
        /// Restarts every hit-triggered group whose part filter is 0 (any part) or equals the given
        /// code. The burst lasts one full timeline, at least 0.05 s, and the timeline restarts from
        /// zero; EvaluateTrigger counts the burst down. Recording the frame first lets the health
        /// fallback skip this frame.
        /// </summary>
        public void TriggerOnHitGroups(int hitPartCode)
        {
            lastHitFrame = Time.frameCount;
            for (int gi = 0; gi < runtimeGroups.Count; gi++)
            {
                RuntimeGroupState st = runtimeGroups[gi];
                if (st == null || st.cfg == null || st.cfg.triggerMode != 8) continue;

                if (st.cfg.hitPartFilter == 0 || st.cfg.hitPartFilter == hitPartCode)
                {
                    float dur = GetTotalTimelineDuration(st.cfg);
                    st.hitBurstRemaining = Mathf.Max(0.05f, dur);
                    st.activeTime = 0f;
                    st.onceCompleted = false;
                }
            }
        }

        /// <summary>
        /// Attack counterpart of TriggerOnHitGroups: every attack-triggered group gets a fresh
        /// burst of one full timeline and restarts from time zero, even if a burst was still
        /// running.
        /// </summary>
        private void OnHostAttackStarted(Unit unit, Vector3 position, Rigidbody targetRigidbody, Vector3 forceDirection, WeaponHandler.ForceWeapon forceWeapon)
        {
            for (int gi = 0; gi < runtimeGroups.Count; gi++)
            {
                RuntimeGroupState st = runtimeGroups[gi];
                if (st != null && st.cfg != null && st.cfg.triggerMode == 5)
                {
                    float totalDur = GetTotalTimelineDuration(st.cfg);
                    st.shotBurstRemaining = Mathf.Max(0.05f, totalDur);
                    st.activeTime = 0f;
                    st.onceCompleted = false;
                }
            }
        }

        private void OnDestroy()
        {
            if (subscribedAttack && hostWeapons != null)
            {
                subscribedAttack = false;
                hostWeapons.AttackStarted -= OnHostAttackStarted;
            }
        }

        /// <summary>
        /// Shows or hides all bound members of a group, doing nothing when already in the requested
        /// state. Items get the game's visibility call, and on show their equip type is reapplied
        /// from their prop data. Exceptions from those calls are swallowed so the renderer pass
        /// still runs. Renderers, including inactive children, are then switched directly. Members
        /// without an item, such as riders, get only the renderer pass.
        /// </summary>
        private void SetPropsVisible(RuntimeGroupState st, bool visible)
        {
            if (st == null || ((st.propsHidden && !visible) || (!st.propsHidden && visible))) return;

            st.propsHidden = !visible;
            for (int i = 0; i < st.resolvedItems.Count; i++)
            {
                CharacterItem item = st.resolvedItems[i];
                if (item != null)
                {
                    try
                    {
                        item.SetVisibility(visible, true);
                        if (visible && item.PropData != null)
                        {
                            item.SetEquipType(item.PropData.m_equip);
                        }
                    }
                    catch (Exception) { }

                    var renderers = item.GetComponentsInChildren<Renderer>(true);
                    for (int r = 0; r < renderers.Length; r++)
                    {
                        if (renderers[r] != null) renderers[r].enabled = visible;
                    }
                }
                else if (i < st.resolvedTfs.Count && st.resolvedTfs[i] != null)
                {
                    var renderers = st.resolvedTfs[i].GetComponentsInChildren<Renderer>(true);
                    for (int r = 0; r < renderers.Length; r++)
                    {
                        if (renderers[r] != null) renderers[r].enabled = visible;
                    }
                }
            }
        }

        /// <summary>
        /// Returns every group to its rest state. It clears the aim, shows the parts, and releases
        /// rider controllers from external poses. Mounted hand weapons go back to the active weapon
        /// settings' position and rotation, and other members go back to their stored base
        /// transform. Keyframe poses are not applied here.
        /// </summary>
        public void ResetAllGroupsToFrame1()
        {
            for (int gi = 0; gi < runtimeGroups.Count; gi++)
            {
                RuntimeGroupState st = runtimeGroups[gi];
                if (st == null || st.cfg == null) continue;

                st.currentAimQuat = Quaternion.identity;
                SetPropsVisible(st, true);
                for (int i = 0; i < st.cfg.members.Count; i++)
                {
                    PropAnimMember m = st.cfg.members[i];
                    CharacterItem ci = i < st.resolvedItems.Count ? st.resolvedItems[i] : null;
                    Transform tf = i < st.resolvedTfs.Count ? st.resolvedTfs[i] : null;

                    if (m != null && m.riderIndex >= 0 && tf != null)
                    {
                        tf.GetComponent<SQOLRiderPreviewAnchor>()?.ClearExternalAnimPose();
                        tf.GetComponent<SQOLMountedRiderController>()?.ClearExternalAnimPose();
                        tf.GetComponent<SQOLWeldedAttachmentController>()?.ClearExternalAnimPose();
                    }
                    else if (m != null && (m.weaponHand == 1 || m.weaponHand == 2))
                    {
                        var targetConfig = m.weaponHand == 1 ? SQOLUnitModeManager.activeRightWeapon : SQOLUnitModeManager.activeLeftWeapon;
                        if (tf != null && targetConfig != null && targetConfig.mountedMode)
                        {
                            tf.localPosition = new Vector3(targetConfig.posX, targetConfig.posY, targetConfig.posZ);
                            tf.localEulerAngles = new Vector3(targetConfig.rotX, targetConfig.rotY, targetConfig.rotZ);
                        }
                    }
                    else if (ci != null)
                        Main.ApplyTransformToSpawnedProp(ci, m.baseScale, m.basePos, m.baseRot);
                    else if (tf != null)
                    {
                        tf.localScale = m.baseScale; tf.localPosition = m.basePos; tf.localEulerAngles = m.baseRot;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by all players: the living units of each team, rescanned at most once every 0.22
        /// s of game time by whichever player asks first.
        /// </summary>
        private static float nextGlobalUnitScanTime = 0f;
        private static readonly List<Unit> cachedRedUnits = new List<Unit>(128);
        private static readonly List<Unit> cachedBlueUnits = new List<Unit>(128);

        /// <summary>
        /// A scan of all units is skipped until the interval has passed, so many aim groups in one
        /// frame cause a single scan. Dead units and units on neither team are left out.
        /// </summary>
        private static void RefreshGlobalTeamUnitCache()
        {
            if (Time.time < nextGlobalUnitScanTime) return;
            nextGlobalUnitScanTime = Time.time + 0.22f;

            cachedRedUnits.Clear();
            cachedBlueUnits.Clear();

            var allUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
            for (int i = 0; i < allUnits.Length; i++)
            {
                Unit u = allUnits[i];
                if (u == null || u.data == null) continue;
                if (SQOLPhysicsHelper.IsDataHandlerDead(u.data)) continue;

                if (u.Team == Landfall.TABS.Team.Red) cachedRedUnits.Add(u);
                else if (u.Team == Landfall.TABS.Team.Blue) cachedBlueUnits.Add(u);
            }
        }

        /// <summary>
        /// Finds where an aim group should point. In priority order: the host's target rig, the
        /// torso (or root) of a living target unit, then the nearest living opponent's torso from
        /// the shared cache. A host without a DataHandler is treated as red and searches blue.
        /// Returns false only when no candidate exists; distances are compared squared.
        /// </summary>
        private bool TryGetCurrentTargetWorldPos(out Vector3 targetWorldPos)
        {
            targetWorldPos = Vector3.zero;

            if (hostData != null)
            {
                if (hostData.targetMainRig != null)
                {
                    targetWorldPos = hostData.targetMainRig.position;
                    return true;
                }
                if (hostData.targetData != null && !SQOLPhysicsHelper.IsDataHandlerDead(hostData.targetData))
                {
                    if (hostData.targetData.torso != null)
                    {
                        targetWorldPos = hostData.targetData.torso.position;
                        return true;
                    }
                    targetWorldPos = hostData.targetData.transform.position;
                    return true;
                }
            }

            RefreshGlobalTeamUnitCache();

            Landfall.TABS.Team ownTeam = hostData != null ? hostData.team : Landfall.TABS.Team.Red;
            List<Unit> opponentUnits = ownTeam == Landfall.TABS.Team.Red ? cachedBlueUnits : cachedRedUnits;

            Vector3 selfPos = torsoTf != null ? torsoTf.position : transform.position;
            float minSqrDist = float.MaxValue;
            bool foundValidTarget = false;

            for (int i = 0; i < opponentUnits.Count; i++)
            {
                Unit u = opponentUnits[i];
                // Units can die between cache scans, so death is checked again here.
                if (u == null || u.data == null || SQOLPhysicsHelper.IsDataHandlerDead(u.data)) continue;

                Transform upperTf = u.data.torso != null ? u.data.torso : u.transform;
                float dist = (upperTf.position - selfPos).sqrMagnitude;
                if (dist < minSqrDist)
                {
                    minSqrDist = dist;
                    targetWorldPos = upperTf.position;
                    foundValidTarget = true;
                }
            }

            return foundValidTarget;
        }

        /// <summary>
        /// Turns a group toward the current target, or sweeps it in the editor, then smooths the
        /// turn and writes each member's pose. Chained groups start from what earlier groups wrote
        /// this frame. When triggered is false the desired aim is identity, so the group turns back
        /// to rest at its normal turn speed.
        /// </summary>
        private void UpdateAimTargetGroup(RuntimeGroupState st, bool triggered)
        {
            PropAnimGroup cfg = st.cfg;
            Transform anchor = GetGroupAnchorFrame(st);
            if (anchor == null) return;

            bool isChainedPart = cfg.isAdditive || cfg.parentGroupIndex >= 0;
            bool pivotBaseValid = false;
            Quaternion parentBaseRotQ = Quaternion.identity;
            Vector3 parentBaseLocalPos = Vector3.zero;
            Vector3 parentBaseRootPos = Vector3.zero;

            // For a chained group, the first member already moved this frame supplies the rotation
            // earlier groups added: its current anchor-space rotation times the inverse of its
            // cached base. Its current position is also taken, so the pivot and pitch axis can be
            // carried along.
            if (isChainedPart)
            {
                for (int i = 0; i < cfg.members.Count; i++)
                {
                    Transform tf = i < st.resolvedTfs.Count ? st.resolvedTfs[i] : null;
                    if (tf != null && modifiedThisFrame.Contains(tf) && i < st.rootBaseRotations.Count)
                    {
                        pivotBaseValid = true;
                        Quaternion localRot = Quaternion.Inverse(anchor.rotation) * tf.rotation;
                        parentBaseRotQ = localRot * Quaternion.Inverse(st.rootBaseRotations[i]);
                        parentBaseLocalPos = anchor.InverseTransformPoint(tf.position);
                        parentBaseRootPos = st.rootBasePositions[i];
                        break;
                    }
                }
            }

            Vector3 pivotRootPos = st.pivotRootPos;
            // A custom pivot moves rigidly with that member: its offset from the member's base
            // position is rotated and added to the member's current position. Otherwise the pivot
            // is the bounds centre, using current positions for moved members and cached ones for
            // the rest.
            if (cfg.useGroupPivot && pivotBaseValid)
            {
                if (cfg.hasCustomPivot)
                {
                    pivotRootPos = parentBaseLocalPos + parentBaseRotQ * (st.pivotRootPos - parentBaseRootPos);
                }
                else
                {
                    bool computed = false;
                    Vector3 minPt = Vector3.zero, maxPt = Vector3.zero;
                    for (int i = 0; i < cfg.members.Count; i++)
                    {
                        Transform tf = i < st.resolvedTfs.Count ? st.resolvedTfs[i] : null;
                        if (tf == null) continue;
                        Vector3 pt = modifiedThisFrame.Contains(tf) ? anchor.InverseTransformPoint(tf.position) : st.rootBasePositions[i];
                        if (!computed) { minPt = pt; maxPt = pt; computed = true; }
                        else { minPt = Vector3.Min(minPt, pt); maxPt = Vector3.Max(maxPt, pt); }
                    }
                    if (computed) pivotRootPos = (minPt + maxPt) * 0.5f;
                }
            }

            // Pitch axis: the anchor's right vector, turned by any parent rotation and flattened
            // to horizontal. If flattening leaves almost nothing, plain right is used.
            Vector3 pitchAxis = pivotBaseValid ? parentBaseRotQ * Vector3.right : Vector3.right;
            pitchAxis.y = 0f;
            if (pitchAxis.sqrMagnitude < 0.0001f) pitchAxis = Vector3.right;
            else pitchAxis.Normalize();

            Quaternion targetAimQuat = Quaternion.identity;
            // Limits: yaw from 1 to 180 degrees off forward, and up and down pitch from 0 to 90
            // degrees each.
            float maxAngle = Mathf.Clamp(cfg.aimMaxAngle, 1f, 180f);
            float maxUp = Mathf.Clamp(cfg.aimMaxUpAngle, 0f, 90f);
            float maxDown = Mathf.Clamp(cfg.aimMaxDownAngle, 0f, 90f);

            // The editor preview sweeps on a sine with period 2π/2.2, about 2.86 s. Mode 2 pitches
            // between maxUp upward and maxDown downward. Other modes yaw by up to 45 degrees, or
            // maxAngle if that is smaller.
            if (isEditor)
            {
                float pingPong = Mathf.Sin(Time.time * 2.2f);
                if (cfg.aimAxisMode == 2)
                {
                    float pitch = (pingPong >= 0f) ? (-pingPong * maxUp) : (-pingPong * maxDown);
                    targetAimQuat = Quaternion.AngleAxis(pitch, pitchAxis);
                }
                else
                {
                    float editorPingYaw = pingPong * Mathf.Min(45f, maxAngle);
                    targetAimQuat = Quaternion.AngleAxis(editorPingYaw, Vector3.up);
                }
            }
            else if (triggered)
            {
                Vector3 targetWorldPos;
                if (TryGetCurrentTargetWorldPos(out targetWorldPos))
                {
                    // The target is brought into anchor space and measured from the pivot, so the
                    // aim is relative to the body bone rather than the world.
                    Vector3 targetLocalPos = anchor.InverseTransformPoint(targetWorldPos);
                    Vector3 vToTarget = (targetLocalPos - pivotRootPos);
                    if (vToTarget.sqrMagnitude > 0.0001f)
                    {
                        // Mode 1 is yaw only: the flattened direction is limited to maxAngle from
                        // forward. Example: a target at 120 degrees with maxAngle 60 gives a
                        // 60-degree turn toward it.
                        if (cfg.aimAxisMode == 1)
                        {
                            Vector3 horizVec = new Vector3(vToTarget.x, 0f, vToTarget.z);
                            if (horizVec.sqrMagnitude > 0.0001f)
                            {
                                horizVec.Normalize();
                                float ang = Vector3.Angle(Vector3.forward, horizVec);
                                if (ang > maxAngle && ang > 0.001f)
                                {
                                    horizVec = Vector3.RotateTowards(Vector3.forward, horizVec, maxAngle * Mathf.Deg2Rad, 0f).normalized;
                                }
                                targetAimQuat = Quaternion.FromToRotation(Vector3.forward, horizVec);
                            }
                        }
                        else if (cfg.aimAxisMode == 2)
                        {
                            // Mode 2 is pitch only, about the pitch axis. The angle is negated, so
                            // targets above give negative angles, clamped to -maxUp..maxDown.
                            // Example: a target 1 up and 1 away gives -45, clamped to -30 when
                            // maxUp is 30.
                            float horizDist = Mathf.Sqrt(vToTarget.x * vToTarget.x + vToTarget.z * vToTarget.z);
                            float pitchAngleRaw = -Mathf.Atan2(vToTarget.y, Mathf.Max(0.001f, horizDist)) * Mathf.Rad2Deg;
                            float pitchAngle = Mathf.Clamp(pitchAngleRaw, -maxUp, maxDown);
                            targetAimQuat = Quaternion.AngleAxis(pitchAngle, pitchAxis);
                        }
                        else
                        {
                            // Other modes combine both. Yaw is limited as in mode 1, and a target
                            // straight overhead falls back to forward. Pitch is clamped to
                            // -maxDown..maxUp, and the two are joined into one direction for
                            // LookRotation with world up.
                            Vector3 horizVec = new Vector3(vToTarget.x, 0f, vToTarget.z);
                            float horizDistCalc = horizVec.magnitude;

                            if (horizDistCalc > 0.0001f)
                            {
                                horizVec /= horizDistCalc;
                                float yawAngle = Vector3.Angle(Vector3.forward, horizVec);
                                if (yawAngle > maxAngle && yawAngle > 0.001f)
                                {
                                    horizVec = Vector3.RotateTowards(Vector3.forward, horizVec, maxAngle * Mathf.Deg2Rad, 0f).normalized;
                                }
                            }
                            else
                            {
                                horizVec = Vector3.forward;
                            }

                            float actualPitchDeg = Mathf.Atan2(vToTarget.y, Mathf.Max(0.001f, horizDistCalc)) * Mathf.Rad2Deg;
                            float clampedPitchDeg = Mathf.Clamp(actualPitchDeg, -maxDown, maxUp);
                            float clampedPitchRad = clampedPitchDeg * Mathf.Deg2Rad;

                            Vector3 shooterDir = horizVec * Mathf.Cos(clampedPitchRad) + Vector3.up * Mathf.Sin(clampedPitchRad);
                            if (shooterDir.sqrMagnitude > 0.0001f)
                            {
                                targetAimQuat = Quaternion.LookRotation(shooterDir.normalized, Vector3.up);
                            }
                        }
                    }
                }
            }

            // Turn speed is in degrees per second, with a floor of 5, or 360 in the editor.
            // RotateTowards never overshoots the desired aim.
            float turnSpeed = isEditor ? 360f : Mathf.Max(5f, cfg.aimTurnSpeed);
            st.currentAimQuat = Quaternion.RotateTowards(st.currentAimQuat, targetAimQuat, turnSpeed * Time.deltaTime);

            for (int i = 0; i < cfg.members.Count; i++)
            {
                PropAnimMember m = cfg.members[i];
                CharacterItem ci = i < st.resolvedItems.Count ? st.resolvedItems[i] : null;
                Transform tf = i < st.resolvedTfs.Count ? st.resolvedTfs[i] : null;
                if (tf == null) continue;

                // A member moved earlier this frame by another group keeps that pose as its base;
                // the others use the cached base from setup.
                bool isChained = isChainedPart && modifiedThisFrame.Contains(tf);
                Vector3 mBaseScale = isChained ? tf.localScale : m.baseScale;

                Vector3 baseLocalPos = isChained ? anchor.InverseTransformPoint(tf.position) : (i < st.rootBasePositions.Count ? st.rootBasePositions[i] : anchor.InverseTransformPoint(tf.position));
                Quaternion baseLocalRot = isChained ? Quaternion.Inverse(anchor.rotation) * tf.rotation : (i < st.rootBaseRotations.Count ? st.rootBaseRotations[i] : Quaternion.Inverse(anchor.rotation) * tf.rotation);

                // Conjugating by customPivotLocalRot expresses the aim in the pivot's own axes
                // rather than the anchor's.
                Quaternion pivotLocalRot = Quaternion.Euler(cfg.customPivotLocalRot);
                Quaternion rotWorld = pivotLocalRot * st.currentAimQuat * Quaternion.Inverse(pivotLocalRot);

                // With a group pivot each member orbits it; without one each member only rotates
                // in place.
                Vector3 transformedLocalPos = cfg.useGroupPivot ? (pivotRootPos + rotWorld * (baseLocalPos - pivotRootPos)) : baseLocalPos;
                Quaternion aimApplyRot = rotWorld * baseLocalRot;

                Vector3 finalWorldPos = anchor.TransformPoint(transformedLocalPos);
                Quaternion finalWorldRot = anchor.rotation * aimApplyRot;

                // The world result is converted into the member's parent space, because props are
                // set through local values.
                Vector3 finalLocalPos = tf.parent != null ? tf.parent.InverseTransformPoint(finalWorldPos) : finalWorldPos;
                Vector3 finalLocalEuler = (tf.parent != null ? Quaternion.Inverse(tf.parent.rotation) * finalWorldRot : finalWorldRot).eulerAngles;

                // Riders get the world pose through their controller, items go through the game's
                // prop transform call with the base scale, and plain transforms are set directly.
                if (m != null && m.riderIndex >= 0)
                {
                    ApplyWorldPoseToRiderTransform(tf, finalWorldPos, finalWorldRot);
                }
                else if (ci != null) Main.ApplyTransformToSpawnedProp(ci, mBaseScale, finalLocalPos, finalLocalEuler);
                else { tf.localScale = mBaseScale; tf.localPosition = finalLocalPos; tf.localEulerAngles = finalLocalEuler; }

                modifiedThisFrame.Add(tf);
            }
        }

        private float GetSignedForwardSpeed()
        {
            if (hostData == null) return 0f;

            Vector3 vel = Vector3.zero;
            if (hostData.mainRig != null)
                vel = hostData.mainRig.velocity;
            vel.y = 0f;

            if (vel.sqrMagnitude < 0.04f)
            {
                if (hostData.input != null && hostData.input.inputDirection.sqrMagnitude > 0.05f)
                    return hostData.input.inputDirection.z;
                return 0f;
            }

            Transform fwd = hostData.characterForwardObject != null
                ? hostData.characterForwardObject
                : (hostData.mainRig != null ? hostData.mainRig.transform : null);
            if (fwd == null) return vel.magnitude;

            return Vector3.Dot(vel, fwd.forward);
        }

        /// <summary>
        /// Decides whether a group should animate this frame. directionSign is always 1 in this
        /// method. In the editor everything is triggered; otherwise a dead host stops groups
        /// flagged stopOnDeath. Unknown modes count as triggered.
        /// </summary>
        private bool EvaluateTrigger(RuntimeGroupState st, out float directionSign)
        {
            directionSign = 1f;
            PropAnimGroup cfg = st.cfg;
            if (cfg == null) return false;
            if (isEditor) return true;
            if (cfg.stopOnDeath && hostData != null && SQOLPhysicsHelper.IsDataHandlerDead(hostData))
                return false;

            switch (cfg.triggerMode)
            {
                // Mode 0 always runs; mode 1 needs a battle or a unit test run.
                case 0: return true;
                case 1: return SQOLGameStateHelper.IsBattleState() || UnitEditorManager.isTestingUnit;
                // Modes 2 and 3 use different thresholds on the smoothed speed, 0.35 and 0.25.
                // Between those values neither holds, so a unit near the limit does not flicker
                // between the two kinds of group.
                case 2:
                    return smoothedHorizSpeed > 0.35f;
                case 3:
                    return smoothedHorizSpeed <= 0.25f;
                case 4:
                    return hostData != null && hostData.inRange;
                // Modes 5 and 8 run while a burst started by an attack or a hit lasts; the
                // countdown happens here, once per frame per group.
                case 5:
                    if (st.shotBurstRemaining > 0f)
                    {
                        st.shotBurstRemaining -= Time.deltaTime;
                        return true;
                    }
                    return false;
                // Modes 6 and 7 compare the rig's vertical velocity with -0.35 and +0.35, and only
                // run during a battle or a test run.
                case 6:
                    if (!SQOLGameStateHelper.IsBattleState() && !UnitEditorManager.isTestingUnit) return false;
                    if (hostData == null || hostData.mainRig == null) return false;
                    return hostData.mainRig.velocity.y < -0.35f;
                case 7:
                    if (!SQOLGameStateHelper.IsBattleState() && !UnitEditorManager.isTestingUnit) return false;
                    if (hostData == null || hostData.mainRig == null) return false;
                    return hostData.mainRig.velocity.y > 0.35f;
                case 8:
                    if (st.hitBurstRemaining > 0f)
                    {
                        st.hitBurstRemaining -= Time.deltaTime;
                        return true;
                    }
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Maps segment progress to eased progress. A strength of 0 or below means 1, and the
        /// result is clamped to 0.5..3. Mode 1 applies smoothstep once, twice from strength 1.6 and
        /// three times from 2.5. Mode 2 is t^(1+str), a slow start; mode 3 mirrors it, a fast
        /// start; anything else is linear. At t 0.5 and strength 1, mode 2 gives 0.25 and mode 3
        /// gives 0.75.
        /// </summary>
        private float EvaluateCurve(int curveMode, float strength, float t)
        {
            t = Mathf.Clamp01(t);
            float str = Mathf.Clamp(strength <= 0f ? 1f : strength, 0.5f, 3f);

            if (curveMode == 1)
            {
                float baseSS = Mathf.SmoothStep(0f, 1f, t);
                if (str >= 1.6f) baseSS = Mathf.SmoothStep(0f, 1f, baseSS);
                if (str >= 2.5f) baseSS = Mathf.SmoothStep(0f, 1f, baseSS);
                return baseSS;
            }
            if (curveMode == 2) return Mathf.Pow(t, 1f + str);
            if (curveMode == 3) return 1f - Mathf.Pow(1f - t, 1f + str);
            return t;
        }

        /// <summary>
        /// Length of one pass in seconds. Spin groups and groups with fewer than two keyframes use
        /// cycleDuration. A keyframe's duration is the time to reach it from the previous one, so a
        /// closed loop (repeat mode 0) also counts the way back to frame 0. Durations 0.2, 0.5 and
        /// 1.0 give 1.7 s looped and 1.5 s otherwise. Every segment and the total are at least 0.05
        /// s.
        /// </summary>
        private float GetTotalTimelineDuration(PropAnimGroup cfg)
        {
            if (cfg.isSpinMode || cfg.keyframes == null || cfg.keyframes.Count <= 1)
                return Mathf.Max(0.05f, cfg.cycleDuration);

            float sum = 0f;
            int loopable = (cfg.repeatMode == 0) ? cfg.keyframes.Count : cfg.keyframes.Count - 1;
            for (int i = 0; i < loopable; i++)
            {
                int nextIdx = (i + 1) % cfg.keyframes.Count;
                sum += Mathf.Max(0.05f, cfg.keyframes[nextIdx].duration);
            }
            return Mathf.Max(0.05f, sum);
        }

        /// <summary>
        /// Runs after the regular per-frame updates, so poses written here override ones set
        /// earlier in the frame. The order matters: clear the chained-write set, detect damage,
        /// sample bone velocities, update movement speed, then update groups in list order.
        /// </summary>
        private void LateUpdate()
        {
            modifiedThisFrame.Clear();

            if (!isEditor && hostData != null)
            {
                // A health drop of more than 0.1 since last frame counts as a hit. This applies
                // only while the last recorded health was positive, and only if no collider hit
                // already fired this frame.
                if (lastTrackedHealth > 0f && hostData.health < lastTrackedHealth - 0.1f)
                {
                    if (Time.frameCount != lastHitFrame)
                    {
                        OnHostDamagedFallback();
                    }
                }
                lastTrackedHealth = hostData.health;

                SampleBoneVelocities();

                // Speed is measured at the torso, falling back to the rig and then this object.
                Transform motionTf = torsoTf != null ? torsoTf : (hostData.mainRig != null ? hostData.mainRig.transform : transform);
                Vector3 currPos = motionTf.position;

                // The first sample only seeds the position, so the first frame never reports a
                // jump from the origin.
                if (!hasHorizSamplePos)
                {
                    hasHorizSamplePos = true;
                    prevHorizSamplePos = currPos;
                    smoothedHorizSpeed = 0f;
                }
                else
                {
                    float dt = Mathf.Max(0.0001f, Time.deltaTime);
                    Vector3 between = currPos - prevHorizSamplePos;
                    between.y = 0f;
                    // Speed is the smaller of the sampled distance per second and the rig's
                    // horizontal velocity, so only movement both agree on raises it. The smoothing
                    // weight is 12 × dt, about 0.2 per frame at 60 fps.
                    float pathSpeed = between.magnitude / dt;

                    if (hostData.mainRig != null)
                    {
                        Vector3 v = hostData.mainRig.velocity;
                        v.y = 0f;
                        pathSpeed = Mathf.Min(pathSpeed, v.magnitude);
                    }

                    smoothedHorizSpeed = Mathf.Lerp(smoothedHorizSpeed, pathSpeed, Mathf.Clamp01(dt * 12f));

                    prevHorizSamplePos = currPos;
                }
            }

            for (int gi = 0; gi < runtimeGroups.Count; gi++)
            {
                RuntimeGroupState st = runtimeGroups[gi];
                if (st == null || st.cfg == null) continue;
                UpdateSingleGroup(st);
            }
        }

        /// <summary>
        /// Handles the falling edge of a trigger. The start delay is reset so it applies again on
        /// the next trigger. End action 1 rewinds all timing and aim and snaps to keyframe 0, or to
        /// the identity pose for spin and aim groups. End action 2 hides the parts, and any other
        /// value leaves the last pose in place.
        /// </summary>
        private void HandleOnTriggerEnded(RuntimeGroupState st)
        {
            PropAnimGroup cfg = st.cfg;
            st.wasTriggered = false;
            st.delayElapsed = 0f;

            if (cfg.onEndAction == 1)
            {
                st.activeTime = 0f;
                st.rampProgress = 0f;
                st.onceCompleted = false;
                st.currentAimQuat = Quaternion.identity;
                if (!cfg.isSpinMode && !cfg.isAimTarget && cfg.keyframes != null && cfg.keyframes.Count > 0)
                {
                    ApplyGroupKeyframeDirect(st, 0);
                }
                else
                {
                    ApplyGroupTransformPose(st, Vector3.zero, Vector3.zero, Vector3.one, null, null, 0f);
                }
            }
            else if (cfg.onEndAction == 2)
            {
                SetPropsVisible(st, false);
            }
        }

        /// <summary>
        /// Per-frame driver for one group: evaluate the trigger, handle edges, then advance time
        /// and write a pose according to the group's kind and repeat mode. Aim groups are handled
        /// first and return early.
        /// </summary>
        private void UpdateSingleGroup(RuntimeGroupState st)
        {
            PropAnimGroup cfg = st.cfg;

            float directionSign = 1f;
            bool considerTriggered = EvaluateTrigger(st, out directionSign);

            if (cfg.isAimTarget)
            {
                if (!considerTriggered)
                {
                    if (st.wasTriggered)
                    {
                        HandleOnTriggerEnded(st);
                    }
                    // A hidden aim group stays hidden and untouched until it is triggered again;
                    // otherwise it keeps easing back to rest.
                    if (cfg.onEndAction == 2 && st.propsHidden) return;
                    UpdateAimTargetGroup(st, false);
                }
                else
                {
                    if (!st.wasTriggered)
                    {
                        st.wasTriggered = true;
                        if (st.propsHidden) SetPropsVisible(st, true);
                    }

                    // In battle the aim waits out the start delay by easing toward rest; the
                    // editor skips the delay.
                    if (!isEditor && st.delayElapsed < cfg.startDelay)
                    {
                        st.delayElapsed += Time.deltaTime;
                        UpdateAimTargetGroup(st, false);
                    }
                    else
                    {
                        UpdateAimTargetGroup(st, true);
                    }
                }
                return;
            }

            if (!considerTriggered)
            {
                if (st.wasTriggered)
                {
                    HandleOnTriggerEnded(st);
                }

                // Ramp mode with no end action plays backward while untriggered, at the same rate
                // it plays forward, until it reaches the first keyframe.
                if (cfg.repeatMode == 3 && !cfg.isSpinMode && cfg.keyframes != null && cfg.keyframes.Count > 1 && cfg.onEndAction == 0)
                {
                    float totalDur = GetTotalTimelineDuration(cfg);
                    st.rampProgress = Mathf.Clamp01(st.rampProgress - Time.deltaTime / totalDur);
                    EvaluateNormalizedTimeline(st, st.rampProgress, false);
                }
            }
            else
            {
                // On the rising edge, parts hidden by an earlier end action are shown again.
                if (!st.wasTriggered)
                {
                    st.wasTriggered = true;
                    if (st.propsHidden)
                    {
                        SetPropsVisible(st, true);
                    }
                }

                // Spin groups turn by spinEulerPerCycle for every cycleDuration of active time.
                // With cycleDuration 2 and spin (0,360,0), 3 s gives 1.5 cycles, a 540-degree
                // turn. Play-once (repeat mode 2) stops at one cycle and runs its end action a
                // single time. activeTime is kept when the trigger ends unless end action 1
                // rewinds it, so spinning resumes where it stopped.
                if (cfg.isSpinMode)
                {
                    if (st.delayElapsed < cfg.startDelay)
                    {
                        st.delayElapsed += Time.deltaTime;
                        return;
                    }

                    st.activeTime += Time.deltaTime * directionSign;
                    float cycleDur = Mathf.Max(0.05f, cfg.cycleDuration);
                    float rawNorm = st.activeTime / cycleDur;

                    float virtT = (cfg.repeatMode == 2) ? Mathf.Clamp01(rawNorm) : rawNorm;
                    Vector3 spinRotDelta = cfg.spinEulerPerCycle * virtT;

                    ApplyGroupTransformPose(st, Vector3.zero, spinRotDelta, Vector3.one, null, null, 0f);

                    if (cfg.repeatMode == 2 && rawNorm >= 1f && !st.onceCompleted)
                    {
                        st.onceCompleted = true;
                        if (cfg.onEndAction == 2) SetPropsVisible(st, false);
                        else if (cfg.onEndAction == 1) ApplyGroupTransformPose(st, Vector3.zero, Vector3.zero, Vector3.one, null, null, 0f);
                    }
                }
                else
                {
                    if (cfg.keyframes == null || cfg.keyframes.Count == 0) return;
                    // A single keyframe is a static pose applied every frame, with no delay or
                    // timing.
                    if (cfg.keyframes.Count == 1)
                    {
                        ApplyGroupKeyframeDirect(st, 0);
                        return;
                    }

                    // After the delay, ramp mode advances progress at 1 / total duration per
                    // second. So 1.7 s of keyframes reaches the end in 1.7 s, and progress then
                    // holds at 1.
                    if (cfg.repeatMode == 3)
                    {
                        float totalDur = GetTotalTimelineDuration(cfg);
                        if (st.delayElapsed < cfg.startDelay)
                        {
                            st.delayElapsed += Time.deltaTime;
                        }
                        else
                        {
                            st.rampProgress = Mathf.Clamp01(st.rampProgress + Time.deltaTime / totalDur);
                        }
                        EvaluateNormalizedTimeline(st, st.rampProgress, false);
                        return;
                    }

                    if (st.delayElapsed < cfg.startDelay)
                    {
                        st.delayElapsed += Time.deltaTime;
                        return;
                    }

                    st.activeTime += Time.deltaTime * directionSign;
                    float totalCycleDuration = GetTotalTimelineDuration(cfg);

                    float normT = st.activeTime / totalCycleDuration;
                    float virtualT = 0f;
                    bool closedLoop = false;

                    // Repeat mode 0 wraps time and closes the loop back to frame 0. Mode 1
                    // bounces, so normalised time 1.3 plays as 0.7. Any other mode clamps at the
                    // end.
                    if (cfg.repeatMode == 0)
                    {
                        virtualT = Mathf.Repeat(normT, 1f);
                        closedLoop = true;
                    }
                    else if (cfg.repeatMode == 1)
                    {
                        virtualT = Mathf.PingPong(Mathf.Abs(normT), 1f);
                    }
                    else
                    {
                        virtualT = Mathf.Clamp01(normT);
                    }

                    EvaluateNormalizedTimeline(st, virtualT, closedLoop);

                    // Play-once completion is flagged so its end action runs only once per
                    // playthrough; a new attack or hit burst clears the flag.
                    if (cfg.repeatMode == 2 && normT >= 1f && !st.onceCompleted)
                    {
                        st.onceCompleted = true;
                        if (cfg.onEndAction == 2) SetPropsVisible(st, false);
                        else if (cfg.onEndAction == 1) ApplyGroupKeyframeDirect(st, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the keyframe segment holding the given point in the pass and applies an eased
        /// blend of its two keyframes. Example, open with durations 0.2, 0.5 and 1.0: 0.6 of 1.5 s
        /// is 0.9 s. That is past the first 0.5 s segment, so the second segment is used at 0.4 of
        /// its length. The last segment also takes any leftover time.
        /// </summary>
        private void EvaluateNormalizedTimeline(RuntimeGroupState st, float normT, bool closedLoop)
        {
            PropAnimGroup cfg = st.cfg;
            int count = cfg.keyframes.Count;
            int segmentsCount = closedLoop ? count : (count - 1);

            float totalDur = GetTotalTimelineDuration(cfg);
            float elapsedSecs = Mathf.Clamp01(normT) * totalDur;

            float runningSum = 0f;
            for (int i = 0; i < segmentsCount; i++)
            {
                int aIdx = i;
                int bIdx = (i + 1) % count;

                float segDur = Mathf.Max(0.05f, cfg.keyframes[bIdx].duration);

                if (elapsedSecs <= runningSum + segDur || i == segmentsCount - 1)
                {
                    float segU = Mathf.Clamp01((elapsedSecs - runningSum) / segDur);
                    float u = EvaluateCurve(cfg.curveMode, cfg.curveStrength, segU);
                    ApplyGroupTransformPose(st, Vector3.zero, Vector3.zero, Vector3.one, cfg.keyframes[aIdx], cfg.keyframes[bIdx], u);
                    return;
                }
                runningSum += segDur;
            }
        }

        /// <summary>
        /// Using the same keyframe for both ends with u at 0 applies that keyframe's pose exactly.
        /// </summary>
        private void ApplyGroupKeyframeDirect(RuntimeGroupState st, int frameIdx)
        {
            PropAnimKeyframe keyframe = st.cfg.keyframes[frameIdx];
            ApplyGroupTransformPose(st, Vector3.zero, Vector3.zero, Vector3.one, keyframe, keyframe, 0f);
        }

        /// <summary>
        /// Writes one pose per member, from either fixed deltas or a blend of two keyframes. Each
        /// pose is base plus offset: a position delta, a rotation delta in degrees and a scale
        /// multiplier. In battle the work is done in anchor space from the cached base; in the
        /// editor it uses the member's local values. Additive groups start from poses already
        /// written this frame.
        /// </summary>
        private void ApplyGroupTransformPose(RuntimeGroupState st, Vector3 overridePosDelta, Vector3 overrideRotDelta, Vector3 overrideScaleMult, PropAnimKeyframe kfA, PropAnimKeyframe kfB, float u)
        {
            PropAnimGroup cfg = st.cfg;
            Vector3 groupPivotToUse = st.pivotLocalPos;

            if (cfg.isAdditive && cfg.useGroupPivot)
            {
                int validBones = 0;
                Vector3 sumDynamicLocalPos = Vector3.zero;

                for (int mi = 0; mi < cfg.members.Count; mi++)
                {
                    Transform memTf = mi < st.resolvedTfs.Count ? st.resolvedTfs[mi] : null;
                    if (memTf == null) continue;
                    Vector3 currentLocalPos = modifiedThisFrame.Contains(memTf) ? memTf.localPosition : cfg.members[mi].basePos;
                    sumDynamicLocalPos += currentLocalPos;
                    validBones++;
                }

                if (validBones > 0)
                    groupPivotToUse = sumDynamicLocalPos / validBones;
            }

            for (int mi = 0; mi < cfg.members.Count; mi++)
            {
                PropAnimMember m = cfg.members[mi];
                CharacterItem ci = mi < st.resolvedItems.Count ? st.resolvedItems[mi] : null;
                Transform tf = mi < st.resolvedTfs.Count ? st.resolvedTfs[mi] : null;
                if (tf == null) continue;

                Vector3 finalPosDelta = overridePosDelta;
                Vector3 finalRotDelta = overrideRotDelta;
                Vector3 finalScaleMult = overrideScaleMult;

                // Missing per-member poses fall back to a freshly constructed pose object.
                if (kfA != null && kfB != null)
                {
                    var poseA = (kfA.poses != null && mi < kfA.poses.Count && kfA.poses[mi] != null) ? kfA.poses[mi] : new PropKeyframePose();
                    var poseB = (kfB.poses != null && mi < kfB.poses.Count && kfB.poses[mi] != null) ? kfB.poses[mi] : new PropKeyframePose();
                    finalPosDelta = Vector3.LerpUnclamped(poseA.posDelta, poseB.posDelta, u);
                    finalRotDelta = Vector3.LerpUnclamped(poseA.rotDelta, poseB.rotDelta, u);
                    finalScaleMult = Vector3.LerpUnclamped(poseA.scaleMult, poseB.scaleMult, u);
                }

                // Only additive groups chain: a member already moved this frame keeps its current
                // local transform as its base.
                bool isChained = cfg.isAdditive && modifiedThisFrame.Contains(tf);
                Vector3 mBaseScale = isChained ? tf.localScale : m.baseScale;
                Vector3 mBasePos = isChained ? tf.localPosition : m.basePos;
                Quaternion mBaseRot = isChained ? tf.localRotation : Quaternion.Euler(m.baseRot);

                Vector3 finalScale = Vector3.Scale(mBaseScale, finalScaleMult);

                bool isChainedPart = cfg.isAdditive || cfg.parentGroupIndex >= 0;
                Transform anchor = GetGroupAnchorFrame(st);

                Vector3 finalLocalPos;
                Vector3 finalLocalEuler;

                // Battle path: start from the cached anchor-space pose, or the current pose when
                // chained. The position delta is added along anchor axes, and the rotation delta
                // is applied in the member's own axes.
                if (!isEditor && anchor != null && mi < st.rootBasePositions.Count && mi < st.rootBaseRotations.Count)
                {
                    Vector3 boneLocalToAnchor = isChained ? anchor.InverseTransformPoint(tf.position) : st.rootBasePositions[mi];
                    Quaternion boneLocalRotToAnchor = isChained ? (Quaternion.Inverse(anchor.rotation) * tf.rotation) : st.rootBaseRotations[mi];

                    Vector3 transformedLocalPos = boneLocalToAnchor + finalPosDelta;
                    Quaternion overrideDeltaTargetRot = boneLocalRotToAnchor * Quaternion.Euler(finalRotDelta);

                    // With a group pivot, the rotation instead turns the member about the pivot in
                    // the pivot's axes, and the position delta is added afterwards. Example: pivot
                    // at the origin, member at (1,0,0) and rotation delta (0,90,0) put the member
                    // at (0,0,-1) in anchor space. A chained member recomputes the pivot as the
                    // centre of current and cached member positions.
                    if (cfg.useGroupPivot)
                    {
                        Vector3 pivotRootPos = st.pivotRootPos;
                        if (isChainedPart && isChained)
                        {
                            bool computed = false;
                            Vector3 minPt = Vector3.zero, maxPt = Vector3.zero;
                            for (int i = 0; i < cfg.members.Count; i++)
                            {
                                Transform memTf = i < st.resolvedTfs.Count ? st.resolvedTfs[i] : null;
                                if (memTf == null || i >= st.rootBasePositions.Count) continue;
                                Vector3 pt = modifiedThisFrame.Contains(memTf) ? anchor.InverseTransformPoint(memTf.position) : st.rootBasePositions[i];
                                if (!computed) { minPt = pt; maxPt = pt; computed = true; }
                                else { minPt = Vector3.Min(minPt, pt); maxPt = Vector3.Max(maxPt, pt); }
                            }
                            if (computed) pivotRootPos = (minPt + maxPt) * 0.5f;
                        }

                        Quaternion pivotToWorldRot = Quaternion.Euler(cfg.customPivotLocalRot);
                        Quaternion rotDeltaWorld = pivotToWorldRot * Quaternion.Euler(finalRotDelta) * Quaternion.Inverse(pivotToWorldRot);
                        transformedLocalPos = pivotRootPos + rotDeltaWorld * (boneLocalToAnchor - pivotRootPos) + finalPosDelta;
                        overrideDeltaTargetRot = rotDeltaWorld * boneLocalRotToAnchor;
                    }

                    // The result goes back to world space, then into the member's parent space.
                    Vector3 finalWorldPos = anchor.TransformPoint(transformedLocalPos);
                    Quaternion finalWorldRot = anchor.rotation * overrideDeltaTargetRot;

                    finalLocalPos = tf.parent != null ? tf.parent.InverseTransformPoint(finalWorldPos) : finalWorldPos;
                    finalLocalEuler = (tf.parent != null ? Quaternion.Inverse(tf.parent.rotation) * finalWorldRot : finalWorldRot).eulerAngles;
                }
                else if (cfg.useGroupPivot && anchor != null && (Mathf.Abs(finalRotDelta.x) > 0.001f || Mathf.Abs(finalRotDelta.y) > 0.001f || Mathf.Abs(finalRotDelta.z) > 0.001f))
                {
                    // Editor path with a group pivot and a non-zero rotation uses the same orbit
                    // about the pivot. Rotations under 0.001 degrees on every axis fall through to
                    // the simpler cases below.
                    Quaternion pivotToWorldRot = Quaternion.Euler(cfg.customPivotLocalRot);
                    Quaternion rotDeltaWorld = pivotToWorldRot * Quaternion.Euler(finalRotDelta) * Quaternion.Inverse(pivotToWorldRot);
                    Vector3 pivotRootPos = st.pivotRootPos;
                    Vector3 boneLocalToAnchor = isChained ? anchor.InverseTransformPoint(tf.position) : (mi < st.rootBasePositions.Count ? st.rootBasePositions[mi] : anchor.InverseTransformPoint(tf.position));
                    Quaternion boneLocalRotToAnchor = isChained ? (Quaternion.Inverse(anchor.rotation) * tf.rotation) : (mi < st.rootBaseRotations.Count ? st.rootBaseRotations[mi] : (Quaternion.Inverse(anchor.rotation) * tf.rotation));

                    Vector3 rawLocalPos = pivotRootPos + rotDeltaWorld * (boneLocalToAnchor - pivotRootPos) + finalPosDelta;
                    Quaternion finalLocalRot = rotDeltaWorld * boneLocalRotToAnchor;
                    Vector3 finalWorldPos = anchor.TransformPoint(rawLocalPos);
                    Quaternion finalWorldRot = anchor.rotation * finalLocalRot;
                    finalLocalPos = tf.parent != null ? tf.parent.InverseTransformPoint(finalWorldPos) : finalWorldPos;
                    finalLocalEuler = (tf.parent != null ? Quaternion.Inverse(tf.parent.rotation) * finalWorldRot : finalWorldRot).eulerAngles;
                }
                else if (isChained)
                {
                    // Chained without a pivot: the extra rotation earlier groups added is applied
                    // to the position delta, so the offset follows that rotation.
                    Quaternion mBaseRotQ = Quaternion.Euler(m.baseRot);
                    Quaternion pivotBaseRotQ = mBaseRot * Quaternion.Inverse(mBaseRotQ);
                    Vector3 rawLocalPos = pivotBaseRotQ * finalPosDelta;
                    finalLocalPos = mBasePos + rawLocalPos;
                    finalLocalEuler = (mBaseRot * Quaternion.Euler(finalRotDelta)).eulerAngles;
                }
                else
                {
                    // Plain case: the delta is added to the stored base.
                    finalLocalPos = mBasePos + finalPosDelta;
                    finalLocalEuler = (mBaseRot * Quaternion.Euler(finalRotDelta)).eulerAngles;
                }

                // Rider poses are turned back into world space and handed to the rider's
                // controller.
                if (m != null && m.riderIndex >= 0)
                {
                    Vector3 worldPos = tf.parent != null ? tf.parent.TransformPoint(finalLocalPos) : finalLocalPos;
                    Quaternion worldRot = tf.parent != null ? tf.parent.rotation * Quaternion.Euler(finalLocalEuler) : Quaternion.Euler(finalLocalEuler);
                    ApplyWorldPoseToRiderTransform(tf, worldPos, worldRot);
                }
                else if (ci != null) Main.ApplyTransformToSpawnedProp(ci, finalScale, finalLocalPos, finalLocalEuler);
                else { tf.localScale = finalScale; tf.localPosition = finalLocalPos; tf.localEulerAngles = finalLocalEuler; }
                // Recorded so later groups in the same frame can chain from this pose.
                modifiedThisFrame.Add(tf);
            }
        }

        /// <summary>
        /// Sends a world pose to the first controller found, checked in the order preview anchor,
        /// mounted rider, welded attachment. Only when none exists is the transform moved directly.
        /// </summary>
        private static void ApplyWorldPoseToRiderTransform(Transform riderRootTf, Vector3 worldPos, Quaternion worldRot)
        {
            if (riderRootTf == null) return;

            SQOLRiderPreviewAnchor anchor = riderRootTf.GetComponent<SQOLRiderPreviewAnchor>();
            if (anchor != null)
            {
                anchor.ApplyExternalAnimPose(worldPos, worldRot);
                return;
            }

            SQOLMountedRiderController mounted = riderRootTf.GetComponent<SQOLMountedRiderController>();
            if (mounted != null)
            {
                mounted.ApplyExternalAnimPose(worldPos, worldRot);
                return;
            }

            SQOLWeldedAttachmentController welded = riderRootTf.GetComponent<SQOLWeldedAttachmentController>();
            if (welded != null)
            {
                welded.ApplyExternalAnimPose(worldPos, worldRot);
                return;
            }

            riderRootTf.position = worldPos;
            riderRootTf.rotation = worldRot;
        }
    }
}
