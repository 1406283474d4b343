/*
 * Animates a crowd of UI agents as 2D rigidbodies pushed by forces every frame. Each agent is
 * pulled toward a drifting shared center, or toward its own assigned location when breakout is on.
 * It is also pushed or pulled by nearby agents and swirled sideways to its pull. GroupVisualizer
 * builds agents from the settings and keeps the agents and agentAnswers lists index-aligned. In
 * breakout mode it cycles message markers that slide from each location to the next. Setting init
 * rebuilds the whole group on the next Update, and the component's breakout flag is copied into
 * the settings every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using Mirror;
using TMPro;

[System.Serializable]
public class GroupVisualizerSettings {
    [Header("Sim Behavior")]
    public bool breakout;
    /// <summary>
    /// Breakout target points. agentAnswers holds an index into this list, and message i travels
    /// from entry i to entry i+1, wrapping at the end.
    /// </summary>
    public List<Vector3> locations;
    public List<string> labels;
    [SerializeField] public Color userColor;
    public Color standardColor;

    [Header("Rigidbody Settings")]
    public float damping;
    
    [Header("Force Center Settings")]
    public float forceCenter;

    public AnimationCurve forceCenter_;
    public float forceCenterRadiusScale;
    public bool useCenterCurve;

    [Header("Force Repulsion Settings")]
    public float forceRepulsion;
    /// <summary>
    /// Agents farther apart than this distance add no force to each other.
    /// </summary>
    public float maxRadiusRepulsion;

    public AnimationCurve forceRepulsion_;
    public float forceRepulsionRadiusScale;
    public bool useRepulsionCurve;

    [Header("Jitter Settings")]
    public float centerMovementRate;
    public float centerMovementMaxDist;
    public float individualMovementRate;
    public float individualDist;

    [Header("Rotational Settings")]
    public float rotationRate;

    [Header("Messager Settings")]
    public bool useMessages;
    /// <summary>
    /// One message cycle lasts sendTime + waitTime + holdTime. With send 2, wait 1 and hold 1, the
    /// marker stays still while the remaining time falls from 4 to 3, slides while it falls from 3
    /// to 1, and holds at the end for the last second.
    /// </summary>
    public float sendTime;
    public float holdTime;
    public float waitTime;
    public float messageScale;
    public GameObject messagePrefab;


    [Header("Sim Settings")]
    public int numBrains;
    public bool testing;
    public float gizmoScale = 1;
    public RectTransform spawnArea;
    public RectTransform visualizationArea;
    public GameObject agentPrefab;
}

public class Agent {
    public Rigidbody2D rb;
    public User user;
    public int answer;
}

/// <summary>
/// A marker moving from startLoc to endLoc, with both offsets added to the spawn area's world
/// position when it is placed.
/// </summary>
public class Message {
    public float startTime;
    public Vector2 startLoc;
    public Vector2 endLoc;
    public RectTransform t;

    public Message(Vector2 startLoc, Vector2 endLoc, RectTransform t) {
        this.startLoc = startLoc;
        this.endLoc = endLoc;
        this.t = t;
    }
}

public class GroupVisualizer : MonoBehaviour
{
    public bool init;
    public bool breakout;


    List<Agent> agents = new List<Agent>();
    public static GroupVisualizer instance;

    [Header("Message Settings")]
    public List<Message> messages = new List<Message>();
    public GroupVisualizerSettings settings;
    /// <summary>
    /// Entry i holds the location index for agents[i]; AddAgent appends to both lists together, and
    /// RemoveAgent and ClearAgents remove from both.
    /// </summary>
    public List<int> agentAnswers;

    GameObject agentPrefab;

    /// <summary>
    /// Shared target, recomputed at the start of ApplyForces every frame.
    /// </summary>
    Vector3 center;
    public Timer messageTimer;

    public Animator animator;


    // Start is called before the first frame update
    void Start()
    {
        instance = this;
        agentPrefab = settings.agentPrefab;
        messageTimer = new Timer(0);
        animator.Play("Initialize");
    }



    // Update is called once per frame
    void Update()
    {
        settings.breakout = breakout;

        // init is a one-shot trigger: it is cleared before the rebuild, so each set causes one
        // rebuild.
        if (init) {
            init = false;
            ClearAgents();
            CreateAgents();
        }

        ApplyForces();

        if (settings.useMessages && breakout) {
            UpdateMessages();
        }
    }

    void UpdateMessages() {
        if (messageTimer.IsFinished())
        {
            // A new cycle starts as soon as the previous timer ends, replacing all markers at
            // once.
            messageTimer = new Timer(settings.sendTime + settings.waitTime + settings.holdTime);
            CreateMessages();
        }
        else {
            foreach (var msg in messages) {
                // Progress is 0 until waitTime has elapsed, then rises to 1 over sendTime. The
                // clamp keeps it at 0 before the slide and at 1 during the hold.
                float t = Mathf.Clamp((settings.sendTime + settings.holdTime - messageTimer.GetTimeRemaining())/settings.sendTime, 0, 1);
                // Smoothstep easing: 0.5 stays 0.5, while 0.25 becomes 0.156, so the slide starts
                // and ends slowly.
                t = t * t * (3f - 2f * t);
                msg.t.position = Vector2.Lerp(msg.startLoc, msg.endLoc, t) + (Vector2)settings.spawnArea.transform.position;
                // The scale reaches full size over the first quarter of the eased progress; at t =
                // 0.1 it is 0.4 of messageScale.
                msg.t.localScale = settings.messageScale * new Vector3(1, 1, 1) * Mathf.Clamp(t * 4, 0, 1); 
            }
        }
    }

    public void CreateMessages() {
        // Destroy Old Messages
        foreach (var msg in messages)
        {
            Destroy(msg.t.gameObject);
        }
        messages.Clear();

        for (int i = 0; i < settings.locations.Count; i++) {
            GameObject messageObject = Instantiate(settings.messagePrefab, settings.spawnArea.transform);
            messageObject.transform.position = settings.locations[i];
            // Message i heads to location i+1; with three locations, index 2 wraps to index 0.
            messages.Add(new Message(settings.locations[i], settings.locations[(i+1) % settings.locations.Count], messageObject.GetComponent<RectTransform>()));
        }
    }

    void ClearAgents() {
        foreach (Agent a in agents) {
            Destroy(a.rb.gameObject);
        }
        agents.Clear();
        // agentAnswers is cleared together with agents so both lists stay index-aligned.
        agentAnswers.Clear();
    }

    void CreateAgents() {

        for (int i = 0; i < settings.numBrains; i++) {
            User u = new User(string.Format("U: {0}", i), Color.white, UserType.Standard);
            // Unless testing, the first agent is the local user instead of a generated one.
            if (i == 0 && !settings.testing) {
                u = HyperChatController.instance.localUser;
            }
            AddAgent(u);
        }
        
    }

    public void RemoveAgent(User u){
        // Matches by uniqueID; First throws if no agent holds that user.
        Agent a = agents.Where(o=>o.user.uniqueID == u.uniqueID).First();
        Destroy(a.rb.gameObject);
        // The answer is removed at the agent's index before the agent itself, because removing the
        // agent first would shift that index.
        agentAnswers.RemoveAt(agents.IndexOf(a));
        agents.Remove(a);
    }

    public void AddAgent(User u) {
        agentPrefab = settings.agentPrefab;

        GameObject agentRbGameObject = Instantiate(agentPrefab, settings.visualizationArea);

        // Random point inside the spawn rect around its local position; a rect 200 wide gives x
        // offsets from -100 to 100.
        Vector3 spawnLoc = settings.spawnArea.localPosition + new Vector3(Random.Range(0, settings.spawnArea.rect.width) - settings.spawnArea.rect.width/2, Random.Range(0, settings.spawnArea.rect.height)- settings.spawnArea.rect.height/2, 0);
        agentRbGameObject.transform.localPosition = spawnLoc;
        agentRbGameObject.GetComponent<Image>().color = (settings.testing == false && HyperChatController.instance.localUser.uniqueID == u.uniqueID) ? settings.userColor : settings.standardColor;
        Rigidbody2D rb = agentRbGameObject.GetComponent<Rigidbody2D>();
        rb.drag = settings.damping;

        Agent newAgent = new Agent();
        newAgent.user = u;
        newAgent.rb = rb;
        newAgent.answer = 0;
        agents.Add(newAgent);
        // The new agent's breakout location is a random index from 0 up to, but not including,
        // locations.Count.
        agentAnswers.Add(Random.Range(0, settings.locations.Count));
    }


    void ApplyForces()
    {
        // Perlin noise lies roughly in 0..1, so the center wanders within a square of side
        // centerMovementMaxDist, at a pace set by centerMovementRate.
        center = settings.centerMovementMaxDist * new Vector2(Mathf.PerlinNoise(Time.time * settings.centerMovementRate, 0), Mathf.PerlinNoise(0, Time.time * settings.centerMovementRate));

        
        foreach (Agent r in agents) {
            r.rb.AddForce(CalcCenterForce(r.rb));
            r.rb.AddForce(CalcAvoidForce(r.rb));
            r.rb.AddForce(CalcRotationForce(r.rb));
            // Drag is reapplied every frame so changes to damping take effect on existing agents.
            r.rb.drag = settings.damping;
        }
    }

    Vector3 GetAgentCenter(Rigidbody2D r) {
        // The list index seeds this agent's own noise offset, so agents jitter apart around the
        // same target; it also picks the agent's entry in agentAnswers.
        int idx = agents.FindIndex(o=>o.rb == r);
        Vector3 offset = settings.individualDist * new Vector2(Mathf.PerlinNoise(Time.time * settings.individualMovementRate, idx), Mathf.PerlinNoise(idx, Time.time * settings.individualMovementRate));

        if (breakout) {
            return settings.locations[agentAnswers[idx]] + offset;
        }
        return center + offset;
    }

    Vector2 CalcCenterForce(Rigidbody2D r) {
        Vector2 force = (Vector2) (GetAgentCenter(r) - (r.transform.localPosition));
        // The offset to the target is scaled by forceCenter and by the curve sampled at distance ×
        // forceCenterRadiusScale, so the curve shapes strength by distance.
        return force * settings.forceCenter * settings.forceCenter_.Evaluate(force.magnitude * settings.forceCenterRadiusScale);
    }

    Vector2 CalcRotationForce(Rigidbody2D r) {
        Vector2 v = (Vector2) (GetAgentCenter(r) - (r.transform.localPosition));
        float angleRad = Mathf.Atan2(v[1], v[0]) ;
        // Points along the offset rotated 90 degrees counterclockwise, with a magnitude of
        // sqrt(distance) × rotationRate: at distance 16 it is 4 × rotationRate.
        return Mathf.Sqrt(v.magnitude) * settings.rotationRate * new Vector2(Mathf.Cos(angleRad + Mathf.PI/2), Mathf.Sin(angleRad + Mathf.PI/2));
    }

    Vector2 CalcAvoidForce(Rigidbody2D r) {
        Vector2 force = new Vector2();
        foreach (Rigidbody2D o in agents.Select(o=>o.rb)) {
            Vector2 diff = o.position - r.position;
            if (o != r && diff.magnitude < settings.maxRadiusRepulsion) {
                // diff points from this agent toward the other, so the sign of forceRepulsion
                // times the curve value decides whether neighbours attract or push apart.
                force += settings.forceRepulsion * settings.forceRepulsion_.Evaluate(diff.magnitude * settings.forceRepulsionRadiusScale) * diff.normalized;
            }
        }
        return force;
    }

    void OnDrawGizmos()
    {
        foreach (Rigidbody2D r in agents.Select(o=>o.rb)) {
            Gizmos.color = Color.green;
            // Green, red and blue lines show the center pull, the neighbour force and the swirl,
            // each scaled by gizmoScale.
            Gizmos.DrawLine(r.position, r.position + CalcCenterForce(r) * settings.gizmoScale);
            Gizmos.color = Color.red;
            Gizmos.DrawLine(r.position, r.position + CalcAvoidForce(r) * settings.gizmoScale);
            Gizmos.color = Color.blue;
            Gizmos.DrawLine(r.position, r.position + CalcRotationForce(r)* settings.gizmoScale);
        }
    }

    public void TriggerInstructionAnimation(int id) {
        GetComponentInChildren<AnimationInstructionController>().TriggerNewInstruction(id);
    }
}
