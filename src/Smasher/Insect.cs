/*
 * Data for one pooled insect: owning player index and velocity applied each frame.
 */
using UnityEngine;

namespace Smasher
{
	[RequireComponent(typeof(SpriteRenderer))]
	[RequireComponent(typeof(Collider2D))]
	public class Insect : CheckedMonoBehaviour
	{
		[CanBeZero]
		public int owner;
		public Vector3 curVelocity; // in units per sec
	}

}
