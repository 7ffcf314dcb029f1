// Stand-in for the game's own types that the plug-in calls (the IL2CPP interop wrappers of SI.Core, SI.Input,
// SI.Bindable and FM.UI): the UI binding graph and its one-shot bindings, database records (people, teams) with
// named properties, typed values, property names, subsystems, screens (Panel) and the input manager's action
// blocks. Written from the plug-in's calls. The host program fills the records and the graph and shows the
// panels; a one-shot binding is answered at once, inside BindOneShot (nothing to pump).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

// ---- SI.Core — typed values, records, property ids, subsystems, singletons
namespace SI.Core
{
    using FM.UI;

    /// <summary>A value of the binding graph or of a record's property.</summary>
    public class TypedValue : Il2CppSystem.Object
    {
        protected TypedValue() { }

        /// <summary>The value's text form; "" when it has none.</summary>
        public virtual string AsString() => "";

        public static TypedValue CreateCopyFrom(TypedValue other) => other switch
        {
            NumericTypedValue n => new NumericTypedValue(n.Value),
            ReferenceTypedValue r => new ReferenceTypedValue(r.m_value),
            DateTypedValue d => new DateTypedValue(d.Value),
            null => null,
            _ => new TypedValue(),
        };

        /// <summary>A reference value: a record reference, a Record, a list of values or a string.</summary>
        public static TypedValue Create(Il2CppSystem.Object value) => new ReferenceTypedValue(value);

        // For the host: the kinds of values it fills in.
        public static TypedValue Number(double value) => new NumericTypedValue(value);
        public static TypedValue Text(string text) => Create(new Il2CppSystem.String(text ?? ""));
        public static TypedValue Date(DateTime date) => new DateTypedValue(GameDate.From(date));
        public static TypedValue List(IEnumerable<TypedValue> items) => Create(new Il2CppSystem.Collections.Generic.List<TypedValue>(items));
    }

    public class ReferenceTypedValue : TypedValue
    {
        public Il2CppSystem.Object m_value;
        public ReferenceTypedValue(Il2CppSystem.Object value) { m_value = value; }
        public override string AsString() => m_value is Il2CppSystem.String s ? s.Value : "";
    }

    public class NumericTypedValue : TypedValue
    {
        public double Value { get; }
        public NumericTypedValue(double value) { Value = value; }
        public override string AsString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A date as the game keeps it: year &lt;&lt; 17 | day of year &lt;&lt; 8; shown as "GameDate { Data1 = N }".</summary>
    public readonly record struct GameDate(long Data1)
    {
        public static GameDate From(DateTime d) => new(((long)d.Year << 17) | ((long)d.DayOfYear << 8));
    }

    public class DateTypedValue : TypedValue
    {
        public GameDate Value { get; }
        public DateTypedValue(GameDate value) { Value = value; }
        public override string AsString() => Value.ToString();
    }

    /// <summary>A record's fields keyed by property id (names from PropertyIdentifierSet).</summary>
    public class Record : Il2CppSystem.Collections.Generic.Dictionary<uint, TypedValue>
    {
        /// <summary>For the host: sets a field by its property name.</summary>
        public Record Set(string property, TypedValue value)
        {
            Items[PropertyIdentifierSet.Instance.Register(property)] = value;
            return this;
        }

        /// <summary>The field with that property name, or null.</summary>
        public TypedValue Get(string property) =>
            Items.FirstOrDefault(kv => PropertyIdentifierSet.Instance.GetInfo(kv.Key)?.Name == property).Value;
    }

    /// <summary>The game's subsystems by type; the host registers them.</summary>
    public static class GameSubsystems
    {
        static readonly Dictionary<Type, object> All = new();
        public static void Register<T>(T subsystem) where T : class { lock (All) All[typeof(T)] = subsystem; }
        public static T Get<T>() where T : class { lock (All) return All.TryGetValue(typeof(T), out var s) ? (T)s : null; }
    }

