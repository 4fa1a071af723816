// Stand-in for Unity's objects and components (UnityEngine, which can't be had outside Unity): only the members
// the scripts, the example and the tests call, and a frame loop of its own in place of the Unity player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;

        public string name { get; set; }

        // A destroyed object is false, as in Unity.
        public static implicit operator bool(Object obj) => (object)obj != null && !obj.destroyed;

        /// <summary>
        /// Takes effect at once and leaves children alive, unlike Unity, which destroys them along
        /// with their object later in the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject) gameObject.transform.parent = null;
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>
        /// Calls no Awake and adds no RequireComponent types, unlike Unity.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.behaviours.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();

        // Calls the method, private too, on each MonoBehaviour of this object, as the editor does with Reset and OnDrawGizmos.
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToList()) behaviour.Call(methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    // Position, rotation and localScale are world values; parent only links the hierarchy.
    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.Euler(0, 0, 0);
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public static void print(object message) => Console.WriteLine(message);

        /// <summary>
        /// A missing method is skipped silently here; Unity's SendMessage logs an error by default.
        /// </summary>
        internal void Call(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    // The stand-in's own frame loop, in place of the Unity player.
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        // Drops the behaviours of the scene before, as loading a new scene does.
        public static void Clear() => behaviours.Clear();

        // Each frame: Start once on every behaviour that has not started, those that Start adds too, then Update on each, in the order they were added.
        public static void RunFrames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                behaviours.RemoveAll(behaviour => !behaviour.gameObject);
                for (int index = 0; index < behaviours.Count; index++)
                {
                    if (behaviours[index].started) continue;
                    behaviours[index].started = true;
                    behaviours[index].Call("Start");
                }
                foreach (MonoBehaviour behaviour in behaviours.ToList())
                {
                    if (behaviour.started && behaviour.gameObject) behaviour.Call("Update");
                }
            }
        }
    }

    public struct BoneWeight1
    {
        public int boneIndex;
        public float weight;
    }

    public class Mesh : Object
    {
        internal byte[] bonesPerVertex = new byte[0];
        internal BoneWeight1[] boneWeights = new BoneWeight1[0];

        /// <summary>
        /// The getter hands out the stored array itself; Unity's returns a copy.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];

        public void Clear()
        {
            vertices = new Vector3[0];
            uv = new Vector2[0];
            triangles = new int[0];
            bonesPerVertex = new byte[0];
            boneWeights = new BoneWeight1[0];
        }

        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            this.bonesPerVertex = bonesPerVertex.ToArray();
            boneWeights = weights.ToArray();
        }

        public NativeArray<BoneWeight1> GetAllBoneWeights() => new NativeArray<BoneWeight1>(boneWeights, Allocator.Temp);

        /// <summary>
        /// These do nothing here; Unity recomputes the bounds and normals.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateNormals() { }
        public void Optimize() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshCollider : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Component
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Mesh sharedMesh { get; set; }

        // Linear blend skinning into the renderer's local space; the vertices as they are while there are no bones or no weights.
        public void BakeMesh(Mesh mesh)
        {
            Vector3[] vertices = (Vector3[])sharedMesh.vertices.Clone();
            if (bones.Length > 0 && sharedMesh.boneWeights.Length > 0)
            {
                Matrix4x4 worldToLocal = transform.worldToLocalMatrix;
                Matrix4x4[] skinning = new Matrix4x4[bones.Length];
                for (int index = 0; index < bones.Length; index++)
                {
                    skinning[index] = worldToLocal * bones[index].localToWorldMatrix * sharedMesh.bindposes[index];
                }
                int w = 0;
                for (int v = 0; v < vertices.Length; v++)
                {
                    Vector3 skinned = Vector3.zero;
                    for (int end = w + sharedMesh.bonesPerVertex[v]; w < end; w++)
                    {
                        BoneWeight1 weight = sharedMesh.boneWeights[w];
                        skinned += skinning[weight.boneIndex].MultiplyPoint3x4(vertices[v]) * weight.weight;
                    }
                    vertices[v] = skinned;
                }
            }
            mesh.vertices = vertices;
            mesh.triangles = sharedMesh.triangles;
        }
    }

    // Prints the sphere that the editor would draw.
    public static class Gizmos
    {
        public static void DrawSphere(Vector3 center, float radius) => Console.WriteLine("Sphere at " + center + " radius " + radius);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { }
    }

    public class ScriptableObject : Object
    {
    }

    public class Texture2D : Object
    {
    }
}
