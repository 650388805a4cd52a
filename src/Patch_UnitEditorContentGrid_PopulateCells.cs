/*
 * After UnitEditorContentGrid.PopulateCells finishes, asks the plugin's Main instance to reset the
 * grid scroll position. The postfix does nothing when no Main instance exists.
 */
using System; using System.Linq; using System.Reflection; using System.Collections.Generic; using System.Runtime.CompilerServices; using UnityEngine; using UnityEngine.UI; using UnityEngine.SceneManagement; using TMPro; using HarmonyLib; using BepInEx; using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace CalviLor
{
	[HarmonyPatch(typeof(UnitEditorContentGrid), "PopulateCells")]
	public class Patch_UnitEditorContentGrid_PopulateCells
	{
		static void Postfix()
		{
			if (Main.Instance != null)
			{
				Main.Instance.ResetGridScrollPosition();
			}
		}
	}
}