    /// <summary>A singleton the game sets itself (here: the host).</summary>
    public static class ManualSingleton<T> where T : class
    {
        public static T Instance { get; set; }
    }

    public class IdentifierInfo : Il2CppSystem.Object
    {
        public string Name { get; internal set; }
    }

    /// <summary>Ids and their names; the host registers the names.</summary>
    public class IdentifierSet<TSet, TId, TInfo> : Il2CppSystem.Object
        where TSet : IdentifierSet<TSet, TId, TInfo>, new()
        where TInfo : IdentifierInfo, new()
    {
        readonly Dictionary<uint, TInfo> _infos = new();
        readonly Dictionary<string, uint> _ids = new();

        public static TSet Instance { get; } = new TSet();

        /// <summary>The id's info, or null for an unknown id.</summary>
        public TInfo GetInfo(uint id) { lock (_infos) return _infos.TryGetValue(id, out var i) ? i : null; }

        /// <summary>For the host: the id of a name, given a new id the first time.</summary>
        public uint Register(string name)
        {
            lock (_infos)
            {
                if (_ids.TryGetValue(name, out var id)) return id;
                _ids[name] = id = 0x100u + (uint)_ids.Count;
                _infos[id] = new TInfo { Name = name };
                return id;
            }
        }
    }

    public sealed class PropertyIdentifierSet : IdentifierSet<PropertyIdentifierSet, PropertyID, PropertyIDInfo> { }

    public struct PropertyID
    {
        public uint ID;
    }

    public class PropertyIDInfo : IdentifierInfo { }
}

// ---- SI.Input — input blocks per requester
namespace SI.Input
{
    using UnityEngine.InputSystem;

    public class InputRequestKey : Il2CppSystem.Object
    {
        public Il2CppSystem.Object Requester { get; }
        public string Name { get; }
        public InputRequestKey(Il2CppSystem.Object requester, string name) { Requester = requester; Name = name; }
    }

    public class InputManager : Il2CppSystem.Object
    {
        public bool m_keyboardFocus;
        readonly Dictionary<(Il2CppSystem.Object requester, string name), HashSet<InputAction>> _blocks = new();

        public void BlockInputAction(InputRequestKey key, InputAction action)
        {
            if (!_blocks.TryGetValue((key.Requester, key.Name), out var set)) _blocks[(key.Requester, key.Name)] = set = new();
            set.Add(action);
        }

        public void UnblockInputAction(InputRequestKey key, InputAction action)
        {
            if (_blocks.TryGetValue((key.Requester, key.Name), out var set) && set.Remove(action) && set.Count == 0)
                _blocks.Remove((key.Requester, key.Name));
        }

        public void RemoveAllInputBlockRequestsFromRequester(Il2CppSystem.Object requester)
        {
            foreach (var k in _blocks.Keys.Where(k => k.requester == requester).ToList()) _blocks.Remove(k);
        }
    }
}

// ---- SI.Bindable (+ .Reference, .Reference.Core) — the UI binding graph, screens, the text element
namespace SI.Bindable
{
    using FM.UI;
    using SI.Core;

    /// <summary>
    /// A graph of named nodes holding values. A path is dotted ("Human.Club.Name"): Set walks it from the root;
    /// BindOneShot walks it below a node, through child nodes by name and, past them, through the named
    /// properties of the record a value refers to.
    /// </summary>
    public class Bindings : Il2CppSystem.Object
    {
        public struct Key
        {
            public ulong m_key;
            public Key(ulong key) { m_key = key; }
        }

        /// <summary>Called with the one-shot binding's key and the value found (null when the path does not resolve).</summary>
        public class ValueChangedCallback : Il2CppSystem.MulticastDelegate
        {
            public static implicit operator ValueChangedCallback(System.Action<Key, TypedValue> d) => d == null ? null : new ValueChangedCallback { Managed = d };
            public void Invoke(Key key, TypedValue value)
            {
                if (Managed is System.Action<Key, TypedValue> a) a(key, value); else DynamicInvoke(key, value);
            }
        }

