// Stand-in for Unity's physics: colliders and rigidbodies keep their values, and there is no
// world to hit, so every cast misses and no box overlaps.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }
    public enum CollisionDetectionMode { Continuous = 1 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Colliders other than boxes report a box at the transform's position, sized by its scale,
        /// here, while Unity derives bounds from the collider's own shape.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, transform.lossyScale);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The axis-aligned box round the collider's eight corners in the world.
        public override Bounds bounds
        {
            get
            {
                Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    var corner = center + Vector3.Scale(size, new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f));
                    var w = transform.TransformPoint(corner);
                    lo = new Vector3(Math.Min(lo.x, w.x), Math.Min(lo.y, w.y), Math.Min(lo.z, w.z));
                    hi = new Vector3(Math.Max(hi.x, w.x), Math.Max(hi.y, w.y), Math.Max(hi.z, w.z));
                }
                return new Bounds((lo + hi) / 2f, hi - lo);
            }
        }
    }

    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            return false;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => Array.Empty<RaycastHit>();
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q) => false;
        public static void SyncTransforms() { }
    }

    public static class LayerMask
    {
        // The game's layers.
        static readonly string[] Layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room",
            "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface",
            "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered",
        };
        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);
    }
}
