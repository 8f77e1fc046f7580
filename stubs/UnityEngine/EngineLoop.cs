// Stand-in for Unity's player loop, driven by the example host: Time from a real clock, network
// messages, Start and Update of active behaviours, coroutines, one OnGUI pass, then the pending
// destroys. Also Time, coroutines and the scene manager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<Behaviour> Behaviours = new();
        static readonly List<Coroutine> Routines = new();
        static readonly List<(Object obj, float at)> Destroys = new();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        internal static void Register(Behaviour b) => Behaviours.Add(b);

        internal static void Invoke(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); t != null && m == null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            if (m == null) return;
            // Only a parameterless method is found, and its return value is dropped. So the body
            // of an IEnumerator Start never runs here, while Unity runs such a Start as a
            // coroutine.
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"Exception in {b.GetType().Name}.{message}: {e.InnerException}"); }
        }

        internal static void ScheduleDestroy(Object obj, float t) => Destroys.Add((obj, Time.time + t));

        /// <summary>Runs one frame of the game.</summary>
        public static void RunFrame()
        {
            Time.BeginFrame();
            InputSystem.Keyboard.BeginFrame();
            Unity.Netcode.NetworkManager.Singleton?.DispatchPending();

            Behaviours.RemoveAll(b => b.destroyed);
            foreach (var b in Behaviours.ToArray())
            {
                if (b.destroyed || !b.isActiveAndEnabled) continue;
                if (!b.started)
                {
                    b.started = true;
                    Invoke(b, "Start");
                }
            }
            foreach (var b in Behaviours.ToArray())
                if (!b.destroyed && b.started && b.isActiveAndEnabled) Invoke(b, "Update");

            foreach (var c in Routines.ToArray()) c.Step();
            Routines.RemoveAll(c => c.done);

            GUI.BeginPass();
            foreach (var b in Behaviours.ToArray())
                if (!b.destroyed && b.started && b.isActiveAndEnabled) Invoke(b, "OnGUI");
            GUI.EndPass();

            foreach (var d in Destroys.Where(d => d.at <= Time.time).ToArray())
            {
                Destroys.Remove(d);
                Object.DestroyImmediate(d.obj);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Routines.Add(c);
            // As in the engine, the routine runs at once up to its first yield.
            c.Step();
            return c;
        }

    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation
    {
        public virtual bool isDone => true;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> _stack = new();
        float _wakeAt;
        AsyncOperation _waitFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal void Step()
        {
            if (done) return;
            // A routine ends with its behaviour; it waits while the object is inactive.
            if (owner == null) { done = true; return; }
            // Unity stops a coroutine for good when its GameObject is deactivated. Here the
            // coroutine only pauses and resumes once the object is active again.
            if (!owner.gameObject.activeInHierarchy) return;
            if (Time.time < _wakeAt || (_waitFor != null && !_waitFor.isDone)) return;
            _waitFor = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Exception in coroutine: " + e);
                    done = true;
                    return;
                }
                if (!more) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case WaitForSeconds w: _wakeAt = Time.time + w.seconds; return;
                    case AsyncOperation op: _waitFor = op; return;
                    case Coroutine other: _waitFor = new CoroutineWait(other); return;
                    default: return;
                }
            }
            done = true;
        }

        sealed class CoroutineWait : AsyncOperation
        {
            readonly Coroutine _c;
            public CoroutineWait(Coroutine c) => _c = c;
            public override bool isDone => _c.done;
        }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static double _last;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;

        internal static void BeginFrame()
        {
            double now = Clock.Elapsed.TotalSeconds;
            // The engine caps one frame's step at a third of a second.
            deltaTime = (float)Math.Min(now - _last, 0.3333);
            _last = now;
            // Unity advances time by the capped deltaTime, so after a long frame it falls behind
            // the real clock. Here time is the real clock, so it can jump further than deltaTime.
            time = (float)now;
            frameCount++;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal SceneData data;
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects()
        {
            var d = data;
            return GameObject.All.Where(g => !g.destroyed && g.transform.parent == null && g.sceneInternal.data == d).ToArray();
        }
    }

    internal sealed class SceneData
    {
        public string name;
        public bool loaded = true;
    }

    public static class SceneManager
    {
        static readonly List<SceneData> Scenes = new();
        static Scene _active;
        internal static readonly Scene DontDestroyScene = new() { data = new SceneData { name = "DontDestroyOnLoad" } };

        public static Scene GetActiveScene()
        {
            if (_active.data == null) _active = CreateScene("SampleScene");
            return _active;
        }

        public static Scene GetSceneByName(string name) =>
            new() { data = Scenes.FirstOrDefault(s => s.loaded && s.name == name) };

        /// <summary>A new empty scene, loaded beside the others.</summary>
        public static Scene CreateScene(string name)
        {
            var data = new SceneData { name = name };
            Scenes.Add(data);
            return new Scene { data = data };
        }

        /// <summary>Unloads the scene: its objects are destroyed.</summary>
        public static void UnloadScene(Scene scene)
        {
            foreach (var go in scene.GetRootGameObjects()) Object.DestroyImmediate(go);
            scene.data.loaded = false;
            Scenes.Remove(scene.data);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // Unity refuses a GameObject that is not a root, with an error. This stub silently
            // leaves such an object's scene unchanged.
            if (go.transform.parent == null) go.sceneInternal = scene;
        }
    }
}
