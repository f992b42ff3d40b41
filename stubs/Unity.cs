// Stand-in for the Unity engine: objects with their components and parents, the component life
// cycle (Awake, OnDestroy), the console log and key presses, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>Removes a component from its object and runs its OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                Call(component, "OnDestroy");
            }
        }

        internal static void Call(Object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }

    public class GameObject : Object
    {
        private readonly GameObject parent;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            this.parent = parent;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        /// <summary>The first component of type T on this object, else on its parents, nearest first.</summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (GameObject obj = this; obj != null; obj = obj.parent)
                foreach (Component component in obj.components)
                    if (component is T found)
                        return found;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Input
    {
        private static readonly Regex keyName = new Regex(
            "^([a-z0-9]|f([1-9]|1[0-2])|space|tab|return|escape|backspace|(left|right) (shift|ctrl|alt))$");

        /// <summary>The key that the host presses in the current frame, else null.</summary>
        public static string pressedKey;

        public static bool GetKeyDown(string name)
        {
            if (!keyName.IsMatch(name))
                throw new ArgumentException("Input Key named: " + name + " is unknown");
            return name == pressedKey;
        }
    }
}
