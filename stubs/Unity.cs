// Stand-in for UnityEngine (UnityEngine.CoreModule): objects, game objects with components created
// through Il2CppInterop's (IntPtr) constructor, the frame loop that calls each MonoBehaviour's
// Update, time, screen size and the small value types (Color, Vector2/3, Rect, Mathf).
// Written from the plug-in's calls; the host program drives it by calling FrameLoop.Frame().
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        public string name { get; internal set; } = "";
        public HideFlags hideFlags { get; set; }
        /// <summary>True once DontDestroyOnLoad was called (there are no scene loads here to survive).</summary>
        internal bool Persistent;

        public static void DontDestroyOnLoad(Object target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            target.Persistent = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Il2CppInterop's wrapping constructor; here the object keeps its own Pointer.</summary>
        public MonoBehaviour(IntPtr pointer) { }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new();

        public GameObject(string name) { this.name = name ?? ""; }

        /// <summary>Creates T through its (IntPtr) constructor, as Il2CppInterop does; T must be
        /// registered with ClassInjector first. A MonoBehaviour is then updated every frame.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (!ClassInjector.IsRegistered(typeof(T)))
                throw new InvalidOperationException($"AddComponent<{typeof(T).FullName}>: the type is not registered in IL2CPP (ClassInjector.RegisterTypeInIl2Cpp)");
            var c = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { IntPtr.Zero }, null);
            c.gameObject = this;
            c.name = name;
            _components.Add(c);
            if (c is MonoBehaviour mb) FrameLoop.Live.Add(mb);
            return c;
        }
    }

    /// <summary>The engine's player loop, driven by the host: one call to Frame() is one frame.</summary>
    public static class FrameLoop
    {
        internal static readonly List<MonoBehaviour> Live = new();
        static readonly Dictionary<Type, MethodInfo> UpdateOf = new();

        /// <summary>Advances Time.frameCount, calls Update() of every live MonoBehaviour, then lays out the UI.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            foreach (var mb in Live.ToArray())
            {
                var m = FindUpdate(mb.GetType());
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine($"[Unity] exception in {mb.GetType().Name}.Update: {e.InnerException}"); }
            }
            UIElements.IPanel.LayoutAll();
        }

        static MethodInfo FindUpdate(Type t)
        {
            if (UpdateOf.TryGetValue(t, out var m)) return m;
            for (var k = t; k != null && m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                m = k.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return UpdateOf[t] = m;
        }
    }

    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>Real seconds since the program started using the engine.</summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        /// <summary>Frames run so far by FrameLoop.Frame().</summary>
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>Size of the game window in pixels; the host may change it.</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 center
        {
            get => new(x + width / 2f, y + height / 2f);
            set { x = value.x - width / 2f; y = value.y - height / 2f; }
        }
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => $"(x:{x:F1}, y:{y:F1}, width:{width:F1}, height:{height:F1})";
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2 }

    /// <summary>Only passed as literal 0 to PointerEventBase.GetPooled.</summary>
    [Flags]
    public enum EventModifiers { None = 0 }

    public enum TextAnchor { MiddleCenter = 4 }
}
