/*
 * Passes each 2D trigger entry to the bound GameFloaters, along with this object's own collider;
 * BindToGame must be called before any trigger fires.
 */
using UnityEngine;

namespace Floaters
{
    public class Floater : CheckedMonoBehaviour
    {
        GameFloaters game;

        public void BindToGame(GameFloaters game)
        {
            this.game = game;
        }

        public void OnTriggerEnter2D(Collider2D otherCollider)
        {
            game.OnFloaterEnteredCollisionWith(
                GetComponent(typeof(Collider2D)) as Collider2D,
                otherCollider
            );
        }
    }
}
