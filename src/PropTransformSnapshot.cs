/*
 * Value-type snapshot of three Vector3 fields; assigning it copies every field.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;


namespace CalviLor
{
    public struct PropTransformSnapshot
    {
        /// <summary>
        /// Rotation is held as a Vector3, not a Quaternion.
        /// </summary>
        public Vector3 scale, pos, rot;
    }
}
