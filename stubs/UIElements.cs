#nullable disable
#pragma warning disable CS0626, CS0649, CS0169, CS0067, CS8618, CS0660, CS0661, CS0414

using System;
// ---- UnityEngine.UIElements
namespace UnityEngine.UIElements
{
    // ---- enums / keywords ----
    // (only the members the code uses; values as in Unity)
    public enum Position { Absolute = 1 }
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum FlexDirection { Column = 0, Row = 2 }
    public enum Align { FlexStart = 1, Center = 2 }
    public enum Wrap { Wrap = 1 }
    public enum WhiteSpace { Normal = 0 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum Overflow { Hidden = 1 }
    public enum PickingMode { Ignore = 1 }
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    public enum ScrollerVisibility { Hidden = 2 }
    public enum StyleKeyword { Null = 1 }

    // ---- style values (implicit conversions are relied on: `s.right = 24`, `s.color = new Color(..)`).
    // NOTE: StyleLength/StyleFloat deliberately have no (StyleKeyword) constructor: the code calls
    // `new StyleFloat(0)` / `new StyleLength(0)`, which would be ambiguous (0 -> enum) if one existed.
    public struct StyleLength
    {
        public StyleLength(float v) { }
        public static implicit operator StyleLength(float v) => default;
    }

    public struct StyleFloat
    {
        public StyleFloat(float v) { }
        public static implicit operator StyleFloat(float v) => default;
    }

    public struct StyleColor
    {
        public StyleColor(Color v) { }
        public static implicit operator StyleColor(Color v) => default;
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v) { }
        public StyleEnum(StyleKeyword keyword) { }
        public T value { get => throw null!; set => throw null!; }
        public static implicit operator StyleEnum<T>(T v) => default;
    }

    /// <summary>Non-blittable Unity struct: a class under Il2CppInterop (code compares it with null).</summary>
    public class FontDefinition : Il2CppSystem.ValueType { }

    public struct StyleFontDefinition
    {
        public StyleFontDefinition(FontDefinition f) { }
    }

    /// <summary>IStyle (an interface in Unity, a class under Il2CppInterop).</summary>
    public class IStyle : Il2CppSystem.Object
    {
        public StyleEnum<Position> position { get => throw null!; set => throw null!; }
        public StyleEnum<DisplayStyle> display { get => throw null!; set => throw null!; }
        public StyleEnum<Visibility> visibility { get => throw null!; set => throw null!; }
        public StyleEnum<Overflow> overflow { get => throw null!; set => throw null!; }
        public StyleEnum<FlexDirection> flexDirection { get => throw null!; set => throw null!; }
        public StyleEnum<Align> alignItems { get => throw null!; set => throw null!; }
        public StyleEnum<Wrap> flexWrap { get => throw null!; set => throw null!; }
        public StyleEnum<WhiteSpace> whiteSpace { get => throw null!; set => throw null!; }
        public StyleEnum<TextAnchor> unityTextAlign { get => throw null!; set => throw null!; }
        public StyleFontDefinition unityFontDefinition { get => throw null!; set => throw null!; }

        public StyleLength left { get => throw null!; set => throw null!; }
        public StyleLength right { get => throw null!; set => throw null!; }
        public StyleLength top { get => throw null!; set => throw null!; }
        public StyleLength width { get => throw null!; set => throw null!; }
        public StyleLength height { get => throw null!; set => throw null!; }
        public StyleLength minWidth { get => throw null!; set => throw null!; }
        public StyleLength maxWidth { get => throw null!; set => throw null!; }
        public StyleLength minHeight { get => throw null!; set => throw null!; }
        public StyleLength flexBasis { get => throw null!; set => throw null!; }
        public StyleLength fontSize { get => throw null!; set => throw null!; }
        public StyleLength paddingLeft { get => throw null!; set => throw null!; }
        public StyleLength paddingRight { get => throw null!; set => throw null!; }
        public StyleLength paddingTop { get => throw null!; set => throw null!; }
        public StyleLength paddingBottom { get => throw null!; set => throw null!; }
        public StyleLength marginLeft { get => throw null!; set => throw null!; }
        public StyleLength marginRight { get => throw null!; set => throw null!; }
        public StyleLength marginTop { get => throw null!; set => throw null!; }
        public StyleLength marginBottom { get => throw null!; set => throw null!; }
        public StyleLength borderTopLeftRadius { get => throw null!; set => throw null!; }
        public StyleLength borderTopRightRadius { get => throw null!; set => throw null!; }
        public StyleLength borderBottomLeftRadius { get => throw null!; set => throw null!; }
        public StyleLength borderBottomRightRadius { get => throw null!; set => throw null!; }

