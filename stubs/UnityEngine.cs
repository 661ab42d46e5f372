// Stand-in for the game's Unity engine: a plain in-memory scene of game objects and components,
// with the engine settings that the mod writes kept as plain values. Nothing is rendered or
// simulated; the host builds the scene and advances the clock.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;

        public virtual string name { get; set; }

        public int GetInstanceID()
        {
            return _id;
        }

        /// <summary>
        /// Components of type T on game objects active in the hierarchy, in the order they were
        /// created.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            var found = new List<T>();
            foreach (var go in GameObject.Scene)
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.Components)
                {
                    if (c is T t) found.Add(t);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// For the host: empties the scene, as a level change does.
        /// </summary>
        public static void ClearScene()
        {
            GameObject.Scene.Clear();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new();
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.Components)
            {
                if (c is T t) found.Add(t);
            }
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    /// <summary>
    /// Position is kept in world space; a parent only shapes the hierarchy.
    /// </summary>
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();

        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }
    }

    public class Rigidbody : Component
    {
        private bool _sleeping;

        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Here the centre of mass is the object's position, whereas Unity adds the body's
        /// centre-of-mass offset.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>
        /// Sleep state changes only through Sleep and WakeUp here; Unity also sleeps a resting body
        /// by itself and wakes it on contact, forces or velocity changes.
        /// </summary>
        public bool IsSleeping() { return _sleeping; }
        public void Sleep() { _sleeping = true; }
        public void WakeUp() { _sleeping = false; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public class ParticleSystem : Component
    {
        public bool isPaused { get; private set; }

        public void Pause(bool withChildren) { SetPaused(withChildren, true); }
        public void Play(bool withChildren) { SetPaused(withChildren, false); }

        private void SetPaused(bool withChildren, bool paused)
        {
            foreach (var ps in withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps.isPaused = paused;
            }
        }
    }

    public class Camera : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Starts false here, whereas a new Unity camera has occlusion culling switched on.
        /// </summary>
        public bool useOcclusionCulling { get; set; }

        /// <summary>
        /// The first enabled camera stands in for the one tagged as main.
        /// </summary>
        public static Camera main
        {
            get
            {
                var cams = allCameras;
                return cams.Length > 0 ? cams[0] : null;
            }
        }

        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Camera> allCameras =>
            new(System.Array.FindAll(FindObjectsOfType<Camera>(), c => c.enabled));
    }

    /// <summary>
    /// The host sets both values each frame.
    /// </summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Sqrt(float f) { return (float)System.Math.Sqrt(f); }
        public static float Abs(float f) { return System.Math.Abs(f); }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }

        public static Color white => new(1f, 1f, 1f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color cyan => new(0f, 1f, 1f);
        public static Color yellow => new(1f, 0.92f, 0.016f);
        public static Color green => new(0f, 1f, 0f);
    }

    public enum ThreadPriority
    {
        Low,
        BelowNormal,
        Normal,
        High
    }

    /// <summary>
    /// Starts from typical engine defaults, so that a tweak shows as a change.
    /// </summary>
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int asyncUploadTimeSlice { get; set; } = 4;
        public static int asyncUploadBufferSize { get; set; } = 16;
        public static bool asyncUploadPersistentBuffer { get; set; }
        public static int particleRaycastBudget { get; set; } = 4096;
        public static int shadowCascades { get; set; } = 4;
        public static bool softParticles { get; set; } = true;
        public static float shadowDistance { get; set; } = 150f;
        public static int pixelLightCount { get; set; } = 4;
    }

    public static class Application
    {
        /// <summary>
        /// Starts at 60 here; Unity's default is -1, the platform's own rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = 60;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
    }

    public static class Resources
    {
        /// <summary>
        /// How many unloads were asked for, so that a host can see one happen.
        /// </summary>
        public static int UnloadCount { get; private set; }

        /// <summary>
        /// Nothing is unloaded and no AsyncOperation is returned, unlike Unity; only the count
        /// rises.
        /// </summary>
        public static void UnloadUnusedAssets()
        {
            UnloadCount++;
        }
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode
        {
            Disabled,
            Enabled,
            Manual
        }

        /// <summary>
        /// Starts as Disabled here, whereas Unity's collector runs in Enabled mode by default.
        /// </summary>
        public static Mode GCMode { get; set; } = Mode.Disabled;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000ul;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}
