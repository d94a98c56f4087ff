// Stand-in for Unity's uGUI (UnityEngine.UI), its events (UnityEngine.Events) and the event system
// (UnityEngine.EventSystems). Graphics keep their values and draw nothing; the EventSystem sends
// pointer events (enter, exit, down, up, click, drag) to the handlers on an object and its parents,
// as a player's pointer would, when the host calls Click, Hover or Drag.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg);
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => calls.Add(a);
        public void RemoveListener(UnityAction a) => calls.Remove(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToList()) c(); }
    }
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => calls.Add(a);
        public void RemoveListener(UnityAction<T0> a) => calls.Remove(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 v) { foreach (var c in calls.ToList()) c(v); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData e); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData e); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData e); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData e); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData e); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData e); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData e); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData e); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData e); }

    public class BaseEventData { public bool used; public void Use() => used = true; }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 position, delta, pressPosition, scrollDelta;
        public int clickCount, pointerId;
        public bool dragging;
        public GameObject pointerPress, pointerEnter, pointerDrag;
        public PointerEventData(EventSystem es) { }
    }

    public class UIBehaviour : MonoBehaviour { }
    public class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }
    public abstract class BaseRaycaster : UIBehaviour
    {
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem made;
        public static EventSystem current
        {
            get => made ? made : (made = Object.FindObjectOfType<EventSystem>());
            set => made = value;
        }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject g) => currentSelectedGameObject = g;

        // The handlers of T on the object or, failing that, its nearest parent that has one.
        static void Send<T>(GameObject g, Action<T> call) where T : class
        {
            for (var t = g ? g.transform : null; t != null; t = t.parent)
            {
                var hs = t.gameObject.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();
                if (hs.Count == 0) continue;
                foreach (var h in hs) call(h);
                return;
            }
        }
        static Vector2 Centre(GameObject g)
        {
            var c = new Vector3[4];
            (g.transform as RectTransform)?.GetWorldCorners(c);
            return (Vector2)(c[0] + c[2]) / 2f * (Screen.height / 1080f);
        }
        public static PointerEventData Pointer(GameObject g, PointerEventData.InputButton b = PointerEventData.InputButton.Left)
            => new PointerEventData(current) { button = b, position = Centre(g), pressPosition = Centre(g), pointerPress = g, pointerEnter = g, clickCount = 1 };

        // What the input module does for a press and release on the same object.
        public static void Click(GameObject g, PointerEventData.InputButton b = PointerEventData.InputButton.Left)
        {
            var e = Pointer(g, b);
            Send<IPointerDownHandler>(g, h => h.OnPointerDown(e));
            Send<IPointerUpHandler>(g, h => h.OnPointerUp(e));
            Send<IPointerClickHandler>(g, h => h.OnPointerClick(e));
        }
        public static void Hover(GameObject g, bool enter)
        {
            var e = Pointer(g);
            // Enter and exit reach only the nearest object with a handler; Unity sends them to
            // each object up the hierarchy that the pointer entered or left.
            if (enter) Send<IPointerEnterHandler>(g, h => h.OnPointerEnter(e));
            else Send<IPointerExitHandler>(g, h => h.OnPointerExit(e));
        }
        // A drag from the object's centre by the given screen offset, in steps, one a frame.
        public static IEnumerable<int> Drag(GameObject g, Vector2 by, int steps = 4)
        {
            var e = Pointer(g);
            e.dragging = true;
            e.pointerDrag = g;
            Send<IPointerDownHandler>(g, h => h.OnPointerDown(e));
            Send<IBeginDragHandler>(g, h => h.OnBeginDrag(e));
            for (int i = 0; i < steps; i++)
            {
                e.delta = by / steps;
                e.position += e.delta;
                Send<IDragHandler>(g, h => h.OnDrag(e));
                yield return i;
            }
            e.dragging = false;
            Send<IEndDragHandler>(g, h => h.OnEndDrag(e));
            Send<IPointerUpHandler>(g, h => h.OnPointerUp(e));
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true, maskable = true;
        public Material material;
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// Sets color at once, ignoring the time and useAlpha; Unity fades the CanvasRenderer's
        /// colour over that time and leaves color unchanged.
        /// </summary>
        public void CrossFadeColor(Color c, float t, bool ignoreTimeScale, bool useAlpha) => color = c;
        public void CrossFadeAlpha(float a, float t, bool ignoreTimeScale) => color = new Color(color.r, color.g, color.b, a);
        public void SetAllDirty() { }
        public void SetVerticesDirty() { }
    }
    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect, fillCenter = true;
        public float fillAmount = 1f, pixelsPerUnitMultiplier = 1f;
    }
    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
        public override Texture mainTexture => texture;
    }
    public class Mask : UIBehaviour { public bool showMaskGraphic = true; }
    public class RectMask2D : UIBehaviour { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1, fadeDuration = 0.1f
        };
    }
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Graphic targetGraphic;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Navigation navigation;
        public Transition transition = Transition.ColorTint;
        bool _interactable = true;
        public bool interactable { get => _interactable; set { _interactable = value; Tint(value ? colors.normalColor : colors.disabledColor); } }
        /// <summary>
        /// Unity also turns a selectable off when a parent CanvasGroup is not interactable; no
        /// CanvasGroup is checked here.
        /// </summary>
        public bool IsInteractable() => _interactable && enabled;
        void Tint(Color c) { if (transition == Transition.ColorTint && targetGraphic) targetGraphic.CrossFadeColor(c * colors.colorMultiplier, colors.fadeDuration, true, true); }
        public virtual void OnPointerEnter(PointerEventData e) { if (IsInteractable()) Tint(colors.highlightedColor); }
        public virtual void OnPointerExit(PointerEventData e) { if (IsInteractable()) Tint(colors.normalColor); }
        public virtual void OnPointerDown(PointerEventData e) { if (IsInteractable()) Tint(colors.pressedColor); }
        public virtual void OnPointerUp(PointerEventData e) { if (IsInteractable()) Tint(colors.normalColor); }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left && IsActive()) onClick.Invoke();
        }
        bool IsActive() => isActiveAndEnabled && IsInteractable();
    }

    /// <summary>
    /// No click handler: a click neither flips isOn nor raises onValueChanged, and setting isOn
    /// raises nothing, whereas Unity's Toggle does both.
    /// </summary>
    public class Toggle : Selectable
    {
        public bool isOn;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
    }

    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        /// <summary>
        /// verticalNormalizedPosition is only a stored number; Unity derives it from content and
        /// viewport and moves content when it is set.
        /// </summary>
        public float scrollSensitivity = 1f, verticalNormalizedPosition = 1f;
        /// <summary>
        /// Moves content without limits; Unity applies the movement type and viewport bounds.
        /// </summary>
        public void OnScroll(PointerEventData e) { if (vertical && content) content.anchoredPosition += new Vector2(0, -e.scrollDelta.y * scrollSensitivity); }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction;
        public RectTransform handleRect;
    }

    /// <summary>
    /// Settings are only kept; canvas units here come from a fixed height of 1080 in RectTransform,
    /// not from these values.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public ScreenMatchMode screenMatchMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None, TwoD, ThreeD, All }
        public bool ignoreReversedGraphics = true;
        public BlockingObjects blockingObjects;
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
        public bool ignoreLayout;
    }
}
