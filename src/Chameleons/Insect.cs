/*
 * Insect sprite that holds its owning player index, its current velocity and the tongue section it
 * is stuck to. It passes every trigger contact to the game bound through BindToGame, which must be
 * called before any contact.
 */
using UnityEngine;

namespace Chameleons
{
    [RequireComponent(typeof(SpriteRenderer))]
    [RequireComponent(typeof (Collider2D))]
    public class Insect : CheckedMonoBehaviour
    {
        [CanBeZero] public int owner;
        public Vector3 curVelocity;
        [CanBeNull] public SpriteRenderer tongueSectionIsGluedTo;
        private GameChameleons game;

        public void BindToGame(GameChameleons game)
        {
            this.game = game;
        }

        public void OnTriggerEnter2D(Collider2D otherCollider)
        {
            game.OnInsectEnteredCollisionWith(this, otherCollider);
        }
    }
}
