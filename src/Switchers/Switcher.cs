/*
 * Attached by the game to each spawned switcher, this forwards every trigger contact, together
 * with the switcher's own collider, to the bound game, which decides between landing, death or
 * nothing.
 */
using UnityEngine;

namespace Switchers
{
    [RequireComponent(typeof(Collider2D))]
    [RequireComponent(typeof(SpriteRenderer))]
    [RequireComponent(typeof(Rigidbody2D))]
    public class Switcher : CheckedMonoBehaviour
    {
        private GameSwitchers game;

        public void BindToGame(GameSwitchers game)
        {
            this.game = game;
        }

        public void OnTriggerEnter2D(Collider2D otherCollider)
        {
            game.OnSwitcherEnteredCollisionWith(GetComponent(typeof(Collider2D)) as Collider2D, otherCollider);
        }
    }
}
