// Stand-in for the Unity engine, which cannot be had here: only the members that the plug-in
// and the example use. Components get their messages as Unity sends them, a scene load drops
// the objects not kept, and Frames runs frames on a clock that each frame moves by a fixed step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        internal bool kept;
        public string name;

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            components.Add(component);
            component.Send("Awake");
            component.Send("OnEnable");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        // Unity calls a component's messages whether they are public or private.
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    // Not Unity's: the one way to let frames pass, as the game's main loop would.
    public static class Frames
    {
        public const float Step = 0.05f;
        private static long count;

        // Runs the frames that make up the given seconds, and at least one.
        public static void Run(float seconds)
        {
            long frames = Math.Max(1, (long)Math.Ceiling(seconds / Step - 0.001));
            for (long i = 0; i < frames; i++)
            {
                Time.realtimeSinceStartup = (float)(++count * (double)Step);
                Send("Update");
                Send("LateUpdate");
                GUI.fill = null;
                GUI.text = null;
                Send("OnGUI");
            }
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour component in GameObject.live.SelectMany(o => o.components).ToList())
            {
                component.Send(message);
            }
        }
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class Texture
    {
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public enum TextAnchor
    {
        MiddleCenter,
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    // Keeps what the current frame drew, in place of a screen.
    public static class GUI
    {
        public static int depth;
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        // The colour of the last fill and the text of the last label that this frame drew.
        public static Color? fill { get; internal set; }
        public static string text { get; internal set; }

        public static void DrawTexture(Rect position, Texture image) => fill = color;

        public static void Label(Rect position, string text, GUIStyle style) => GUI.text = text;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single,
    }

    public static class SceneManager
    {
        private static Scene active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName)
        {
            foreach (GameObject dropped in GameObject.live.Where(o => !o.kept).ToList())
            {
                GameObject.live.Remove(dropped);
                dropped.components.ForEach(c => c.Send("OnDisable"));
            }
            active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
