#nullable disable
#pragma warning disable CS0626, CS0649, CS0169, CS0067, CS8618, CS0660, CS0661, CS0414

using System;
// ---- SI.Core — typed values, records, property ids, subsystems, singletons
namespace SI.Core
{
    public class TypedValue : Il2CppSystem.Object
    {
        public string AsString() => throw null!;
        public static TypedValue CreateCopyFrom(TypedValue other) => throw null!;
        public static TypedValue Create(Il2CppSystem.Object value) => throw null!;
    }

    public class ReferenceTypedValue : TypedValue
    {
        public Il2CppSystem.Object m_value;
    }

    public class NumericTypedValue : TypedValue { }

    /// <summary>Assigned to Il2CppSystem.Collections.Generic.Dictionary&lt;uint, TypedValue&gt; and enumerated.</summary>
    public class Record : Il2CppSystem.Collections.Generic.Dictionary<uint, TypedValue> { }

    public static class GameSubsystems
    {
        public static T Get<T>() where T : class => throw null!;
    }

    public static class ManualSingleton<T> where T : class
    {
        public static T Instance => throw null!;
    }

    public class IdentifierInfo : Il2CppSystem.Object
    {
        public string Name => throw null!;
    }

    public class IdentifierSet<TSet, TId, TInfo> : Il2CppSystem.Object
        where TSet : IdentifierSet<TSet, TId, TInfo>
        where TInfo : IdentifierInfo
    {
        public static TSet Instance => throw null!;
        public TInfo GetInfo(uint id) => throw null!;
    }

    public sealed class PropertyIdentifierSet : IdentifierSet<PropertyIdentifierSet, PropertyID, PropertyIDInfo> { }

    public struct PropertyID
    {
        public uint ID;
    }

    public class PropertyIDInfo : IdentifierInfo { }
}

// ---- SI.Input
namespace SI.Input
{
    using UnityEngine.InputSystem;

    public class InputRequestKey : Il2CppSystem.Object
    {
        public InputRequestKey(Il2CppSystem.Object requester, string name) { }
    }

    public class InputManager : Il2CppSystem.Object
    {
        public bool m_keyboardFocus;
        public void BlockInputAction(InputRequestKey key, InputAction action) => throw null!;
        public void UnblockInputAction(InputRequestKey key, InputAction action) => throw null!;
        public void RemoveAllInputBlockRequestsFromRequester(Il2CppSystem.Object requester) => throw null!;
    }
}

// ---- SI.Bindable (+ .Reference, .Reference.Core) — the UI binding graph
namespace SI.Bindable
{
    using SI.Core;

    public class Bindings : Il2CppSystem.Object
    {
        public struct Key
        {
            public ulong m_key;
            public Key(ulong key) { m_key = key; }
        }

        /// <summary>Delegate type; code assigns `new System.Action&lt;Key, TypedValue&gt;(...)` to it.</summary>
        public class ValueChangedCallback : Il2CppSystem.MulticastDelegate
        {
            public static implicit operator ValueChangedCallback(System.Action<Key, TypedValue> d) => throw null!;
        }

        [Flags] public enum NodeFlags { NeverSaved = 1, Constant = 2 }
        [Flags] public enum SetFlags { NeverOverwrite = 1, IfKeyIsNewAndValueIsNotNull = 2 }

        public Key BindOneShot(ref Key parent, ref Il2CppSystem.ReadOnlySpan<char> path, Il2CppSystem.Object owner, ValueChangedCallback callback) => throw null!;
        public void UnbindOneShot(ref Key key, ValueChangedCallback callback) => throw null!;
        public IReadOnlyNode GetNode(ref Key key) => throw null!;
        public bool TryGetNode(ref Key key, ref IReadOnlyNode node) => throw null!;
        public void Remove(ref Key key) => throw null!;
        public Key Set(ref Il2CppSystem.ReadOnlySpan<char> path, TypedValue value, NodeFlags nodeFlags, SetFlags setFlags) => throw null!;
    }

    /// <summary>Returned by GameSubsystems.Get&lt;BindingSubsystem&gt;() where a Bindings is expected.</summary>
    public class BindingSubsystem : Bindings { }

    /// <summary>Interface in the game, a class under Il2CppInterop.</summary>
    public class IReadOnlyNode : Il2CppSystem.Object
    {
        public Bindings.Key Key => throw null!;
        public string Name => throw null!;
        public TypedValue Value => throw null!;
        public IReadOnlyNode FirstChild => throw null!;
        public IReadOnlyNode NextSibling => throw null!;
    }

    public class PanelID : UnityEngine.Object { }

    public class Panel : UnityEngine.UIElements.VisualElement
    {
        public PanelID PanelID => throw null!;
    }

    public class BindingRoot : UnityEngine.UIElements.VisualElement
    {
        public Bindings.Key Key => throw null!;
    }

    public class BindingRemapper : UnityEngine.UIElements.VisualElement
    {
        public Bindings.Key Key => throw null!;
    }
}

namespace SI.Bindable.Reference
{
    /// <summary>namespace placeholder (imported by SquadAnswer.cs, nothing used).</summary>
    public class ReferenceNamespacePlaceholder { }
}

namespace SI.Bindable.Reference.Core
{
    /// <summary>namespace placeholder (imported by SquadApi.cs, nothing used).</summary>
    public class ReferenceCoreNamespacePlaceholder { }
}

// ---- FM.UI — database record references
namespace FM.UI
{
    public class DatabaseRecordReference : Il2CppSystem.Object
    {
        public int m_index;
    }

    public class PersonReference : DatabaseRecordReference { }

    public class TeamReference : DatabaseRecordReference
    {
        public TeamReference(int index) { }
    }
}
