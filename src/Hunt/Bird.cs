/*
 * Holds a bird's owning player index, which may be zero, and its current velocity.
 */
using UnityEngine;

namespace Hunt {
	/// <summary>
	/// Bird data script.
	/// </summary>
	[RequireComponent(typeof(SpriteRenderer))]
	[RequireComponent(typeof(Collider2D))]
	public class Bird : CheckedMonoBehaviour {
		[CanBeZero]
		public int owner;
		public Vector3 curVelocity;
	}
}
