// Stand-in for UnityEngine.UIElements (UI Toolkit): an element tree with inline styles and
// resolved styles, a simple flex layout (column/row flow, absolute placement, flex-grow, scrolling),
// a panel with picking and focus, and event dispatch (trickle down, target, bubble up).
// Written from the plug-in's calls; the host builds an IPanel, adds the game's screens to its
// visualTree and drives it with Click/Type/Scroll and FrameLoop.Frame().
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    // ---- enums / keywords (values as in Unity) ----
    public enum Position { Relative = 0, Absolute = 1 }
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum FlexDirection { Column = 0, Row = 2 }
    public enum Align { Auto = 0, FlexStart = 1, Center = 2 }
    public enum Wrap { NoWrap = 0, Wrap = 1 }
    public enum WhiteSpace { Normal = 0, NoWrap = 1 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum Overflow { Visible = 0, Hidden = 1 }
    public enum PickingMode { Position = 0, Ignore = 1 }
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    public enum ScrollerVisibility { Auto = 0, AlwaysVisible = 1, Hidden = 2 }
    /// <summary>Undefined = the value is used; Null = no inline value (reading gives it, writing clears).</summary>
    public enum StyleKeyword { Undefined = 0, Null = 1 }

    // ---- style values. StyleLength/StyleFloat have no (StyleKeyword) constructor: `new StyleFloat(0)`
    // would be ambiguous (0 -> enum).
    public struct StyleLength
    {
        public StyleLength(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleLength(float v) => new(v);
    }

    public struct StyleFloat
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleFloat(float v) => new(v);
    }

    public struct StyleColor
    {
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleColor(Color v) => new(v);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(T v) => new(v);
    }

    /// <summary>A font (a class under Il2CppInterop; code compares it with null), known by its name.</summary>
    public class FontDefinition : Il2CppSystem.ValueType
    {
        public FontDefinition() { }
        public FontDefinition(string fontName) { this.fontName = fontName; }
        public string fontName { get; set; } = "";
        public override string ToString() => fontName;
    }

    public struct StyleFontDefinition
    {
        public StyleFontDefinition(FontDefinition f) { value = f; keyword = f == null ? StyleKeyword.Null : StyleKeyword.Undefined; }
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
    }

    /// <summary>The inline style of an element: each property reads back what was set, or keyword Null.</summary>
    public class IStyle : Il2CppSystem.Object
    {
        readonly Dictionary<string, object> _set = new();
        internal IStyle() { }

        internal bool Has(string p) => _set.ContainsKey(p);
        internal T Raw<T>(string p, T unset) => _set.TryGetValue(p, out var o) ? (T)o : unset;
        void Put(object v, StyleKeyword k, [CallerMemberName] string p = null)
        {
            if (k == StyleKeyword.Null || v == null) _set.Remove(p); else _set[p] = v;
            VisualElement.Changed();
        }
        StyleLength Len([CallerMemberName] string p = null) => _set.TryGetValue(p, out var o) ? new StyleLength((float)o) : new StyleLength { keyword = StyleKeyword.Null };
        StyleFloat Flt([CallerMemberName] string p = null) => _set.TryGetValue(p, out var o) ? new StyleFloat((float)o) : new StyleFloat { keyword = StyleKeyword.Null };
        StyleColor Col([CallerMemberName] string p = null) => _set.TryGetValue(p, out var o) ? new StyleColor((Color)o) : new StyleColor { keyword = StyleKeyword.Null };
        StyleEnum<T> En<T>([CallerMemberName] string p = null) where T : struct, IConvertible =>
            _set.TryGetValue(p, out var o) ? new StyleEnum<T>((T)o) : new StyleEnum<T>(StyleKeyword.Null);

        public StyleEnum<Position> position { get => En<Position>(); set => Put(value.value, value.keyword); }
        public StyleEnum<DisplayStyle> display { get => En<DisplayStyle>(); set => Put(value.value, value.keyword); }
        public StyleEnum<Visibility> visibility { get => En<Visibility>(); set => Put(value.value, value.keyword); }
        public StyleEnum<Overflow> overflow { get => En<Overflow>(); set => Put(value.value, value.keyword); }
        public StyleEnum<FlexDirection> flexDirection { get => En<FlexDirection>(); set => Put(value.value, value.keyword); }
        public StyleEnum<Align> alignItems { get => En<Align>(); set => Put(value.value, value.keyword); }
        public StyleEnum<Wrap> flexWrap { get => En<Wrap>(); set => Put(value.value, value.keyword); }
        public StyleEnum<WhiteSpace> whiteSpace { get => En<WhiteSpace>(); set => Put(value.value, value.keyword); }
        public StyleEnum<TextAnchor> unityTextAlign { get => En<TextAnchor>(); set => Put(value.value, value.keyword); }
        public StyleFontDefinition unityFontDefinition
        {
            get => new(Raw<FontDefinition>(nameof(unityFontDefinition), null));
            set => Put(value.value, value.keyword);
        }

        public StyleLength left { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength right { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength top { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength width { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength height { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength minWidth { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength maxWidth { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength minHeight { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength flexBasis { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength fontSize { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength paddingLeft { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength paddingRight { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength paddingTop { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength paddingBottom { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength marginLeft { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength marginRight { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength marginTop { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength marginBottom { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength borderTopLeftRadius { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength borderTopRightRadius { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength borderBottomLeftRadius { get => Len(); set => Put(value.value, value.keyword); }
        public StyleLength borderBottomRightRadius { get => Len(); set => Put(value.value, value.keyword); }

        public StyleFloat flexGrow { get => Flt(); set => Put(value.value, value.keyword); }
        public StyleFloat flexShrink { get => Flt(); set => Put(value.value, value.keyword); }
        public StyleFloat opacity { get => Flt(); set => Put(value.value, value.keyword); }
        public StyleFloat borderLeftWidth { get => Flt(); set => Put(value.value, value.keyword); }
        public StyleFloat borderRightWidth { get => Flt(); set => Put(value.value, value.keyword); }
        public StyleFloat borderTopWidth { get => Flt(); set => Put(value.value, value.keyword); }
        public StyleFloat borderBottomWidth { get => Flt(); set => Put(value.value, value.keyword); }

        public StyleColor color { get => Col(); set => Put(value.value, value.keyword); }
        public StyleColor backgroundColor { get => Col(); set => Put(value.value, value.keyword); }
        public StyleColor borderLeftColor { get => Col(); set => Put(value.value, value.keyword); }
        public StyleColor borderRightColor { get => Col(); set => Put(value.value, value.keyword); }
        public StyleColor borderTopColor { get => Col(); set => Put(value.value, value.keyword); }
        public StyleColor borderBottomColor { get => Col(); set => Put(value.value, value.keyword); }
    }

    /// <summary>The style in effect: the inline value, else the parent's (color, fontSize, font,
    /// visibility inherit), else a default.</summary>
    public class IResolvedStyle : Il2CppSystem.Object
    {
        readonly VisualElement _e;
        internal IResolvedStyle(VisualElement e) { _e = e; }

        T Inherited<T>(string p, T root) where T : class
        {
            for (var e = _e; e != null; e = e.parent) if (e.style.Has(p)) return e.style.Raw<T>(p, null);
            return root;
        }
        T Own<T>(string p, T unset) => _e.style.Raw(p, unset);

        public Color color => (Color)Inherited<object>("color", Color.black);
        public Color backgroundColor => Own("backgroundColor", Color.clear);
        public Color borderBottomColor => Own("borderBottomColor", Color.clear);
        public float borderBottomWidth => Own("borderBottomWidth", 0f);
        public float fontSize => (float)Inherited<object>("fontSize", 12f);
        public DisplayStyle display => Own("display", DisplayStyle.Flex);
        public Visibility visibility => (Visibility)Inherited<object>("visibility", Visibility.Visible);
        /// <summary>Null until a font is set on the element or above it.</summary>
        public FontDefinition unityFontDefinition => Inherited<FontDefinition>("unityFontDefinition", null);
    }

    // ---- the panel: root, layout, picking, focus, and the host's input helpers ----
    public class IPanel : Il2CppSystem.Object
    {
        static readonly List<IPanel> Live = new();
        int _laidOut = -1, _w, _h;
        internal VisualElement PressedOn;   // target of the last pointer down, for Button clicks

        /// <summary>A new panel whose root (visualTree) fills the screen; it is laid out every frame.</summary>
        public IPanel()
        {
            visualTree = new VisualElement { name = "root", pickingMode = PickingMode.Ignore };
            visualTree.OwnPanel = this;
            focusController = new FocusController();
            Live.Add(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }

        /// <summary>The topmost shown, pickable element under the point (panel coordinates), or null.</summary>
        public VisualElement Pick(Vector2 point) { EnsureLayout(); return Layout.Pick(visualTree, point); }

        internal static void LayoutAll() { foreach (var p in Live) p.EnsureLayout(); }
        internal void EnsureLayout()
        {
            if (_laidOut == VisualElement.Version && _w == Screen.width && _h == Screen.height) return;
            _w = Screen.width; _h = Screen.height;
            Layout.Run(visualTree, new Rect(0, 0, _w, _h));
            _laidOut = VisualElement.Version;   // scroll ranges set during the run count as part of it
        }

        // ---- host helpers ----
        /// <summary>Pointer down then up at the centre of the element's worldBound, through Pick.
        /// True when the element (or something inside it) was the one under the pointer.</summary>
        public bool Click(VisualElement e)
        {
            var at = Click(e.worldBound.center);
            for (var p = at; p != null; p = p.parent) if (p == e) return true;
            return false;
        }

        /// <summary>Pointer down then up at a point; returns the element that was hit (or null).</summary>
        public VisualElement Click(Vector2 point)
        {
            var hit = Pick(point);
            var pos = new Vector3(point.x, point.y, 0);
            using (var d = PointerDownEvent.GetPooled(EventType.MouseDown, pos, Vector2.zero, 0, 1, 0, 0)) visualTree.SendEvent(d);
            using (var u = PointerUpEvent.GetPooled(EventType.MouseUp, pos, Vector2.zero, 0, 1, 0, 0)) visualTree.SendEvent(u);
            return hit;
        }

        /// <summary>Types into the focused TextField: one KeyDownEvent per character ('\b' erases).</summary>
        public void Type(string text)
        {
            foreach (var c in text ?? "")
            {
                var target = focusController.focusedElement as VisualElement;
                if (target == null) return;
                using var k = KeyDownEvent.GetPooled(c);
                target.SendEvent(k);
            }
        }

        /// <summary>A mouse wheel turn over a point (deltaY > 0 scrolls down).</summary>
        public void Scroll(Vector2 point, float deltaY)
        {
            using var w = WheelEvent.GetPooled(new Vector3(0, deltaY, 0), point);
            visualTree.SendEvent(w);
        }
    }

    public class FocusController : Il2CppSystem.Object
    {
        internal FocusController() { }
        public Focusable focusedElement { get; private set; }

        /// <summary>Moves focus: FocusOutEvent to the old element, then FocusInEvent to the new one.</summary>
        internal void Focus(Focusable e)
        {
            if (e == focusedElement) return;
            var old = focusedElement;
            focusedElement = e;
            if (old != null) using (var o = FocusOutEvent.GetPooled()) old.SendEvent(o);
            if (e != null) using (var i = FocusInEvent.GetPooled()) e.SendEvent(i);
        }

        /// <summary>Drops the focus when the focused element is in a subtree leaving the panel.</summary>
        internal void Leaving(VisualElement sub)
        {
            for (var p = focusedElement as VisualElement; p != null; p = p.parent)
                if (p == sub) { Focus(null); return; }
        }
    }

    // ---- events ----
    public abstract class EventBase : Il2CppSystem.Object, IDisposable
    {
        internal bool Stopped, StoppedNow;
        /// <summary>Position for events routed by picking (pointer and wheel events).</summary>
        internal Vector2? At;
        /// <summary>The element the event was dispatched to.</summary>
        public VisualElement target { get; internal set; }
        public void StopPropagation() => Stopped = true;
        public void StopImmediatePropagation() { Stopped = true; StoppedNow = true; }
        /// <summary>Events are not pooled here: nothing to release.</summary>
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public Vector3 position { get; private set; }
        public int button { get; private set; }

        public static T GetPooled(EventType evtType, Vector3 mousePosition, Vector2 delta, int button, int clickCount,
            EventModifiers modifiers, int displayIndex)
        {
            var e = new T { position = mousePosition, button = button };
            e.At = new Vector2(mousePosition.x, mousePosition.y);
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public Vector2 mousePosition { get; internal set; }
    }

    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; private set; }
        public static WheelEvent GetPooled(Vector3 delta, Vector2 mousePosition) =>
            new() { delta = delta, mousePosition = mousePosition, At = mousePosition };
    }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new() { }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        /// <summary>The typed character ('\b' = backspace).</summary>
        public char character { get; set; }
        public static T GetPooled(char character) => new T { character = character };
    }
    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    /// <summary>Delegate type; built with DelegateSupport.ConvertDelegate, so a class here.</summary>
    public class EventCallback<TEventType> : Il2CppSystem.MulticastDelegate { }

    // ---- element tree ----
    public class CallbackEventHandler : Il2CppSystem.Object
    {
        readonly List<(Type Type, Delegate Fn, bool Trickle)> _callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback?.Managed != null) _callbacks.Add((typeof(TEventType), callback.Managed, useTrickleDown == TrickleDown.TrickleDown));
        }

        /// <summary>The stand-in's own handlers (Button, ScrollView), called like registered ones.</summary>
        internal void On<T>(Action<T> fn) where T : EventBase => _callbacks.Add((typeof(T), fn, false));

        /// <summary>Dispatches the event: pointer and wheel events go to the element picked under their
        /// position (when there is one), others to this element.</summary>
        public void SendEvent(EventBase e) => Dispatch.Send((VisualElement)this, e);

        internal void Invoke(EventBase e, bool trickle)
        {
            foreach (var (type, fn, tr) in _callbacks.ToArray())
            {
                if (e.StoppedNow) return;
                if (tr != trickle || !type.IsInstanceOfType(e)) continue;
                try { fn.DynamicInvoke(e); }
                catch (TargetInvocationException x) { Console.Error.WriteLine($"[UIElements] exception in {type.Name} callback: {x.InnerException}"); }
            }
        }
    }

    public class Focusable : CallbackEventHandler
    {
        public FocusController focusController => (this as VisualElement)?.panel?.focusController;
    }

    static class Dispatch
    {
        internal static void Send(VisualElement to, EventBase e)
        {
            var panel = to.panel;
            var target = to;
            if (e.At is Vector2 at && panel != null) target = panel.Pick(at) ?? to;
            e.target = target;
            e.Stopped = e.StoppedNow = false;

            var path = new List<VisualElement>();           // target's ancestors, root first
            for (var p = target.parent; p != null; p = p.parent) path.Insert(0, p);
            foreach (var p in path) { if (e.Stopped) break; p.Invoke(e, true); }
            if (!e.Stopped) { target.Invoke(e, true); if (!e.StoppedNow) target.Invoke(e, false); }
            for (int i = path.Count - 1; i >= 0 && !e.Stopped; i--) path[i].Invoke(e, false);

            // What the elements themselves do after the dispatch.
            if (e is PointerDownEvent)
            {
                if (panel != null) panel.PressedOn = target;
                panel?.focusController.Focus(FocusTarget(target));
            }
            else if (e is PointerUpEvent && panel != null) panel.PressedOn = null;
            else if (e is KeyDownEvent k && target is TextInputBaseField<string>.TextInputBase input) input.Key(k.character);
        }

        /// <summary>What a pointer down focuses: the text input of a TextField it falls in, else nothing.</summary>
        static Focusable FocusTarget(VisualElement t)
        {
            for (var p = t; p != null; p = p.parent)
            {
                if (p is TextInputBaseField<string>.TextInputBase ti) return ti.enabledInHierarchy ? ti : null;
                if (p is TextField tf) return tf.enabledInHierarchy ? tf.textInput : null;
            }
            return null;
        }
    }

    public class VisualElement : Focusable
    {
        /// <summary>Bumped by every change that can move things; a panel lays out again when it moved.</summary>
        internal static int Version;
        internal static void Changed() => Version++;

        internal readonly List<VisualElement> Kids = new();
        readonly List<string> _classes = new();
        string _name = "";
        PickingMode _picking;
        bool _enabled = true;
        internal IPanel OwnPanel;   // set on a panel's root only
        internal Rect Box = new(float.NaN, float.NaN, float.NaN, float.NaN);
        IResolvedStyle _resolved;

        public VisualElement() { style = new IStyle(); }

        public string name { get => _name; set => _name = value ?? ""; }
        public IStyle style { get; }
        public IResolvedStyle resolvedStyle => _resolved ??= new IResolvedStyle(this);
        /// <summary>The panel of this element's root; null when the element is not in a panel.</summary>
        public IPanel panel { get { var r = this; while (r.parent != null) r = r.parent; return r.OwnPanel; } }
        public VisualElement parent { get; private set; }
        public Hierarchy hierarchy => new(this);
        /// <summary>Children of the content container (what Add adds to).</summary>
        public int childCount => contentContainer.Kids.Count;
        internal virtual VisualElement contentContainer => this;

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }
        public PickingMode pickingMode { get => _picking; set => _picking = value; }
        public bool enabledInHierarchy => _enabled && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => _enabled = value;

        /// <summary>The element's rectangle in panel coordinates (NaN when not in a panel).</summary>
        public Rect worldBound
        {
            get
            {
                var p = panel;
                if (p == null) return new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
                p.EnsureLayout();
                return Box;
            }
        }

        public void Add(VisualElement child) => contentContainer.HierarchyAdd(child);
        public void Clear()
        {
            foreach (var c in contentContainer.Kids.ToArray()) c.RemoveFromHierarchy();
        }

        internal void HierarchyAdd(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            for (var p = this; p != null; p = p.parent)
                if (p == child) throw new InvalidOperationException("Cannot add an element to itself or its descendants");
            child.RemoveFromHierarchy();
            Kids.Add(child);
            child.parent = this;
            Changed();
        }

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            panel?.focusController.Leaving(this);
            parent.Kids.Remove(this);
            parent = null;
            Changed();
        }

        /// <summary>Moves the element to the end of its parent's children: drawn, and picked, on top.</summary>
        public void BringToFront()
        {
            if (parent == null) return;
            parent.Kids.Remove(this);
            parent.Kids.Add(this);
            Changed();
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);
        public void AddToClassList(string cls) { if (!_classes.Contains(cls)) _classes.Add(cls); }
        public void RemoveFromClassList(string cls) => _classes.Remove(cls);

        /// <summary>Text this element shows itself (measured by the layout), or null.</summary>
        internal virtual string ShownText => null;

        /// <summary>The physical children (including a control's inner parts).</summary>
        public class Hierarchy : Il2CppSystem.ValueType
        {
            readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }
            public int childCount => _owner.Kids.Count;
            public VisualElement ElementAt(int index) => _owner.Kids[index];
        }
    }

    public class TextElement : VisualElement
    {
        string _text = "";
        public string text { get => _text; set { _text = value ?? ""; Changed(); } }
        internal override string ShownText => _text;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    /// <summary>Calls its action on a pointer down followed by a pointer up, both over it.</summary>
    public class Button : TextElement
    {
        readonly Il2CppSystem.Action _click;

        public Button(Il2CppSystem.Action clickEvent)
        {
            _click = clickEvent;
            On<PointerUpEvent>(e =>
            {
                var down = panel?.PressedOn;
                if (enabledInHierarchy && Contains(down) && Contains(e.target)) _click?.Invoke();
            });
        }

        bool Contains(VisualElement e)
        {
            for (var p = e; p != null; p = p.parent) if (p == this) return true;
            return false;
        }
    }

    public class BaseField<TValueType> : VisualElement
    {
        TValueType _value;
        public TValueType value { get => _value; set { _value = Accept(value); Changed(); } }
        internal virtual TValueType Accept(TValueType v) => v;
    }

    public class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        int _maxLength = -1;
        /// <summary>Longest text the field takes; -1 = no limit.</summary>
        public int maxLength { get => _maxLength; set { _maxLength = value; this.value = this.value; } }
        public TextInputBase textInput { get; }

        public TextInputBaseField()
        {
            textInput = new TextInputBase(this) { name = "unity-text-input" };
            HierarchyAdd(textInput);
        }

        internal override TValueType Accept(TValueType v)
        {
            if (v is string s && _maxLength >= 0 && s.Length > _maxLength) return (TValueType)(object)s.Substring(0, _maxLength);
            return v;
        }

        /// <summary>The inner element that shows and edits the text; it takes the focus.</summary>
        public class TextInputBase : VisualElement
        {
            readonly TextInputBaseField<TValueType> _field;
            internal TextInputBase(TextInputBaseField<TValueType> field) { _field = field; }
            internal override string ShownText => _field.value?.ToString() ?? "";

            internal void Key(char c)
            {
                if (_field is not TextInputBaseField<string> f || !enabledInHierarchy) return;
                var s = f.value ?? "";
                if (c == '\b') { if (s.Length > 0) f.value = s.Substring(0, s.Length - 1); }
                else if (!char.IsControl(c) && (f.maxLength < 0 || s.Length < f.maxLength)) f.value = s + c;
            }
        }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() { value = ""; }
    }

    /// <summary>A value kept within lowValue..highValue.</summary>
    public class Scroller : VisualElement
    {
        float _value, _low, _high;
        public float value { get => _value; set { _value = Mathf.Clamp(value, _low, Math.Max(_low, _high)); Changed(); } }
        public float lowValue { get => _low; set { _low = value; this.value = _value; } }
        public float highValue { get => _high; set { _high = value; this.value = _value; } }
    }

    /// <summary>contentViewport (clips) holds the content, which is moved up by verticalScroller.value;
    /// the layout sets the scroller's range. A wheel turn over it scrolls.</summary>
    public class ScrollView : VisualElement
    {
        readonly VisualElement _content = new() { name = "unity-content-container" };

        public ScrollView()
        {
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.style.overflow = Overflow.Hidden;
            HierarchyAdd(contentViewport);
            contentViewport.HierarchyAdd(_content);
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            On<WheelEvent>(e => verticalScroller.value += e.delta.y * 18f);
        }

        internal override VisualElement contentContainer => _content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
    }

    /// <summary>The layout: sizes from style or content, column/row flow with margins, padding and
    /// flex-grow, absolute placement by left/top/right, scrolling, and picking over the result.</summary>
    static class Layout
    {
        static float Px(VisualElement e, string p, float unset = 0f) => e.style.Raw(p, unset);
        static bool Hidden(VisualElement e) => e.resolvedStyle.display == DisplayStyle.None;
        static bool Absolute(VisualElement e) => e.style.Raw("position", Position.Relative) == Position.Absolute;
        static bool Row(VisualElement e) => e.style.Raw("flexDirection", FlexDirection.Column) == FlexDirection.Row;
        static float PadX(VisualElement e) => Px(e, "paddingLeft") + Px(e, "paddingRight") + Px(e, "borderLeftWidth") + Px(e, "borderRightWidth");
        static float PadY(VisualElement e) => Px(e, "paddingTop") + Px(e, "paddingBottom") + Px(e, "borderTopWidth") + Px(e, "borderBottomWidth");
        static float MarX(VisualElement e) => Px(e, "marginLeft") + Px(e, "marginRight");
        static float MarY(VisualElement e) => Px(e, "marginTop") + Px(e, "marginBottom");

        static float Limit(VisualElement e, float v, string min, string max) =>
            Math.Max(Math.Min(v, max == null ? float.MaxValue : Px(e, max, float.MaxValue)), Px(e, min));

        /// <summary>Outer size (without margins) the element wants.</summary>
        static Vector2 Measure(VisualElement e)
        {
            if (Hidden(e)) return default;
            float w = 0, h = 0;
            var t = e.ShownText;
            if (t != null)
            {
                float fs = e.resolvedStyle.fontSize;
                var lines = t.Split('\n');
                w = lines.Max(l => l.Length) * fs * 0.6f;
                h = lines.Length * fs * 1.3f;
            }
            bool row = Row(e);
            float mainSum = 0, crossMax = 0;
            foreach (var c in e.Kids)
            {
                if (Absolute(c) || Hidden(c)) continue;
                var m = Measure(c);
                float cw = m.x + MarX(c), ch = m.y + MarY(c);
                if (row) { mainSum += c.style.Has("flexBasis") ? Px(c, "flexBasis") : cw; crossMax = Math.Max(crossMax, ch); }
                else { mainSum += c.style.Has("flexBasis") ? Px(c, "flexBasis") : ch; crossMax = Math.Max(crossMax, cw); }
            }
            w = Math.Max(w, row ? mainSum : crossMax) + PadX(e);
            h = Math.Max(h, row ? crossMax : mainSum) + PadY(e);
            if (e.style.Has("width")) w = Px(e, "width");
            if (e.style.Has("height")) h = Px(e, "height");
            return new Vector2(Limit(e, w, "minWidth", "maxWidth"), Limit(e, h, "minHeight", null));
        }

        internal static void Run(VisualElement root, Rect screen) => Place(root, screen);

        static void Place(VisualElement e, Rect r)
        {
            e.Box = r;
            var inner = new Rect(r.x + Px(e, "paddingLeft") + Px(e, "borderLeftWidth"), r.y + Px(e, "paddingTop") + Px(e, "borderTopWidth"),
                Math.Max(0, r.width - PadX(e)), Math.Max(0, r.height - PadY(e)));

            if (e is ScrollView sv)     // the viewport fills the scroll view
            {
                foreach (var c in e.Kids) if (c != sv.contentViewport) Collapse(c, inner);
                Place(sv.contentViewport, inner);
                return;
            }
            if (e.parent is ScrollView owner && e == owner.contentViewport)
            {
                var content = owner.contentContainer;     // natural height, moved up by the scroller
                var m = Measure(content);
                owner.verticalScroller.highValue = Math.Max(0, m.y + MarY(content) - inner.height);
                Place(content, new Rect(inner.x + Px(content, "marginLeft"), inner.y + Px(content, "marginTop") - owner.verticalScroller.value,
                    Math.Max(0, inner.width - MarX(content)), m.y));
                return;
            }

            bool row = Row(e);
            var align = e.style.Raw("alignItems", Align.Auto);
            var flow = e.Kids.Where(c => !Absolute(c) && !Hidden(c)).ToList();
            var sizes = flow.Select(Measure).ToList();
            var main = flow.Select((c, i) => c.style.Has("flexBasis") ? Px(c, "flexBasis") : row ? sizes[i].x : sizes[i].y).ToList();
            float used = flow.Select((c, i) => main[i] + (row ? MarX(c) : MarY(c))).Sum();
            float free = (row ? inner.width : inner.height) - used, grow = flow.Sum(c => Px(c, "flexGrow"));
            float pos = row ? inner.x : inner.y;
            for (int i = 0; i < flow.Count; i++)
            {
                var c = flow[i];
                if (free > 0 && grow > 0) main[i] += free * Px(c, "flexGrow") / grow;
                float crossRoom = row ? inner.height - MarY(c) : inner.width - MarX(c);
                bool fixedCross = c.style.Has(row ? "height" : "width") || align == Align.FlexStart || align == Align.Center;
                float cross = fixedCross ? (row ? sizes[i].y : sizes[i].x) : Math.Max(0, crossRoom);
                float crossAt = (row ? inner.y + Px(c, "marginTop") : inner.x + Px(c, "marginLeft"))
                                + (align == Align.Center ? (crossRoom - cross) / 2 : 0);
                pos += row ? Px(c, "marginLeft") : Px(c, "marginTop");
                Place(c, row ? new Rect(pos, crossAt, main[i], cross) : new Rect(crossAt, pos, cross, main[i]));
                pos += main[i] + (row ? Px(c, "marginRight") : Px(c, "marginBottom"));
            }

            foreach (var c in e.Kids)
            {
                if (Hidden(c)) { Collapse(c, inner); continue; }
                if (!Absolute(c)) continue;
                var m = Measure(c);
                float x = c.style.Has("left") ? r.x + Px(c, "left") + Px(c, "marginLeft")
                        : c.style.Has("right") ? r.xMax - Px(c, "right") - Px(c, "marginRight") - m.x
                        : inner.x + Px(c, "marginLeft");
                float y = c.style.Has("top") ? r.y + Px(c, "top") + Px(c, "marginTop") : inner.y + Px(c, "marginTop");
                Place(c, new Rect(x, y, m.x, m.y));
            }
        }

        /// <summary>A display:None subtree: no size, at the parent's content origin.</summary>
        static void Collapse(VisualElement e, Rect at)
        {
            e.Box = new Rect(at.x, at.y, 0, 0);
            foreach (var c in e.Kids) Collapse(c, at);
        }

        internal static VisualElement Pick(VisualElement e, Vector2 p)
        {
            if (Hidden(e) || e.resolvedStyle.visibility == Visibility.Hidden) return null;
            if (e.style.Raw("overflow", Overflow.Visible) == Overflow.Hidden && !e.Box.Contains(p)) return null;
            for (int i = e.Kids.Count - 1; i >= 0; i--)
            {
                var hit = Pick(e.Kids[i], p);
                if (hit != null) return hit;
            }
            return e.pickingMode != PickingMode.Ignore && e.Box.Contains(p) ? e : null;
        }
    }
}
