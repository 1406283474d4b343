/*
 * Counts down a fixed number of seconds from Time.time captured at construction; Reset restarts
 * the same duration from the current time.
 */
using UnityEngine;

public class Timer
{
	float startTime;
	float numSeconds;

	public Timer(float seconds)
	{
		startTime = Time.time;
		numSeconds = seconds;
	}

	public float GetTimeElapsed()
	{
		return Time.time - startTime;
	}

	public float GetTimeRemaining()
	{
		return Mathf.Max(0, numSeconds - GetTimeElapsed());
	}

	public float GetPercentComplete()
	{
		// Not clamped, so it goes past 1 once the timer has finished.
		return GetTimeElapsed() / numSeconds;
	}

	public bool IsFinished()
	{
		// Strictly greater, so the timer is not finished at exactly numSeconds.
		return GetTimeElapsed() > numSeconds;
	}

	/// <summary>
	/// Formats whole seconds as minutes and two-digit seconds; 125 gives "2:05".
	/// </summary>
	public static string FormatTimeAsClock(int tSeconds)
	{
		int seconds = tSeconds % 60;
		string secondsText = seconds >= 10 ? seconds.ToString() : "0" + seconds;
		return (tSeconds / 60) + ":" + secondsText;
	}

	public void Reset()
	{
		startTime = Time.time;
	}
}
