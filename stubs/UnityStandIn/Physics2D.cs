// Plain stand-in for Unity's 2D physics, the part that Kinectris' counters rest on: not the real engine. Dynamic bodies fall,
// slow down and are pushed out of solid colliders; triggers report enter and exit; joints keep their values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Body types.</summary>
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    /// <summary>Collision detection modes.</summary>
    public enum CollisionDetectionMode2D { Discrete, Continuous }

    /// <summary>How a force is applied.</summary>
    public enum ForceMode2D { Force, Impulse }

    /// <summary>Body constraints.</summary>
    [Flags]
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezePosition = 3, FreezeAll = 7 }

    /// <summary>What a joint does when it breaks.</summary>
    public enum JointBreakAction2D { Ignore, CallbackOnly, Disable, Destroy }

    /// <summary>A 2D body: its position is its transform's.</summary>
    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType = RigidbodyType2D.Dynamic;
        public Vector2 velocity;
        public float mass = 1f;
        public float gravityScale = 1f;
        public float drag;
        public RigidbodyConstraints2D constraints;
        public CollisionDetectionMode2D collisionDetectionMode;
        [NonSerialized] internal Vector2? movePosition;

        /// <summary>The body's position (its transform's).</summary>
        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        // Moves the body at the next physics step.
        public void MovePosition(Vector2 target) => movePosition = target;

        // Adds a force (over the next step) or an impulse (at once) to a dynamic body.
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic || mass <= 0)
            {
                return;
            }
            velocity += force / mass * (mode == ForceMode2D.Impulse ? 1 : Time.fixedDeltaTime);
        }
    }

    /// <summary>The base of the colliders.</summary>
    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;

        /// <summary>The collider's body, on its object or a parent.</summary>
        public Rigidbody2D attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t is not null; t = t.parent)
                {
                    Rigidbody2D body = t.gameObject.GetComponent<Rigidbody2D>();
                    if (body is not null)
                    {
                        return body;
                    }
                }
                return null;
            }
        }

        // The world bounds: minimum and maximum corners.
        internal virtual (Vector2 min, Vector2 max) Bounds => (transform.position, transform.position);
    }

    /// <summary>A box collider.</summary>
    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        // The box in world space.
        internal override (Vector2 min, Vector2 max) Bounds
        {
            get
            {
                Vector2 centre = (Vector2)transform.position + offset;
                return (centre - size / 2, centre + size / 2);
            }
        }
    }

    /// <summary>The base of the joints.</summary>
    public class Joint2D : Behaviour
    {
        public Rigidbody2D connectedBody;
        public float breakForce = float.PositiveInfinity;
        public JointBreakAction2D breakAction = JointBreakAction2D.Destroy;
    }

    /// <summary>A spring joint: keeps its values.</summary>
    public class SpringJoint2D : Joint2D
    {
        public bool autoConfigureDistance = true;
        public float distance = 1f;
        public float dampingRatio;
        public float frequency = 1f;
    }

    /// <summary>The physics step: gravity, drag, movement, solid contacts and triggers.</summary>
    public static class Physics2D
    {
        /// <summary>The gravity.</summary>
        public static Vector2 gravity { get; set; } = new Vector2(0, -9.81f);

        private static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        // Forgets the contacts.
        internal static void Reset()
        {
            touching.Clear();
            gravity = new Vector2(0, -9.81f);
        }

        // Forgets a destroyed component's contacts.
        internal static void Forget(Component component)
        {
            if (component is Collider2D collider)
            {
                touching.RemoveWhere(pair => pair.Item1 == (object)collider || pair.Item2 == (object)collider);
            }
        }

        // One fixed step.
        internal static void Step(float dt)
        {
            Collider2D[] colliders = Engine.FindObjects<Collider2D>(false).ToArray();
            foreach (Rigidbody2D body in Engine.FindObjects<Rigidbody2D>(false).ToArray())
            {
                if (body.movePosition is Vector2 target)
                {
                    body.movePosition = null;
                    if (body.bodyType != RigidbodyType2D.Static)
                    {
                        body.position = target;
                    }
                }
                if (body.bodyType != RigidbodyType2D.Dynamic)
                {
                    continue;
                }
                body.velocity += gravity * body.gravityScale * dt;
                body.velocity *= 1f / (1f + body.drag * dt);
                if ((body.constraints & RigidbodyConstraints2D.FreezePositionX) != 0)
                {
                    body.velocity = new Vector2(0, body.velocity.y);
                }
                if ((body.constraints & RigidbodyConstraints2D.FreezePositionY) != 0)
                {
                    body.velocity = new Vector2(body.velocity.x, 0);
                }
                body.position += body.velocity * dt;
                foreach (Collider2D own in body.GetComponentsInChildren<Collider2D>().Where(c => !c.isTrigger && c.enabledValue))
                {
                    foreach (Collider2D other in colliders.Where(c => !c.isTrigger && c.enabledValue && c.attachedRigidbody != body))
                    {
                        PushOut(body, own, other);
                    }
                }
            }
            UpdateTriggers(colliders);
        }

        // Pushes a dynamic body out of a solid collider along the shallower axis; it loses its speed along that axis.
        private static void PushOut(Rigidbody2D body, Collider2D own, Collider2D other)
        {
            (Vector2 aMin, Vector2 aMax) = own.Bounds;
            (Vector2 bMin, Vector2 bMax) = other.Bounds;
            float overlapX = Math.Min(aMax.x, bMax.x) - Math.Max(aMin.x, bMin.x);
            float overlapY = Math.Min(aMax.y, bMax.y) - Math.Max(aMin.y, bMin.y);
            if (overlapX <= 1e-5f || overlapY <= 1e-5f)
            {
                return;
            }
            Vector2 aCentre = (aMin + aMax) / 2, bCentre = (bMin + bMax) / 2;
            if (overlapX < overlapY)
            {
                float direction = aCentre.x < bCentre.x ? -1 : 1;
                body.position += new Vector2(direction * overlapX, 0);
                if (body.velocity.x * direction < 0)
                {
                    body.velocity = new Vector2(0, body.velocity.y);
                }
            }
            else
            {
                float direction = aCentre.y < bCentre.y ? -1 : 1;
                body.position += new Vector2(0, direction * overlapY);
                if (body.velocity.y * direction < 0)
                {
                    body.velocity = new Vector2(body.velocity.x, 0);
                }
            }
        }

        // Sends OnTriggerEnter2D and OnTriggerExit2D to both objects when a body's collider starts or stops overlapping a trigger.
        private static void UpdateTriggers(Collider2D[] colliders)
        {
            HashSet<(Collider2D, Collider2D)> now = new HashSet<(Collider2D, Collider2D)>();
            Collider2D[] moving = colliders.Where(c => c.enabledValue && c.attachedRigidbody is not null).ToArray();
            foreach (Collider2D trigger in colliders.Where(c => c.isTrigger && c.enabledValue))
            {
                foreach (Collider2D other in moving)
                {
                    if (other != trigger && other.gameObject != trigger.gameObject && Overlaps(trigger, other))
                    {
                        now.Add((trigger, other));
                    }
                }
            }
            foreach ((Collider2D trigger, Collider2D other) in now.Where(pair => !touching.Contains(pair)).ToArray())
            {
                Engine.SendToObject(other.gameObject, "OnTriggerEnter2D", trigger);
                Engine.SendToObject(trigger.gameObject, "OnTriggerEnter2D", other);
            }
            foreach ((Collider2D trigger, Collider2D other) in touching.Where(pair => !now.Contains(pair)).ToArray())
            {
                if (trigger && other)
                {
                    Engine.SendToObject(other.gameObject, "OnTriggerExit2D", trigger);
                    Engine.SendToObject(trigger.gameObject, "OnTriggerExit2D", other);
                }
            }
            touching = now;
        }

        // Whether two colliders overlap by more than a touch.
        private static bool Overlaps(Collider2D a, Collider2D b)
        {
            (Vector2 aMin, Vector2 aMax) = a.Bounds;
            (Vector2 bMin, Vector2 bMax) = b.Bounds;
            return Math.Min(aMax.x, bMax.x) - Math.Max(aMin.x, bMin.x) > 1e-5f && Math.Min(aMax.y, bMax.y) - Math.Max(aMin.y, bMin.y) > 1e-5f;
        }
    }
}
