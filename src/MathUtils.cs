using UnityEngine;

public static class MathUtils
{
	/// <summary>
	/// Scales the weights in place so that they add up to 1. All zero weights become equal.
	/// </summary>
	public static void NormalizeProbabilities(float[] probabilities)
	{
		float sum = 0;
		foreach (float p in probabilities)
		{
			sum += p;
		}
		for (int i = 0; i < probabilities.Length; i++)
		{
			probabilities[i] = sum > 0 ? probabilities[i] / sum : 1.0f / probabilities.Length;
		}
	}

	/// <summary>
	/// An index drawn with the normalized weights as its probabilities.
	/// </summary>
	public static int GetRandomIntFromDistribution(float[] probabilities)
	{
		float r = Random.value;
		float cumulative = 0;
		int lastPossible = 0;
		for (int i = 0; i < probabilities.Length; i++)
		{
			if (probabilities[i] <= 0)
				continue;
			cumulative += probabilities[i];
			lastPossible = i;
			if (r < cumulative)
				return i;
		}
		return lastPossible;
	}

	/// <summary>
	/// A random direction of length 1.
	/// </summary>
	public static Vector2 GetRandom2DDirection()
	{
		float angle = Random.Range(0, 2 * Mathf.PI);
		return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
	}
}
