// Stand-in for the host game's engine (not the real one): MonoBehaviour, coroutines, the frame loop, time and keys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool uAwoken, uStarted;

        public Coroutine StartCoroutine(IEnumerator _routine) { return PlayerLoop.Start(this, _routine); }

        internal override void uOnCloned() { uAwoken = uStarted = false; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int frame;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The host side drives the engine: one call is one frame.
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly List<Coroutine> running = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> calls = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// The loop sends only Start and Update each frame, with Awake and OnDestroy coming from
        /// Wake and Drop. Unity also sends OnEnable, OnDisable, LateUpdate, FixedUpdate and other
        /// messages, and none of these ever reach a script here.
        /// </summary>
        public static void RunFrame(float _dt)
        {
            Time.deltaTime = _dt;
            Time.time += _dt;
            Time.frameCount++;
            Input.BeginFrame();
            MonoBehaviour[] all = live.ToArray();
            foreach (MonoBehaviour mb in all)
            {
                if (Ready(mb) && !mb.uStarted)
                {
                    mb.uStarted = true;
                    Call(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in all)
            {
                if (Ready(mb) && mb.uStarted)
                {
                    Call(mb, "Update");
                }
            }
            foreach (Coroutine c in running.ToArray())
            {
                if (c.frame != Time.frameCount)
                {
                    Step(c);
                }
            }
            Input.EndFrame();
        }

        static bool Ready(MonoBehaviour _mb)
        {
            if (!_mb || !_mb.gameObject.activeInHierarchy)
            {
                return false;
            }
            Wake(_mb);
            return _mb.enabled;
        }

        internal static void Add(MonoBehaviour _mb)
        {
            live.Add(_mb);
            Wake(_mb);
        }

        internal static void Wake(MonoBehaviour _mb)
        {
            if (!_mb.uAwoken && _mb && _mb.gameObject.activeInHierarchy)
            {
                _mb.uAwoken = true;
                Call(_mb, "Awake");
            }
        }

        internal static void Drop(MonoBehaviour _mb)
        {
            live.Remove(_mb);
            if (_mb.uAwoken)
            {
                Call(_mb, "OnDestroy");
            }
        }

        // Runs to the first yield at once, like the engine; later steps come once a frame.
        internal static Coroutine Start(MonoBehaviour _mb, IEnumerator _routine)
        {
            Coroutine c = new Coroutine { owner = _mb };
            c.stack.Push(_routine);
            running.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine _c)
        {
            _c.frame = Time.frameCount;
            if (_c.owner && _c.owner.gameObject.activeInHierarchy)
            {
                try
                {
                    while (_c.stack.Count > 0)
                    {
                        IEnumerator top = _c.stack.Peek();
                        if (!top.MoveNext())
                        {
                            _c.stack.Pop();
                        }
                        else if (top.Current is IEnumerator sub)
                        {
                            _c.stack.Push(sub);
                        }
                        else
                        {
                            // Any yielded value other than an IEnumerator, such as null or a wait
                            // object, resumes the coroutine on the next frame. In Unity, a
                            // WaitForSeconds holds the coroutine for that many seconds, and a
                            // yielded Coroutine holds it until that coroutine ends.
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
            running.Remove(_c);
        }

        static void Call(MonoBehaviour _mb, string _name)
        {
            Type type = _mb.GetType();
            if (!calls.TryGetValue((type, _name), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(_name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                calls[(type, _name)] = m;
            }
            try
            {
                m?.Invoke(_mb, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode _key) { return held.Contains(_key); }
        public static bool GetKeyDown(KeyCode _key) { return down.Contains(_key); }

        // Host side: a player's key; a press shows in GetKeyDown during the next frame only.
        public static void SetKey(KeyCode _key, bool _down)
        {
            if (!_down)
            {
                held.Remove(_key);
            }
            else if (held.Add(_key))
            {
                pressed.Add(_key);
            }
        }

        internal static void BeginFrame()
        {
            down.UnionWith(pressed);
            pressed.Clear();
        }

        internal static void EndFrame() { down.Clear(); }
    }

    public enum KeyCode
    {
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F = 102,
        Keypad1 = 257, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        RightAlt = 307,
        LeftAlt = 308,
    }
}
