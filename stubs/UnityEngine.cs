// Plain stand-in for the Unity engine: objects, components and the messages Awake and OnDestroy.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>Destroying a GameObject or a component sends OnDestroy, as the engine does.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once, with components removed and OnDestroy run before
            // Destroy returns, whereas Unity defers it to the end of the current frame.
            var components = obj is GameObject go ? go.Components.ToList() : new List<Component> { (Component)obj };
            foreach (var component in components)
            {
                component.gameObject.Components.Remove(component);
                GameObject.SendMessage(component, "OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name = null) => this.name = name;

        /// <summary>Creates the component and calls its Awake at once.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        internal static void SendMessage(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }

    public sealed class Sprite : Object { }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft, MiddleCenter }
}
