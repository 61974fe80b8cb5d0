// Stand-in for Unity's physics: colliders, rigidbodies and scene queries, all worked out on each
// collider's world axis-aligned bounds. Nothing is simulated: a Rigidbody only holds its state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Expand(float amount) => extents += Vector3.one * (amount * .5f);
        public bool Contains(Vector3 point) =>
            point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
        public bool Intersects(Bounds other) =>
            min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y && min.z <= other.max.z && max.z >= other.min.z;
        public Vector3 ClosestPoint(Vector3 point) => new Vector3(
            Mathf.Clamp(point.x, min.x, max.x), Mathf.Clamp(point.y, min.y, max.y), Mathf.Clamp(point.z, min.z, max.z));
        public bool IntersectRay(Ray ray, out float distance) => IntersectRay(ray, out distance, out _);

        /// <summary>Slab test: the distance to the entry and the axis of the face entered.</summary>
        internal bool IntersectRay(Ray ray, out float distance, out int face)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            distance = 0f;
            face = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                float origin = ray.origin[axis], direction = ray.direction[axis];
                if (Math.Abs(direction) < 1e-12f)
                {
                    if (origin < min[axis] || origin > max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - origin) / direction, t2 = (max[axis] - origin) / direction;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; face = axis; }
                far = Math.Min(far, t2);
            }
            distance = near;
            return near <= far && far >= 0f;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public abstract Bounds bounds { get; }
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 x = m.MultiplyVector(Vector3.right * (size.x * .5f)), y = m.MultiplyVector(Vector3.up * (size.y * .5f)), z = m.MultiplyVector(Vector3.forward * (size.z * .5f));
                return new Bounds(m.MultiplyPoint3x4(center), 2f * (Physics.Abs(x) + Physics.Abs(y) + Physics.Abs(z)));
            }
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                float scale = Math.Max(m.MultiplyVector(Vector3.right).magnitude, Math.Max(m.MultiplyVector(Vector3.up).magnitude, m.MultiplyVector(Vector3.forward).magnitude));
                return new Bounds(m.MultiplyPoint3x4(center), Vector3.one * (radius * scale * 2f));
            }
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2f;
        public int direction = 1;
        public override Bounds bounds
        {
            get
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3[] axes = { m.MultiplyVector(Vector3.right), m.MultiplyVector(Vector3.up), m.MultiplyVector(Vector3.forward) };
                float side = radius * Math.Max(axes[(direction + 1) % 3].magnitude, axes[(direction + 2) % 3].magnitude);
                float half = Math.Max(height * axes[direction].magnitude * .5f, side);
                Vector3 extents = Vector3.one * side + Physics.Abs(axes[direction].normalized) * (half - side);
                return new Bounds(m.MultiplyPoint3x4(center), extents * 2f);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public bool convex;
        /// <summary>
        /// The bounds are an empty box at the object's position whatever the mesh, unlike Unity,
        /// which uses the mesh's own bounds, so casts and overlaps treat a mesh collider as a
        /// point.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// These are plain fields, not tied to the Transform: setting position never moves the
        /// object, unlike Unity.
        /// </summary>
        public Vector3 position, linearVelocity, angularVelocity;
        public bool isKinematic;
    }

    public static class Physics
    {
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        /// <summary>The colliders a query sees: enabled, on an active object, in the mask, triggers as asked.</summary>
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers) =>
            Engine.FindAll<Collider>().Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 &&
                !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Cast(ray, 0f, maxDistance, layerMask, triggers);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, triggers);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Cast(new Ray(origin, direction), radius, maxDistance, layerMask, triggers);

        /// <summary>A ray (or a sphere, as bounds grown by its radius) that starts inside a collider does not report it.</summary>
        static RaycastHit[] Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, triggers))
            {
                Bounds b = c.bounds;
                b.extents += Vector3.one * radius;
                if (b.Contains(ray.origin) || !b.IntersectRay(ray, out float distance, out int face) || distance > maxDistance) continue;
                var normal = Vector3.zero;
                // The normal is the axis-aligned face of the grown bounds, unlike Unity, which
                // gives the surface normal of the collider's real shape.
                normal[face] = ray.direction[face] > 0 ? -1f : 1f;
                hits.Add(new RaycastHit { point = ray.GetPoint(distance) - normal * radius, normal = normal, distance = distance, collider = c });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers)
        {
            // The orientation argument is ignored and colliders are tested by their axis-aligned
            // bounds, unlike Unity, which tests the rotated box against each collider's real
            // shape.
            var box = new Bounds(center, halfExtents * 2f);
            return Colliders(layerMask, triggers).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Colliders(layerMask, triggers).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        /// <summary>The shortest axis move that separates the two colliders' bounds, placed at the given positions.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB,
            out Vector3 direction, out float distance)
        {
            // Both rotations are ignored and only the positions shift the bounds, unlike Unity,
            // which places each collider with its given rotation.
            Bounds a = colliderA.bounds, b = colliderB.bounds;
            a.center += positionA - colliderA.transform.position;
            b.center += positionB - colliderB.transform.position;
            direction = Vector3.zero;
            distance = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float up = b.max[axis] - a.min[axis], down = a.max[axis] - b.min[axis];
                if (up <= 0f || down <= 0f) { distance = 0f; return false; }
                if (Math.Min(up, down) < distance) { distance = Math.Min(up, down); direction = Vector3.zero; direction[axis] = up <= down ? 1f : -1f; }
            }
            return true;
        }

        /// <summary>
        /// Always false here, unlike Unity, which reads the layer collision matrix.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
        /// <summary>
        /// Always false here, unlike Unity, which gives true for pairs passed to
        /// Physics.IgnoreCollision.
        /// </summary>
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => false;
    }
}
