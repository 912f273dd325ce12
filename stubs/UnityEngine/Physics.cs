// Stand-in for Unity's physics queries (rays against BoxColliders only) and Camera (projection maths, no rendering).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Distance along the (unit) ray to the entry point, or false; a ray starting inside does not hit.
        internal virtual bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            // Colliders other than BoxCollider are never hit by the raycasts in this stub, unlike
            // Unity, where sphere, capsule, mesh and other colliders all take part.
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                // The box is worked out even when the collider is disabled or its object inactive,
                // unlike Unity, which gives an empty bounding box in those cases.
                Vector3 e = size * 0.5f;
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    b.Encapsulate(transform.TransformPoint(center + corner));
                }
                return b;
            }
        }

        internal override bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            // In the box's own space the ray stays a line with the same parameter t.
            Transform t = transform;
            Vector3 o = t.InverseTransformPoint(origin) - center;
            Vector3 d = t.InverseTransformPoint(origin + direction) - center - o;
            Vector3 e = size * 0.5f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -e[i] || o[i] > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i];
                float t2 = (e[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    s = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    axis = i;
                    sign = s;
                }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0f) return false;
            distance = tMin;
            // The face normal through the box's transform (scale and rotation), as a world direction.
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            Vector3 a = Vector3.zero, b = Vector3.zero;
            a[(axis + 1) % 3] = 1f;
            b[(axis + 2) % 3] = 1f;
            Vector3 c = center + Vector3.Scale(n, e);
            Vector3 wc = t.TransformPoint(c);
            Vector3 world = Vector3.Cross(t.TransformPoint(c + a) - wc, t.TransformPoint(c + b) - wc);
            if (Vector3.Dot(world, t.TransformPoint(c + n) - wc) < 0f) world = -world;
            if (world.sqrMagnitude < 1e-20f) world = t.rotation * n;
            normal = world.normalized;
            return true;
        }
    }

    public partial struct RaycastHit
    {
        private Collider m_collider;
        private Vector3 m_point;
        private Vector3 m_normal;
        private float m_distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_collider = collider;
            m_point = point;
            m_normal = normal;
            m_distance = distance;
        }

        public Collider collider => m_collider;
        /// <summary>
        /// This is always the collider's own transform here, while in Unity a hit on a collider
        /// under a Rigidbody gives the Rigidbody's transform.
        /// </summary>
        public Transform transform => m_collider != null ? m_collider.transform : null;
        public Vector3 point { get => m_point; set => m_point = value; }
        public Vector3 normal { get => m_normal; set => m_normal = value; }
        public float distance { get => m_distance; set => m_distance = value; }
    }

    public static partial class Physics
    {
        /// <summary>
        /// Layer 2 is included here, so objects on the Ignore Raycast layer are hit by default,
        /// unlike Unity, whose DefaultRaycastLayers leaves that layer out.
        /// </summary>
        public const int DefaultRaycastLayers = ~0;
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : new RaycastHit();
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        // Every hit of enabled colliders on active objects in the mask, nearest first.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return hits;
            bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Object o in Object.LiveObjects())
            {
                if (!(o is Collider c) || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                if (c.Intersect(origin, dir, out float distance, out Vector3 normal) && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit(c, origin + dir * distance, normal, distance));
                }
            }
            // RaycastAll hits come out nearest first in this stub, unlike Unity, where RaycastAll
            // returns its hits in no set order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>
        /// This can't be set and always follows the whole screen, or 1 when the height is 0, unlike
        /// Unity, where aspect can be set and follows the camera's viewport rect.
        /// </summary>
        public float aspect => Screen.height == 0 ? 1f : (float)Screen.width / Screen.height;

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Object o in LiveObjects())
                {
                    if (o is Camera c && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
                }
                return null;
            }
        }

        public Ray ViewportPointToRay(Vector3 viewport)
        {
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((viewport.x * 2f - 1f) * tan * aspect, (viewport.y * 2f - 1f) * tan, 1f);
            Transform t = transform;
            Vector3 dir = t.rotation * local;
            return new Ray(t.position + dir * nearClipPlane, dir);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(new Vector3(pos.x / Screen.width, pos.y / Screen.height, 0f));

        // Pixels with y up from the bottom; z is the depth in front of the camera (negative behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z;
            if (Math.Abs(z) < 1e-6f) z = 1e-6f;
            return new Vector3((local.x / (z * tan * aspect) + 1f) * 0.5f, (local.y / (z * tan) + 1f) * 0.5f, local.z);
        }

    }
}
