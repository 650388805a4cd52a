/*
 * Reorders a unit's rider slots in the editor and can keep each seat's placement fixed to its list
 * position instead of letting it travel with the moved rider. Before a move, every slot is copied
 * so that the attach bone, position and rotation can be put back by index afterwards. After the
 * move, the selection follows the moved rider, undo history is dropped, and the previews and saved
 * mode are refreshed.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS.UnitEditor;           // UnitEditorManager bulundu
using Landfall.TABS.AI.Components;
using Landfall.TABS;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine.SceneManagement;
using Image = UnityEngine.UI.Image;

namespace CalviLor
{
    #region Main Plugin
    public partial class Main : BaseUnityPlugin
    {
        #region Rider Helper Methods

        /// <summary>
        /// Builds a fresh config from every listed field of the input, so later edits to the copy
        /// leave the original untouched; null input yields null.
        /// </summary>
        private RiderSlotConfig CloneRiderSlot(RiderSlotConfig r)
        {
            if (r == null)
                return null;

            return new RiderSlotConfig
            {
                riderGuid = r.riderGuid,
                riderName = r.riderName,
                attachBone = r.attachBone,
                posX = r.posX,
                posY = r.posY,
                posZ = r.posZ,
                rotX = r.rotX,
                rotY = r.rotY,
                rotZ = r.rotZ,
                mountType = r.mountType,
                lockedLegs = r.lockedLegs,
                killWithMain = r.killWithMain,
                freeWalkMode = r.freeWalkMode,
                preserveNativeMountSettings = r.preserveNativeMountSettings,
                dropOnBattleStart = r.dropOnBattleStart,
                dropDelay = r.dropDelay,
                parachuteSpeed = r.parachuteSpeed
            };
        }

        private void MoveRiderSlot(UnitEditorManager editorManager, int fromIndex, int toIndex, bool preserveSeatTransforms)
        {
            List<RiderSlotConfig> riders = SQOLUnitModeManager.activeRiders;
            // A null list, an out-of-range index or a move onto the same index returns early,
            // leaving selection, undo and save untouched.
            if (riders == null || fromIndex < 0 || toIndex < 0 || fromIndex >= riders.Count || toIndex >= riders.Count || fromIndex == toIndex)
                return;

            List<RiderSlotConfig> seatSnapshot = null;
            if (preserveSeatTransforms)
            {
                seatSnapshot = new List<RiderSlotConfig>(riders.Count);
                for (int i = 0; i < riders.Count; i++)
                    seatSnapshot.Add(CloneRiderSlot(riders[i]));
            }

            RiderSlotConfig item = riders[fromIndex];
            riders.RemoveAt(fromIndex);
            // Removing and then inserting shifts the riders in between; moving index 0 to 2 in
            // [A,B,C] gives [B,C,A].
            riders.Insert(toIndex, item);

            if (preserveSeatTransforms && seatSnapshot != null)
            {
                // Each rider takes the seat fields of the slot that stood at its new index before
                // the move, while its other settings travel with it; in [B,C,A], A gets C's old
                // seat.
                for (int i = 0; i < riders.Count; i++)
                {
                    RiderSlotConfig target = riders[i];
                    RiderSlotConfig seat = seatSnapshot[i];
                    if (target == null || seat == null)
                        continue;

                    target.attachBone = seat.attachBone;
                    target.posX = seat.posX;
                    target.posY = seat.posY;
                    target.posZ = seat.posZ;
                    target.rotX = seat.rotX;
                    target.rotY = seat.rotY;
                    target.rotZ = seat.rotZ;
                }
            }

            selectedRiderIndex = toIndex;
            riderUndoStack.Clear();
            SyncSelectedRiderFields();
            SQOLUnitModeManager.RefreshUCRiderPreviews(editorManager);
            AutoSaveActiveUnitMode(editorManager);
        }

        #endregion
    }
    #endregion
}
