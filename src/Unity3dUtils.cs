using UnityEngine;

public static class Unity3dUtils
{
	/// <summary>
	/// Destroys the object of each element, then sets the array to null. A null array or null
	/// elements are skipped.
	/// </summary>
	public static void DestroyAndNullifyArray<T>(ref T[] array) where T : Component
	{
		if (array != null)
		{
			foreach (T element in array)
			{
				if (element != null)
					Object.Destroy(element.gameObject);
			}
		}
		array = null;
	}
}
