/*
 * Tracks wall-clock UTC time since the last reset and reports when more than the configured number
 * of seconds has passed.
 */
using UnityEngine;
using System;

public class FixedTimeCheckIn
{
    public DateTime lastCheckIn;
    public float secondsToCheckIn = 1f;

    public FixedTimeCheckIn(int secondsToCheckIn = 1)
    {
        lastCheckIn = DateTime.UtcNow;
        this.secondsToCheckIn = secondsToCheckIn;
    }

    public bool ShouldCheckIn()
    {
        // The check is strictly greater, so with 1 second exactly 1.0 elapsed still returns false.
        return (DateTime.UtcNow - lastCheckIn).TotalSeconds > secondsToCheckIn;
    }

    public void Reset() { 
        lastCheckIn = DateTime.UtcNow;
    }
}
