// Stand-in for TABS' UnitEditorHighlightingManager: outlines the equipped item whose cell is hovered
// (its renderers, with an outline that fades in by coroutine). Nothing is drawn; the outline is its
// state.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorHighlightingManager : MonoBehaviour
    {
        private readonly List<Renderer> outlinedRenderers = new List<Renderer>();
        private UnitEditorManager.EquipedClothingWrapper highlightedWrapper;
        private float outlineStrength;

        internal void Highlight(UnitEditorManager.EquipedClothingWrapper wrapper)
        {
            StopAllCoroutines();
            outlinedRenderers.Clear();
            highlightedWrapper = wrapper;
            outlineStrength = 0f;
            if (wrapper != null && wrapper.spawnedProp != null)
            {
                outlinedRenderers.AddRange(wrapper.spawnedProp.GetComponentsInChildren<Renderer>(true));
            }
            StartCoroutine(FadeIn());
        }

        internal void Unhighlight(UnitEditorManager.EquipedClothingWrapper wrapper)
        {
            if (highlightedWrapper != wrapper)
            {
                return;
            }
            StopAllCoroutines();
            outlinedRenderers.Clear();
            highlightedWrapper = null;
            outlineStrength = 0f;
        }

        private IEnumerator FadeIn()
        {
            while (outlineStrength < 1f)
            {
                outlineStrength = Mathf.MoveTowards(outlineStrength, 1f, Time.deltaTime * 4f);
                yield return null;
            }
        }
    }
}
