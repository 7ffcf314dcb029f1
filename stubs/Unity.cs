#nullable disable
#pragma warning disable CS0626, CS0649, CS0169, CS0067, CS8618, CS0660, CS0661, CS0414

using System;
// ---- UnityEngine
namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        public string name => throw null!;
        public HideFlags hideFlags { get => throw null!; set => throw null!; }
        public static void DontDestroyOnLoad(Object target) => throw null!;
    }

    public class Component : Object { }
    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) { }
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name) { }
        public T AddComponent<T>() where T : Component => throw null!;
    }

    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public static class Time
    {
        public static float realtimeSinceStartup => throw null!;
        public static int frameCount => throw null!;
    }

    public static class Screen
    {
        public static int width => throw null!;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => throw null!;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => default;
    }

    public struct Vector2
    {
        public float x, y;
        public static Vector2 zero => default;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x { get => throw null!; set => throw null!; }
        public float y { get => throw null!; set => throw null!; }
        public float width { get => throw null!; set => throw null!; }
        public float height { get => throw null!; set => throw null!; }
        public float xMax { get => throw null!; set => throw null!; }
        public Vector2 center { get => throw null!; set => throw null!; }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2 }

    /// <summary>Only passed as literal 0 to PointerEventBase.GetPooled.</summary>
    [Flags]
    public enum EventModifiers { }

    public enum TextAnchor { MiddleCenter = 4 }
}