        public StyleFloat flexGrow { get => throw null!; set => throw null!; }
        public StyleFloat flexShrink { get => throw null!; set => throw null!; }
        public StyleFloat opacity { get => throw null!; set => throw null!; }
        public StyleFloat borderLeftWidth { get => throw null!; set => throw null!; }
        public StyleFloat borderRightWidth { get => throw null!; set => throw null!; }
        public StyleFloat borderTopWidth { get => throw null!; set => throw null!; }
        public StyleFloat borderBottomWidth { get => throw null!; set => throw null!; }

        public StyleColor color { get => throw null!; set => throw null!; }
        public StyleColor backgroundColor { get => throw null!; set => throw null!; }
        public StyleColor borderLeftColor { get => throw null!; set => throw null!; }
        public StyleColor borderRightColor { get => throw null!; set => throw null!; }
        public StyleColor borderTopColor { get => throw null!; set => throw null!; }
        public StyleColor borderBottomColor { get => throw null!; set => throw null!; }
    }

    /// <summary>IResolvedStyle (interface in Unity, class under Il2CppInterop).</summary>
    public class IResolvedStyle : Il2CppSystem.Object
    {
        public Color color => throw null!;
        public Color backgroundColor => throw null!;
        public Color borderBottomColor => throw null!;
        public float borderBottomWidth => throw null!;
        public float fontSize => throw null!;
        public DisplayStyle display => throw null!;
        public Visibility visibility => throw null!;
        public FontDefinition unityFontDefinition => throw null!;
    }

    /// <summary>IPanel (interface in Unity, class under Il2CppInterop).</summary>
    public class IPanel : Il2CppSystem.Object
    {
        public VisualElement visualTree => throw null!;
        public VisualElement Pick(Vector2 point) => throw null!;
    }

    // ---- events ----
    public abstract class EventBase : Il2CppSystem.Object, IDisposable
    {
        public void StopPropagation() => throw null!;
        public void StopImmediatePropagation() => throw null!;
        public void Dispose() => throw null!;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public static T GetPooled(EventType evtType, Vector3 mousePosition, Vector2 delta, int button, int clickCount,
            EventModifiers modifiers, int displayIndex) => throw null!;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new() { }
    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta => throw null!;
    }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new() { }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new() { }
    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    /// <summary>Delegate type; built with DelegateSupport.ConvertDelegate, so a class here.</summary>
    public class EventCallback<TEventType> : Il2CppSystem.MulticastDelegate { }

    // ---- element tree ----
    public class CallbackEventHandler : Il2CppSystem.Object
    {
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new() => throw null!;
        public void SendEvent(EventBase e) => throw null!;
    }

    public class Focusable : CallbackEventHandler
    {
        public FocusController focusController => throw null!;
    }

    public class FocusController : Il2CppSystem.Object
    {
        public Focusable focusedElement => throw null!;
    }

    public class VisualElement : Focusable
    {
        public VisualElement() { }
        public string name { get => throw null!; set => throw null!; }
        public IStyle style => throw null!;
        public IResolvedStyle resolvedStyle => throw null!;
        public IPanel panel => throw null!;
        public VisualElement parent => throw null!;
        public Hierarchy hierarchy => throw null!;
        public int childCount => throw null!;
        public bool visible { get => throw null!; set => throw null!; }
        public Rect worldBound => throw null!;
        public PickingMode pickingMode { get => throw null!; set => throw null!; }
        public void Add(VisualElement child) => throw null!;
        public void Clear() => throw null!;
        public void RemoveFromHierarchy() => throw null!;
        public void BringToFront() => throw null!;
        public bool ClassListContains(string cls) => throw null!;
        public void AddToClassList(string cls) => throw null!;
        public void RemoveFromClassList(string cls) => throw null!;
        public void SetEnabled(bool value) => throw null!;

        public class Hierarchy : Il2CppSystem.ValueType
        {
            public int childCount => throw null!;
            public VisualElement ElementAt(int index) => throw null!;
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get => throw null!; set => throw null!; }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { }
    }

    public class Button : TextElement
    {
        public Button(Il2CppSystem.Action clickEvent) { }
    }

    public class BaseField<TValueType> : VisualElement
    {
        public TValueType value { get => throw null!; set => throw null!; }
    }

    public class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        public int maxLength { get => throw null!; set => throw null!; }
        public TextInputBase textInput => throw null!;

        public class TextInputBase : VisualElement { }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() { }
    }

    public class Scroller : VisualElement
    {
        public float value { get => throw null!; set => throw null!; }
        public float lowValue { get => throw null!; set => throw null!; }
        public float highValue { get => throw null!; set => throw null!; }
    }

    public class ScrollView : VisualElement
    {
        public ScrollView() { }
        public VisualElement contentViewport => throw null!;
        public Scroller verticalScroller => throw null!;
        public ScrollerVisibility horizontalScrollerVisibility { get => throw null!; set => throw null!; }
    }
}
