// Stand-in for the Unity engine's core (UnityEngine): objects, the hierarchy, components, frames,
// input and the few value types that the plug-in calls. It is not Unity: it keeps a registry of live
// objects in creation order and runs frames only when a host calls StandIn.RunFrame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Registry = new List<Object>();
        private bool _destroyed;

        public Object()
        {
            Registry.Add(this);
        }

        public virtual string name { get; set; }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Registry.OfType<T>().Where(IsLoaded).ToArray();
        }

        /// <summary>
        /// Destruction takes effect at once and calls no OnDisable or OnDestroy; Unity delays
        /// destruction until after the current Update loop and sends those messages.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Transform child in gameObject.transform.Children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in gameObject.Components.ToArray()) component.MarkDestroyed();
                if (gameObject.transform.parent != null) gameObject.transform.parent.Children.Remove(gameObject.transform);
            }
            else
            {
                Component component = obj as Component;
                if (component != null) component.gameObject.Components.Remove(component);
            }
            obj.MarkDestroyed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            Component component = target as Component;
            GameObject gameObject = component != null ? component.gameObject : target as GameObject;
            if (gameObject != null) gameObject.KeptOnLoad = true;
        }

        internal void MarkDestroyed()
        {
            _destroyed = true;
            Registry.Remove(this);
        }

        private static bool IsLoaded(Object obj)
        {
            Component component = obj as Component;
            if (component != null) return component.gameObject.activeInHierarchy;
            GameObject gameObject = obj as GameObject;
            return gameObject == null || gameObject.activeInHierarchy;
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x._destroyed;
            bool yNull = ReferenceEquals(y, null) || y._destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            // This is plain reference equality, so a destroyed object's Equals(null) is false
            // here, while Unity's Equals follows the same null rule as ==.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }
    }

    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptOnLoad;
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            // Every object gets a RectTransform here; Unity's constructor adds a plain Transform.
            AddComponent(typeof(RectTransform));
        }

        public Transform transform
        {
            get { return (Transform)Components[0]; }
        }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            // A destroyed object reads as inactive here; Unity throws MissingReferenceException
            // when a property of a destroyed object is read.
            get { return this != null && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes; Unity also sends OnEnable or OnDisable to the behaviours
            // whose state this switches.
            _activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.Attach(this);
            Components.Add(component);
            // Awake runs at once, even on an inactive object, and OnEnable and Start never run;
            // Unity calls Awake and OnEnable once the object is active, and Start before its first
            // Update.
            if (component is MonoBehaviour) StandIn.SendToBehaviour(component, "Awake", null, false);
            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return Components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        /// <summary>Self first, then the children depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectChildren(this, includeInactive, result);
            return result.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentsInParent<T>(false).FirstOrDefault();
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.Components.OfType<T>());
            }
            return result.ToArray();
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().ToArray())
            {
                received |= StandIn.SendToBehaviour(behaviour, methodName, value, true);
            }
            // Written to standard output; Unity reports a missing receiver as a logged error.
            if (!received && options == SendMessageOptions.RequireReceiver) Console.WriteLine("[Unity] SendMessage " + methodName + " has no receiver.");
        }

        private static void CollectChildren<T>(GameObject gameObject, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            result.AddRange(gameObject.Components.OfType<T>());
            foreach (Transform child in gameObject.transform.Children) CollectChildren(child.gameObject, includeInactive, result);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject
        {
            get { return _gameObject; }
        }

        public Transform transform
        {
            get { return _gameObject.transform; }
        }

        public override string name
        {
            get { return _gameObject.name; }
            set { _gameObject.name = value; }
        }

        internal void Attach(GameObject gameObject)
        {
            _gameObject = gameObject;
        }

        public T GetComponent<T>()
        {
            return _gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return _gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return _gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return _gameObject.GetComponentInParent<T>();
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            return _gameObject.GetComponentsInParent<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag; setting it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled
        {
            get { return enabled && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        /// <summary>World position in screen pixels; the stand-in has no local space.</summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value); }
        }

        public void SetParent(Transform newParent)
        {
            if (_parent != null) _parent.Children.Remove(this);
            _parent = newParent;
            if (newParent != null) newParent.Children.Add(this);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == ancestor) return true;
            }
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>Width and height in pixels, centred on position.</summary>
        public Vector3 size { get; set; }

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            float halfWidth = size.x / 2f;
            float halfHeight = size.y / 2f;
            fourCornersArray[0] = position + new Vector3(-halfWidth, -halfHeight, 0f);
            fourCornersArray[1] = position + new Vector3(-halfWidth, halfHeight, 0f);
            fourCornersArray[2] = position + new Vector3(halfWidth, halfHeight, 0f);
            fourCornersArray[3] = position + new Vector3(halfWidth, -halfHeight, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

    public class Renderer : Component
    {
        /// <summary>Settable in the stand-in, which has no cameras that cull.</summary>
        public bool isVisible { get; set; } = true;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Sprite(string name)
        {
            this.name = name;
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            // This is the first camera on an active object, in creation order; Unity's Camera.main
            // is the first enabled camera tagged MainCamera.
            get { return FindObjectsOfType<Camera>().FirstOrDefault(); }
        }

        /// <summary>World units are screen pixels in the stand-in, so the point is returned as it is.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return position;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included, in creation order.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Registry.OfType<T>().ToArray();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed; Unity reports the actual screen or window size.
        /// </summary>
        public static int width
        {
            get { return 1920; }
        }

        public static int height
        {
            get { return 1080; }
        }
    }

    public static class Time
    {
        /// <summary>
        /// This only advances when a host runs a frame; Unity's unscaledTime follows real time
        /// since startup.
        /// </summary>
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Space = 32,
        BackQuote = 96,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        PageUp = 280,
        PageDown = 281
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return Down.Contains(key);
        }
    }

    /// <summary>Calls that only a stand-in host makes: Unity itself runs the frames and reads the keyboard.</summary>
    public static class StandIn
    {
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        /// <summary>The key is down during the next frame only.</summary>
        public static void PressKey(KeyCode key)
        {
            Input.Pressed.Add(key);
        }

        /// <summary>One frame of 1/60 s game time: Update on every enabled behaviour of active objects, then LateUpdate.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledTime += 1f / 60f;
            Input.Down.Clear();
            Input.Down.UnionWith(Input.Pressed);
            Input.Pressed.Clear();
            RunMessage("Update");
            RunMessage("LateUpdate");
        }

        private static void RunMessage(string message)
        {
            foreach (MonoBehaviour behaviour in Object.Registry.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour != null && behaviour.isActiveAndEnabled) SendToBehaviour(behaviour, message, null, false);
            }
        }

        /// <summary>Calls the named method, public or not and declared anywhere in the type's hierarchy, with the value when it takes one.</summary>
        internal static bool SendToBehaviour(Component behaviour, string methodName, object value, bool withValue)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), methodName);
            if (method == null) return false;
            try
            {
                method.Invoke(behaviour, method.GetParameters().Length == 0 ? null : new object[] { withValue ? value : null });
            }
            catch (TargetInvocationException ex)
            {
                // Unity logs an exception from a message and goes on with the others.
                Console.WriteLine("[Unity] " + behaviour.GetType().Name + "." + methodName + ": " + ex.InnerException);
            }
            return true;
        }

        private static MethodInfo FindMessage(Type type, string methodName)
        {
            string key = type.FullName + "." + methodName;
            MethodInfo method;
            if (Messages.TryGetValue(key, out method)) return method;
            for (Type t = type; t != null && method == null; t = t.BaseType)
            {
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                          .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length <= 1);
            }
            Messages[key] = method;
            return method;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        /// <summary>Rounds half to even, as Unity does.</summary>
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }
}