        [Flags] public enum NodeFlags { NeverSaved = 1, Constant = 2 }
        [Flags] public enum SetFlags { NeverOverwrite = 1, IfKeyIsNewAndValueIsNotNull = 2 }

        readonly object _gate = new();
        readonly Dictionary<ulong, IReadOnlyNode> _nodes = new();
        ulong _nextKey = 0x10000;

        /// <summary>The graph's root (no name); Set paths start below it.</summary>
        public IReadOnlyNode Root { get; }

        public Bindings()
        {
            Root = new IReadOnlyNode(new Key(_nextKey++), "", null);
            _nodes[Root.Key.m_key] = Root;
        }

        /// <summary>
        /// Resolves the path below the parent node and calls back with the value at once (null when it does not
        /// resolve). Returns the binding's own key, which names no node.
        /// </summary>
        public Key BindOneShot(ref Key parent, ref Il2CppSystem.ReadOnlySpan<char> path, Il2CppSystem.Object owner, ValueChangedCallback callback)
        {
            var steps = Steps(path);
            TypedValue value;
            Key key;
            lock (_gate) { key = new Key(_nextKey++); value = Resolve(parent.m_key, steps); }
            callback?.Invoke(key, value);
            return key;
        }

        /// <summary>One-shots are answered inside BindOneShot, so none is ever left waiting: nothing to take back.</summary>
        public void UnbindOneShot(ref Key key, ValueChangedCallback callback) { }

        public IReadOnlyNode GetNode(ref Key key) { lock (_gate) return _nodes.TryGetValue(key.m_key, out var n) ? n : null; }

        public bool TryGetNode(ref Key key, ref IReadOnlyNode node)
        {
            lock (_gate)
            {
                if (!_nodes.TryGetValue(key.m_key, out var n)) return false;
                node = n;
                return true;
            }
        }

        /// <summary>Removes the node and everything below it (never the root).</summary>
        public void Remove(ref Key key)
        {
            lock (_gate)
            {
                if (!_nodes.TryGetValue(key.m_key, out var node) || node.Parent == null) return;
                var p = node.Parent;
                if (p.FirstChild == node) p.FirstChild = node.NextSibling;
                else
                {
                    var prev = p.FirstChild;
                    while (prev.NextSibling != node) prev = prev.NextSibling;
                    prev.NextSibling = node.NextSibling;
                }
                var stack = new Stack<IReadOnlyNode>();
                stack.Push(node);
                while (stack.Count > 0)
                {
                    var n = stack.Pop();
                    _nodes.Remove(n.Key.m_key);
                    for (var c = n.FirstChild; c != null; c = c.NextSibling) stack.Push(c);
                }
            }
        }

        /// <summary>
        /// Sets the value at a dotted path from the root, creating missing nodes, and returns the node's key.
        /// NeverOverwrite keeps a value already there; IfKeyIsNewAndValueIsNotNull sets only a new node to a
        /// non-null value. When nothing is set the existing node's key (or 0) comes back.
        /// </summary>
        public Key Set(ref Il2CppSystem.ReadOnlySpan<char> path, TypedValue value, NodeFlags nodeFlags, SetFlags setFlags)
        {
            var steps = Steps(path);
            if (steps.Length == 0) throw new ArgumentException("empty binding path");
            lock (_gate)
            {
                var node = Root;
                for (int i = 0; i < steps.Length && node != null; i++) node = Child(node, steps[i]);
                if (node != null && (setFlags & SetFlags.NeverOverwrite) != 0 && node.Value != null) return node.Key;
                if ((setFlags & SetFlags.IfKeyIsNewAndValueIsNotNull) != 0 && (node != null || value == null)) return node?.Key ?? default;
                if (node == null)
                {
                    node = Root;
                    foreach (var step in steps) node = Child(node, step) ?? Add(node, step);
                }
                node.Value = value;
                node.Flags = nodeFlags;
                return node.Key;
            }
        }

