// Stand-in for Il2CppInterop (the runtime that wraps IL2CPP objects for managed code) and for the
// Il2CppSystem types the plug-in uses. Objects here are plain managed objects: each gets its own
// Pointer, a string object can be read back from its Pointer, and an IL2CPP type's name is the
// managed class name with the "Il2Cpp" namespace prefix taken off (Il2CppSystem.String -> System.String).
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        static long _next = 0x7E0000000000;

        /// <summary>Identifies this object, as the native object's address does in the game.</summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Add(ref _next, 0x40));

        /// <summary>This object seen as T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    public static class IL2CPP
    {
        /// <summary>The text of the Il2CppSystem.String at that pointer; null for any other pointer.</summary>
        public static string Il2CppStringToManaged(IntPtr il2CppString) =>
            Il2CppSystem.String.Live.TryGetValue(il2CppString, out var s) ? s.Value : null;
    }

    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the IL2CPP delegate type, which calls it when invoked.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppObjectBase
        {
            var d = (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), true);
            ((Il2CppSystem.Delegate)(object)d).Managed = @delegate;
            return d;
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    using System.Collections.Generic;

    public static class ClassInjector
    {
        static readonly HashSet<System.Type> Registered = new();

        /// <summary>Makes a managed class known to IL2CPP, so that GameObject.AddComponent can create it.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered) Registered.Add(typeof(T));
        }

        public static bool IsRegistered(System.Type t)
        {
            lock (Registered) return Registered.Contains(t);
        }
    }
}

namespace Il2CppSystem
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class Object : Il2CppObjectBase
    {
        public Object() { }

        public Type GetIl2CppType()
        {
            var t = GetType();
            string full = t.FullName ?? t.Name;
            if (full.StartsWith("Il2Cpp", StringComparison.Ordinal)) full = full.Substring(6);
            return new Type(t.Name, full.Replace('+', '.'));
        }
    }

    public class ValueType : Object { }

    public class Type : Object
    {
        public Type(string name, string fullName) { Name = name; FullName = fullName; }
        public string FullName { get; }
        public string Name { get; }
    }

    /// <summary>An IL2CPP string: its text can be read back from its Pointer.</summary>
    public sealed class String : Object
    {
        internal static readonly ConcurrentDictionary<IntPtr, String> Live = new();
        public string Value { get; }
        public String(string value) { Value = value; Live[Pointer] = this; }
        public override string ToString() => Value;
    }

    public class Delegate : Object
    {
        /// <summary>The managed delegate this IL2CPP delegate calls.</summary>
        public System.Delegate Managed { get; set; }
        public object DynamicInvoke(params object[] args) => Managed?.DynamicInvoke(args);
    }

    public class MulticastDelegate : Delegate { }

    public class Action : MulticastDelegate
    {
        public static implicit operator Action(System.Action d) => d == null ? null : new Action { Managed = d };
        public void Invoke() => DynamicInvoke();
    }

    /// <summary>Passed by ref to Bindings.BindOneShot / Bindings.Set: here a text (or array) wrapper.</summary>
    public class ReadOnlySpan<T> : ValueType
    {
        public T[] Items { get; }
        public ReadOnlySpan(T[] items) { Items = items ?? System.Array.Empty<T>(); }
        public int Length => Items.Length;
        public override string ToString() => typeof(T) == typeof(char) ? new string((char[])(object)Items) : base.ToString();
    }

    public static class MemoryExtensions
    {
        public static ReadOnlySpan<char> AsSpan(string text) => new ReadOnlySpan<char>((text ?? "").ToCharArray());
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        readonly System.Collections.Generic.List<T> _items = new();
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
    }

    public class KeyValuePair<TKey, TValue> : Il2CppSystem.ValueType
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object
    {
        protected readonly System.Collections.Generic.Dictionary<TKey, TValue> Items = new();

        public int Count => Items.Count;
        public TValue this[TKey key] { get => Items[key]; set => Items[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) => Items.TryGetValue(key, out value);
        public Enumerator GetEnumerator() => new Enumerator(Items);

        public class Enumerator : Il2CppSystem.ValueType
        {
            readonly System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> _e;
            internal Enumerator(System.Collections.Generic.Dictionary<TKey, TValue> d) { _e = d.GetEnumerator(); }
            public bool MoveNext() => _e.MoveNext();
            public KeyValuePair<TKey, TValue> Current => new(_e.Current.Key, _e.Current.Value);
        }
    }
}
