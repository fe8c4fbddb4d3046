// Stand-in for the Unity engine (UnityEngine): behaviours, coroutines and the frame loop the host drives (EngineHost).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            EngineHost.running.Add(c);
            EngineHost.Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine) => EngineHost.running.Remove(routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool endOfFrame;

        internal Coroutine() { }
    }

    public sealed class WaitForEndOfFrame { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) => this.order = order;
        public int order { get; }
    }

    /// <summary>
    /// The host's side of the engine (stand-in only): the game stand-in, the example and the tests drive frames and scenes.
    /// </summary>
    public static class EngineHost
    {
        internal const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        static readonly Dictionary<Type, Messages> messages = new Dictionary<Type, Messages>();
        static float frameStart;

        sealed class Messages
        {
            public MethodInfo awake, start, update, lateUpdate;
            public int order;
        }

        public static string SceneName { get; private set; } = "";

        /// <summary>
        /// A coroutine yielding null resumes after Update of the next frame; one yielding
        /// WaitForEndOfFrame at the end of the frame it yielded in.
        /// </summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            float now = Time.realtimeSinceStartup;
            Time.unscaledDeltaTime = now - frameStart;
            frameStart = now;
            components.RemoveAll(c => c.destroyed);
            var behaviours = components.OfType<MonoBehaviour>().OrderBy(b => Of(b).order).ToList();
            var waiting = running.ToArray();
            foreach (var b in behaviours)
                if (!b.started && Live(b))
                {
                    Awake(b);
                    b.started = true;
                    Call(b, Of(b).start);
                }
            foreach (var b in behaviours) if (Live(b)) Call(b, Of(b).update);
            foreach (var c in waiting) if (!c.endOfFrame) Step(c);
            foreach (var b in behaviours) if (Live(b)) Call(b, Of(b).lateUpdate);
            Canvas.Render();
            foreach (var c in running.ToArray()) if (c.endOfFrame) Step(c);
        }

        public static void LoadScene(string name)
        {
            foreach (var t in components.OfType<Transform>().Where(t => !t.destroyed && t.parent == null && !t.gameObject.kept).ToList())
                Object.Destroy(t.gameObject);
            SceneName = name;
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Awake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Call(b, Of(b).awake);
        }

        static Messages Of(MonoBehaviour b)
        {
            var type = b.GetType();
            if (!messages.TryGetValue(type, out var m))
                messages[type] = m = new Messages
                {
                    awake = Find(type, "Awake"), start = Find(type, "Start"), update = Find(type, "Update"),
                    lateUpdate = Find(type, "LateUpdate"), order = type.GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0
                };
            return m;
        }

        /// <summary>
        /// Messages may be private and declared on a base type, which GetMethod alone does not search.
        /// </summary>
        static MethodInfo Find(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var m = type.GetMethod(name, Declared, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>
        /// As in the engine, a message or coroutine that throws is logged and the frame goes on.
        /// </summary>
        static void Call(MonoBehaviour b, MethodInfo message)
        {
            try
            {
                message?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.Write(LogType.Exception, e.InnerException);
            }
        }

        internal static void Step(Coroutine c)
        {
            if (!running.Contains(c)) return;
            try
            {
                // In this stub only a destroyed owner ends a coroutine. In Unity, deactivating the
                // owner's game object also stops its coroutines, and StartCoroutine will not start
                // one on an inactive object.
                if (!c.owner.destroyed && c.routine.MoveNext())
                {
                    c.endOfFrame = c.routine.Current is WaitForEndOfFrame;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.Write(LogType.Exception, e);
            }
            running.Remove(c);
        }
    }
}
