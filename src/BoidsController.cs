/*
 * Runs a 2D flocking simulation of UI agents inside a spawn rectangle. BoidsController spawns the
 * agents at Start. Each frame it adds three forces to every Rigidbody2D: a capped pull toward a
 * center, a push away from close neighbours, and a pull toward the average velocity of neighbours
 * facing a similar way. It then turns each body toward its motion and adds a forward push. In
 * breakout mode each agent is pulled toward its own location, picked by index in agentAnswers,
 * which runs parallel to the agent list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class BoidsSettings
{
    [Header("Sim Behavior")]
    public bool breakout;
    public bool randomizeLocations;
    /// <summary>
    /// These are the target points for breakout mode; agentAnswers holds indexes into this list.
    /// </summary>
    public List<Vector3> locations;
    public List<string> labels;

    [Header("Movement Settings")]
    public float movementSpeed;
    public float forwardContribution;
    public float turnBias;
    public float damping;
    /// <summary>
    /// Shifts each target sideways, at right angles to the line from agent to target, so the pull
    /// is not aimed straight at the target.
    /// </summary>
    public float centerBias;
    public float maxRotation;

    [Header("Force Center Settings")]
    [Range(0f, 1f)]
    public float centerForce;
    public float maxCenterForce;

    [Header("Force Separation Settings")]
    [Range(0f, 1f)]
    public float separationRate;
    public float separationRadius;

    [Header("Force Alignment Settings")]
    [Range(0f, 1f)]
    public float alignmentRate;
    public float alignmentRadius;

    [Header("Sim Settings")]
    public int numBrains;
    public RectTransform spawnArea;
    public GameObject agentPrefab;
    public float gizmoScale = 1f;
}

public class BoidsController : MonoBehaviour
{
    public BoidsSettings settings;
    /// <summary>
    /// Entry i is the location index for agent i.
    /// </summary>
    public List<int> agentAnswers;
    private GameObject agentPrefab;
    private List<Rigidbody2D> agents = new List<Rigidbody2D>();
    /// <summary>
    /// It is never assigned here, so the shared center stays at the spawn area's local origin.
    /// </summary>
    private Vector3 center;

    void Start()
    {
        CreateAgents();
    }

    void CreateAgents()
    {
        agentPrefab = settings.agentPrefab;

        for (int i = 0; i < settings.numBrains; i++)
        {
            GameObject clone = Instantiate(agentPrefab, settings.spawnArea);
            // Positions are spread evenly across the rectangle, measured from its middle; for
            // example, width 200 gives an x between -100 and 100.
            Vector3 pos = new Vector3(
                Random.Range(0f, settings.spawnArea.rect.width) - settings.spawnArea.rect.width / 2f,
                Random.Range(0f, settings.spawnArea.rect.height) - settings.spawnArea.rect.height / 2f,
                0f
                );
            clone.transform.localPosition = pos;

            clone.GetComponent<Image>().color = new Color(Random.Range(0f, 1f), Random.Range(0f, 1f), Random.Range(0f, 1f));
            Rigidbody2D rbody = clone.GetComponent<Rigidbody2D>();
            rbody.SetRotation(Random.Range(0, 360));

            agents.Add(rbody);
            // Integer Random.Range excludes its upper bound, so each index falls inside the
            // locations list.
            agentAnswers.Add(Random.Range(0, settings.locations.Count));
        }
    }

    void RandomizeLocations()
    {
        agentAnswers.Clear();

        for (int i = 0; i < settings.numBrains; i++)
        {
            agentAnswers.Add(Random.Range(0, settings.locations.Count));
        }
    }

    void Update()
    {
        foreach (Rigidbody2D rbody in agents)
        {
            Vector2 forceVector = CalcCenterForce(rbody);
            forceVector += CalcSeparationForce(rbody);
            forceVector += CalcAlignmentForce(rbody);

            rbody.velocity += forceVector * settings.movementSpeed;
            rbody.drag = settings.damping;

            // Rotate toward velocity
            float targetRot = Mathf.Atan2(rbody.velocity.y, rbody.velocity.x) * Mathf.Rad2Deg + -90f - rbody.rotation;
            // The clamp limits each frame's turn; a needed 30 with maxRotation 5 turns only 5.
            rbody.rotation += Mathf.Clamp(targetRot, -settings.maxRotation, settings.maxRotation);

            // Bias forward by current rotation
            Vector2 biasVec = ((Vector2)rbody.transform.up * settings.forwardContribution) + ((Vector2)rbody.transform.right * settings.turnBias);
            rbody.velocity += biasVec * settings.movementSpeed;
        }

        if (settings.randomizeLocations)
        {
            RandomizeLocations();
            settings.randomizeLocations = false;
        }
    }

    Vector3 GetAgentCenter(Rigidbody2D r)
    {
        int idx = agents.FindIndex(o => o == r);
        Vector2 c;

        if (settings.breakout)
        {
            c = settings.locations[agentAnswers[idx]];
        } else
        {
            c = center;
        }
        // This is the direction from the target to the agent; turning it a quarter turn
        // counterclockwise gives the sideways offset direction.
        Vector2 v = (((Vector2)r.transform.localPosition) - c).normalized;

        // Find a vector perpendicular
        float angle = Mathf.Atan2(v.y, v.x) + Mathf.PI / 2;
        c += new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * settings.centerBias;

        return c;
    }

    Vector2 CalcCenterForce(Rigidbody2D r)
    {
        Vector2 f = ((Vector2)(GetAgentCenter(r) - r.transform.localPosition)) * settings.centerForce;
        // The pull grows with distance but its length is capped; a distance of 100 with
        // centerForce 0.5 gives 50, cut down to maxCenterForce if that is smaller.
        float m = Mathf.Min(settings.maxCenterForce, f.magnitude);

        return f.normalized * m;
    }

    Vector2 CalcSeparationForce(Rigidbody2D r)
    {
        Vector2 f = new Vector2();
        Vector2 diff;
        foreach (Rigidbody2D agent in agents)
        {
            diff = agent.position - r.position;
            if (agent != r && diff.magnitude < settings.separationRadius)
            {
                // Each close neighbour adds a unit vector pointing toward it, whatever its
                // distance, and the sum is negated so it pushes away.
                f += diff.normalized;
            }
        }
        return -f * settings.separationRate;
    }

    Vector2 CalcAlignmentForce(Rigidbody2D r)
    {
        Vector2 f = new Vector2();
        int cnt = 0;
        Vector2 diff;
        foreach (Rigidbody2D agent in agents)
        {
            // Neighbours are chosen by facing, not position: two unit up vectors differ by at most
            // 2, so any radius above 2 counts every other agent.
            diff = ((Vector2)agent.transform.up - (Vector2)r.transform.up);
            if (agent != r && diff.magnitude < settings.alignmentRadius)
            {
                f += agent.velocity;
                cnt += 1;
            }
        }

        if (cnt == 0)
        {
            return Vector2.zero;
        }

        // Steers toward the neighbours' mean velocity by a fraction of the difference.
        return ((f / cnt) - r.velocity) * settings.alignmentRate;
    }

    Vector2 VFwdFromRotation(float rotation)
    {
        rotation += 90f;    // Compensate for Unity's rotation
        return new Vector2(Mathf.Cos(rotation * Mathf.Deg2Rad), Mathf.Sin(rotation * Mathf.Deg2Rad));
    }

    private void OnDrawGizmos()
    {
        foreach (Rigidbody2D r in agents)
        {
            Gizmos.color = Color.white;
            Gizmos.DrawLine(r.position, r.position + ((Vector2)r.transform.up * settings.gizmoScale));

            Gizmos.color = Color.green;
            Gizmos.DrawLine(r.position, r.position + (CalcCenterForce(r) * settings.gizmoScale));
            // The center is local to the spawn area, so the area's world position is added before
            // drawing.
            Gizmos.DrawSphere(settings.spawnArea.transform.position + GetAgentCenter(r), 5f);

            Gizmos.color = Color.red;
            Gizmos.DrawLine(r.position, r.position + (CalcAlignmentForce(r) * settings.gizmoScale));
            Gizmos.color = new Color(1f, 0f, 0f, 0.1f);
            Gizmos.DrawSphere(r.position, settings.alignmentRadius);

            Gizmos.color = Color.blue;
            Gizmos.DrawLine(r.position, r.position + (CalcSeparationForce(r) * settings.gizmoScale));
            Gizmos.color = new Color(0f, 0f, 1f, 0.1f);
            Gizmos.DrawSphere(r.position, settings.separationRadius);
        }
    }
}
