/*
 * Stand-in for the engine's object model (UnityEngine.Object): instance ids, the destroyed-equals-
 * null rule, Instantiate (clones a whole hierarchy and wakes it), Destroy (now or after a delay)
 * and FindObjectsByType over the live objects. Engine is the stand-in's frame driver that the host
 * calls: it starts, updates and destroys on time, as the engine's player loop does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => id;

        public override string ToString() => name;

        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)(Object)Engine.Clone(original as GameObject ?? (original as Component)?.gameObject, position, rotation, null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
            => Engine.Clone(original, position, rotation, parent);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType(typeof(T), sortMode).Cast<T>().ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => Engine.Live().Where(o => type.IsInstanceOfType(o)
                && (o is GameObject g ? g.activeInHierarchy : ((Component)o).gameObject.activeInHierarchy)).ToArray();

        internal Object CloneMember()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            return copy;
        }
    }

    /// <summary>
    /// The frame driver of the engine stand-in. Frame advances the clocks, starts components that
    /// have not started, sends Update to every enabled behaviour and runs timed destroys.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<(Object Target, float At)> timed = new List<(Object, float)>();

        /// <summary>The device the engine reports; a dedicated server runs with none.</summary>
        public static Rendering.GraphicsDeviceType GraphicsDevice = Rendering.GraphicsDeviceType.Vulkan;

        internal static void Register(GameObject gameObject) => objects.Add(gameObject);

        /// <summary>
        /// Makes a prefab: an object outside the scene that neither wakes nor is found, and that
        /// Instantiate copies into the scene, as the game's loaded assets are.
        /// </summary>
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name) { asset = true };
            foreach (Type type in components) prefab.AddComponent(type);
            return prefab;
        }

        /// <summary>Adds a child object under parent, then its components.</summary>
        public static GameObject CreateChild(GameObject parent, string name, params Type[] components)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            foreach (Type type in components) child.AddComponent(type);
            return child;
        }

        internal static IEnumerable<Object> Live()
        {
            foreach (GameObject gameObject in objects.ToArray())
            {
                if (gameObject.destroyed) continue;
                yield return gameObject;
                foreach (Component component in gameObject.components.ToArray()) if (!component.destroyed) yield return component;
            }
        }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var behaviour in Live().OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled && !b.started).ToArray())
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in Live().OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled && b.started).ToArray())
                if (!behaviour.destroyed) Send(behaviour, "Update");
            foreach (var entry in timed.Where(e => e.At <= Time.time).ToArray())
            {
                timed.Remove(entry);
                Destroy(entry.Target, 0f);
            }
        }

        /// <summary>Destroys every object, as unloading a scene does.</summary>
        public static void Clear()
        {
            foreach (GameObject gameObject in objects.ToArray()) if (gameObject.transform.parent == null) Destroy(gameObject, 0f);
            objects.Clear();
            timed.Clear();
        }

        internal static void Destroy(Object target, float delay)
        {
            if (target is null || target.destroyed) return;
            if (delay > 0f) { timed.Add((target, Time.time + delay)); return; }
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject, 0f);
                foreach (Component component in gameObject.components.ToArray()) Destroy(component, 0f);
                gameObject.transform.SetParent(null, true);
                gameObject.destroyed = true;
                objects.Remove(gameObject);
            }
            else if (target is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken) Send(behaviour, "OnDestroy");
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
        }

        /// <summary>
        /// Calls a message method by name, searching from the most derived type upwards, as the
        /// engine does for Awake, Start, Update and OnDestroy.
        /// </summary>
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }

        internal static void Awaken(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(false))
            {
                if (behaviour.awoken || behaviour.destroyed) continue;
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
        }

        /// <summary>
        /// Copies a hierarchy: every component is copied field by field, and references to objects
        /// inside the copied hierarchy are pointed at their copies. The copy is then woken.
        /// </summary>
        internal static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            copy.asset = false;
            foreach (var pair in map)
            {
                if (pair.Value is not Component component) continue;
                for (Type type = component.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(component);
                        if (value is Object reference && map.TryGetValue(reference, out Object mapped)) field.SetValue(component, mapped);
                        // Lists and arrays are copied, as the engine copies serialized ones.
                        if (value is not System.Collections.IList list) continue;
                        var copied = (System.Collections.IList)(value is Array array ? array.Clone() : Activator.CreateInstance(value.GetType(), list));
                        for (int i = 0; i < copied.Count; i++)
                            if (copied[i] is Object item && map.TryGetValue(item, out Object mappedItem)) copied[i] = mappedItem;
                        field.SetValue(component, copied);
                    }
            }
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Awaken(copy);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)original.CloneMember();
            map[original] = copy;
            copy.components = new List<Component>();
            Register(copy);
            foreach (Component component in original.components)
            {
                var clone = (Component)component.CloneMember();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour) { behaviour.awoken = false; behaviour.started = false; }
                if (clone is Transform transform) { transform.children = new List<Transform>(); transform.parentTransform = null; copy.transform = transform; }
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in original.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }
}
