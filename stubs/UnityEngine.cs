// Stand-in for the Unity engine's object model and player loop: objects, components, the Transform
// tree, frames, coroutines and sphere physics. Only what the mod and the host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave }
    public enum QueryTriggerInteraction { Collide }

    public class Object
    {
        internal bool destroyed;
        public HideFlags hideFlags;
        public virtual string name { get; set; }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull == bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Does nothing here; Unity moves the object into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destroys at once and calls OnDestroy immediately; Unity defers the destruction to the
        /// end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null, true);
                GameObject.all.Remove(go);
                foreach (Component c in go.components.ToArray()) Destroy(c);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                Engine.Call(c, "OnDestroy");
            }
            obj.destroyed = true;
        }

        /// <summary>A copy with the same component types and children, placed under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Copy(original, original.name + "(Clone)");
            copy.transform.SetParent(parent, false);
            return copy;
        }

        static GameObject Copy(GameObject original, string name)
        {
            // Copies only the component types, so every field of the clone's components starts at
            // its default and Awake runs anew; Unity copies the serialized field values and the
            // transform's position, rotation and scale.
            GameObject copy = new GameObject(name, original.components.Skip(1).Select(c => c.GetType()).ToArray());
            foreach (Transform child in original.transform.children)
                Copy(child.gameObject, child.name).transform.SetParent(copy.transform, false);
            copy.SetActive(original.activeSelf);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public Transform transform { get; }
        public bool activeSelf { get { return active; } }
        internal bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        /// <summary>The names from the root down, as printed.</summary>
        internal string Path
        {
            get { return transform.parent == null ? name : transform.parent.gameObject.Path + "/" + name; }
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            all.Add(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform)) AddComponent(t);
        }

        public void SetActive(bool value)
        {
            // Only the flag changes; Unity also calls OnEnable or OnDisable on the object's
            // behaviours.
            if (value == active) return;
            active = value;
            Console.WriteLine((value ? "[shown] " : "[hidden] ") + Path);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Awake runs at once.</summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Unity also calls OnEnable here, and Start before the first Update; this stub calls
            // neither.
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Includes inactive objects; Unity's parameterless GetComponentInChildren skips them. The
        /// includeInactive flag below is ignored, so inactive objects are always included.
        /// </summary>
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>(true).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) { Engine.StartCoroutine(this, routine); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>The player loop: one call to Frame runs one frame.</summary>
    public static class Engine
    {
        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public float at;
        }

        static readonly List<Routine> routines = new List<Routine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static double now;

        public static void Frame(float dt)
        {
            now += dt;
            Time.time = (float)now;
            Time.deltaTime = dt;
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (go == null || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && mb.enabled && mb != null) Call(mb, "Update");
            }
            foreach (Routine r in routines.ToArray())
            {
                // A routine stops only when its owner is destroyed; Unity also stops it when the
                // owner's object is deactivated.
                if (r.owner == null) routines.Remove(r);
                else if (Time.time >= r.at) Step(r);
            }
            ButtonControl.EndFrame();
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            Routine r = new Routine { owner = owner, body = body };
            routines.Add(r);
            Step(r);
        }

        static void Step(Routine r)
        {
            if (!r.body.MoveNext()) { routines.Remove(r); return; }
            r.at = Time.time + (r.body.Current is WaitForSeconds w ? w.seconds : 0f);
        }

        /// <summary>Calls a message method (Awake, Update, OnDestroy), private ones too, where the class has it.</summary>
        internal static void Call(object target, string method)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                methods[(type, method)] = m;
            }
            m?.Invoke(target, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            // localScale plays no part in world position here, unlike Unity.
            get { return parent == null ? localPosition : parent.position + parent.rotation * localPosition; }
            set { localPosition = parent == null ? value : parent.rotation.Unrotate(value - parent.position); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        /// <summary>The local position and rotation are kept, whatever worldPositionStays says.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    /// <summary>Every collider is a sphere of this radius around its object's position.</summary>
    public class Collider : Component
    {
        public float radius = 0.5f;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Live()
        {
            return GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Collider>());
        }

        /// <summary>The nearest collider the ray meets within maxDistance; one that holds the origin is passed.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider c in Live())
            {
                Vector3 to = c.transform.position - ray.origin;
                float along = Vector3.Dot(to, ray.direction), r2 = c.radius * c.radius, off2 = to.sqrMagnitude - along * along;
                if (to.sqrMagnitude <= r2 || along < 0f || off2 > r2) continue;
                float d = along - MathF.Sqrt(r2 - off2);
                if (d > maxDistance) continue;
                maxDistance = d;
                found = true;
                hitInfo = new RaycastHit { collider = c, point = ray.origin + ray.direction * d };
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Live().Where(c => (c.transform.position - position).magnitude <= radius + c.radius).ToArray();
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>Any viewport point gives the ray through the centre: from the camera along its forward.</summary>
        public Ray ViewportPointToRay(Vector3 pos) { return new Ray(transform.position, transform.forward); }
    }
}
