/*
 * A ball component that forwards each 2D collision it enters, as the other collider alone, to the
 * football game it was bound to.
 */
namespace Football
{
    using UnityEngine;
    using Image = UnityEngine.UI.Image;
    using Button = UnityEngine.UI.Button;
    using UnityEngine.UI;
    using Random = UnityEngine.Random;

    public class Ball : CheckedMonoBehaviour
    {
        GameFootball game;
        public void BindToGame(GameFootball game)
        {
            this.game = game;
        }

        public void OnCollisionEnter2D(Collision2D collison)
        {
            game.OnBallEnteredCollisionWith(collison.collider);
        }
    }
}
