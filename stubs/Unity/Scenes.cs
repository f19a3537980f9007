// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes come from the scene list
// (Data/Scenes.json, Unity's build settings) and Resources prefabs from Resources/*.json. With no
// scene file, each object is built as Unity's deserializer would leave it: its components, then
// a blank placeholder for each serialized field left null. An entry of the scene list with no
// components is what the scene held for the object a field of that name refers to: its place,
// parent, sprite size, sorting order, collider and bounciness.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	/// <summary>
	/// Unity's AsyncOperation also has allowSceneActivation and a completed event; this stub has
	/// neither, so the new scene always replaces the old one as soon as the load is done.
	/// </summary>
	public class AsyncOperation : YieldInstruction
	{
		public float progress { get; internal set; }
		public bool isDone { get; internal set; }
	}

	internal static class SceneBuilder
	{
		static Dictionary<string, JsonElement> sceneList;

		internal static Dictionary<string, JsonElement> SceneList
		{
			get
			{
				if (sceneList == null)
				{
					string file = Path.Combine(EngineLoop.DataPath, "Data", "Scenes.json");
					sceneList = JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
				}
				return sceneList;
			}
		}

		internal static Type FindType(string name)
		{
			Type found = null;
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies().Append(LoadScripts()))
			{
				if (a == null) continue;
				found = a.GetType(name) ?? a.GetType("UnityEngine." + name) ?? a.GetType("UnityEngine.UI." + name);
				if (found != null) break;
			}
			if (found == null) Engine.Log("Type " + name + " of the scene list is not in the build", Engine.LogKind.Error);
			return found;
		}

		static Assembly LoadScripts()
		{
			try { return Assembly.Load("Assembly-CSharp"); }
			catch (Exception) { return null; }
		}

		/// <summary>While a scene is built: its objects, and the entries for the objects its scripts' fields name.</summary>
		static List<GameObject> built;
		static Dictionary<string, JsonElement> layout;

		internal static bool TryGetLayout(string fieldName, int depth, out JsonElement entry)
		{
			entry = default;
			return depth == 0 && layout != null && layout.TryGetValue(fieldName, out entry);
		}

		/// <summary>Gives a field's placeholder what the scene held for it.</summary>
		internal static void Place(GameObject g, JsonElement entry)
		{
			SpriteRenderer sr = g.GetComponent<SpriteRenderer>();
			BoxCollider2D box = g.GetComponent<BoxCollider2D>();
			if (entry.TryGetProperty("parent", out JsonElement parent))
				g.transform.SetParent(built.First(o => o.name == parent.GetString()).transform, false);
			if (entry.TryGetProperty("position", out JsonElement pos)) g.transform.localPosition = (Vector3)Convert(pos, typeof(Vector3));
			if (entry.TryGetProperty("size", out JsonElement size)) sr.sprite.size = (Vector2)Convert(size, typeof(Vector2));
			if (entry.TryGetProperty("sortingOrder", out JsonElement order)) sr.sortingOrder = order.GetInt32();
			if (entry.TryGetProperty("bounciness", out JsonElement bounciness)) box.bounciness = bounciness.GetSingle();
			if (entry.TryGetProperty("collider", out JsonElement collider) && !collider.GetBoolean()) g.components.Remove(box);
		}

		internal static void BuildScene(string name)
		{
			built = new List<GameObject>();
			layout = SceneList[name].EnumerateArray().Where(o => !o.TryGetProperty("components", out _)).ToDictionary(o => o.GetProperty("name").GetString());
			Engine.building = new List<GameObject>();
			foreach (JsonElement o in SceneList[name].EnumerateArray().Where(o => o.TryGetProperty("components", out _)))
			{
				GameObject g = new GameObject(o.GetProperty("name").GetString(), false);
				if (o.TryGetProperty("position", out JsonElement pos)) g.transform.position = (Vector3)Convert(pos, typeof(Vector3));
				foreach (JsonElement c in o.GetProperty("components").EnumerateArray())
				{
					Type t = FindType(c.GetString());
					if (t != null) g.AddComponent(t);
				}
				built.Add(g);
			}
			foreach (GameObject g in built)
				foreach (Component c in g.components.ToList())
					Engine.FillSerializedFields(c, 0);
			List<GameObject> placeholders = Engine.building;
			Engine.building = null;
			layout = null;
			foreach (GameObject g in placeholders.Concat(built)) g.SetActive(true);
		}

		internal static GameObject BuildPrefab(string name, string json)
		{
			List<GameObject> outer = Engine.building;
			Engine.building = new List<GameObject>();
			GameObject g = new GameObject(name, true) { isPrefab = true, keptOnLoad = true };
			foreach (JsonProperty c in JsonDocument.Parse(json).RootElement.GetProperty("components").EnumerateObject())
			{
				Type t = FindType(c.Name);
				if (t == null) continue;
				Component comp = g.AddComponent(t);
				Apply(comp, c.Value);
				Engine.FillSerializedFields(comp, 0);
			}
			Engine.building = outer;
			return g;
		}

		static void Apply(object target, JsonElement fields)
		{
			foreach (JsonProperty p in fields.EnumerateObject())
			{
				FieldInfo f = Engine.SerializedFields(target.GetType()).FirstOrDefault(x => x.Name == p.Name);
				if (f == null) { Engine.Log("No serialized field " + p.Name + " in " + target.GetType().Name, Engine.LogKind.Error); continue; }
				f.SetValue(target, Convert(p.Value, f.FieldType));
			}
		}

		static object Convert(JsonElement v, Type t)
		{
			if (v.ValueKind == JsonValueKind.Null) return null;
			if (t == typeof(Color))
			{
				float[] c = v.EnumerateArray().Select(e => e.GetSingle()).ToArray();
				return new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1);
			}
			if (t == typeof(Vector3) || t == typeof(Vector2))
			{
				float[] c = v.EnumerateArray().Select(e => e.GetSingle()).ToArray();
				Vector3 r = new Vector3(c[0], c[1], c.Length > 2 ? c[2] : 0);
				return t == typeof(Vector3) ? (object)r : (Vector2)r;
			}
			if (t == typeof(string)) return v.GetString();
			if (t == typeof(bool)) return v.GetBoolean();
			if (t.IsEnum) return Enum.Parse(t, v.GetString());
			if (t.IsPrimitive) return System.Convert.ChangeType(v.GetDouble(), t);
			if (t.IsArray)
			{
				JsonElement[] items = v.EnumerateArray().ToArray();
				Array a = Array.CreateInstance(t.GetElementType(), items.Length);
				for (int i = 0; i < items.Length; i++) a.SetValue(Convert(items[i], t.GetElementType()), i);
				return a;
			}
			if (typeof(Object).IsAssignableFrom(t)) return Engine.BlankAsset(t, v.GetString());
			object o = Activator.CreateInstance(t, true);
			Apply(o, v);
			return o;
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; internal set; }
		public int buildIndex { get; internal set; }
	}

	public static class SceneManager
	{
		static string activeScene = "";
		static string loadingScene;
		static AsyncOperation loading;
		static int loadingFrames;

		public static Scene GetActiveScene() => new Scene { name = activeScene, buildIndex = SceneBuilder.SceneList.Keys.ToList().IndexOf(activeScene) };

		/// <summary>Reports progress over a few frames, then replaces the scene.</summary>
		public static AsyncOperation LoadSceneAsync(string sceneName)
		{
			if (!SceneBuilder.SceneList.ContainsKey(sceneName))
			{
				Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
				return null;
			}
			loadingScene = sceneName;
			loading = new AsyncOperation();
			loadingFrames = 0;
			return loading;
		}

		internal static void Step()
		{
			if (loading == null) return;
			loadingFrames++;
			// The scene is swapped on the fourth Step after LoadSceneAsync, and progress reads
			// 0.3, 0.6 and then 0.9 in the three Steps before that. Unity instead loads in the
			// background for as long as the load takes, with no fixed frame count.
			if (loadingFrames <= 3)
			{
				loading.progress = Math.Min(0.9f, 0.3f * loadingFrames);
				return;
			}
			AsyncOperation op = loading;
			loading = null;
			LoadNow(loadingScene);
			op.progress = 1;
			op.isDone = true;
		}

		internal static void LoadNow(string sceneName)
		{
			foreach (GameObject g in Engine.objects.ToList())
				if (g.transform.parent == null && !g.keptOnLoad) Engine.DestroyNow(g);
			Engine.ProcessDestroyQueue();
			activeScene = sceneName;
			Time.levelLoadedAt = Time.time;
			Debug.Log("Scene loaded: " + sceneName);
			SceneBuilder.BuildScene(sceneName);
		}

		internal static void Reset()
		{
			loading = null;
			activeScene = "";
		}
	}
}
