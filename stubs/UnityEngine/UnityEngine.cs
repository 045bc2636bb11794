// Stand-in for the Unity engine (UnityEngine.dll), which doesn't run outside the game: only the
// members the plugin and the game stand-in call. Like Unity, members that touch engine state throw
// UnityException off the main thread. Host.FixedStep plays the engine's part of one fixed tick.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        bool destroyed;

        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;

        // a destroyed object compares equal to null, as in Unity
        public static bool operator ==(Object a, Object b) => a ? (object)a == (object)b : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, with OnDestroy sent inside the call, whereas Unity
        /// delays it until after the current update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            Host.CheckMainThread();
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
            }
            o.destroyed = true;
            if (o is MonoBehaviour b) Host.Call(b, "OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Host.CheckMainThread();
            var coroutine = new Coroutine { owner = this, routine = routine };
            Host.Resume(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public sealed class WaitForFixedUpdate { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            Host.Enter();
            this.name = name;
        }

        public string name { get; }
        /// <summary>
        /// New objects start inactive here, while Unity creates them active.
        /// </summary>
        public bool activeSelf { get; private set; }

        public void SetActive(bool value)
        {
            Host.CheckMainThread();
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            Host.CheckMainThread();
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour b)
            {
                Host.behaviours.Add(b);
                // Only Awake is sent here, while Unity also sends OnEnable and, later, Start.
                Host.Call(b, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            Host.CheckMainThread();
            foreach (Component c in components)
                if (c is T t && t) return t;
            return null;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Physics
    {
        /// <summary>
        /// Gravity is fixed and read-only here, while Unity's can be set and defaults to -9.81 on
        /// y.
        /// </summary>
        static Vector3 value = new Vector3(0f, -30f, 0f);

        public static Vector3 gravity
        {
            get
            {
                Host.CheckMainThread();
                return value;
            }
        }
    }

    // stand-in only: the engine's player loop, reduced to what a fixed tick does for scripts
    public static class Host
    {
        static Thread mainThread;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> waiting = new List<Coroutine>();

        // the thread that builds the scene and runs the ticks is the main thread
        internal static void Enter() => mainThread = Thread.CurrentThread;

        internal static void CheckMainThread()
        {
            if (Thread.CurrentThread != mainThread)
                throw new UnityException("This can only be called from the main thread.");
        }

        // one fixed tick: FixedUpdate on every live behaviour, then the coroutines waiting for it
        public static void FixedStep()
        {
            Enter();
            behaviours.RemoveAll(b => !b);
            // Objects that are inactive still get FixedUpdate here, unlike in Unity.
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b) Call(b, "FixedUpdate");
            Coroutine[] resumed = waiting.ToArray();
            waiting.Clear();
            foreach (Coroutine c in resumed) Resume(c);
        }

        internal static void Resume(Coroutine c)
        {
            // Any yielded value waits for the next fixed step here, while in Unity a null yield
            // resumes after the next Update.
            if (c.owner && c.routine.MoveNext()) waiting.Add(c);
        }

        internal static void Call(MonoBehaviour b, string message)
        {
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(b, null); }
                    catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    return;
                }
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }
}
