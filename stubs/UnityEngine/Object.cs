// Stand-in for Unity's object model: Object with Unity's null rule (a destroyed object equals
// null), GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Instantiate, Destroy
// and the Find calls. Not the engine: only what the plugin and the example host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        static bool Alive(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (Alive(obj)) EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child target moves its whole root here, while Unity applies this only to root
            // objects and their components and warns about anything else.
            if (go != null) go.transform.root.gameObject.sceneInternal = SceneManager.DontDestroyScene;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.CloneHierarchy(null);
            // A component is copied alone here and stays on its own GameObject, while Unity clones
            // the whole GameObject and returns the matching component of the copy.
            var copy = (Object)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Instantiate(original, position, rotation, null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var clone = original.CloneHierarchy(parent);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // Only objects active in the hierarchy, as the engine does.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        internal Scene sceneInternal;
        bool _activeSelf = true;
        string _tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            sceneInternal = SceneManager.GetActiveScene();
            var t = new Transform();
            t.gameObjectInternal = this;
            components.Add(t);
            All.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag
        {
            get => _tag;
            set
            {
                if (!Tags.Contains(value)) throw new UnityException($"Tag: {value} is not defined.");
                _tag = value;
            }
        }
        // The game's tags; setting any other throws as the engine does.
        static readonly HashSet<string> Tags = new() { "Untagged", "Player", "PhysicsProp", "InteractTrigger", "Grass", "Concrete", "Gravel" };

        public Scene scene => transform.root.gameObject.sceneInternal;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (activeInHierarchy) foreach (var b in GetComponentsInChildren<Behaviour>(false)) b.WakeIfActive();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectInternal = this;
            components.Add(c);
            if (c is Behaviour b) b.WakeIfActive();
            return c;
        }

        public T GetComponent<T>() where T : class => components.FirstOrDefault(c => c is T && !c.destroyed) as T;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> list, bool includeInactive) where T : class
        {
            if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (var c in go.components)
                if (c is T t && !c.destroyed) list.Add(t);
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, list, includeInactive);
        }

        // By name, or by a path of names from a root object ("Environment/HangarShip").
        public static GameObject Find(string path)
        {
            var parts = path.Trim('/').Split('/');
            foreach (var go in All)
            {
                if (go.destroyed || !go.activeInHierarchy || go.name != parts[^1]) continue;
                var t = go.transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.parent;
                    ok = t != null && t.name == parts[i];
                }
                if (ok && (parts.Length == 1 || path.StartsWith("/") == false || t.parent == null)) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = Mesh.Primitive(type); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            destroyed = true;
            transform.SetParent(null, false);
            All.Remove(this);
        }

        // A copy of this object with its children and components; references between them point
        // at the copies, as the engine's Instantiate does.
        internal GameObject CloneHierarchy(Transform parent)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var clone = CopyTree(this, map);
            clone.name = name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Value is not Component c) continue;
                for (var t = c.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out var mapped))
                            f.SetValue(c, mapped);
            }
            clone.transform.SetParent(parent, false);
            if (parent == null) clone.sceneInternal = SceneManager.GetActiveScene();
            foreach (var b in clone.GetComponentsInChildren<Behaviour>(true)) b.WakeIfActive();
            return clone;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, _tag = src._tag, _activeSelf = src._activeSelf, hideFlags = src.hideFlags };
            map[src] = go;
            var t = go.transform;
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            map[src.transform] = t;
            foreach (var c in src.components.Skip(1))
            {
                if (c.destroyed) continue;
                var copy = (Component)c.CloneFor(go);
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children)
            {
                var cc = CopyTree(child.gameObject, map);
                cc.transform.SetParent(t, false);
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectInternal;
        public GameObject gameObject => gameObjectInternal;
        public Transform transform => gameObjectInternal?.transform;
        // A component's name is its GameObject's.
        public override string name { get => gameObjectInternal?.name ?? base.name; set { if (gameObjectInternal != null) gameObjectInternal.name = value; else base.name = value; } }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Object CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObjectInternal = owner;
            copy.destroyed = false;
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            gameObjectInternal?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool awoken, started;
        public bool enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (value) WakeIfActive();
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;

        internal override Object CloneFor(GameObject owner)
        {
            var copy = (Behaviour)base.CloneFor(owner);
            copy.awoken = copy.started = false;
            return copy;
        }

        // Awake runs once the object is active in the hierarchy (at once in AddComponent when it is).
        internal void WakeIfActive()
        {
            if (awoken || destroyed || gameObject == null || !gameObject.activeInHierarchy) return;
            awoken = true;
            EngineLoop.Register(this);
            EngineLoop.Invoke(this, "Awake");
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (awoken) EngineLoop.Invoke(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
