/*
 * Forwards each 2D trigger contact of this bullet to the game it was bound to. BindToGame must run
 * before any contact, since the handler calls through the stored game.
 */
using UnityEngine;

namespace Dodgers
{
    [RequireComponent(typeof(SpriteRenderer))]
    [RequireComponent(typeof(Collider2D))]
    public class Bullet : CheckedMonoBehaviour
    {
        private GameDodgers game;

        public Vector2 curVelocity;

        public void BindToGame(GameDodgers game)
        {
            this.game = game;
        }

        public void OnTriggerEnter2D(Collider2D otherCollider)
        {
            game.OnBulletEnteredCollisionWith(this, otherCollider);
        }
    }
}
