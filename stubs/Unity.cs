// Stand-in for Unity (UnityEngine, UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems).
// There is no renderer: objects, components and a transform hierarchy with plain rect maths;
// events that fire; Time, Screen and Input values that the host sets. AddComponent sends Awake,
// Object.Destroy sends OnDestroy, and Frames.Step advances Time.frameCount and sends Update and
// LateUpdate to live behaviours. Only what the plugin and its host call is here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f, 1f); } }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Abs(float value) { return Math.Abs(value); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum KeyCode { None = 0, Escape = 27 }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    /// <summary>The screen size in pixels, set by the host.</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// Pointer and keys as the host sets them: presses and releases it queues belong to the next
    /// frame that Frames.Step runs, and are gone after it.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<int> down = new HashSet<int>(), up = new HashSet<int>();
        static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static void PressMouse(int button) { down.Add(button); }
        public static void ReleaseMouse(int button) { up.Add(button); }
        public static void PressKey(KeyCode key) { keys.Add(key); }
        public static bool GetMouseButtonDown(int button) { return down.Contains(button); }
        public static bool GetMouseButtonUp(int button) { return up.Contains(button); }
        public static bool GetKeyDown(KeyCode key) { return keys.Contains(key); }
        internal static void EndFrame() { down.Clear(); up.Clear(); keys.Clear(); }
    }

    /// <summary>The host's frame: one step sends Update, then LateUpdate, to every live behaviour.</summary>
    public static class Frames
    {
        public static void Step()
        {
            Time.frameCount++;
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in MonoBehaviour.live.ToArray())
                    if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                        behaviour.Send(message);
            Input.EndFrame();
        }
    }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        /// <summary>
        /// Does nothing in this stub. Unity keeps the target alive across scene loads, and this
        /// stub has no scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Takes effect at once in this stub: OnDestroy runs, the object compares equal to null,
        /// and it leaves its parent's child list or its GameObject's component list straight away.
        /// Unity defers actual destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is null || target.destroyed) return;
            if (target is GameObject go)
            {
                var transform = go.transform;
                foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) End(component);
                if (transform.parent != null) transform.parent.children.Remove(transform);
                go.destroyed = true;
                return;
            }
            End((Component)target);
            ((Component)target).gameObject.components.Remove((Component)target);
        }

        static void End(Component part)
        {
            part.destroyed = true;
            if (part is MonoBehaviour behaviour) { behaviour.Send("OnDestroy"); MonoBehaviour.live.Remove(behaviour); }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var transformType = types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            AddComponent(transformType);
            foreach (var type in types) if (type != transformType) AddComponent(type);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only sets the flag here. Unity also sends OnEnable or OnDisable to the behaviours below
        /// the object when its active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            // The component gets a copy of the object's name, so a later rename of either one does
            // not reach the other. In Unity a component's name is read from and written to its
            // GameObject.
            component.name = name;
            components.Add(component);
            // Only Awake is sent here. Unity also sends OnEnable to an active, enabled behaviour
            // and Start before its first Update, and this stub never sends either of them.
            if (component is MonoBehaviour behaviour) { MonoBehaviour.live.Add(behaviour); behaviour.Send("Awake"); }
            return component;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() where T : class { return components.OfType<T>().FirstOrDefault(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        /// <summary>
        /// Looks at inactive objects too. Unity's GetComponentInParent without an argument returns
        /// only components on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var node = transform; node != null; node = node.parent)
            {
                var found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() where T : class { return GetComponentsInChildren<T>(false).FirstOrDefault(); }

        static void Collect<T>(Transform node, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !node.gameObject.activeSelf) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (var child in node.children) Collect(child, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and localPosition is kept as it is. When the flag is true,
        /// Unity changes the local position so that the world position stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        /// <summary>Where a local point of this transform lies in its parent's space.</summary>
        internal virtual Vector2 ToParent(Vector2 point) { return new Vector2(localPosition.x + point.x, localPosition.y + point.y); }
        internal virtual Vector2 FromParent(Vector2 point) { return new Vector2(point.x - localPosition.x, point.y - localPosition.y); }

        /// <summary>
        /// Only adds positions up the hierarchy. Unity also applies each transform's rotation and
        /// scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector2 p = ToParent(point);
            return parent == null ? (Vector3)p : parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector2 p = parent == null ? (Vector2)point : (Vector2)parent.InverseTransformPoint(point);
            return FromParent(p);
        }
    }

    /// <summary>
    /// Rect maths without rotation: a root with a Canvas covers the screen at its scale factor;
    /// a child's rect follows its anchors in the parent's rect, its size delta and its pivot.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { var change = value - offsetMin; sizeDelta = sizeDelta - change; anchoredPosition = anchoredPosition + Vector2.Scale(change, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set { var change = value - offsetMax; sizeDelta = sizeDelta + change; anchoredPosition = anchoredPosition + Vector2.Scale(change, pivot); }
        }

        Canvas RootCanvas { get { return parent == null ? gameObject.GetComponent<Canvas>() : null; } }
        Rect ParentRect { get { return parent is RectTransform rect ? rect.rect : new Rect(0f, 0f, 0f, 0f); } }

        public Rect rect
        {
            get
            {
                var canvas = RootCanvas;
                Vector2 size;
                if (canvas != null) size = new Vector2(Screen.width / canvas.scaleFactor, Screen.height / canvas.scaleFactor);
                else
                {
                    var area = ParentRect;
                    size = new Vector2(area.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, area.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                }
                var center = canvas != null ? new Vector2(0.5f, 0.5f) : pivot;
                return new Rect(-center.x * size.x, -center.y * size.y, size.x, size.y);
            }
        }

        Vector2 PivotInParent
        {
            get
            {
                var area = ParentRect;
                float lowX = area.x + anchorMin.x * area.width, highX = area.x + anchorMax.x * area.width;
                float lowY = area.y + anchorMin.y * area.height, highY = area.y + anchorMax.y * area.height;
                return new Vector2(lowX + (highX - lowX) * pivot.x + anchoredPosition.x, lowY + (highY - lowY) * pivot.y + anchoredPosition.y);
            }
        }

        internal override Vector2 ToParent(Vector2 point)
        {
            var canvas = RootCanvas;
            if (canvas != null) return new Vector2(Screen.width / 2f + point.x * canvas.scaleFactor, Screen.height / 2f + point.y * canvas.scaleFactor);
            return PivotInParent + point;
        }

        internal override Vector2 FromParent(Vector2 point)
        {
            var canvas = RootCanvas;
            if (canvas != null) return new Vector2((point.x - Screen.width / 2f) / canvas.scaleFactor, (point.y - Screen.height / 2f) / canvas.scaleFactor);
            return point - PivotInParent;
        }

        /// <summary>Bottom left, top left, top right, bottom right, in world (screen) space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        internal void Send(string message)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(this, null); return; }
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
    }

    public sealed class Camera : Behaviour { }
    public class Font : Object { }
    public class Sprite : Object { }
    public class Material : Object { }
    public class Texture : Object { }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the point's x and y come back unchanged. Unity does that only
        /// for a null camera and otherwise projects the point through the camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) { return worldPoint; }

        /// <summary>
        /// The camera is ignored, and the test runs in the screen space that GetWorldCorners gives
        /// here. Unity maps the point through the camera when one is given.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x &&
                screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (var call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public enum VerticalWrapMode { Truncate, Overflow }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic
    {
        public Font font { get; set; }
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Transition transition { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        /// <summary>A pointer click: it reaches onClick only on an active, interactable button.</summary>
        public void Click() { if (interactable && enabled && gameObject.activeInHierarchy) onClick.Invoke(); }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }
        string value = "";
        public Text textComponent { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        /// <summary>Set by the host while the player types in the field.</summary>
        public bool isFocused { get; set; }
        public string text
        {
            get { return value; }
            // Stored as given, apart from null becoming empty. Unity's InputField also cuts the
            // text to characterLimit and drops characters that its content type rejects.
            set { this.value = value ?? ""; if (textComponent != null) textComponent.text = this.value; }
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float min, max = 1f, current;
        public SliderEvent onValueChanged { get; } = new SliderEvent();
        public RectTransform handleRect { get; set; }
        public bool wholeNumbers { get; set; }
        public float minValue { get { return min; } set { min = value; this.value = current; } }
        public float maxValue { get { return max; } set { max = value; this.value = current; } }

        /// <summary>Kept within min and max, rounded for whole numbers; a change fires onValueChanged.</summary>
        public float value
        {
            get { return current; }
            set
            {
                float next = Mathf.Clamp(wholeNumbers ? (float)Math.Round(value) : value, min, max);
                if (next == current) return;
                current = next;
                onValueChanged.Invoke(next);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
    }

    public class RectMask2D : UIBehaviour { }
    public class GraphicRaycaster : UIBehaviour { }
}
