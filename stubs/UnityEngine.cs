// A stand-in for the parts of the Unity engine that the game's scripts call. Unity is the host of
// these scripts and can't run here, so this holds only the members they call; EngineLoop does the
// engine's part of calling Awake, Start and Update. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class ExecuteAlways : Attribute { }
    public class SerializeField : Attribute { }
    public class HideInInspector : Attribute { }

    public class Object
    {
        static readonly List<GameObject> toDestroy = new List<GameObject>();
        internal bool destroyed;

        internal virtual bool IsDestroyed => destroyed;

        public static implicit operator bool(Object obj) => obj is not null && !obj.IsDestroyed;

        // Copies the whole hierarchy under the parent. Listeners added at run time are not copied.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            copy.transform.position = original.transform.position;
            copy.transform.SetParent(parent);
            foreach (var component in original.components.Skip(1))
            {
                copy.components.Add(component.CopyTo(copy));
            }
            foreach (var child in original.transform.children)
            {
                Instantiate(child.gameObject, copy.transform);
            }
            return copy;
        }

        // Carried out at the end of the frame, as Unity does.
        public static void Destroy(GameObject gameObject) => toDestroy.Add(gameObject);

        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyPending()
        {
            foreach (var gameObject in toDestroy)
            {
                gameObject.transform.SetParent(null);
                foreach (var transform in gameObject.GetComponentsInChildren<Transform>())
                {
                    transform.gameObject.destroyed = true;
                }
            }
            toDestroy.Clear();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal override bool IsDestroyed => gameObject.destroyed;

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal virtual Component CopyTo(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        public string name;
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        // Like Unity's, this looks at the object itself first, and also under inactive objects.
        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent { get; private set; }
        internal readonly List<Transform> children = new List<Transform>();
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) =>
            new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public enum KeyCode { LeftShift }

    // The host sets the cursor, the left button and the held keys; the engine's loop remembers the
    // button of the frame before, so that a press or a release shows for one frame.
    public static class Input
    {
        public static Vector3 mousePosition;
        public static bool leftButtonHeld;
        public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        internal static bool leftButtonHeldBefore;

        public static bool GetMouseButton(int button) => button == 0 && leftButtonHeld;
        public static bool GetMouseButtonDown(int button) => GetMouseButton(button) && !leftButtonHeldBefore;
        public static bool GetMouseButtonUp(int button) => button == 0 && !leftButtonHeld && leftButtonHeldBefore;
        public static bool GetKey(KeyCode key) => keysHeld.Contains(key);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying => true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    // Nothing is rendered: a world point's x and y are the screen's pixels.
    public class Camera
    {
        public static Camera main { get; } = new Camera();

        public Vector3 WorldToScreenPoint(Vector3 position) => position;
    }

    // Not one of Unity's types: the engine's loop, which the host drives.
    public static class EngineLoop
    {
        static GameObject scene;

        // Loading a scene replaces the one before and calls Awake, then Start, on its behaviours.
        public static void Load(GameObject root)
        {
            scene = root;
            Call("Awake");
            Call("Start");
            Object.DestroyPending();
        }

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Call("Update");
            Object.DestroyPending();
            Input.leftButtonHeldBefore = Input.leftButtonHeld;
        }

        // In hierarchy order, on active objects; Unity calls these methods whether private or not.
        static void Call(string method)
        {
            foreach (var behaviour in scene.GetComponentsInChildren<MonoBehaviour>().Where(b => b.gameObject.activeInHierarchy))
            {
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        UnityAction calls;

        public void AddListener(UnityAction call) => calls += call;
        public void Invoke() => calls?.Invoke();
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new UnityEvent();

        internal override Component CopyTo(GameObject owner)
        {
            var copy = (Button)base.CopyTo(owner);
            copy.onClick = new UnityEvent();
            return copy;
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text;
    }
}
