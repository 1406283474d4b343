/*
 * Groups serializable settings for a brain swarm simulation: center and repulsion forces that can
 * be shaped by animation curves, jitter of the shared center and of each agent, rotation rate,
 * agent count, spawn area and prefab, and breakout locations with labels.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class BrainSwarmSettings
{
    [Header("Sim Behavior")]
    public bool breakout;
    public List<Vector3> locations;
    public List<string> labels;

    [Header("Force Center Settings")]
    public float forceCenter;
    public AnimationCurve forceCenter_;
    public float forceCenterRadiusScale;
    public bool useCenterCurve;

    [Header("Force Repulsion Settings")]
    public float forceRepulsion;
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

    [Header("Sim Settings")]
    public int numBrains;
    public RectTransform spawnArea;
    public GameObject agentPrefab;
    public float gizmoScale = 1f;
}
