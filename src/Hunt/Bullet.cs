/*
 * Hands each 2D collision to the bound game; BindToGame must run before the first collision.
 */
using UnityEngine;

namespace Hunt
{
	public class Bullet : CheckedMonoBehaviour
	{
		private GameHunt game;

		public void BindToGame(GameHunt game)
		{
			this.game = game;
		}

		public void OnCollisionEnter2D(Collision2D collison)
		{
			this.game.OnBulletEnteredCollisionWith(this, collison.collider);
		}
	}
}
