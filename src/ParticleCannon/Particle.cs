/*
 * Forwards each 2D collision to the game it was bound to, passing itself and the other collider;
 * BindToGame must come first.
 */
using UnityEngine;

namespace ParticleCannon {
[RequireComponent(typeof(Collider2D))]
[RequireComponent(typeof(SpriteRenderer))]
public class Particle : CheckedMonoBehaviour {
    private GameParticleCannon game;

    [CanBeZero]
    public int owner;

    public void BindToGame(GameParticleCannon game) {
        this.game = game;
    }

    public void OnCollisionEnter2D(Collision2D collison) {
        game.OnParticleEnteredCollisionWith(this, collison.collider);
    }
}

}
