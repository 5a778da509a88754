// Stand-in for the Unity engine: game objects and components, vectors and rays, ray casts against
// the planes the host places, and Addressables giving the game's assets by address.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Adds a new component and runs its Awake, as Unity does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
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

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float magnitude => MathF.Sqrt(Dot(this, this));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>
        /// The angle between two vectors in degrees, 0 when either is zero.
        /// </summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            var lengths = from.magnitude * to.magnitude;
            return lengths == 0f ? 0f : MathF.Acos(Math.Clamp(Dot(from, to) / lengths, -1f, 1f)) * 180f / MathF.PI;
        }

        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Ray
    {
        /// <summary>
        /// A ray from origin along direction, which is normalised.
        /// </summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction * (1f / direction.magnitude);
        }

        public Vector3 origin { get; set; }

        public Vector3 direction { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>
        /// The colliders the host places: endless planes, each through a point with a normal.
        /// </summary>
        public static readonly List<(Vector3 point, Vector3 normal)> planes = new();

        /// <summary>
        /// Casts the ray against every plane and gives the nearest hit ahead of its origin.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            hitInfo = default;
            var hit = false;
            foreach (var (point, normal) in planes)
            {
                var facing = Vector3.Dot(ray.direction, normal);
                var distance = Vector3.Dot(point - ray.origin, normal) / facing;
                if (facing == 0f || distance < 0f || hit && distance >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = ray.origin + ray.direction * distance, distance = distance };
                hit = true;
            }

            return hit;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>
        /// The game's assets by address; the game puts its content here as it loads.
        /// </summary>
        public static readonly Dictionary<string, Object> assets = new();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            return new AsyncOperationHandle<T>((T)assets[(string)key]);
        }
    }

    public readonly struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion()
        {
            return result;
        }
    }
}
