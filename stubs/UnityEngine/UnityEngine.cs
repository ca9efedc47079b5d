// A stand-in for the Unity engine, which is not rebuilt here: only the UnityEngine members that the
// game's scripts and the start call, each doing its small real work. There is no renderer: the
// immediate-mode GUI draws each frame as lines of text (a label as its text, a button as [label], a
// text field as <N: text>, numbered in the order drawn). GUI.lines, GUI.clicked, GUI.typed, GUI.fields,
// Input.keyUp, Input.axes and GameObject.scene are the stand-in's own, for the start to hand in input
// and read the screen.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }

        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
        }
    }

    /// <summary>
    /// Kept as its Euler angles in degrees.
    /// </summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color yellow { get { return new Color(1, 0.92f, 0.016f, 1); } }
        public static Color red { get { return new Color(1, 0, 0, 1); } }
    }

    public class Object
    {
        public string name;

        /// <summary>
        /// Copies a game object, its transform and its components into the scene as "name(Clone)".
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = (GameObject)(Object)original;
            GameObject copy = new GameObject(source.name + "(Clone)");
            copy.tag = source.tag;
            copy.transform.position = source.transform.position;
            copy.transform.rotation = source.transform.rotation;
            foreach (Component component in source.GetComponents<Component>())
            {
                if (component is Transform) continue;
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            return (T)(Object)copy;
        }

        /// <summary>
        /// Takes a game object out of the scene.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject.scene.Remove((GameObject)obj);
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// The stand-in's own: every object in the scene, in the order made.
        /// </summary>
        public static List<GameObject> scene = new List<GameObject>();

        internal List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public bool activeSelf = true;
        public Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
                if (component is T) return (T)component;
            return null;
        }

        public T[] GetComponents<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (Component component in components)
                if (component is T) found.Add((T)component);
            return found.ToArray();
        }

        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>
        /// Finds an active object by name, as Unity does.
        /// </summary>
        public static GameObject Find(string name)
        {
            return scene.Find(g => g.activeSelf && g.name == name);
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return scene.FindAll(g => g.activeSelf && g.tag == tag).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation.eulerAngles = value; }
        }

        public Vector3 up { get { return Turn(new Vector3(0, 1, 0)); } }
        public Vector3 right { get { return Turn(new Vector3(1, 0, 0)); } }

        // Turns a vector as Unity's rotation does: about z, then x, then y.
        private Vector3 Turn(Vector3 v)
        {
            double toRadians = Math.PI / 180;
            double z = rotation.eulerAngles.z * toRadians, x = rotation.eulerAngles.x * toRadians, y = rotation.eulerAngles.y * toRadians;
            double x1 = v.x * Math.Cos(z) - v.y * Math.Sin(z), y1 = v.x * Math.Sin(z) + v.y * Math.Cos(z);
            double y2 = y1 * Math.Cos(x) - v.z * Math.Sin(x), z2 = y1 * Math.Sin(x) + v.z * Math.Cos(x);
            return new Vector3((float)(x1 * Math.Cos(y) + z2 * Math.Sin(y)), (float)y2, (float)(z2 * Math.Cos(y) - x1 * Math.Sin(y)));
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Collider : Component
    {
    }

    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }

        public void Stop() { isPlaying = false; }

        /// <summary>
        /// Plays nothing: logs the clip's name and the point.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            Debug.Log("PlayClipAtPoint " + clip.name + " at " + position);
        }
    }

    public class AudioClip : Object
    {
    }

    public class Texture : Object
    {
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }

        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public static class Application
    {
        public static bool runInBackground;
    }

    public static class Screen
    {
        public static bool showCursor = true;
        public static bool lockCursor;
    }

    public static class Time
    {
        public static float smoothDeltaTime;
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
    }

    public static class Input
    {
        /// <summary>
        /// The stand-in's own: the key released in this frame, and the axes held.
        /// </summary>
        public static KeyCode keyUp;
        public static Dictionary<string, float> axes = new Dictionary<string, float>();

        public static bool GetKeyUp(KeyCode key) { return key == keyUp; }

        public static float GetAxis(string axisName)
        {
            float value;
            axes.TryGetValue(axisName, out value);
            return value;
        }
    }

    public enum EventType
    {
        Repaint,
        KeyDown,
    }

    public class Event
    {
        public EventType type;
        public KeyCode keyCode;

        public static Event current = new Event();
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
    }

    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        /// <summary>
        /// The stand-in's own: the lines drawn in this frame, the label clicked in it, the text typed
        /// into its fields by number, and how many fields it has drawn.
        /// </summary>
        public static List<string> lines = new List<string>();
        public static string clicked;
        public static Dictionary<int, string> typed = new Dictionary<int, string>();
        public static int fields;

        public static void SetNextControlName(string name) { }

        public static void FocusControl(string name) { }

        public static string TextArea(Rect position, string text) { return Field(text); }

        internal static string Field(string text)
        {
            fields++;
            string typedText;
            if (typed.TryGetValue(fields, out typedText)) text = typedText;
            lines.Add("<" + fields + ": " + text + ">");
            return text;
        }
    }

    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.lines.Add("[" + text + "]");
            return text == GUI.clicked;
        }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.lines.Add(text); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.lines.Add(text); }

        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.Field(text); }

        public static string TextArea(string text, params GUILayoutOption[] options) { return GUI.Field(text); }

        public static void BeginArea(Rect screenRect) { }

        public static void BeginArea(Rect screenRect, Texture image)
        {
            if (image != null) GUI.lines.Add("(" + image.name + ")");
        }

        public static void EndArea() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }

        public static void EndHorizontal() { }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }

        public static void EndScrollView() { }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }

        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
    }
}
