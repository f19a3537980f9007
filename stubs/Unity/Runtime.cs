// Stand-in for the Unity engine (UnityEngine): time, input, screen, log, application, player
// preferences and Resources. EngineLoop is not Unity's: it is how the player program and the
// tests drive the stand-in (frames, input, button clicks, the log).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		internal static float levelLoadedAt;
		public static float timeSinceLevelLoad => time - levelLoadedAt;
		public static int frameCount => Engine.frameCount;
	}

	public enum KeyCode { None, Escape, Space, Return, Backspace, UpArrow, DownArrow, LeftArrow, RightArrow, Mouse0, A, D, S, W }

	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

	public struct Touch
	{
		public int fingerId;
		public Vector2 position;
		public Vector2 deltaPosition;
		public TouchPhase phase;
		public int tapCount;
	}

	public static class Input
	{
		internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
		internal static readonly List<Touch> touchList = new List<Touch>();
		public static Vector3 acceleration { get; internal set; } = new Vector3(0, 0, -1);
		public static Vector3 mousePosition { get; internal set; }
		public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
		internal static bool mouseWentDown, mouseWentUp;
		public static bool GetMouseButtonDown(int button) => button == 0 && mouseWentDown;
		public static bool GetMouseButtonUp(int button) => button == 0 && mouseWentUp;
		public static int touchCount => touchList.Count;
		public static Touch[] touches => touchList.ToArray();

		/// <summary>After a frame: a key is down for one frame; a finger that began stays, one that ended lifts.</summary>
		internal static void EndFrame()
		{
			keysDown.Clear();
			mouseWentDown = mouseWentUp = false;
			touchList.RemoveAll(t => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
			for (int i = 0; i < touchList.Count; i++)
			{
				Touch t = touchList[i];
				t.phase = TouchPhase.Stationary;
				t.deltaPosition = Vector2.zero;
				touchList[i] = t;
			}
		}
	}

	public static class Screen
	{
		public static int width { get; internal set; } = 320;
		public static int height { get; internal set; } = 480;
		public static bool fullScreen { get; set; }
		public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRate = 60 };
		public static void SetResolution(int w, int h, bool fullscreen)
		{
			width = w; height = h; fullScreen = fullscreen;
			Engine.Log("Screen resolution set to " + w + " x " + h, Engine.LogKind.Log);
		}
	}

	public static class Debug
	{
		public static void Log(object message) => Engine.Log("" + message, Engine.LogKind.Log);
		public static void LogWarning(object message) => Engine.Log("" + message, Engine.LogKind.Warning);
		public static void LogError(object message) => Engine.Log("" + message, Engine.LogKind.Error);
		public static void LogException(Exception e) => Engine.LogException(e);
	}

	public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer, LinuxEditor, WebGLPlayer }

	public static class Application
	{
		public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
		public static string identifier => "com.DefaultCompany.Games";
		public static void OpenURL(string url) => Engine.Log("URL opened: " + url, Engine.LogKind.Log);
		public static void Quit()
		{
			Engine.Log("Application.Quit", Engine.LogKind.Log);
			EngineLoop.QuitRequested = true;
		}
	}

	/// <summary>In memory; the player program loads and saves them as PlayerPrefs.json.</summary>
	public static class PlayerPrefs
	{
		internal static readonly Dictionary<string, object> values = new Dictionary<string, object>();
		public static int GetInt(string key) => GetInt(key, 0);
		public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
		public static void SetInt(string key, int value) => values[key] = value;
		public static float GetFloat(string key) => GetFloat(key, 0);
		public static float GetFloat(string key, float defaultValue) => values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
		public static void SetFloat(string key, float value) => values[key] = value;
		public static string GetString(string key) => GetString(key, "");
		public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
		public static void DeleteAll() => values.Clear();
	}

	public static class Resources
	{
		static readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();

		/// <summary>A prefab of Resources/, read from its JSON: each component with its serialized fields.</summary>
		public static Object Load(string path)
		{
			if (loaded.TryGetValue(path, out GameObject g) && g != null) return g;
			string file = Path.Combine(EngineLoop.DataPath, "Resources", path + ".json");
			if (!File.Exists(file)) return null;
			g = SceneBuilder.BuildPrefab(path, File.ReadAllText(file));
			loaded[path] = g;
			return g;
		}
		public static T Load<T>(string path) where T : Object => Load(path) as T;
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindObjects(typeof(T), true).Cast<T>().ToArray();
	}

	/// <summary>
	/// Not part of Unity: the player program and the tests drive the stand-in with it (frames,
	/// input, clicks as a UI button's OnClick, the texts on screen and the engine's log).
	/// </summary>
	public static class EngineLoop
	{
		public const float FrameSeconds = 1f / 60f;
		public static readonly List<string> LogLines = new List<string>();
		public static Action<string> Output;
		public static bool Verbose;
		public static bool QuitRequested;
		public static string DataPath = AppContext.BaseDirectory;

		/// <summary>Destroys every object, kept ones too, and starts the clock again.</summary>
		public static void Reset()
		{
			foreach (GameObject g in Engine.objects.ToList()) if (g.transform.parent == null) Engine.DestroyNow(g);
			Engine.ProcessDestroyQueue();
			Input.keysDown.Clear();
			Input.touchList.Clear();
			Screen.width = 320;
			Screen.height = 480;
			Time.time = 0;
			Time.levelLoadedAt = 0;
			QuitRequested = false;
			LogLines.Clear();
			SceneManager.Reset();
		}

		/// <summary>Loads a scene at once, as the player does with its first scene.</summary>
		public static void LoadScene(string name) => SceneManager.LoadNow(name);

		public static void Frame() => Engine.RunFrame(FrameSeconds);

		public static void Wait(float seconds)
		{
			int frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
			for (int i = 0; i < frames && !QuitRequested; i++) Frame();
		}

		/// <summary>A finger touches the pixel this frame and lifts the next.</summary>
		public static void Tap(float x, float y)
		{
			Down(x, y);
			Up();
		}

		public static void Down(float x, float y)
		{
			Input.touchList.Add(new Touch { fingerId = Input.touchList.Count, position = new Vector2(x, y), phase = TouchPhase.Began, tapCount = 1 });
			Input.mousePosition = new Vector3(x, y, 0);
			Frame();
		}

		public static void Up()
		{
			for (int i = 0; i < Input.touchList.Count; i++)
			{
				Touch t = Input.touchList[i];
				t.phase = TouchPhase.Ended;
				Input.touchList[i] = t;
			}
			Frame();
		}

		/// <summary>The left mouse button goes down at the pixel this frame; MouseUp releases it.</summary>
		public static void MouseDown(float x, float y)
		{
			Input.mousePosition = new Vector3(x, y, 0);
			Input.mouseWentDown = true;
			Frame();
		}

		public static void MouseUp()
		{
			Input.mouseWentUp = true;
			Frame();
		}

		public static void Key(KeyCode key)
		{
			Input.keysDown.Add(key);
			Frame();
		}


		/// <summary>
		/// Calls a public method of the scene's active scripts, as a UI button's OnClick does. For a
		/// method of several parameters, the words of arg are its arguments, one each.
		/// </summary>
		public static bool Click(string method, string arg = null)
		{
			string[] words = arg == null ? new string[0] : arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			foreach (MonoBehaviour mb in Engine.FindObjects(typeof(MonoBehaviour), false).Cast<MonoBehaviour>().ToList())
			{
				MethodInfo[] named = mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(x => x.Name == method).ToArray();
				MethodInfo m = named.FirstOrDefault(x => x.GetParameters().Length == (arg == null ? 0 : 1))
					?? named.FirstOrDefault(x => words.Length > 1 && x.GetParameters().Length == words.Length);
				if (m == null) continue;
				ParameterInfo[] ps = m.GetParameters();
				string[] values = ps.Length == 1 ? new[] { arg } : words;
				object[] args = arg == null ? null : ps.Select((p, i) => Convert.ChangeType(values[i], p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
				try { m.Invoke(mb, args); }
				catch (Exception e) { Engine.LogException(e); }
				return true;
			}
			Engine.Log("No active script has a public method " + method, Engine.LogKind.Error);
			return false;
		}

		/// <summary>Every active Text as "name: text".</summary>
		public static List<string> Texts() =>
			Engine.FindObjects(typeof(UI.Text), false).Cast<UI.Text>().Where(t => t.enabled).Select(t => t.name + ": " + t.text).ToList();

		/// <summary>PlayerPrefs.json holds one object per kind: "int", "float" and "string".</summary>
		public static void LoadPrefs(string path)
		{
			if (!File.Exists(path)) return;
			foreach (JsonProperty kind in JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateObject())
				foreach (JsonProperty p in kind.Value.EnumerateObject())
					PlayerPrefs.values[p.Name] = kind.Name == "int" ? p.Value.GetInt32() : kind.Name == "float" ? (object)p.Value.GetSingle() : p.Value.GetString();
		}

		public static void SavePrefs(string path)
		{
			Dictionary<string, Dictionary<string, object>> kinds = new Dictionary<string, Dictionary<string, object>>
			{
				["int"] = PlayerPrefs.values.Where(p => p.Value is int).ToDictionary(p => p.Key, p => p.Value),
				["float"] = PlayerPrefs.values.Where(p => p.Value is float).ToDictionary(p => p.Key, p => p.Value),
				["string"] = PlayerPrefs.values.Where(p => p.Value is string).ToDictionary(p => p.Key, p => p.Value),
			};
			File.WriteAllText(path, JsonSerializer.Serialize(kinds, new JsonSerializerOptions { WriteIndented = true }));
		}
	}
}
