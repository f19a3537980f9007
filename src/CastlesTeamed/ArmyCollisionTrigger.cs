/*
 * Reports each 2D trigger entry to a bound game, passing this object's collider and the other one.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace CastlesTeamed {
    public class ArmyCollisionTrigger : CheckedMonoBehaviour {
        private GameCastlesTeamed game;
        /// <summary>
        /// Must be called before any trigger fires, since game stays null until then.
        /// </summary>
        public void BindToGame(GameCastlesTeamed game) {
            this.game = game;
        }
        public void OnTriggerEnter2D(Collider2D otherCollider) {
            this.game.OnArmyEnteredCollisionWith(gameObject.GetComponent(typeof(Collider2D)) as Collider2D, otherCollider);
        }
    }
}
