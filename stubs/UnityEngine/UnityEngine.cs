/*
 * Stand-in for the Unity engine, with only the members that the plug-in and the host program use.
 * It does the engine's part and no more: objects, components and their messages, one frame at a
 * time on a clock that moves 0.02 s a frame, keys and mouse movement fed by the host, and a GUI
 * that draws nothing but records each text it is asked to draw with its rect. Engine is not a
 * Unity class: it is the host program's handle on the player loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum KeyCode
    {
        None = 0,
        Q = 113,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter = 4 }

    public class Object
    {
        static int _lastId;
        readonly int _id = ++_lastId;
        // Set when the scene that held the object unloads; the object then compares equal to null.
        internal bool Destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        // Keeps the object's GameObject when a scene unloads.
        public static void DontDestroyOnLoad(Object target)
            => ((target as Component)?.gameObject ?? (GameObject)target).Kept = true;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool Kept;
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Engine.Objects.Add(this);
        }

        public bool activeInHierarchy => _active && !Destroyed;
        public void SetActive(bool value) => _active = value;

        // Creates the component and runs its Awake at once, as Unity does.
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            Components.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new();
        internal static KeyCode Down;
        internal static float MouseX, MouseY;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && Down == key;
        // "Mouse X" and "Mouse Y": this frame's mouse movement, up positive.
        public static float GetAxis(string axisName) => axisName == "Mouse X" ? MouseX : axisName == "Mouse Y" ? MouseY : 0;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
        public override string ToString() => $"[{x:0},{y:0},{width:0},{height:0}]";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp01(float f) => f < 0 ? 0 : f > 1 ? 1 : f;
    }

    // Nothing is rendered: a texture keeps no pixels.
    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public void SetPixel(int x, int y, Color color) { }
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new("");
        public string text;
        public GUIContent(string text) => this.text = text;
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new(), hover = new(), active = new(), focused = new();
        public RectOffset border { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            border = other.border;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        // Lines of about half the font size per character, each 1.2 font sizes tall; rich-text tags
        // take no room.
        public float CalcHeight(GUIContent content, float width)
        {
            int size = fontSize > 0 ? fontSize : 13;
            string text = richText ? System.Text.RegularExpressions.Regex.Replace(content.text, "<[^>]*>", "") : content.text;
            int perLine = wordWrap ? Math.Max(1, (int)(width / (size * .5f))) : int.MaxValue;
            int lines = Math.Max(1, (text.Length + perLine - 1) / perLine);
            return lines * size * 1.2f;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
        public GUIStyle button { get; } = new();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Engine.Draw(position, content.text);
        public static void Label(Rect position, string text, GUIStyle style) => Engine.Draw(position, text);
        public static void DrawTexture(Rect position, Texture2D image) { }

        // True when the player clicked inside the button this frame.
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Engine.Draw(position, text);
            return Engine.Click is Vector2 p && position.Contains(p);
        }
    }

    // Not a Unity class: the host program's handle on the player loop.
    public static class Engine
    {
        public const float FrameTime = .02f;
        internal static readonly List<GameObject> Objects = new();
        internal static Vector2? Click;
        // The texts that the GUI drew in the last frame, each with its rect.
        public static readonly List<string> Drawn = new();

        // One frame: this frame's input, then Update and OnGUI on each live behaviour.
        public static void Frame(KeyCode down = KeyCode.None, KeyCode up = KeyCode.None, float mouseX = 0, float mouseY = 0, Vector2? click = null)
        {
            Time.realtimeSinceStartup += FrameTime;
            Input.Down = down;
            if (down != KeyCode.None) Input.Held.Add(down);
            Input.Held.Remove(up);
            Input.MouseX = mouseX;
            Input.MouseY = mouseY;
            Click = click;
            Drawn.Clear();
            foreach (Component c in Behaviours()) Send(c, "Update");
            foreach (Component c in Behaviours()) Send(c, "OnGUI");
        }

        // Every object not kept with DontDestroyOnLoad goes, as when Unity loads another scene.
        public static void LoadScene()
        {
            foreach (GameObject go in Objects.Where(o => !o.Kept).ToList())
            {
                go.Destroyed = true;
                go.Components.ForEach(c => c.Destroyed = true);
                Objects.Remove(go);
            }
        }

        // Quitting: OnApplicationQuit, then OnDisable, on each live behaviour.
        public static void Quit()
        {
            foreach (Component c in Behaviours()) Send(c, "OnApplicationQuit");
            foreach (Component c in Behaviours()) Send(c, "OnDisable");
        }

        internal static void Draw(Rect position, string text)
        {
            if (!string.IsNullOrEmpty(text)) Drawn.Add(position + " " + text);
        }

        static List<Component> Behaviours()
            => Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.Components).Where(c => c is MonoBehaviour).ToList();

        // Calls the message's method if the behaviour has one; an exception is printed and the
        // loop goes on, as Unity logs it.
        internal static void Send(Component c, string message)
        {
            try
            {
                c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }
    }
}
