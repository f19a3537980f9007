// Stand-in for the Unity engine (UnityEngine): the player loop that runs the scripts as Unity
// does (Awake, Start, Update, coroutines, physics step, LateUpdate, Destroy at the end of the
// frame), plus Instantiate, Find and the engine's log. No renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	internal interface IRectTransformComponent { }

	internal static class Engine
	{
		internal enum LogKind { Log, Warning, Error, Exception, Verbose }

		internal static readonly List<GameObject> objects = new List<GameObject>();
		static readonly List<GameObject> pendingDestroy = new List<GameObject>();
		static readonly List<Component> pendingDestroyComponents = new List<Component>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
		internal static int frameCount;
		/// <summary>While a scene or prefab is built, placeholders wait to be activated with it.</summary>
		internal static List<GameObject> building;

		internal static void Register(GameObject g) => objects.Add(g);

		internal static void Log(string message, LogKind kind)
		{
			if (kind == LogKind.Verbose && !EngineLoop.Verbose) return;
			string line = kind == LogKind.Warning ? "Warning: " + message
				: kind == LogKind.Error ? "Error: " + message
				: kind == LogKind.Exception ? "Exception: " + message : message;
			EngineLoop.LogLines.Add(line);
			EngineLoop.Output?.Invoke(line);
		}

		internal static void LogException(Exception e)
		{
			if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
			string where = (e.StackTrace ?? "").Split('\n').FirstOrDefault(l => l.Contains(" in ")) ?? "";
			Log(e.GetType().Name + ": " + e.Message + " " + where.Trim(), LogKind.Exception);
		}

		/// <summary>What the engine adds for a required or asked-for abstract type.</summary>
		internal static Type ConcreteType(Type t)
		{
			if (t == typeof(Collider2D)) return typeof(BoxCollider2D);
			if (t == typeof(Renderer)) return typeof(SpriteRenderer);
			return t.IsAbstract || t.IsInterface ? null : t;
		}

		internal static bool NeedsRectTransform(Type t) => typeof(IRectTransformComponent).IsAssignableFrom(t);

		// ---- messages -------------------------------------------------------------------

		static MethodInfo FindMethod(Type type, string name)
		{
			if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
				if (m != null) break;
			}
			methods[(type, name)] = m;
			return m;
		}

		internal static bool HasMethod(Component c, string name) => c is MonoBehaviour && FindMethod(c.GetType(), name) != null;

		internal static object Call(Component c, string name, object arg = null)
		{
			MethodInfo m = FindMethod(c.GetType(), name);
			if (m == null) return null;
			try
			{
				object r = m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg });
				if (r is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine);
				return r;
			}
			catch (Exception e)
			{
				LogException(e);
				return null;
			}
		}

		// ---- life cycle -----------------------------------------------------------------

		internal static void Awaken(Component c)
		{
			if (!(c is MonoBehaviour mb) || mb.awoken || building != null) return;
			mb.awoken = true;
			Call(mb, "Awake");
			if (mb.enabled && !mb.isDestroyed && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
		}

		internal static void OnBecameActive(GameObject g)
		{
			if (building != null) return;
			foreach (GameObject o in g.transform.SelfAndDescendants().ToList())
			{
				if (!o.activeInHierarchy) continue;
				foreach (Component c in o.components.ToList())
				{
					if (c is MonoBehaviour mb && mb.awoken && mb.enabled) Call(mb, "OnEnable");
					else Awaken(c);
				}
			}
		}

		internal static void OnBecameInactive(GameObject g)
		{
			foreach (GameObject o in g.transform.SelfAndDescendants().ToList())
				foreach (Component c in o.components.ToList())
					if (c is MonoBehaviour mb && mb.awoken && mb.enabled) Call(mb, "OnDisable");
		}

		static IEnumerable<MonoBehaviour> Behaviours() =>
			objects.ToList().SelectMany(o => o.components.ToList()).OfType<MonoBehaviour>();

		internal static void RunFrame(float dt)
		{
			frameCount++;
			Time.deltaTime = dt;
			Time.time += dt;
			// What a click destroyed between frames is gone at the end of that frame, as in Unity.
			ProcessDestroyQueue();
			SceneManager.Step();

			foreach (MonoBehaviour mb in Behaviours())
				if (mb.awoken && !mb.started && mb.isActiveAndEnabled)
				{
					mb.started = true;
					Call(mb, "Start");
				}
			foreach (MonoBehaviour mb in Behaviours())
				if (mb.started && mb.isActiveAndEnabled) Call(mb, "Update");
			StepCoroutines();
			// Physics moves once a frame here, by the whole frame's dt, after Update and the
			// coroutines; Unity steps its physics in fixed time steps before Update.
			Physics2D.Step(dt);
			foreach (MonoBehaviour mb in Behaviours())
				if (mb.started && mb.isActiveAndEnabled) Call(mb, "LateUpdate");
			ProcessDestroyQueue();
			Input.EndFrame();
		}

		// ---- coroutines -----------------------------------------------------------------

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine co = new Coroutine { owner = owner };
			co.stack.Push(routine);
			Step(co);
			if (!co.finished) coroutines.Add(co);
			return co;
		}

		static void Step(Coroutine co)
		{
			co.waitingOn = null;
			co.resumeAt = 0;
			co.resumeFrame = 0;
			while (co.stack.Count > 0)
			{
				IEnumerator top = co.stack.Peek();
				bool moved;
				try { moved = top.MoveNext(); }
				catch (Exception e) { LogException(e); co.finished = true; return; }
				if (!moved) { co.stack.Pop(); continue; }
				object cur = top.Current;
				if (cur is IEnumerator nested) { co.stack.Push(nested); continue; }
				// Any other yielded value, null or WaitForEndOfFrame alike, resumes on the next
				// frame here; Unity resumes a WaitForEndOfFrame at the end of the same frame.
				if (cur is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
				else if (cur is Coroutine || cur is WWW) co.waitingOn = cur;
				else co.resumeFrame = frameCount + 1;
				return;
			}
			co.finished = true;
		}

		static void StepCoroutines()
		{
			foreach (Coroutine co in coroutines.ToList())
			{
				if (co.finished || co.owner == null || !co.owner.gameObject.activeInHierarchy)
				{
					coroutines.Remove(co);
					continue;
				}
				bool ready = co.waitingOn is Coroutine other ? other.finished
					: co.waitingOn is WWW www ? www.isDone
					: co.resumeAt > 0 ? Time.time >= co.resumeAt - 1e-4f
					: frameCount >= co.resumeFrame;
				if (!ready) continue;
				Step(co);
				if (co.finished) coroutines.Remove(co);
			}
		}

		// ---- destroy --------------------------------------------------------------------

		internal static void Destroy(Object obj)
		{
			if (obj == null) return;
			// A Transform falls through to the last branch and is marked destroyed at once while
			// its object stays; Unity refuses to destroy a Transform and logs an error.
			if (obj is GameObject g) { if (!pendingDestroy.Contains(g)) pendingDestroy.Add(g); }
			else if (obj is Component c && !(c is Transform)) pendingDestroyComponents.Add(c);
			else obj.isDestroyed = true;
		}

		internal static void ProcessDestroyQueue()
		{
			while (pendingDestroy.Count > 0 || pendingDestroyComponents.Count > 0)
			{
				foreach (Component c in pendingDestroyComponents.ToList())
				{
					pendingDestroyComponents.Remove(c);
					DestroyComponentNow(c);
					c.gameObject.components.Remove(c);
				}
				foreach (GameObject g in pendingDestroy.ToList())
				{
					pendingDestroy.Remove(g);
					DestroyNow(g);
				}
			}
		}

		static void DestroyComponentNow(Component c)
		{
			if (c.isDestroyed) return;
			if (c is MonoBehaviour mb && mb.awoken)
			{
				if (mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnDisable");
				Call(mb, "OnDestroy");
			}
			c.isDestroyed = true;
		}

		internal static void DestroyNow(GameObject g)
		{
			if (g.isDestroyed) return;
			List<GameObject> all = g.transform.SelfAndDescendants().ToList();
			foreach (GameObject o in all)
				foreach (Component c in o.components.ToList())
					if (!(c is Transform)) DestroyComponentNow(c);
			foreach (GameObject o in all)
			{
				o.isDestroyed = true;
				o.transform.isDestroyed = true;
				objects.Remove(o);
			}
			if (g.transform.parentRef != null) g.transform.parentRef.children.Remove(g.transform);
		}

		// ---- finding --------------------------------------------------------------------

		internal static GameObject FindActiveByName(string name) => objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

		internal static IEnumerable<Object> FindObjects(Type type, bool includeInactiveAndAssets)
		{
			foreach (GameObject o in objects.ToList())
			{
				if (!includeInactiveAndAssets && !o.activeInHierarchy) continue;
				if (type.IsInstanceOfType(o)) yield return o;
				foreach (Component c in o.components)
					if (type.IsInstanceOfType(c) && !c.isDestroyed) yield return c;
			}
		}

		// ---- Instantiate ----------------------------------------------------------------

		internal static Object Clone(Object original)
		{
			GameObject root = original is GameObject g ? g : original is Component c ? c.gameObject : null;
			if (root == null) return original;
			Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			GameObject clone = CloneHierarchy(root, null, map);
			clone.name = root.name + "(Clone)";
			clone.transform.localPosition = root.transform.position;
			clone.transform.localRotation = root.transform.rotation;
			foreach (KeyValuePair<Object, Object> pair in map.ToList())
				if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
			return map[original];
		}

		static GameObject CloneHierarchy(GameObject o, Transform parent, Dictionary<Object, Object> map)
		{
			GameObject copy = new GameObject(o.name, o.activeSelfFlag) { isPlaceholder = o.isPlaceholder };
			map[o] = copy;
			if (o.transform is RectTransform)
				copy.AddComponent(typeof(RectTransform), false);
			Transform t = copy.transform;
			t.CopyFrom(o.transform);
			map[o.transform] = t;
			if (parent != null) { t.parentRef = parent; parent.children.Add(t); }
			foreach (Component c in o.components)
			{
				if (c is Transform || c.isDestroyed) continue;
				Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
				cc.gameObjectRef = copy;
				copy.components.Add(cc);
				map[c] = cc;
			}
			foreach (Transform child in o.transform.children.ToList())
				CloneHierarchy(child.gameObject, t, map);
			return copy;
		}

		internal static void ActivateClone(Object clone)
		{
			GameObject g = clone is GameObject go ? go : clone is Component c ? c.gameObject : null;
			if (g != null && g.activeInHierarchy) OnBecameActive(g);
		}

		static bool IsEngineType(Type t) => t.Assembly == typeof(Engine).Assembly;

		static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsDefined(typeof(NonSerializedAttribute), false) || (!IsEngineType(t) && !IsSerialized(f))) continue;
					if (f.IsInitOnly) continue;
					f.SetValue(to, CopyValue(f.GetValue(from), map));
				}
		}

		static object CopyValue(object v, Dictionary<Object, Object> map)
		{
			if (v == null) return null;
			if (v is Object u) return map.TryGetValue(u, out Object m) ? m : u;
			Type t = v.GetType();
			if (t.IsValueType || v is string) return v;
			if (v is Array a && t.GetArrayRank() == 1)
			{
				Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
				return copy;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList copy = (IList)Activator.CreateInstance(t);
				foreach (object e in (IList)v) copy.Add(CopyValue(e, map));
				return copy;
			}
			if (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t))
			{
				object copy = Activator.CreateInstance(t, true);
				foreach (FieldInfo f in SerializedFields(t)) f.SetValue(copy, CopyValue(f.GetValue(v), map));
				return copy;
			}
			return v;
		}

		// ---- serialized fields and placeholders -----------------------------------------

		internal static bool IsSerialized(FieldInfo f) =>
			!f.IsStatic && !f.IsLiteral && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)
			&& (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
			&& IsSerializableType(f.FieldType);

		internal static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			List<FieldInfo> found = new List<FieldInfo>();
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object) && !IsEngineType(t); t = t.BaseType)
				found.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(IsSerialized));
			return found;
		}

		static bool IsSerializableType(Type t)
		{
			if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializableType(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			if (IsEngineType(t) && t.IsValueType) return true;
			return !t.IsAbstract && !t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
		}

		static bool IsPlainSerializableClass(Type t) => t.IsClass && t != typeof(string) && !typeof(Object).IsAssignableFrom(t) && !t.IsArray && IsSerializableType(t) && !t.IsGenericType;

		const int MaxPlaceholderDepth = 3;

		/// <summary>
		/// Gives each serialized field left null what Unity's deserializer would: a blank
		/// placeholder object or asset, an empty array, a new instance of a [Serializable] class.
		/// A field marked [CanBeNull] stays null.
		/// </summary>
		internal static void FillSerializedFields(object owner, int depth)
		{
			bool ownerIsPrefab = owner is Component oc && oc.gameObject.isPrefab;
			// The engine's own components: their assets (a sound's clip, an image's sprite).
			if (owner is Component && IsEngineType(owner.GetType()))
				foreach (FieldInfo f in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
					if (IsAssetType(f.FieldType) && (Object)f.GetValue(owner) == null)
						f.SetValue(owner, BlankAsset(f.FieldType, f.Name));
			foreach (FieldInfo f in SerializedFields(owner.GetType()))
			{
				if (f.GetCustomAttributes(true).Any(a => a.GetType().Name == "CanBeNull")) continue;
				object v = f.GetValue(owner);
				Type ft = f.FieldType;
				if (typeof(Object).IsAssignableFrom(ft))
				{
					// Unity leaves an unassigned object reference null; here, while depth is below
					// MaxPlaceholderDepth (3), it gets a placeholder object or blank asset, and at
					// depth 3 or more it stays null.
					if ((Object)v == null && depth < MaxPlaceholderDepth)
						f.SetValue(owner, MakePlaceholder(ft, f.Name, ownerIsPrefab, depth));
				}
				else if (ft.IsArray || (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)))
				{
					Type et = ft.IsArray ? ft.GetElementType() : ft.GetGenericArguments()[0];
					if (v == null) { v = ft.IsArray ? Array.CreateInstance(et, 0) : Activator.CreateInstance(ft); f.SetValue(owner, v); }
					IList list = (IList)v;
					for (int i = 0; i < list.Count; i++)
					{
						if (typeof(Object).IsAssignableFrom(et))
						{
							if ((Object)list[i] == null && depth < MaxPlaceholderDepth)
								list[i] = MakePlaceholder(et, f.Name + i, ownerIsPrefab, depth);
						}
						else if (IsPlainSerializableClass(et))
						{
							if (list[i] == null) list[i] = Activator.CreateInstance(et, true);
							FillSerializedFields(list[i], depth + 1);
						}
					}
				}
				else if (IsPlainSerializableClass(ft))
				{
					if (v == null) { v = Activator.CreateInstance(ft, true); f.SetValue(owner, v); }
					FillSerializedFields(v, depth + 1);
				}
			}
		}

		static readonly Dictionary<(Type, string), Object> blankAssets = new Dictionary<(Type, string), Object>();

		/// <summary>One blank asset per type and name: an asset that several scenes name is one object, as in Unity.</summary>
		internal static Object BlankAsset(Type type, string name)
		{
			Type concrete = ConcreteType(type);
			if (concrete == null) return null;
			if (!blankAssets.TryGetValue((concrete, name), out Object asset))
			{
				asset = (Object)Activator.CreateInstance(concrete, true);
				asset.name = name;
				blankAssets[(concrete, name)] = asset;
			}
			return asset;
		}

		static bool IsAssetType(Type t) => typeof(Object).IsAssignableFrom(t) && !typeof(GameObject).IsAssignableFrom(t) && !typeof(Component).IsAssignableFrom(t);

		internal static Object MakePlaceholder(Type type, string name, bool inPrefab, int depth)
		{
			if (IsAssetType(type)) return BlankAsset(type, name);
			bool placed = SceneBuilder.TryGetLayout(name, depth, out System.Text.Json.JsonElement layout);
			bool prefab = inPrefab || name.StartsWith("prefab", StringComparison.Ordinal);
			// A placeholder made during a scene build starts inactive and joins the building list;
			// one whose name begins with "prefab", or one made for a prefab, is marked as a prefab
			// and stays out of that list.
			GameObject g = new GameObject(name, prefab || building == null) { isPlaceholder = true, isPrefab = prefab };
			if (building != null && !prefab) building.Add(g);
			List<GameObject> outer = building;
			// Awaken does nothing while building is set, so no Awake runs for the components added
			// below until building is restored and the object is activated.
			building = building ?? new List<GameObject>();
			// Whatever the field's type, the placeholder object carries a SpriteRenderer with a
			// blank sprite named as the field, and a BoxCollider2D; a Component type that is asked
			// for is found among these or added.
			SpriteRenderer sr = g.AddComponent<SpriteRenderer>();
			sr.sprite = new Sprite { name = name };
			g.AddComponent<BoxCollider2D>();
			if (placed) SceneBuilder.Place(g, layout);
			Component result = null;
			if (typeof(Component).IsAssignableFrom(type) && ConcreteType(type) != null)
			{
				result = g.GetComponents<Component>().FirstOrDefault(c => type.IsInstanceOfType(c))
					?? g.AddComponent(type, false);
				FillSerializedFields(result, depth + 1);
			}
			building = outer;
			// Only outside a scene build, and only if it is active, does the placeholder wake
			// here.
			if (building == null && g.activeInHierarchy) OnBecameActive(g);
			return result != null ? (Object)result : g;
		}
	}
}