        /// <summary>For the host: Set with a plain path and no flags.</summary>
        public Key Set(string path, TypedValue value)
        {
            var span = Il2CppSystem.MemoryExtensions.AsSpan(path);
            return Set(ref span, value, 0, 0);
        }

        static string[] Steps(Il2CppSystem.ReadOnlySpan<char> path)
        {
            var text = path?.ToString() ?? "";
            var steps = text.Length == 0 ? Array.Empty<string>() : text.Split('.');
            if (steps.Any(s => s.Length == 0)) throw new ArgumentException("bad binding path '" + text + "'");
            return steps;
        }

        static IReadOnlyNode Child(IReadOnlyNode node, string name)
        {
            for (var c = node.FirstChild; c != null; c = c.NextSibling) if (c.Name == name) return c;
            return null;
        }

        IReadOnlyNode Add(IReadOnlyNode parent, string name)
        {
            var n = new IReadOnlyNode(new Key(_nextKey++), name, parent);
            _nodes[n.Key.m_key] = n;
            if (parent.FirstChild == null) parent.FirstChild = n;
            else
            {
                var last = parent.FirstChild;
                while (last.NextSibling != null) last = last.NextSibling;
                last.NextSibling = n;
            }
            return n;
        }

        /// <summary>Walks the steps below the parent: child nodes first, then the properties of the record the value refers to.</summary>
        TypedValue Resolve(ulong parentKey, string[] steps)
        {
            if (!_nodes.TryGetValue(parentKey, out var node)) return null;
            var value = node.Value;
            foreach (var step in steps)
            {
                node = node == null ? null : Child(node, step);
                value = node != null ? node.Value : Property(value, step);
                if (node == null && value == null) return null;
            }
            return value;
        }

        static TypedValue Property(TypedValue value, string name) => (value as ReferenceTypedValue)?.m_value switch
        {
            DatabaseRecordReference r => Database.Get(r, name),
            Record rec => rec.Get(name),
            _ => null,
        };
    }

    /// <summary>Returned by GameSubsystems.Get&lt;BindingSubsystem&gt;(): the game's binding graph.</summary>
    public class BindingSubsystem : Bindings { }

    /// <summary>A node of the binding graph (an interface in the game, a class under Il2CppInterop).</summary>
    public class IReadOnlyNode : Il2CppSystem.Object
    {
        internal IReadOnlyNode(Bindings.Key key, string name, IReadOnlyNode parent) { Key = key; Name = name; Parent = parent; }
        internal readonly IReadOnlyNode Parent;
        internal Bindings.NodeFlags Flags;

        public Bindings.Key Key { get; }
        public string Name { get; }
        public TypedValue Value { get; internal set; }
        public IReadOnlyNode FirstChild { get; internal set; }
        public IReadOnlyNode NextSibling { get; internal set; }
    }

    /// <summary>A screen's id.</summary>
    public class PanelID : UnityEngine.Object
    {
        /// <summary>The screen's id, kept as the object's name.</summary>
        public PanelID(string name) { this.name = name; }
    }

