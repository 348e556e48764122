// Stand-in for the Unity engine (UnityEngine, with its physics): game objects and their
// components, the vector maths, time, box colliders with raycasts, and the player loop
// that plays one frame. Not the real engine; only what the plug-in and its host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int _lastId;
        readonly int _id = ++_lastId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public int GetInstanceID() { return _id; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return _id; }

        /// <summary>
        /// Destroy takes effect at once here; Unity delays the actual destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var go = obj as GameObject;
            if (go == null) { obj.destroyed = true; ((Component)obj).gameObject.components.Remove((Component)obj); return; }
            foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var c in go.components) c.destroyed = true;
            go.destroyed = true;
            GameObject.Live.Remove(go);
        }

        // There is one scene and no scene load here, so every object is kept.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.Live.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        // Awake runs at once, or when an inactive object is activated.
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (activeSelf) c.Wake();
            return c;
        }

        public void SetActive(bool value)
        {
            // Deactivating sets only this object's flag, so its children stay active and
            // FindObjectsOfType still finds them; in Unity, an inactive parent makes its whole
            // hierarchy inactive. OnEnable and OnDisable are never sent here.
            activeSelf = value;
            if (value) foreach (var c in components.ToArray()) c.Wake();
        }

        public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }
    }

    public class Component : Object
    {
        internal bool awake, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        /// <summary>
        /// Inactive objects are searched too; Unity's GetComponentInChildren skips them unless
        /// includeInactive is true.
        /// </summary>
        public T GetComponentInChildren<T>() where T : Component
        {
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            SendMessage("Awake");
        }

        // Unity finds its messages by name, private or not, on the class or a base class.
        internal void SendMessage(string methodName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                return;
            }
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 _localPosition, _forward = new Vector3(0f, 0f, 1f);
        public Transform parent { get; private set; }
        public Transform root { get { return parent == null ? this : parent.root; } }

        public Vector3 position
        {
            // Positions only add the parent's offset; the parent rotation and scale that Unity
            // applies do not exist here, and forward is a stored vector rather than derived from a
            // rotation.
            get { return parent == null ? _localPosition : parent.position + _localPosition; }
            set { _localPosition = parent == null ? value : value - parent.position; }
        }

        public Vector3 forward { get { return _forward; } set { _forward = value.normalized; } }

        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            position = world;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// There is no velocity, gravity or simulation: the body is only its transform's position.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    }

    public class Collider : Component { }

    // An axis-aligned box around its object's position.
    public class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            // The mask ~0 takes every layer; Unity's default for RaycastAll leaves out the Ignore
            // Raycast layer.
            return Cast(origin, direction, maxDistance, ~0).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return Cast(origin, direction, maxDistance, layerMask).Any();
        }

        // Slab test of the ray against every box on the layers of the mask.
        static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            Vector3 dir = direction.normalized;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Vector3 min = box.transform.position - box.size * 0.5f, max = box.transform.position + box.size * 0.5f;
                // Because near starts at 0, a ray starting inside a box hits it at the origin;
                // Unity's raycasts do not report colliders that contain their origin.
                float near = 0f, far = maxDistance;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    if (Mathf.Abs(dir[i]) < 1e-6f)
                    {
                        if (origin[i] < min[i] || origin[i] > max[i]) near = far + 1f;
                        continue;
                    }
                    float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far) yield return new RaycastHit { collider = box, point = origin + dir * near };
            }
        }
    }

    public struct LayerMask
    {
        /// <summary>
        /// Map is layer 1 here; in Unity, layer 1 is the built-in TransparentFX and user layers
        /// start at 8.
        /// </summary>
        static readonly string[] LayerNames = { "Default", "Map" };

        public static int NameToLayer(string layerName) { return Array.IndexOf(LayerNames, layerName); }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (int layer in layerNames.Select(NameToLayer))
                if (layer >= 0) mask |= 1 << layer;
            return mask;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// deltaTime stays 0.02 s every frame; in Unity it is the measured time of the last frame.
        /// </summary>
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    // The engine's player loop: one call plays one frame of 20 ms.
    public static class PlayerLoop
    {
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var b in behaviours)
                if (b != null && !b.started) { b.started = true; b.SendMessage("Start"); }
            foreach (var b in behaviours)
                if (b != null) b.SendMessage("Update");
            if (Unity.Entities.World.Active != null) Unity.Entities.World.Active.Update();
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Min(params float[] values) { return values.Min(); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
        public static float Clamp01(float value) { return Math.Max(0f, Math.Min(1f, value)); }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector2(x / m, y / m) : new Vector2(); } }

        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }

        /// <summary>
        /// Any index other than 0 or 1 returns z; Unity throws for indices outside 0 to 2.
        /// </summary>
        public float this[int index] { get { return index == 0 ? x : index == 1 ? y : z; } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        public static float Angle(Vector3 from, Vector3 to)
        {
            float m = from.magnitude * to.magnitude;
            if (m < 1e-10f) return 0f;
            return (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, Dot(from, to) / m))) * 180.0 / Math.PI);
        }

        // Turns a toward b along the arc by the fraction t, blending the lengths.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float la = a.magnitude, lb = b.magnitude;
            if (la < 1e-5f || lb < 1e-5f) return a + (b - a) * t;
            Vector3 na = a / la, nb = b / lb;
            float cos = Math.Max(-1f, Math.Min(1f, Dot(na, nb)));
            Vector3 ortho = nb - na * cos;
            if (ortho.magnitude < 1e-5f) ortho = cos > 0f ? zero : Cross(na, up).magnitude > 1e-5f ? Cross(na, up) : Cross(na, new Vector3(1f, 0f, 0f));
            double angle = Math.Acos(cos) * t;
            return (na * (float)Math.Cos(angle) + ortho.normalized * (float)Math.Sin(angle)) * (la + (lb - la) * t);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        public override string ToString() { return string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z); }
    }
}
