/*
 * Averages Input.acceleration over a ring buffer of the last 15 readings, taking one reading per
 * call, so callers get a smoothed tilt value instead of raw sensor noise.
 */
using UnityEngine;

public static class AccelerometerUtils
{
	private static Vector3 runningSum = Vector3.zero;
	private static int lastSampleIndex = 0;
	private static int numAvailableSamples = 0;
	private const int MAX_SAMPLES = 15;
	private static Vector3[] samples;

	public static Vector3 GetSmoothedAcceleration()
	{
		Vector3 acceleration = Input.acceleration;
		
		if(numAvailableSamples == 0)
		{
			samples = new Vector3[MAX_SAMPLES];
		}
		
		// Subtracting the sample being overwritten keeps runningSum the sum of the last 15
		// readings.
		runningSum += acceleration - samples[lastSampleIndex];
		samples[lastSampleIndex++] = acceleration;
		
		// On the first three calls numAvailableSamples becomes 1, 2 and 3, so the average divides
		// only by readings actually stored; after 15 calls it stays at 15.
		if(lastSampleIndex > numAvailableSamples)
		{
			numAvailableSamples = lastSampleIndex;
		}
		
		lastSampleIndex %= MAX_SAMPLES;
		
		return runningSum / numAvailableSamples;
	}
}
