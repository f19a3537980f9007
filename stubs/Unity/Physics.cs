// Stand-in for the Unity engine (UnityEngine): 2D physics without a solver. After Update each
// frame, bodies move by their velocity (and gravity times gravityScale), and every pair of
// colliders on different objects whose bounds start to overlap is told so (OnTriggerEnter2D and
// OnCollisionEnter2D on both). Only a body whose collider has bounciness (the scene list's stand-in
// for a physics material) bounces: off what it enters, on the axis of least overlap.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Rigidbody2D : Component
	{
		public Vector2 velocity;
		public float angularVelocity;
		/// <summary>0 by default here: the scripts set it where they want gravity.</summary>
		public float gravityScale;
		public bool isKinematic;
		[NonSerialized] internal Vector2? moveTo;

		public Vector2 position { get { return transform.position; } set { transform.position = new Vector3(value.x, value.y, transform.position.z); } }
		public void MovePosition(Vector2 p) => moveTo = p;
	}

	public class Collider2D : Behaviour
	{
		public Vector2 offset;
		/// <summary>Unity's physics material: set from the scene list; 0 is no bounce.</summary>
		internal float bounciness;

		public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
		public bool IsTouching(Collider2D other) => Physics2D.IsTouching(this, other);
	}

	/// <summary>Its size when one is set, else the sprite's on the same object.</summary>
	public class BoxCollider2D : Collider2D
	{
		[NonSerialized] Vector2? explicitSize;
		public Vector2 size
		{
			get
			{
				if (explicitSize.HasValue) return explicitSize.Value;
				SpriteRenderer sr = gameObject.components.OfType<SpriteRenderer>().FirstOrDefault();
				return sr != null && sr.sprite != null ? (Vector2)sr.sprite.bounds.size : Vector2.one;
			}
			set { explicitSize = value; }
		}
		public override Bounds bounds => Renderer.WorldBox(transform, offset, size);
	}

	public class Collision2D
	{
		public Collider2D collider { get; internal set; }
	}

	public static class Physics2D
	{
		public static Vector2 gravity = new Vector2(0, -9.81f);
		static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

		internal static bool Contains(Bounds b, Vector2 p) => p.x >= b.min.x && p.x <= b.max.x && p.y >= b.min.y && p.y <= b.max.y;
		static bool Overlap(Bounds a, Bounds b) => a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y;
		static bool Live(Collider2D c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

		public static bool IsTouching(Collider2D a, Collider2D b) => Live(a) && Live(b) && Overlap(a.bounds, b.bounds);

		public static Collider2D[] OverlapPointAll(Vector2 point) =>
			Engine.FindObjects(typeof(Collider2D), false).Cast<Collider2D>().Where(c => c.enabled && Contains(c.bounds, point)).ToArray();

		internal static void Step(float dt)
		{
			foreach (Rigidbody2D rb in Engine.FindObjects(typeof(Rigidbody2D), false).Cast<Rigidbody2D>().ToList())
			{
				if (rb.moveTo.HasValue) { rb.position = rb.moveTo.Value; rb.moveTo = null; }
				if (rb.isKinematic) continue;
				rb.velocity += gravity * rb.gravityScale * dt;
				rb.transform.position += (Vector3)(rb.velocity * dt);
				if (rb.angularVelocity != 0) rb.transform.Rotate(Vector3.forward, rb.angularVelocity * dt, Space.World);
			}

			List<Collider2D> all = Engine.FindObjects(typeof(Collider2D), false).Cast<Collider2D>().Where(c => c.enabled).ToList();
			List<(Collider2D c, bool listens)> items = all.Select(c => (c, c.bounciness > 0 || Listens(c.gameObject))).ToList();
			// Bounds are read only when some collider listens: a scene of plain sprites costs no more.
			Bounds[] bounds = items.Any(x => x.listens) ? items.Select(x => x.c.bounds).ToArray() : null;
			HashSet<(Collider2D, Collider2D)> now = new HashSet<(Collider2D, Collider2D)>();
			List<(Collider2D, Collider2D)> entered = new List<(Collider2D, Collider2D)>();
			// Only pairs with a listener matter; each such pair is visited once.
			for (int i = 0; i < items.Count; i++)
			{
				if (!items[i].listens) continue;
				for (int j = 0; j < items.Count; j++)
				{
					if (j == i || (items[j].listens && j < i)) continue;
					if (items[i].c.gameObject == items[j].c.gameObject || !Overlap(bounds[i], bounds[j])) continue;
					var pair = i < j ? (items[i].c, items[j].c) : (items[j].c, items[i].c);
					now.Add(pair);
					if (!touching.Contains(pair)) entered.Add(pair);
				}
			}
			touching = now;
			foreach ((Collider2D a, Collider2D b) in entered)
			{
				Bounce(a, b);
				Bounce(b, a);
				Tell(a, b);
				Tell(b, a);
			}
		}

		/// <summary>A bouncy body reflects its velocity on the axis where it overlaps the other least, when it moves into it.</summary>
		static void Bounce(Collider2D self, Collider2D other)
		{
			if (self.bounciness <= 0) return;
			Rigidbody2D rb = self.gameObject.components.OfType<Rigidbody2D>().FirstOrDefault();
			if (rb == null || rb.isKinematic) return;
			Bounds a = self.bounds, b = other.bounds;
			float overlapX = Math.Min(a.max.x, b.max.x) - Math.Max(a.min.x, b.min.x);
			float overlapY = Math.Min(a.max.y, b.max.y) - Math.Max(a.min.y, b.min.y);
			Vector2 v = rb.velocity;
			if (overlapX < overlapY) { if ((a.center.x < b.center.x) == (v.x > 0)) v.x = -v.x * self.bounciness; }
			else if ((a.center.y < b.center.y) == (v.y > 0)) v.y = -v.y * self.bounciness;
			rb.velocity = v;
		}

		static bool Listens(GameObject g) => g.components.Any(c => Engine.HasMethod(c, "OnTriggerEnter2D") || Engine.HasMethod(c, "OnCollisionEnter2D"));

		static void Tell(Collider2D self, Collider2D other)
		{
			if (self.isDestroyed || other.isDestroyed || !self.gameObject.activeInHierarchy) return;
			foreach (Component c in self.gameObject.components.ToList())
			{
				if (!(c is MonoBehaviour) || c.isDestroyed) continue;
				if (Engine.HasMethod(c, "OnTriggerEnter2D")) Engine.Call(c, "OnTriggerEnter2D", other);
				if (Engine.HasMethod(c, "OnCollisionEnter2D"))
					Engine.Call(c, "OnCollisionEnter2D", new Collision2D { collider = other });
			}
		}
	}
}
