#nullable disable
#pragma warning disable CS0626, CS0649, CS0169, CS0067, CS8618, CS0660, CS0661, CS0414

using System;
// ---- UnityEngine.InputSystem (+ .Utilities, .UI)
namespace UnityEngine.InputSystem.Utilities
{
    public class ReadOnlyArray<TValue> : Il2CppSystem.ValueType
    {
        public int Count => throw null!;
        public TValue this[int index] => throw null!;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Utilities;

    public static class InputSystem
    {
        public static int ListEnabledActions(Il2CppSystem.Collections.Generic.List<InputAction> actions) => throw null!;
    }

    public sealed class InputAction : Il2CppSystem.Object
    {
        public Guid id => throw null!;
        public string name => throw null!;
        public ReadOnlyArray<InputBinding> bindings => throw null!;
    }

    /// <summary>Non-blittable struct in Unity, a class under Il2CppInterop.</summary>
    public class InputBinding : Il2CppSystem.ValueType
    {
        public string effectivePath => throw null!;
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>namespace placeholder (imported by SquadAnswer.cs, nothing used).</summary>
    public class InputSystemUIInputModule { }
}
