/*
 * Holds a serializable record that pairs a timestamp and a room number with a nested map of named
 * score tables; it can be built empty or from all three values.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

[Serializable]
public class APISentimentResponse
{
    public float timestamp;
    public int room;
    public Dictionary<string, Dictionary<string, float>> receivedData;

    public APISentimentResponse()
    {

    }

    public APISentimentResponse(float timestamp, int room, Dictionary<string, Dictionary<string, float>> receivedData)
    {
        this.timestamp = timestamp;
        this.room = room;
        this.receivedData = receivedData;
    }
}
