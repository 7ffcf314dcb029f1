// Stand-in for Unity's Input System package (UnityEngine.InputSystem): named input actions with
// bindings (control paths such as "<Keyboard>/space"), enabled or not, and the list of enabled
// actions. Written from the plug-in's calls; the host adds the game's actions with AddAction.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public class ReadOnlyArray<TValue> : Il2CppSystem.ValueType
    {
        readonly TValue[] _items;
        internal ReadOnlyArray(TValue[] items) { _items = items ?? Array.Empty<TValue>(); }
        public int Count => _items.Length;
        public TValue this[int index] => _items[index];
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Utilities;

    public static class InputSystem
    {
        static readonly List<InputAction> All = new();

        /// <summary>Adds an enabled action with one binding per path (e.g. "&lt;Keyboard&gt;/escape").</summary>
        public static InputAction AddAction(string name, params string[] paths)
        {
            var a = new InputAction(name, paths);
            lock (All) All.Add(a);
            return a;
        }

        /// <summary>Adds the enabled actions to the list; returns how many were added.</summary>
        public static int ListEnabledActions(Il2CppSystem.Collections.Generic.List<InputAction> actions)
        {
            int n = 0;
            lock (All)
                foreach (var a in All)
                    if (a.enabled) { actions.Add(a); n++; }
            return n;
        }
    }

    public sealed class InputAction : Il2CppSystem.Object
    {
        internal InputAction(string name, string[] paths)
        {
            this.name = name ?? "";
            bindings = new ReadOnlyArray<InputBinding>(Array.ConvertAll(paths ?? Array.Empty<string>(), p => new InputBinding(p)));
        }

        public Guid id { get; } = Guid.NewGuid();
        public string name { get; }
        public ReadOnlyArray<InputBinding> bindings { get; }
        public bool enabled { get; } = true;
    }

    /// <summary>Non-blittable struct in Unity, a class under Il2CppInterop.</summary>
    public class InputBinding : Il2CppSystem.ValueType
    {
        internal InputBinding(string path) { effectivePath = path; }
        /// <summary>The control path in effect (no overrides here, so the bound path).</summary>
        public string effectivePath { get; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>namespace placeholder (imported by SquadAnswer.cs, nothing used).</summary>
    public class InputSystemUIInputModule { }
}
