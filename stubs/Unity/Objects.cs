// Stand-in for the Unity engine (UnityEngine): objects, components, transforms and behaviours.
// Unity's overloaded ==: a destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum Space { World, Self }

	public class Object
	{
		static int nextInstanceId;
		internal readonly int instanceId = ++nextInstanceId;
		internal bool isDestroyed;
		string objName = "";

		public virtual string name { get { return objName; } set { objName = value; } }

		static bool IsNull(Object o) => ReferenceEquals(o, null) || o.isDestroyed;
		public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => !IsNull(o);
		public override bool Equals(object o) => o is Object u ? this == u : o == null && isDestroyed;
		public override int GetHashCode() => instanceId;
		public override string ToString() => name + " (" + GetType().FullName + ")";

		public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
		{
			T clone = (T)Engine.Clone(original);
			Transform t = TransformOf(clone);
			if (t != null && parent != null) t.SetParent(parent, worldPositionStays);
			Engine.ActivateClone(clone);
			return clone;
		}
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
		{
			T clone = (T)Engine.Clone(original);
			Transform t = TransformOf(clone);
			if (t != null)
			{
				if (parent != null) t.SetParent(parent, false);
				t.position = position;
				t.rotation = rotation;
			}
			Engine.ActivateClone(clone);
			return clone;
		}

		static Transform TransformOf(Object o) => o is GameObject g ? g.transform : o is Component c ? c.transform : null;

		public static void Destroy(Object obj) => Engine.Destroy(obj);
		/// <summary>
		/// The delay t is ignored, and this overload acts like Destroy(obj). In Unity the object
		/// lives on for t seconds before it is destroyed.
		/// </summary>
		public static void Destroy(Object obj, float t) => Engine.Destroy(obj);
		public static void DontDestroyOnLoad(Object target)
		{
			Transform t = TransformOf(target);
			if (t != null) t.root.gameObject.keptOnLoad = true;
		}
		public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindObjects(typeof(T), false).Cast<T>().ToArray();
		public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool activeSelfFlag = true;
		/// <summary>A prefab asset: never in the scene, never updated.</summary>
		internal bool isPrefab;
		/// <summary>A blank object standing in for what a scene file would have held.</summary>
		internal bool isPlaceholder;
		internal bool keptOnLoad;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			components_Add(new Transform());
			Engine.Register(this);
			foreach (Type t in components) AddComponent(t);
		}

		internal GameObject(string name, bool active)
		{
			this.name = name;
			activeSelfFlag = active;
			components_Add(new Transform());
			Engine.Register(this);
		}

		void components_Add(Component c) { c.gameObjectRef = this; components.Add(c); }

		public Transform transform => (Transform)components[0];
		public GameObject gameObject => this;
		public bool activeSelf => activeSelfFlag;
		public bool activeInHierarchy
		{
			get
			{
				if (isDestroyed || !activeSelfFlag) return false;
				Transform p = transform.parent;
				return p == null ? !isPrefab : p.gameObject.activeInHierarchy;
			}
		}

		public void SetActive(bool value)
		{
			if (activeSelfFlag == value) return;
			bool was = activeInHierarchy;
			activeSelfFlag = value;
			if (!was && activeInHierarchy) Engine.OnBecameActive(this);
			else if (was && !activeInHierarchy) Engine.OnBecameInactive(this);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type) => AddComponent(type, false);

		internal Component AddComponent(Type type, bool fillPlaceholders)
		{
			type = Engine.ConcreteType(type);
			if (type == typeof(Transform)) return transform;
			if (type == typeof(RectTransform))
			{
				if (!(transform is RectTransform)) ReplaceTransform();
				return transform;
			}
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
					if (r != null && GetComponent(r) == null) AddComponent(r, fillPlaceholders);
			if (Engine.NeedsRectTransform(type) && !(transform is RectTransform)) ReplaceTransform();
			Component c = (Component)Activator.CreateInstance(type, true);
			components_Add(c);
			c.OnAdded();
			if (fillPlaceholders) Engine.FillSerializedFields(c, 0);
			if (activeInHierarchy) Engine.Awaken(c);
			return c;
		}

		void ReplaceTransform()
		{
			Transform old = transform;
			RectTransform rt = new RectTransform();
			rt.gameObjectRef = this;
			rt.TakePlaceOf(old);
			rt.CopyFrom(old);
			components[0] = rt;
		}

		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
		public Component GetComponent(Type type)
		{
			foreach (Component c in components)
				if (type.IsInstanceOfType(c) && !c.isDestroyed) return c;
			// In Unity, GetComponent returns null when the component is missing. On a placeholder
			// object, this stub instead adds a new component of that type and returns it.
			if (isPlaceholder && !isDestroyed && !type.IsInterface && Engine.ConcreteType(type) != null && typeof(Component).IsAssignableFrom(type))
				return AddComponent(type, true);
			return null;
		}
		public T[] GetComponents<T>() => components.Where(c => c is T && !c.isDestroyed).Cast<T>().ToArray();

		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive)
		{
			foreach (GameObject g in transform.SelfAndDescendants())
			{
				if (!includeInactive && !g.activeInHierarchy) continue;
				foreach (Component c in g.components)
					if (c is T t && !c.isDestroyed) return t;
			}
			return isPlaceholder ? GetComponent<T>() : default(T);
		}
		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> found = new List<T>();
			foreach (GameObject g in transform.SelfAndDescendants())
			{
				if (!includeInactive && !g.activeInHierarchy) continue;
				found.AddRange(g.components.Where(c => c is T && !c.isDestroyed).Cast<T>());
			}
			return found.ToArray();
		}
		public T GetComponentInParent<T>()
		{
			// Unity's parameterless GetComponentInParent searches only active objects. This loop
			// does not check whether any object on the parent chain is active.
			for (Transform t = transform; t != null; t = t.parent)
				foreach (Component c in t.gameObject.components)
					if (c is T found && !c.isDestroyed) return found;
			return isPlaceholder ? GetComponent<T>() : default(T);
		}

		/// <summary>
		/// The active object of that name; with none, a blank placeholder of that name under a
		/// blank parent, as a scene file would have held it.
		/// </summary>
		public static GameObject Find(string name)
		{
			GameObject found = Engine.FindActiveByName(name);
			// Unity returns null when no active object has the name. This method never returns
			// null, because it builds a placeholder instead.
			if (found != null) return found;
			GameObject parent = new GameObject(name + " (parent)", true) { isPlaceholder = true };
			GameObject g = new GameObject(name, true) { isPlaceholder = true };
			g.transform.SetParent(parent.transform, false);
			Engine.Log("Placeholder made for GameObject.Find(\"" + name + "\")", Engine.LogKind.Verbose);
			return g;
		}

	}

	public class Component : Object
	{
		internal GameObject gameObjectRef;
		internal virtual void OnAdded() { }

		public GameObject gameObject => gameObjectRef;
		public Transform transform => gameObjectRef.transform;
		public override string name { get { return gameObjectRef.name; } set { gameObjectRef.name = value; } }

		public T GetComponent<T>() => gameObjectRef.GetComponent<T>();
		public Component GetComponent(Type type) => gameObjectRef.GetComponent(type);
		public T[] GetComponents<T>() => gameObjectRef.GetComponents<T>();
		public T GetComponentInChildren<T>() => gameObjectRef.GetComponentInChildren<T>();
		public T GetComponentInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>() => gameObjectRef.GetComponentsInChildren<T>();
		public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>() => gameObjectRef.GetComponentInParent<T>();
	}

	public class Behaviour : Component
	{
		bool enabledFlag = true;
		public bool enabled
		{
			get { return enabledFlag; }
			// The setter only stores the flag. Unity would also call OnEnable or OnDisable on the
			// behaviour when the value changes, and this stub never does.
			set { enabledFlag = value; }
		}
		public bool isActiveAndEnabled => enabledFlag && !isDestroyed && gameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started;

		public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
	}

	public class Transform : Component, IEnumerable
	{
		internal Transform parentRef;
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition = Vector3.zero;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		internal Transform() { }

		/// <summary>Takes the place of o in the hierarchy (a Transform replaced by a RectTransform).</summary>
		internal void TakePlaceOf(Transform o)
		{
			parentRef = o.parentRef;
			if (parentRef != null) parentRef.children[parentRef.children.IndexOf(o)] = this;
			children.AddRange(o.children);
			foreach (Transform c in children) c.parentRef = this;
		}

		/// <summary>Copies the values only: a clone must leave the original in its parent.</summary>
		internal virtual void CopyFrom(Transform o)
		{
			localPosition = o.localPosition; localRotation = o.localRotation; localScale = o.localScale;
		}

		public Vector3 position
		{
			get { return parentRef == null ? localPosition : parentRef.TransformPoint(localPosition); }
			set { localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value); }
		}
		public Quaternion rotation
		{
			get { return parentRef == null ? localRotation : parentRef.rotation * localRotation; }
			set { localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value; }
		}
		public Vector3 lossyScale => parentRef == null ? localScale : Vector3.Scale(parentRef.lossyScale, localScale);

		public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 s = lossyScale, v = Quaternion.Inverse(rotation) * (p - position);
			return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
		}

		public Transform parent
		{
			get { return parentRef; }
			set { SetParent(value, true); }
		}
		public Transform root { get { Transform t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
		public void SetParent(Transform p) => SetParent(p, true);
		public void SetParent(Transform p, bool worldPositionStays)
		{
			bool wasActive = gameObject.activeInHierarchy;
			Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
			if (parentRef != null) parentRef.children.Remove(this);
			parentRef = p;
			if (p != null) p.children.Add(this);
			if (worldPositionStays)
			{
				position = pos; rotation = rot;
				Vector3 ps = p == null ? Vector3.one : p.lossyScale;
				localScale = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
			}
			// Only a change from inactive to active is reported to the engine. Moving an object
			// under an inactive parent reports nothing here, whereas Unity would disable its
			// behaviours.
			if (!wasActive && gameObject.activeInHierarchy) Engine.OnBecameActive(gameObject);
		}

		public Transform GetChild(int index)
		{
			// A placeholder has the children that the scripts ask for.
			while (gameObject.isPlaceholder && children.Count <= index)
			{
				GameObject child = new GameObject("Child" + children.Count, true) { isPlaceholder = true };
				child.isPrefab = gameObject.isPrefab;
				child.transform.SetParent(this, false);
			}
			return children[index];
		}
		public void SetAsFirstSibling() { if (parentRef != null) { parentRef.children.Remove(this); parentRef.children.Insert(0, this); } }
		public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

		internal IEnumerable<GameObject> SelfAndDescendants()
		{
			yield return gameObject;
			foreach (Transform c in children.ToList())
				foreach (GameObject g in c.SelfAndDescendants())
					yield return g;
		}

		public void Translate(Vector3 translation) => Translate(translation, Space.Self);
		public void Translate(Vector3 translation, Space relativeTo) => position += relativeTo == Space.World ? translation : rotation * translation;
		public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
		public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);

		public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
		public void Rotate(Vector3 axis, float angle, Space relativeTo) => ApplyRotation(Quaternion.AngleAxis(angle, axis), relativeTo);
		void ApplyRotation(Quaternion q, Space relativeTo)
		{
			if (relativeTo == Space.Self) localRotation = localRotation * q;
			else rotation = q * rotation;
		}
		public void RotateAround(Vector3 point, Vector3 axis, float angle)
		{
			Quaternion q = Quaternion.AngleAxis(angle, axis);
			position = point + q * (position - point);
			rotation = q * rotation;
		}
	}

	public class RectTransform : Transform
	{
		public Vector2 sizeDelta = new Vector2(100, 100);
		public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
		/// <summary>
		/// These are plain stored fields, independent of sizeDelta and the anchors. In Unity,
		/// offsetMin and offsetMax are worked out from the anchors, pivot, size and position, and
		/// setting one changes the others.
		/// </summary>
		public Vector2 offsetMin = Vector2.zero, offsetMax = Vector2.zero;
		/// <summary>
		/// This rectangle is always built from sizeDelta and pivot and ignores the anchors and
		/// parent. For example, a sizeDelta of (100, 100) with pivot (0.5, 0.5) gives x = -50, y =
		/// -50, width 100, height 100. In Unity, the size follows the parent's rect whenever
		/// anchorMin differs from anchorMax.
		/// </summary>
		public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);

		internal override void CopyFrom(Transform o)
		{
			base.CopyFrom(o);
			if (o is RectTransform r) { sizeDelta = r.sizeDelta; anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; offsetMin = r.offsetMin; offsetMax = r.offsetMax; }
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0, m_Type1, m_Type2;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute { }

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute { }

	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

	[AttributeUsage(AttributeTargets.Field)]
	public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class RangeAttribute : Attribute
	{
		public readonly float min, max;
		public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
	}

	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal object waitingOn;
		internal float resumeAt;
		internal int resumeFrame;
		internal bool finished;
	}
}
