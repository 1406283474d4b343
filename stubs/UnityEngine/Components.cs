// Stand-in for Unity's built-in components the scripts use: Animator (records triggers, bools and the
// state played; animation events come from the scene), Rigidbody2D (integrates force and drag) and Gizmos
// (draws nothing: drawing is the renderer's).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        // "name>Message": when the trigger or state name fires, its clip's event sends Message next frame.
        // An empty name is the default state, which plays when the object is enabled.
        [SerializeField] List<string> events = new List<string>();
        public readonly List<string> triggers = new List<string>();
        public readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public string state = "";

        /// <summary>The scene's animation clip: firing name calls message on this object the next frame.</summary>
        public void AddEvent(string name, string message) => events.Add(name + ">" + message);

        public void SetTrigger(string name)
        {
            triggers.Add(name);
            Fire(name);
        }

        public void SetBool(string name, bool value) => bools[name] = value;

        public void Play(string stateName)
        {
            state = stateName;
            Fire(stateName);
        }

        void OnEnable() => Fire("");

        void Fire(string name)
        {
            foreach (string e in events)
            {
                if (e.Substring(0, e.IndexOf('>')) != name) { continue; }
                string message = e.Substring(e.IndexOf('>') + 1);
                Host.NextFrame(() => { if (this != null) { gameObject.SendMessage(message); } });
            }
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float drag;
        public float mass = 1f;
        Vector2 force;

        public Vector2 position { get => transform.position; set => transform.position = value; }
        public float rotation { get => transform.angle; set => transform.angle = value; }

        public void AddForce(Vector2 f) => force += f;
        public void SetRotation(float angle) => rotation = angle;

        internal void Step(float dt)
        {
            velocity += force / mass * dt;
            force = Vector2.zero;
            velocity *= 1f / (1f + drag * dt);
            position += velocity * dt;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
