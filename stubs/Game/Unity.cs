// Stand-in for the Unity engine: only the types and members that the mod and the game stand-in call.
// Objects are plain C# objects; a GameObject holds its components, and Debug.Log goes to the host.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;
        private readonly int m_instanceId = ++s_nextInstanceId;

        public string name { get; set; } = "";

        public int GetInstanceID() => m_instanceId;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in m_components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (GameObject go = this; go != null; go = go.transform.parent?.gameObject)
            {
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        /// <summary>
        /// A plain field here, so setting it only changes this link, unlike Unity, where parent is
        /// a property that also moves the transform into the new parent's child list.
        /// </summary>
        public Transform parent;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Collider : Component { }

    public sealed class Sprite : Object { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        // The outermost canvas above this one.
        public Canvas rootCanvas => transform.parent?.GetComponentInParent<Canvas>()?.rootCanvas ?? this;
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
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Time
    {
        // Seconds on the game clock, set by the host at each frame.
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        // Where this game's log goes: the host's output.
        internal static Action<string> s_sink;

        /// <summary>
        /// With no sink set the message is dropped, unlike Unity, which writes Debug.Log output to
        /// its log.
        /// </summary>
        public static void Log(object message) => s_sink?.Invoke(message?.ToString());
    }
}
