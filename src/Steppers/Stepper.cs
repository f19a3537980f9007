/*
 * Passes this stepper's trigger entries, along with its own collider, to the GameSteps set by
 * BindToGame.
 */
using UnityEngine;
namespace Steppers
{
	public class Stepper : CheckedMonoBehaviour
	{
		private GameSteps game;
	
		public void BindToGame (GameSteps game)
		{
			this.game = game;
		}
	
		public void OnTriggerEnter2D (Collider2D otherCollider)
		{
			game.OnStepperEnteredCollisionWith (GetComponent (typeof(Collider2D)) as Collider2D, otherCollider);
		}
	}
}