    /// <summary>A screen. The host calls Show / Bind / OnAttachToPanel when it shows one; the plug-in patches them.</summary>
    public class Panel : UnityEngine.UIElements.VisualElement
    {
        public Panel(PanelID id) { PanelID = id; }
        public PanelID PanelID { get; }
        /// <summary>The key the screen was bound to (0 before Bind).</summary>
        public Bindings.Key BoundKey { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            style.display = UnityEngine.UIElements.DisplayStyle.Flex;
            visible = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Bind(Bindings.Key key) { BoundKey = key; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAttachToPanel() { }
    }

    /// <summary>An element whose subtree is bound below a graph node.</summary>
    public class BindingRoot : UnityEngine.UIElements.VisualElement
    {
        public Bindings.Key Key { get; set; }
    }

    public class BindingRemapper : UnityEngine.UIElements.VisualElement
    {
        public Bindings.Key Key { get; set; }
    }

    /// <summary>The game's text element (the plug-in finds it by the class name "SIText").</summary>
    public class SIText : UnityEngine.UIElements.TextElement { }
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

// ---- FM.UI — database record references and the records behind them
namespace FM.UI
{
    using SI.Core;

    public class DatabaseRecordReference : Il2CppSystem.Object
    {
        public int m_index;
        protected DatabaseRecordReference(int index) { m_index = index; }

        /// <summary>The property ids of this kind of record: every property a record of the kind has.</summary>
        public void GetPropertiesInternal(Il2CppSystem.Collections.Generic.List<PropertyID> into)
        {
            foreach (var name in Database.Properties(GetType()).Keys) into.Add(new PropertyID { ID = PropertyIdentifierSet.Instance.Register(name) });
        }

        /// <summary>The property's type, as a record of the kind holds it; null for a property the kind lacks.</summary>
        public PropertyType GetPropertyTypeInternal(uint id)
        {
            var name = PropertyIdentifierSet.Instance.GetInfo(id)?.Name;
            return name != null && Database.Properties(GetType()).TryGetValue(name, out var v) ? new PropertyType(v) : null;
        }
    }

    /// <summary>A property's type: its kind of value, the type of the object referred to (a list's: its items') and whether it is a list.</summary>
    public sealed class PropertyType
    {
        public PropertyType(TypedValue sample)
        {
            Kind = sample is ReferenceTypedValue ? "Reference" : sample is NumericTypedValue ? "Numeric" : "Value";
            var obj = (sample as ReferenceTypedValue)?.m_value;
            IsList = obj is Il2CppSystem.Collections.Generic.List<TypedValue>;
            if (obj is Il2CppSystem.Collections.Generic.List<TypedValue> l) obj = l.Count > 0 ? (l[0] as ReferenceTypedValue)?.m_value : null;
            Type = obj?.GetIl2CppType();
        }
        public string Kind { get; }
        public Il2CppSystem.Type Type { get; }
        public bool IsList { get; }
    }

    public class PersonReference : DatabaseRecordReference
    {
        public PersonReference(int index) : base(index) { }
        /// <summary>The binding type's instance, whose property list the game gives.</summary>
        public static PersonReference GetInstance() => new(0);
    }

    public class TeamReference : DatabaseRecordReference
    {
        public TeamReference(int index) : base(index) { }
        public static TeamReference GetInstance() => new(0);
    }

    /// <summary>The database's records, by kind (reference type) and index, each a map of named properties; the host fills it.</summary>
    public static class Database
    {
        static readonly Dictionary<(Type kind, int index), Dictionary<string, TypedValue>> Records = new();

        public static void Set(DatabaseRecordReference record, string property, TypedValue value)
        {
            lock (Records)
            {
                var key = (record.GetType(), record.m_index);
                if (!Records.TryGetValue(key, out var props)) Records[key] = props = new();
                props[property] = value;
            }
        }

        /// <summary>Every property the records of a kind have, with a value of one of them.</summary>
        public static Dictionary<string, TypedValue> Properties(Type kind)
        {
            var all = new Dictionary<string, TypedValue>();
            lock (Records)
                foreach (var r in Records.Where(r => r.Key.kind == kind))
                    foreach (var p in r.Value) all.TryAdd(p.Key, p.Value);
            return all;
        }

        /// <summary>The property's value, or null when the record or the property is unknown.</summary>
        public static TypedValue Get(DatabaseRecordReference record, string property)
        {
            lock (Records)
                return Records.TryGetValue((record.GetType(), record.m_index), out var props) && props.TryGetValue(property, out var v) ? v : null;
        }
    }
}
