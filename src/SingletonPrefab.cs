/*
 * Caches one prefab component per type, loading it by name from Resources on the first request and
 * reusing it after that.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SingletonPrefab : CheckedMonoBehaviour
{
	static Dictionary<Type, SingletonPrefab> prefabs = new Dictionary<Type, SingletonPrefab>();


	protected static T GetSingletonPrefabComponent<T>(string prefabName) where T : SingletonPrefab
	{
		SingletonPrefab prefab = null;

		if (false == prefabs.TryGetValue(typeof(T), out prefab))
		{
			GameObject prefabGo = Resources.Load(prefabName) as GameObject;
			if (null == prefabGo)
				Debug.LogError("Prefab '" + prefabName + "' has not been found in Resources folder!");

			prefab = prefabGo.GetComponent<T>();
			if (null == prefab)
				Debug.LogError("No '" + typeof(T).Name + "' component is attached to prefab '" + prefabName + "'!");

			// The cache is keyed by T, so later calls for the same type get this prefab whatever
			// name they pass.
			prefabs[typeof(T)] = prefab;

			prefab.InitCheckedMonoBehaviour();
		}

		return prefab as T;
	}
}
