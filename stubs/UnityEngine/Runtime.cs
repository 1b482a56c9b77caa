// Stand-in for Unity's frame state and plain components (UnityEngine.CoreModule,
// InputLegacyModule, PhysicsModule, UIModule): Time and Input, set by the host each frame,
// logging, shaders, colliders, line renderers and canvas groups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time;
        public static int frameCount;
    }

    public enum KeyCode
    {
        None,
        R,
        LeftShift,
        LeftControl,
        LeftAlt,
        Mouse0,
        Mouse1,
        Mouse2
    }

    /// <summary>The keys and buttons held this frame and the last, and this frame's wheel.</summary>
    public static class Input
    {
        private static HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_heldBefore = new HashSet<KeyCode>();

        public static Vector2 mouseScrollDelta;

        /// <summary>Called by the host at the start of each frame.</summary>
        public static void SetFrame(IEnumerable<KeyCode> held, float scroll)
        {
            s_heldBefore = s_held;
            s_held = new HashSet<KeyCode>(held);
            mouseScrollDelta = new Vector2(0f, scroll);
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && !s_heldBefore.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !s_held.Contains(key) && s_heldBefore.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public class Shader : Object
    {
        private static readonly List<string> s_properties = new List<string>();

        public static int PropertyToID(string name)
        {
            if (!s_properties.Contains(name)) s_properties.Add(name);
            return s_properties.IndexOf(name);
        }

        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    /// <summary>A collider stands for a point at its transform's position.</summary>
    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
    }

    /// <summary>Keeps the positions of the line; nothing is drawn.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public float widthMultiplier = 1f;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;

        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public enum TextAnchor
    {
        LowerLeft,
        LowerRight
    }

    public class Sprite : Object
    {
        public Rect rect;
    }
}
