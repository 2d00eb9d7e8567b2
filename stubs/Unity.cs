// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI, UnityEngine.SceneManagement): only the
// members that the mod and its host call. One flat scene of GameObjects, axis-aligned boxes, no renderer
// and no navmesh: an agent walks straight and a Default-layer box stops it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Like Unity, this remaps references and runs Awake on the copy. Unlike Unity, nothing
        /// here later calls Start or Update, so callers must drive them.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new GameObject(original.name + "(Clone)") { tag = original.tag, layer = original.layer };
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Dictionary<Component, Component> copies = new Dictionary<Component, Component> { { original.transform, copy.transform } };
            foreach (Component component in original.components.Skip(1))
            {
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                copies[component] = clone;
            }
            foreach (Component clone in copy.components)
            {
                for (Type type = clone.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(clone) is Component target && copies.TryGetValue(target, out Component pointed))
                        {
                            field.SetValue(clone, pointed);
                        }
                    }
                }
            }
            foreach (Component clone in copy.components)
            {
                clone.CallAwake();
            }
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // A component passed here is not removed, because the cast gives null, and a
            // GameObject goes at once. Unity destroys components too and defers destruction to the
            // end of the frame.
            GameObject.scene.Remove(obj as GameObject);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Loading a scene here unloads nothing, so every object already survives it.
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public int layer;
        public Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            component.CallAwake();
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Any tag string works in this stub, whereas Unity throws for a tag that is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return scene.Where(gameObject => gameObject.tag == tag).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        /// <summary>
        /// Returns only this object's own components, since the stub has no child objects; Unity
        /// also searches children.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.components.OfType<T>().ToArray();
        }

        internal void CallAwake()
        {
            GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Behaviour
    {
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Collider : Behaviour
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size;
    }

    public class Camera : Behaviour
    {
    }

    public class Animator : Behaviour
    {
        public void SetTrigger(string name)
        {
        }
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float this[int index] => index == 0 ? x : index == 1 ? y : z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1E-05f ? this * (1f / magnitude) : zero;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1E-05f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };

        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 direction = forward.normalized;
            double yaw = Math.Atan2(direction.x, direction.z) / 2;
            double pitch = -Math.Asin(direction.y) / 2;
            return new Quaternion
            {
                x = (float)(Math.Cos(yaw) * Math.Sin(pitch)),
                y = (float)(Math.Sin(yaw) * Math.Cos(pitch)),
                z = (float)(-Math.Sin(yaw) * Math.Sin(pitch)),
                w = (float)(Math.Cos(yaw) * Math.Cos(pitch))
            };
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Log(float f) => (float)Math.Log(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        private static System.Random random = new System.Random();

        public static float value => (float)random.NextDouble();

        public static void InitState(int seed)
        {
            random = new System.Random(seed);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return random.Next(minInclusive, maxExclusive);
        }
    }

    public static class Time
    {
        /// <summary>
        /// This is a plain field that nothing here advances, so the host sets it. In Unity it is a
        /// read-only property the engine updates each frame.
        /// </summary>
        public static float deltaTime;
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
        {
            foreach (GameObject gameObject in GameObject.scene)
            {
                BoxCollider box = gameObject.GetComponent<BoxCollider>();
                if (box == null || !box.enabled || (layerMask & (1 << gameObject.layer)) == 0)
                {
                    continue;
                }
                // Boxes are taken as axis-aligned at the object's position, ignoring rotation and
                // scale, and no other collider shape is tested, unlike Unity.
                Vector3 min = gameObject.transform.position + box.center - box.size * 0.5f;
                Vector3 max = min + box.size;
                if (Enumerable.Range(0, 3).All(i => start[i] >= min[i] && start[i] <= max[i]))
                {
                    continue;
                }
                float enter = 0f;
                float exit = 1f;
                for (int i = 0; i < 3; i++)
                {
                    float a = (min[i] - start[i]) / (end[i] - start[i]);
                    float b = (max[i] - start[i]) / (end[i] - start[i]);
                    enter = Math.Max(enter, Math.Min(a, b));
                    exit = Math.Min(exit, Math.Max(a, b));
                }
                if (enter <= exit)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return Linecast(origin, origin + direction.normalized * maxDistance, layerMask);
        }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        private const int DEFAULT_LAYER_MASK = 1;
        private Vector3? destination;
        public float speed;
        public bool isStopped;
        public bool updatePosition = true;

        public void SetDestination(Vector3 target)
        {
            destination = target;
        }

        public void Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
        }

        internal void Advance()
        {
            if (isStopped || !updatePosition || destination == null)
            {
                return;
            }
            Vector3 position = transform.position;
            Vector3 toGo = destination.Value - position;
            float step = speed * Time.deltaTime;
            Vector3 next = toGo.magnitude <= step ? destination.Value : position + toGo.normalized * step;
            if (!Physics.Linecast(position, next, DEFAULT_LAYER_MASK))
            {
                transform.position = next;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public enum LoadSceneMode
    {
        Single
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// The name is ignored, and sceneLoaded fires at once inside this call. Unity finishes
        /// loading in the next frame and unloads the old scene in Single mode.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        }
    }
}
