/*
 * Spawns a swarm of UI agents inside a rect and steers them every frame with three physics forces.
 * The first pulls an agent toward a target point, the second adds a force from each close
 * neighbour, and the third pushes the agent sideways so it circles that target. The agents and
 * agentAnswers lists are filled together, so index i in one matches index i in the other, and
 * GetAgentCenter depends on that to find an agent's number. OnDrawGizmos draws the same forces
 * again as colored lines.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using System;
public class BrainSwarmController : MonoBehaviour {

	public BrainSwarmSettings settings;

	List<Rigidbody2D> agents = new List<Rigidbody2D>();
	public List<int> agentAnswers;
    GameObject agentPrefab;
    Vector3 center;
	// Use this for initialization
	void Start () {
		CreateAgents();
	}

	void CreateAgents() {
		agentPrefab = settings.agentPrefab;
		for (int i = 0; i < settings.numBrains; i++) {
			GameObject g = Instantiate(agentPrefab, settings.spawnArea);
			// Shifts a random point in the rect by half the rect's size so agents spawn around its
			// middle; a 200-wide rect gives x from -100 to 100.
			Vector3 spawnPos = new Vector3(UnityEngine.Random.Range(0, settings.spawnArea.rect.width) - settings.spawnArea.rect.width/2, UnityEngine.Random.Range(0, settings.spawnArea.rect.height) - settings.spawnArea.rect.height/2, 0);
			g.transform.localPosition = spawnPos;

			g.GetComponent<Image>().color = 
				new Color(UnityEngine.Random.Range(0f,1f), UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f));
			agents.Add(g.GetComponent<Rigidbody2D>());

			// Integer Random.Range excludes its max, so each answer is a valid index into
			// settings.locations.
			agentAnswers.Add(UnityEngine.Random.Range(0, settings.locations.Count));
		}
	}
	
	// Update is called once per frame
	void Update () {
        center = settings.centerMovementMaxDist * new Vector2(Mathf.PerlinNoise(Time.time * settings.centerMovementRate, 0),
            Mathf.PerlinNoise(0, Time.time * settings.centerMovementRate));

		foreach (Rigidbody2D rb in agents) {

			rb.AddForce(CalcCenterForce(rb));
			rb.AddForce(CalcAvoidForce(rb));
			rb.AddForce(CalcRotationForce(rb));
		}
	}

	Vector3 GetAgentCenter(Rigidbody2D r) {
		int agentNum = agents.FindIndex((Rigidbody2D o) => o == r);

        // Using the agent's index as the second Perlin coordinate gives each agent its own noise
        // track.
        Vector3 offset = settings.individualDist * new Vector2(Mathf.PerlinNoise(Time.time * settings.individualMovementRate, agentNum),
			Mathf.PerlinNoise(agentNum, Time.time * settings.individualMovementRate));
		// In breakout mode the target is the location picked for this agent at spawn instead of
		// the shared drifting center.
		if (settings.breakout) {
			return settings.locations[agentAnswers[agentNum]] + offset;
		}
        return center + offset;
    }

	Vector2 CalcCenterForce(Rigidbody2D r) {

		Vector2 dist = GetAgentCenter(r) - r.transform.localPosition;

		Vector2 ret;

		if (settings.useCenterCurve) {
			ret = dist * settings.forceCenter * settings.forceCenter_.Evaluate(dist.magnitude * settings.forceCenterRadiusScale);
		}
		else {
			ret = dist * settings.forceCenter;
		}
		return ret;
	}

	Vector2 CalcRotationForce(Rigidbody2D r) {
		Vector2 dist = GetAgentCenter(r) - r.transform.localPosition;

		float theta = Mathf.Atan2(dist[1], dist[0]);

		// Turns the direction to the target by 90 degrees; strength grows with the square root of
		// distance, so an agent 4 units away with rotationRate 2 gets a force of 4.
		return Mathf.Sqrt(dist.magnitude) * settings.rotationRate * new Vector2(Mathf.Cos(theta + Mathf.PI/2), Mathf.Sin(theta + Mathf.PI/2));
	}

	Vector2 CalcAvoidForce(Rigidbody2D r) {
		Vector2 ret = new Vector2();

		foreach(Rigidbody2D rb in agents) {
			Vector2 dist = rb.position - r.position;
			if (rb != r && dist.magnitude < settings.maxRadiusRepulsion) {
				if (settings.useRepulsionCurve) {
					ret += settings.forceRepulsion * settings.forceRepulsion_.Evaluate(dist.magnitude * settings.forceRepulsionRadiusScale) * dist.normalized;
				}
				else {
					// Strength falls as one over distance: a neighbour 2 units away with
					// forceRepulsion 10 adds 5 along the direction from this agent to that
					// neighbour.
					ret += 1 / dist.magnitude * settings.forceRepulsion * dist.normalized;
				}
			}
		}

		return ret;
	}

	void OnDrawGizmos() {
		foreach (Rigidbody2D rb in agents) {
			Gizmos.color = Color.green;
			Gizmos.DrawLine(rb.position, rb.position + CalcCenterForce(rb) * settings.gizmoScale);
			Gizmos.color = Color.red;
			Gizmos.DrawLine(rb.position, rb.position + CalcAvoidForce(rb) * settings.gizmoScale);
			Gizmos.color = Color.blue;
			Gizmos.DrawLine(rb.position, rb.position + CalcRotationForce(rb) * settings.gizmoScale);
		}
	}
}
