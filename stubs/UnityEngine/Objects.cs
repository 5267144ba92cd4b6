// Stand-in for Unity's object model (Object, GameObject, components, MonoBehaviour and its
// coroutines) and for the engine's frame loop, which the start program and the tests drive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Every live component of the given type, in the order they were added.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return EngineLoop.Components.OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Creates the component on this object and runs its Awake at once, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            EngineLoop.Components.Add(component);
            EngineLoop.Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent = parent;
        }
    }

    public class Behaviour : Component
    {
    }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal object Waiting;
        internal int SteppedAt;
        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now; the frame loop resumes it from there.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { Routine = routine };
            EngineLoop.Step(coroutine);
            if (!coroutine.Done) EngineLoop.Coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine == null) return;
            coroutine.Done = true;
            EngineLoop.Coroutines.Remove(coroutine);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>
    /// The engine's frame loop. Each frame moves the clock on, moves every playing AudioSource on,
    /// calls Update of every live MonoBehaviour, resumes coroutines and calls OnGUI.
    /// </summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 0.02f;

        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        private static int frame;

        public static void Frame()
        {
            frame++;
            Time.unscaledTime += FrameSeconds;
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>()) source.Advance(FrameSeconds);
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                Call(behaviour, "Update");
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (coroutine.Done || coroutine.SteppedAt == frame) continue;
                AsyncOperation operation = coroutine.Waiting as AsyncOperation;
                if (operation != null && !operation.isDone) continue;
                Step(coroutine);
            }
            Coroutines.RemoveAll(coroutine => coroutine.Done);
            GUI.Labels.Clear();
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                Call(behaviour, "OnGUI");
        }

        internal static void Step(Coroutine coroutine)
        {
            coroutine.SteppedAt = frame;
            if (coroutine.Routine.MoveNext()) coroutine.Waiting = coroutine.Routine.Current;
            else coroutine.Done = true;
        }

        /// <summary>Calls a message method such as Update by name, private or not, as Unity finds it.</summary>
        internal static void Call(Component target, string message)
        {
            MethodInfo method;
            string key = target.GetType().AssemblyQualifiedName + "." + message;
            if (!methods.TryGetValue(key, out method))
            {
                for (Type type = target.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException error) { Console.WriteLine("[Error  :   Unity] " + target.GetType().Name + "." + message + ": " + error.InnerException); }
        }
    }
}
