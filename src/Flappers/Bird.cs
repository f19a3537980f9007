/*
 * Passes each 2D trigger entry to the bound game, along with this object's own collider;
 * BindToGame must be called before any trigger fires.
 */
using UnityEngine;

namespace Flappers
{
    public class Bird : CheckedMonoBehaviour
    {
        GameFlappers game;

        public void BindToGame(GameFlappers game)
        {
            this.game = game;
        }

        public void OnTriggerEnter2D(Collider2D otherCollider)
        {
            game.OnBirdEnteredCollisionWith(
                GetComponent(typeof(Collider2D)) as Collider2D,
                otherCollider
            );
        }
    }
}
