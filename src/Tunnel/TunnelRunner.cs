/*
 * Stores the GameTunnel passed to BindToGame on an object that Unity requires to also carry a
 * Collider2D, SpriteRenderer and Rigidbody2D.
 */
using UnityEngine;

namespace Tunnel {
	[RequireComponent(typeof(Collider2D))]
	[RequireComponent(typeof(SpriteRenderer))]
	[RequireComponent(typeof(Rigidbody2D))]
	public class TunnelRunner : MonoBehaviour {

		GameTunnel game;

		public void BindToGame(GameTunnel game) {
			this.game = game;
		}

		public void OnTriggerEnter2D(Collider2D otherCollider) {

		}
	}
}
