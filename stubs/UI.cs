/*
 * Stand-in for the Unity UI (UnityEngine RectTransform, UnityEngine.Events, UnityEngine.UI,
 * UnityEngine.EventSystems, TMPro): rect transforms laid out on a screen-space overlay, graphics,
 * buttons and dropdowns, and an event system that raycasts canvases and clicks the topmost button.
 * Only members that the mod, the example and the tests call are here; see README.md.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public sealed class Font : Object { }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100), pivot = new Vector2(.5f, .5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        // A root with a Canvas covers the screen.
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        Vector2 Size()
        {
            if (parent is RectTransform p) return Vector2.Scale(p.Size(), anchorMax - anchorMin) + sizeDelta;
            return GetComponent<Canvas>() != null ? new Vector2(Screen.width, Screen.height) : sizeDelta;
        }
        Rect ScreenRect()
        {
            Vector2 size = Size(), at;
            if (parent is RectTransform p)
            {
                Rect area = p.ScreenRect();
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                at = new Vector2(area.x, area.y) + Vector2.Scale(area.size, anchor) + anchoredPosition;
            }
            else at = new Vector2(Screen.width / 2f, Screen.height / 2f);
            return new Rect(at.x - pivot.x * size.x, at.y - pivot.y * size.y, size.x, size.y);
        }

        // On a screen-space overlay the world corners are screen points: bottom left, top left,
        // top right, bottom right.
        public void GetWorldCorners(Vector3[] corners)
        {
            // Rotation and scale of the transforms are ignored here, unlike in Unity, and no
            // CanvasScaler affects the sizes.
            Rect r = ScreenRect();
            corners[0] = new Vector3(r.x, r.y, 0); corners[1] = new Vector3(r.x, r.y + r.height, 0);
            corners[2] = new Vector3(r.x + r.width, r.y + r.height, 0); corners[3] = new Vector3(r.x + r.width, r.y, 0);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        protected virtual void OnEnable() { }
    }

    public class Image : Graphic
    {
        public Sprite sprite;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnEnable() { base.OnEnable(); }
    }

    public class RawImage : Graphic { public Texture texture; }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Navigation navigation;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Dropdown : Selectable
    {
        public class DropdownEvent : Events.UnityEvent<int> { }
        public class OptionData { public string text; public OptionData(string text) { this.text = text; } }
        int current;
        public Text captionText;
        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();

        public int value
        {
            get => current;
            set { if (value == current) return; SetValueWithoutNotify(value); onValueChanged.Invoke(current); }
        }
        public void SetValueWithoutNotify(int input)
        {
            current = Math.Clamp(input, 0, Math.Max(0, options.Count - 1));
            if (captionText != null) captionText.text = options.Count > 0 ? options[current].text : "";
        }
        public void ClearOptions() { options.Clear(); SetValueWithoutNotify(current); }
        public void AddOptions(List<string> labels) { options.AddRange(labels.Select(l => new OptionData(l))); SetValueWithoutNotify(current); }
        /// <summary>
        /// This does nothing, because no option list is ever opened in this stub.
        /// </summary>
        public void Hide() { }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
    }

    public class LayoutElement : MonoBehaviour { public float preferredHeight, minHeight; }
    public class VerticalLayoutGroup : MonoBehaviour { }
    /// <summary>
    /// This does nothing, and VerticalLayoutGroup lays nothing out here, so children keep the
    /// positions set on them.
    /// </summary>
    public static class LayoutRebuilder { public static void MarkLayoutForRebuild(RectTransform rect) { } }

    // Hits the raycast-target graphics under its canvas whose screen rectangle holds the point,
    // topmost (drawn last) first.
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var corners = new Vector3[4];
            foreach (Graphic graphic in GetComponentsInChildren<Graphic>().Reverse())
            {
                if (!graphic.raycastTarget || !graphic.enabled || graphic.rectTransform == null) continue;
                graphic.rectTransform.GetWorldCorners(corners);
                Vector2 p = eventData.position;
                if (p.x >= corners[0].x && p.x <= corners[2].x && p.y >= corners[0].y && p.y <= corners[2].y)
                    resultAppendList.Add(new RaycastResult { module = this, gameObject = graphic.gameObject });
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : MonoBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public struct RaycastResult
    {
        public BaseRaycaster module;
        public GameObject gameObject;
    }

    public class PointerEventData
    {
        public Vector2 position;
        public PointerEventData(EventSystem eventSystem) { }
    }

    // A left press clicks the interactable button under the topmost hit.
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        void OnEnable() { current = this; }
        void OnDisable() { if (current == this) current = null; }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster raycaster in Resources.FindObjectsOfTypeAll<BaseRaycaster>()
                .Where(r => r.isActiveAndEnabled).OrderByDescending(r => r.GetComponentInParent<Canvas>()?.sortingOrder ?? 0))
                raycaster.Raycast(eventData, raycastResults);
        }

        void Update()
        {
            // The click fires on the press here, while Unity's Button fires onClick on release
            // over the object it was pressed on.
            if (!Input.GetMouseButtonDown(0)) return;
            var hits = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = Input.mousePosition }, hits);
            if (hits.Count == 0) return;
            Button button = hits[0].gameObject.GetComponentInParent<Button>();
            if (button != null && button.interactable && button.isActiveAndEnabled) button.onClick.Invoke();
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }

    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
        public float fontSize = 36;
        public TextAlignmentOptions alignment;
    }
}
