using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Starts a test as the player program starts: no saved preferences, a fresh engine, and a scene
/// loaded through the scene list.
/// </summary>
static class Scene
{
	public static void Load(string name, Action<string> beforeLoad = null)
	{
		// No test reaches outside this machine: without a test's own server, the config download
		// goes to a closed loopback port and fails, as it does offline.
		if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_URL_BASE")))
			Environment.SetEnvironmentVariable("UNITY_URL_BASE", "http://127.0.0.1:9");
		EngineLoop.Reset();
		PlayerPrefs.DeleteAll();
		FreshLaunch();
		beforeLoad?.Invoke(name);
		EngineLoop.LoadScene(name);
	}

	static Dictionary<FieldInfo, object> launchValues;

	/// <summary>The scripts' static state as a new launch of the program has it.</summary>
	static void FreshLaunch()
	{
		if (launchValues == null)
			launchValues = typeof(Game).Assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition)
				.SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				.Where(f => !f.IsLiteral && !f.IsInitOnly)
				.ToDictionary(f => f, f => f.GetValue(null));
		foreach (var pair in launchValues)
		{
			object value = pair.Value;
			if (value is System.Collections.IDictionary || value is System.Collections.IList && !(value is Array))
				value = Activator.CreateInstance(value.GetType());
			else if (value is Array array)
				value = array.Clone();
			pair.Key.SetValue(null, value);
		}
	}

	/// <summary>A finger taps the screen pixel over a world point, for a frame and the next.</summary>
	public static void Tap(Vector3 world)
	{
		Vector3 pixel = Camera.main.WorldToScreenPoint(world);
		EngineLoop.Tap(pixel.x, pixel.y);
	}

	public static void Tap(Component target) => Tap(target.transform.position);

	/// <summary>A tap on the point of the view at (x, y) world units from the camera's centre.</summary>
	public static void TapView(float x, float y) => Tap(Camera.main.transform.position + new Vector3(x, y, 10));

	public static T Script<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

	public static string Text(string name) =>
		EngineLoop.Texts().Where(t => t.StartsWith(name + ": ")).Select(t => t.Substring(name.Length + 2)).FirstOrDefault();

	public static IEnumerable<string> Exceptions => EngineLoop.LogLines.Where(l => l.StartsWith("Exception:"));

	/// <summary>Reads a private field, as a test reads what the engine's inspector would show.</summary>
	public static TValue Field<TValue>(object owner, string name)
	{
		for (Type t = owner.GetType(); t != null; t = t.BaseType)
		{
			FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
			if (f != null) return (TValue)f.GetValue(owner);
		}
		throw new MissingFieldException(owner.GetType().Name, name);
	}
}
