// Stand-in for Unity's uGUI and event system as far as the plug-in reaches them: UnityEngine.Events
// (UnityEvent, UnityAction), UnityEngine.UI (Graphic, Image, Text, Selectable, Button, ScrollRect,
// LayoutRebuilder, LayoutUtility), UnityEngine.EventSystems (pointer handler interfaces, PointerEventData) and
// TMPro (TMP_Text, TextMeshProUGUI). Nothing is drawn. PointerStandIn is the stand-in's own entry point: the
// host aims pointer enter/exit/click at a game UI object and the handlers run as Unity's event system would
// run them.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public abstract class UnityEventBase
    {
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_Calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Calls.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in m_Calls.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
        }

        public InputButton button { get; set; }
    }

    // The host's pointer: Enter/Exit run the handlers on the object and its parents (leaving the previously
    // hovered chain first, shared parents excepted); Click runs the click handlers of the nearest object up
    // the parent chain that has one. Only handlers on active objects, and enabled when they are behaviours, run.
    public static class PointerStandIn
    {
        internal static GameObject s_Hovered;

        public static void Enter(GameObject target)
        {
            List<GameObject> oldChain = Chain(s_Hovered);
            List<GameObject> newChain = Chain(target);
            PointerEventData data = new PointerEventData();
            foreach (GameObject go in oldChain)
            {
                if (!newChain.Contains(go))
                {
                    Send<IPointerExitHandler>(go, h => h.OnPointerExit(data));
                }
            }
            foreach (GameObject go in newChain)
            {
                if (!oldChain.Contains(go))
                {
                    Send<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
                }
            }
            s_Hovered = target;
        }

        public static void Exit(GameObject target)
        {
            PointerEventData data = new PointerEventData();
            foreach (GameObject go in Chain(target))
            {
                Send<IPointerExitHandler>(go, h => h.OnPointerExit(data));
            }
            if (s_Hovered == target)
            {
                s_Hovered = null;
            }
        }

        public static void Click(GameObject target, PointerEventData.InputButton button)
        {
            PointerEventData data = new PointerEventData { button = button };
            foreach (GameObject go in Chain(target))
            {
                if (Send<IPointerClickHandler>(go, h => h.OnPointerClick(data)))
                {
                    return;
                }
            }
        }

        private static List<GameObject> Chain(GameObject target)
        {
            List<GameObject> chain = new List<GameObject>();
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent)
            {
                chain.Add(t.gameObject);
            }
            return chain;
        }

        private static bool Send<T>(GameObject go, Action<T> call) where T : class, IEventSystemHandler
        {
            bool any = false;
            if (go == null || !go.activeInHierarchy)
            {
                return false;
            }
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled))
                {
                    any = true;
                    try
                    {
                        call(handler);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            return any;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Selectable : MonoBehaviour
    {
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled)
            {
                m_OnClick.Invoke();
            }
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool vertical { get; set; } = true;
        public Vector2 velocity { get; set; }

        private RectTransform ViewRect => viewport != null ? viewport : (RectTransform)transform;

        // 0 when the content's bottom edge meets the view's bottom edge, 1 when the top edges meet
        // (both measured in the view's space; the content is a child of the view).
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null)
                {
                    return 0f;
                }
                float viewMin = ViewRect.rect.yMin;
                float contentMin = ContentMin();
                float hidden = content.rect.height - ViewRect.rect.height;
                if (hidden <= 0f)
                {
                    return viewMin > contentMin ? 1f : 0f;
                }
                return (viewMin - contentMin) / hidden;
            }
            set
            {
                if (content == null)
                {
                    return;
                }
                float hidden = content.rect.height - ViewRect.rect.height;
                float target = ViewRect.rect.yMin - value * hidden;
                Vector3 p = content.localPosition;
                p.y += target - ContentMin();
                content.localPosition = p;
            }
        }

        private float ContentMin() => content.localPosition.y + content.rect.yMin;
    }

    public static class LayoutRebuilder
    {
        // The stand-in has no layout groups or content size fitters, so there is nothing to recompute.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }

    public static class LayoutUtility
    {
        // The preferred height comes from layout elements (layout groups, text, images with sprites); the
        // stand-in has none, and Unity gives 0 for a rect without them.
        public static float GetPreferredHeight(RectTransform rect) => 0f;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
