// Stand-in for the engine's physics (UnityEngine), a plain one: non-kinematic rigidbodies move by
// forces over mass, gravity and drag; the ground is the plane y = 0 and holds a body that comes down
// onto it while its layer meets the Default layer; triggers and collisions by overlap of world
// bounds (spheres and boxes), with Enter/Stay/Exit sent to the scripts on both sides.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 velocity;
        [NonSerialized] internal Vector3 force;
        [NonSerialized] internal bool resting;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }
        public void AddForce(Vector3 f) { force += f; }
        /// <summary>The stand-in turns nothing.</summary>
        public void AddTorque(Vector3 t) { }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }
        public virtual Bounds bounds { get { return new Bounds(transform.TransformPoint(center), Vector3.zero); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation;
                Vector3 half = Vector3.Scale(size, transform.lossyScale) * 0.5f;
                Vector3 ax = r * new Vector3(half.x, 0, 0), ay = r * new Vector3(0, half.y, 0), az = r * new Vector3(0, 0, half.z);
                Vector3 extents = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(transform.TransformPoint(center), extents * 2f);
            }
        }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public float worldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
        public override Bounds bounds
        {
            get { return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * worldRadius)); }
        }
    }

    /// <summary>
    /// Holds only the other collider, with its object, rigidbody and transform derived from it;
    /// Unity's Collision also gives contact points, impulse and relative velocity, none of which
    /// this stub provides.
    /// </summary>
    public class Collision
    {
        public Collider collider;
        public GameObject gameObject { get { return collider.gameObject; } }
        public Rigidbody rigidbody { get { return collider.attachedRigidbody; } }
        public Transform transform { get { return collider.transform; } }
    }

    public static class LayerMask
    {
        /// <summary>The project's layers, as its settings declare them (the host fills the rest).</summary>
        public static readonly string[] layerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        public static int NameToLayer(string layerName) { return Array.IndexOf(layerNames, layerName); }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        static readonly bool[,] ignored = new bool[32, 32];
        static Dictionary<long, Tuple<Collider, Collider, bool>> contacts = new Dictionary<long, Tuple<Collider, Collider, bool>>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            ignored[layer1, layer2] = ignore;
            ignored[layer2, layer1] = ignore;
        }

        internal static void Simulate(float dt)
        {
            List<Collider> colliders = new List<Collider>();
            foreach (GameObject go in Engine.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                {
                    Rigidbody rb = c as Rigidbody;
                    if (rb != null && !rb.isKinematic) Move(rb, dt);
                    Collider col = c as Collider;
                    if (col != null && col.enabled) colliders.Add(col);
                }
            }
            Overlaps(colliders);
        }

        static void Move(Rigidbody rb, float dt)
        {
            bool grounded = !ignored[rb.gameObject.layer, 0];
            // A body at rest on the ground sleeps until a force or a layer change wakes it.
            if (rb.resting && grounded && rb.force == Vector3.zero && rb.velocity == Vector3.zero) return;
            Vector3 acceleration = rb.force / rb.mass + (rb.useGravity ? gravity : Vector3.zero);
            rb.velocity = (rb.velocity + acceleration * dt) * Mathf.Clamp01(1f - rb.drag * dt);
            rb.force = Vector3.zero;
            float bottom = Bottom(rb);
            Vector3 step = rb.velocity * dt;
            // The ground holds only a body that was on or above it and whose layer meets Default.
            rb.resting = false;
            if (grounded && bottom >= -0.001f && bottom + step.y < 0f)
            {
                step.y = -bottom;
                rb.velocity = new Vector3(rb.velocity.x, 0, rb.velocity.z);
                rb.resting = rb.velocity == Vector3.zero;
            }
            rb.position += step;
        }

        static float Bottom(Rigidbody rb)
        {
            float bottom = rb.position.y;
            foreach (Collider c in rb.GetComponentsInChildren<Collider>())
            {
                if (!c.isTrigger && c.enabled) bottom = Math.Min(bottom, c.bounds.min.y);
            }
            return bottom;
        }

        static void Overlaps(List<Collider> colliders)
        {
            int n = colliders.Count;
            Bounds[] bounds = new Bounds[n];
            Rigidbody[] bodies = new Rigidbody[n];
            for (int i = 0; i < n; i++)
            {
                bounds[i] = colliders[i].bounds;
                bodies[i] = colliders[i].attachedRigidbody;
            }
            int[] order = new int[n];
            float[] minX = new float[n];
            Vector3[] lo = new Vector3[n], hi = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
                lo[i] = bounds[i].min;
                hi[i] = bounds[i].max;
                minX[i] = lo[i].x;
            }
            Array.Sort(minX, order);

            Dictionary<long, Tuple<Collider, Collider, bool>> current = new Dictionary<long, Tuple<Collider, Collider, bool>>();
            for (int oi = 0; oi < n; oi++)
            {
                int i = order[oi];
                float maxX = hi[i].x;
                for (int oj = oi + 1; oj < n; oj++)
                {
                    if (minX[oj] > maxX) break;
                    int j = order[oj];
                    if (lo[j].z > hi[i].z || hi[j].z < lo[i].z || lo[j].y > hi[i].y || hi[j].y < lo[i].y) continue;
                    // A pair reports when either side has any rigidbody, kinematic or not; in
                    // Unity, two kinematic bodies with solid colliders exchange no collision
                    // messages, though trigger messages between them are still sent.
                    if (bodies[i] == null && bodies[j] == null) continue;
                    if (bodies[i] == bodies[j]) continue;
                    Collider a = colliders[i], b = colliders[j];
                    // Overlapping solid colliders are only reported here; unlike Unity, nothing
                    // pushes them apart or changes their velocities, so bodies pass through each
                    // other and through static colliders.
                    if (ignored[a.gameObject.layer, b.gameObject.layer] || !Touch(a, bounds[i], b, bounds[j])) continue;
                    if (a.GetInstanceID() > b.GetInstanceID()) { Collider t = a; a = b; b = t; }
                    current[((long)a.GetInstanceID() << 32) | (uint)b.GetInstanceID()] = Tuple.Create(a, b, a.isTrigger || b.isTrigger);
                }
            }

            foreach (KeyValuePair<long, Tuple<Collider, Collider, bool>> pair in current)
            {
                Tuple<Collider, Collider, bool> previous;
                bool stay = contacts.TryGetValue(pair.Key, out previous) && previous.Item3 == pair.Value.Item3;
                Notify(pair.Value, stay ? "Stay" : "Enter");
            }
            foreach (KeyValuePair<long, Tuple<Collider, Collider, bool>> pair in contacts)
            {
                Tuple<Collider, Collider, bool> p = pair.Value;
                if (current.ContainsKey(pair.Key) || !p.Item1 || !p.Item2) continue;
                if (p.Item1.gameObject.activeInHierarchy && p.Item2.gameObject.activeInHierarchy) Notify(p, "Exit");
            }
            contacts = current;
        }

        static bool Touch(Collider a, Bounds ba, Collider b, Bounds bb)
        {
            if (!ba.Intersects(bb)) return false;
            SphereCollider sa = a as SphereCollider, sb = b as SphereCollider;
            if (sa != null && sb != null) return Vector3.Distance(ba.center, bb.center) <= sa.worldRadius + sb.worldRadius;
            if (sa != null) return (bb.ClosestPoint(ba.center) - ba.center).magnitude <= sa.worldRadius;
            if (sb != null) return (ba.ClosestPoint(bb.center) - bb.center).magnitude <= sb.worldRadius;
            return true;
        }

        static void Notify(Tuple<Collider, Collider, bool> pair, string phase)
        {
            Send(pair.Item1, pair.Item2, pair.Item3, phase);
            Send(pair.Item2, pair.Item1, pair.Item3, phase);
        }

        /// <summary>To the scripts on the collider's object and, when it differs, on its rigidbody's object.</summary>
        static void Send(Collider self, Collider other, bool trigger, string phase)
        {
            if (!self || !other) return;
            string message = (trigger ? "OnTrigger" : "OnCollision") + phase;
            object argument = trigger ? (object)other : new Collision { collider = other };
            Engine.SendToObject(self.gameObject, message, argument);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != self.gameObject) Engine.SendToObject(rb.gameObject, message, argument);
        }
    }
}
