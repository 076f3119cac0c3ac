// Stand-in for Unity's physics queries (UnityEngine): colliders as boxes, overlaps, ray casts and ignored pairs. No forces are simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Cylinder = 2, Cube = 3 }
    public enum QueryTriggerInteraction { Ignore = 1 }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic = 2 }
    public enum PhysicMaterialCombine { Average, Minimum = 2 }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction, staticFriction, bounciness;
        public PhysicMaterialCombine frictionCombine, bounceCombine;
        public PhysicMaterial(string name) { this.name = name; }
    }

    public class Rigidbody : Component
    {
        public CollisionDetectionMode collisionDetectionMode;
        /// <summary>
        /// This stub always gives the object's position, while Unity derives the centre of mass
        /// from the colliders or from the centerOfMass that was set.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
    }

    public struct RaycastHit
    {
        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal) { this.collider = collider; this.point = point; this.normal = normal; }
        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial material;

        // The shape's box in its own transform's space.
        internal abstract (Vector3 center, Vector3 half) LocalBox { get; }

        internal (Vector3 center, Vector3[] axes, float[] half) WorldBox
        {
            get
            {
                (Vector3 center, Vector3 half) = LocalBox;
                Quaternion rotation = transform.rotation;
                Vector3 scale = transform.lossyScale;
                return (transform.TransformPoint(center),
                    new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward },
                    new[] { half.x * Math.Abs(scale.x), half.y * Math.Abs(scale.y), half.z * Math.Abs(scale.z) });
            }
        }

        public Bounds bounds
        {
            get
            {
                (Vector3 center, Vector3[] axes, float[] half) = WorldBox;
                Vector3 extents = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    extents += new Vector3(Math.Abs(axes[i].x), Math.Abs(axes[i].y), Math.Abs(axes[i].z)) * half[i];
                }
                return new Bounds(center, extents * 2f);
            }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds box = bounds;
            Vector3 min = box.min, max = box.max;
            // This stub clamps to the axis-aligned bounds, so for a rotated box, a sphere or a
            // capsule the result can lie off the collider; Unity returns the closest point on the
            // collider itself.
            return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override (Vector3, Vector3) LocalBox => (center, size * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        /// <summary>
        /// This stub treats the sphere as the cube around it, so points in the cube's corners count
        /// as inside it; Unity tests the true sphere.
        /// </summary>
        internal override (Vector3, Vector3) LocalBox => (center, Vector3.one * radius);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override (Vector3, Vector3) LocalBox
        {
            get
            {
                float[] half = { radius, radius, radius };
                // This stub treats the capsule as a box, so points near its rounded ends count as
                // inside it; Unity tests the true capsule shape.
                half[direction] = Math.Max(radius, height / 2f);
                return (center, new Vector3(half[0], half[1], half[2]));
            }
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> Ignored = new();

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers) => GameObject.All
            .Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
            .SelectMany(g => g.components.OfType<Collider>())
            .Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3[] axes = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            float[] half = { halfExtents.x, halfExtents.y, halfExtents.z };
            return Colliders(layerMask, queryTriggerInteraction).Where(c => Overlaps(c.WorldBox, (center, axes, half))).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Collider[] found = OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        // Separating axes of two boxes: their face normals and the cross products of their edges.
        private static bool Overlaps((Vector3 center, Vector3[] axes, float[] half) a, (Vector3 center, Vector3[] axes, float[] half) b)
        {
            List<Vector3> tests = new(a.axes.Concat(b.axes));
            foreach (Vector3 axisA in a.axes)
            {
                tests.AddRange(b.axes.Select(axisB => Vector3.Cross(axisA, axisB)).Where(cross => cross.magnitude > 1e-4f));
            }
            Vector3 offset = b.center - a.center;
            return tests.All(axis =>
                Math.Abs(Vector3.Dot(offset, axis)) <= Radius(a, axis) + Radius(b, axis));
        }

        private static float Radius((Vector3 center, Vector3[] axes, float[] half) box, Vector3 axis) =>
            Enumerable.Range(0, 3).Sum(i => box.half[i] * Math.Abs(Vector3.Dot(box.axes[i], axis)));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 ray = direction.normalized;
            List<RaycastHit> hits = new();
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
            {
                (Vector3 center, Vector3[] axes, float[] half) = collider.WorldBox;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                Vector3 normal = Vector3.zero;
                bool missed = false;
                for (int i = 0; i < 3 && !missed; i++)
                {
                    float start = Vector3.Dot(origin - center, axes[i]), speed = Vector3.Dot(ray, axes[i]);
                    if (Math.Abs(speed) < 1e-8f)
                    {
                        missed = Math.Abs(start) > half[i];
                        continue;
                    }
                    float near = (-Math.Sign(speed) * half[i] - start) / speed, far = (Math.Sign(speed) * half[i] - start) / speed;
                    if (near > enter)
                    {
                        enter = near;
                        normal = axes[i] * -Math.Sign(speed);
                    }
                    exit = Math.Min(exit, far);
                }
                // A ray that starts inside a collider does not hit it, as in Unity.
                if (!missed && enter <= exit && enter >= 0f && enter <= maxDistance)
                {
                    hits.Add(new RaycastHit(collider, origin + ray * enter, normal));
                }
            }
            return hits.ToArray();
        }

        private static (int, int) Pair(Collider a, Collider b) =>
            (Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID()));

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore)
            {
                Ignored.Add(Pair(collider1, collider2));
            }
            else
            {
                Ignored.Remove(Pair(collider1, collider2));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => Ignored.Contains(Pair(collider1, collider2));
    }
}
