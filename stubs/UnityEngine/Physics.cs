// Stand-in for the game engine's (UnityEngine's) physics queries: box colliders are hit by rays,
// other colliders only take part through their bounds. Nothing moves.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicMaterialCombine { Average, Minimum, Multiply, Maximum }

    public sealed class PhysicMaterial : Object
    {
        public PhysicMaterial(string name) => this.name = name;
        public float dynamicFriction { get; set; } = .6f;
        public float staticFriction { get; set; } = .6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    /// <summary>
    /// Rigidbody here only holds a mass and nothing simulates it, unlike Unity, which moves bodies
    /// under physics.
    /// </summary>
    public sealed class Rigidbody : Component { public float mass { get; set; } = 1; }
    public sealed class Animator : Behaviour { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        /// <summary>The nearest Rigidbody on this object or up its parents.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// A collider without an override gives a zero-size box at its object's position in this
        /// stub, unlike Unity, which gives the world box around the collider's shape.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        /// <summary>
        /// Colliders other than boxes, terrain included, are never hit by rays in this stub, unlike
        /// Unity, where every collider shape can be hit.
        /// </summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
    }

    public sealed class TerrainCollider : Collider
    {
        /// <summary>The box of the Terrain beside it.</summary>
        public override Bounds bounds => GetComponent<Terrain>() is { terrainData: TerrainData data } terrain ? new(terrain.GetPosition() + data.size * .5f, data.size) : base.bounds;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(center, size).Through(transform.localToWorldMatrix);

        /// <summary>Meets the box turned and scaled by the transform; a ray starting inside it does not hit.</summary>
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            Matrix4x4 toLocal = transform.localToWorldMatrix.inverse;
            // Local distances along the carried direction equal world distances along the unit ray.
            Vector3 origin = toLocal.MultiplyPoint3x4(ray.origin) - center, direction = toLocal.MultiplyVector(ray.direction);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float half = size[i] * .5f;
                if (MathF.Abs(direction[i]) < 1E-09f) { if (MathF.Abs(origin[i]) > half) return false; continue; }
                float near = (-half - origin[i]) / direction[i], far = (half - origin[i]) / direction[i];
                if (near > far) (near, far) = (far, near);
                if (near > enter) { enter = near; axis = i; }
                exit = MathF.Min(exit, far);
            }
            if (axis < 0 || enter > exit || enter < 0 || enter > maxDistance) return false;
            Vector3 local = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            if (direction[axis] > 0) local = -local;
            // Normals are carried by the transpose of the inverse matrix.
            Vector3 normal = new(toLocal.m00 * local.x + toLocal.m10 * local.y + toLocal.m20 * local.z,
                toLocal.m01 * local.x + toLocal.m11 * local.y + toLocal.m21 * local.z, toLocal.m02 * local.x + toLocal.m12 * local.y + toLocal.m22 * local.z);
            hitInfo = new() { point = ray.origin + ray.direction * enter, normal = normal.normalized, distance = enter, collider = this };
            return true;
        }
    }

    /// <summary>Queries over the enabled colliders of active objects, on the layers in the mask.</summary>
    public static class Physics
    {
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) => Object.FindObjectsOfType<Collider>()
            .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Ray ray = new(origin, direction);
            List<RaycastHit> hits = [];
            foreach (Collider collider in Candidates(layerMask, triggers)) if (collider.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>The nearest hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Every hit, nearest first, as many as the array holds.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Hits come back sorted nearest first in this stub, unlike Unity's RaycastNonAlloc,
            // whose result order is not guaranteed.
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        /// <summary>The colliders whose bounds meet the sphere, as many as the array holds.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Only each collider's bounding box is tested against the sphere here, unlike Unity,
            // which tests the collider's own shape.
            Collider[] found = Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).Take(results.Length).ToArray();
            for (int i = 0; i < found.Length; i++) results[i] = found[i];
            return found.Length;
        }
    }
}
