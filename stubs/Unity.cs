// Stand-in for the Unity engine: only the members that SoulFly and its example call, doing their
// work in this one process. Engine is the host's side: the player loop that runs the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // This host never unloads a scene, so every object already outlives a scene load.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Destroy here runs OnDestroy at once, during the call, and only for behaviours on the
        /// GameObject passed in; Unity defers destruction to the end of the frame and also accepts
        /// a component as the target.
        /// </summary>
        public static void Destroy(Object target)
        {
            foreach (MonoBehaviour mb in Engine.live.ToArray())
            {
                if (mb.gameObject == target && Engine.live.Remove(mb)) Engine.Call(mb, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        public readonly Transform transform;
        public bool activeSelf = true;
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            if (component is MonoBehaviour mb)
            {
                Engine.live.Add(mb);
                Engine.Call(mb, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// SetActive only sets the flag and sends no OnEnable or OnDisable message, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Camera : Component
    {
    }

    public class Animator : Component
    {
        public float speed = 1f;
    }

    // Position and rotation only; the world pose composes through the parent chain.
    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value
                : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent = newParent;
            if (worldPositionStays) SetPositionAndRotation(p, r);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public void Normalize()
        {
            float length = MathF.Sqrt(sqrMagnitude);
            if (length > 0f) this = this * (1f / length);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1f;
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        internal static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Unity's order: about z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            Axis(Vector3.up, y) * Axis(new Vector3(1f, 0f, 0f), x) * Axis(new Vector3(0f, 0f, 1f), z);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // Read back from the rotation matrix of Euler's order, each angle in 0..360.
        public Vector3 eulerAngles => new Vector3(
            Degrees(MathF.Asin(Math.Clamp(2f * (w * x - y * z), -1f, 1f))),
            Degrees(MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y))),
            Degrees(MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z))));

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            float half = degrees * MathF.PI / 360f;
            Vector3 v = axis * MathF.Sin(half);
            return new Quaternion(v.x, v.y, v.z, MathF.Cos(half));
        }

        private static float Degrees(float radians)
        {
            float d = radians * 180f / MathF.PI;
            return d < 0f ? d + 360f : d;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            if (!Engine.legacyInput) throw new InvalidOperationException("Input: the legacy input class is switched off.");
            return Engine.keysDown.Contains(key);
        }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, LeftCommand, RightCommand,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    // The host's side: Unity's player loop, which the example and the tests drive.
    public static class Engine
    {
        // False where the host's settings switch the legacy Input class off.
        public static bool legacyInput = true;
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        // One frame: the keys that went down in it, every live behaviour's Update, then every LateUpdate.
        public static void Frame(float deltaTime, IEnumerable<KeyCode> down)
        {
            Time.deltaTime = deltaTime;
            keysDown.UnionWith(down);
            // Only Update and LateUpdate are sent; unlike Unity, Start is never called before a
            // behaviour's first Update, and an inactive parent does not stop a child's messages.
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour mb in live.ToArray())
                {
                    if (mb.gameObject.activeSelf) Call(mb, message);
                }
            }
            keysDown.Clear();
        }

        // Quitting destroys every object in the order it was made, so the loader's plugins go first.
        public static void Quit()
        {
            foreach (MonoBehaviour mb in live.ToArray()) Object.Destroy(mb.gameObject);
        }

        // Unity calls these messages by name, whether private or public.
        internal static void Call(MonoBehaviour mb, string message)
        {
            MethodInfo method = mb.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(mb, null);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        ShadowsOnly
    }
}
