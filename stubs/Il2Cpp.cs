#nullable disable
#pragma warning disable CS0626, CS0649, CS0169, CS0067, CS8618, CS0660, CS0661, CS0414

using System;
// ---- Il2CppInterop.Runtime (+ .InteropTypes, .Injection)
namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        public IntPtr Pointer => throw null!;
        public T TryCast<T>() where T : Il2CppObjectBase => throw null!;
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    public static class IL2CPP
    {
        public static string Il2CppStringToManaged(IntPtr il2CppString) => throw null!;
    }

    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppObjectBase => throw null!;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class => throw null!;
    }
}

// ---- Il2CppSystem (+ .Collections.Generic)
namespace Il2CppSystem
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Type GetIl2CppType() => throw null!;
    }

    public class ValueType : Object { }

    public class Type : Object
    {
        public string FullName => throw null!;
        public string Name => throw null!;
    }

    public class Delegate : Object { }
    public class MulticastDelegate : Delegate { }

    /// <summary>Il2CppSystem.Action: `new Button(new System.Action(..))` needs the implicit conversion.</summary>
    public class Action : MulticastDelegate
    {
        public static implicit operator Action(System.Action d) => throw null!;
    }

    /// <summary>Passed by ref to Bindings.BindOneShot / Bindings.Set.</summary>
    public class ReadOnlySpan<T> : ValueType { }

    public static class MemoryExtensions
    {
        public static ReadOnlySpan<char> AsSpan(string text) => throw null!;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        public List() { }
        public int Count => throw null!;
        public T this[int index] => throw null!;
    }

    public class KeyValuePair<TKey, TValue> : Il2CppSystem.ValueType
    {
        public TKey Key => throw null!;
        public TValue Value => throw null!;
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object
    {
        public Enumerator GetEnumerator() => throw null!;

        public class Enumerator : Il2CppSystem.ValueType
        {
            public bool MoveNext() => throw null!;
            public KeyValuePair<TKey, TValue> Current => throw null!;
        }
    }
}
