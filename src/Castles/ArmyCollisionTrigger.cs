/*
 * Forwards each 2D trigger entry on this object to the bound game along with its own collider, so
 * BindToGame must run before any trigger fires.
 */
using UnityEngine;

namespace Castles {
	public class ArmyCollisionTrigger : CheckedMonoBehaviour {
		GameCastles game;
		
		public void BindToGame(GameCastles game) {
			this.game = game;
		}
		
		public void OnTriggerEnter2D(Collider2D otherCollider) {
			this.game.OnArmyEnteredCollisionWith(
				this.GetComponent(typeof(Collider2D)) as Collider2D
				, otherCollider
			);
		}
	}	
}
