/*
 * Runs a same-screen multiplayer flapping round: each player gets one bird and one tinted flap
 * button, and four tubes scroll left and are recycled to the right. The base class drives the
 * round through OnNewRoundScheduled, which rebuilds the birds, freezes them and shows the buttons.
 * OnRoundStarted spawns the tubes, applies gravity and starts scrolling, and OnRoundEnded freezes
 * everything again. Tapping a player's button sets that bird's vertical speed, and Bird components
 * report trigger hits back here. A hit kills the bird and hides its button, and the round ends
 * once no birds remain. Each interactable frame, tubes are looped and any tube crossing a living
 * bird's x scores that player a point.
 */
using Flappers;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameFlappers : GameSameScreenMultiplayerScored
{
    public Collider2D prefabBird;
    public SpriteRenderer prefabFlapButton;
    public Collider2D ceiling;
    public Collider2D ground;

    /// <summary>
    /// X of player 0's bird; the other birds are placed to its right.
    /// </summary>
    [CanBeNegative, CanBeZero]
    public float leftmostBirdXPos = -1.0f;
    [CanBeNegative, CanBeZero]
    public float desiredDistanceBtwBirds = 0.25f;
    [CanBeNegative, CanBeZero]
    public float maxRightmostBirdXPos = -0.5f;
    public float birdYPosAtStart = 1.0f;

    /// <summary>
    /// Indexed by player, in step with flapButtons; a dead bird's slot is set to null rather than
    /// removed, so the indices stay aligned.
    /// </summary>
    Collider2D[] birds = null;
    SpriteRenderer[] flapButtons = null;

    public float ySpeedAfterFlap = 3.0f;
    public float gravity = 0.5f;

    public AudioClip audioBirdDeath;

    public Collider2D prefabTube;
    /// <summary>
    /// Null from CleanUpTubes until CreateTubes runs at round start.
    /// </summary>
    Collider2D[] tubes = null;
    const int MAX_TUBES = 4;

    public float minXDistanceBtwTubes = 1.0f;
    public float maxXDistanceBtwTubes = 2.0f;
    [CanBeNegative, CanBeZero]
    public float minYTubePos = -1.15f;
    [CanBeNegative, CanBeZero]
    public float maxYTubePos = 1.0f;

    public float tubeSpeed = 1.0f;
    /// <summary>
    /// Each tube's x from the previous frame, compared with bird positions to detect a tube moving
    /// past a bird.
    /// </summary>
    float[] tubeXPosInPrevUpdate = new float[MAX_TUBES];

    protected override void OnAwake()
    {
        base.OnAwake();
        CreateFlapButtons();
    }

    protected override void ApplyCurrentGUITheme()
    {
        base.ApplyCurrentGUITheme();
        ground.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
        ceiling.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    void CreateFlapButtons()
    {
        flapButtons = new SpriteRenderer[numPlayers];

        // Fixed layouts exist only for 1 to 6 players; any other count logs an error, and every
        // button is placed at the zero vector.
        Vector3[] buttonPositions = CalculateFlapButtonsPositons();
        for (int i = 0; i < numPlayers; i++)
        {
            flapButtons[i] = Instantiate(
                prefabFlapButton.gameObject,
                buttonPositions[i],
                prefabFlapButton.transform.localRotation
            ).GetComponent<SpriteRenderer>();
            flapButtons[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabFlapButton.color.a);
        }
    }

    private Vector3[] CalculateFlapButtonsPositons()
    {
        Vector3[] buttonPositions = new Vector3[numPlayers];

        if (1 == numPlayers)
        {
            buttonPositions[0] = new Vector3(0.0f, -1.3f, 1.0f);
        }
        else if (2 == numPlayers)
        {
            buttonPositions[0] = new Vector3(-0.9f, -1.3f, 1.0f);
            buttonPositions[1] = new Vector3(0.9f, -1.3f, 1.0f);
        }
        else if (3 == numPlayers)
        {
            buttonPositions[0] = new Vector3(-0.9f, -1.3f, 1.0f);
            buttonPositions[1] = new Vector3(0.0f, -1.3f, 1.0f);
            buttonPositions[2] = new Vector3(0.9f, -1.3f, 1.0f);
        }
        else if (4 == numPlayers)
        {
            buttonPositions[0] = new Vector3(-0.9f, -1.3f, 1.0f);
            buttonPositions[1] = new Vector3(0.0f, -1.3f, 1.0f);
            buttonPositions[2] = new Vector3(0.9f, -1.3f, 1.0f);
            // With four or more players, player 3's button moves to the top right (y 1.52) instead
            // of the bottom row.
            buttonPositions[3] = new Vector3(0.9f, 1.52f, 1.0f);
        }
        else if (5 == numPlayers)
        {
            buttonPositions[0] = new Vector3(-0.9f, -1.3f, 1.0f);
            buttonPositions[1] = new Vector3(0.0f, -1.3f, 1.0f);
            buttonPositions[2] = new Vector3(0.9f, -1.3f, 1.0f);
            buttonPositions[3] = new Vector3(0.9f, 1.52f, 1.0f);
            buttonPositions[4] = new Vector3(-0.9f, -0.7f, 1.0f);
        }
        else if (6 == numPlayers)
        {
            buttonPositions[0] = new Vector3(-0.9f, -1.3f, 1.0f);
            buttonPositions[1] = new Vector3(0.0f, -1.3f, 1.0f);
            buttonPositions[2] = new Vector3(0.9f, -1.3f, 1.0f);
            buttonPositions[3] = new Vector3(0.9f, 1.52f, 1.0f);
            buttonPositions[4] = new Vector3(-0.9f, -0.7f, 1.0f);
            buttonPositions[5] = new Vector3(0.9f, -0.7f, 1.0f);
        }
        else
        {
            Debug.LogError("Unexpected number of players: " + numPlayers);
        }
        return buttonPositions;
    }

    private void ShowAllFlapButtons()
    {
        // Reactivates buttons that KillBird hid during the previous round.
        foreach (SpriteRenderer flapButton in flapButtons)
        {
            flapButton.gameObject.SetActive(true);
        }
    }

    private void CreateBirds()
    {
        // Destroys the previous round's surviving birds first; slots already nulled by KillBird
        // are skipped.
        CleanUpBirds();

        birds = new Collider2D[numPlayers];
        float distanceBtwBirds = 0.0f;
        if (numPlayers > 1)
        {
            // Spacing shrinks so the last bird never passes maxRightmostBirdXPos. With the
            // defaults and 2 players, (−0.5 − −1.0) / 1 = 0.5, and min(0.25, 0.5) gives 0.25. With
            // 4 players, 0.5 / 3 ≈ 0.167, placing the birds at −1.0, −0.833, −0.667 and −0.5. A
            // single player skips this step and avoids dividing by zero.
            distanceBtwBirds = Mathf.Min(desiredDistanceBtwBirds, (maxRightmostBirdXPos - leftmostBirdXPos) / (numPlayers - 1));
        }
        for (int i = 0; i < numPlayers; i++)
        {
            float xPos = leftmostBirdXPos + distanceBtwBirds * i;
            Vector3 birdPos = new Vector3(xPos, birdYPosAtStart, 0.0f);

            birds[i] = Instantiate(
                prefabBird.gameObject,
                birdPos,
                prefabBird.transform.localRotation
            ).GetComponent(typeof(Collider2D)) as Collider2D;

            // The player colour keeps the prefab sprite's alpha.
            birds[i].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabBird.GetComponent<SpriteRenderer>().color.a);

            // Added at runtime and bound here so the bird's trigger entries reach
            // OnBirdEnteredCollisionWith.
            Bird bird_scrpt = birds[i].gameObject.AddComponent<Bird>();
            bird_scrpt.BindToGame(this);
        }
    }

    void CleanUpBirds()
    {
        if (null != birds)
        {
            foreach (Collider2D bird in birds)
            {
                if (null != bird)
                {
                    Destroy(bird.gameObject);
                }
            }
        }
        birds = null;
    }

    protected override void OnNewRoundScheduled()
    {
        // Tubes are destroyed here and only recreated at round start, so StopTubesMovement below
        // finds tubes null and does nothing.
        CleanUpTubes();
        CreateBirds();
        FreezeBirds();
        StopTubesMovement();
        ShowAllFlapButtons();
    }

    /// <summary>
    /// A zero gravity scale plus zero velocity holds each living bird still until UnfreezeBirds
    /// runs.
    /// </summary>
    void FreezeBirds()
    {
        foreach (Collider2D bird in birds)
        {
            if (null != bird)
            {
                bird.GetComponent<Rigidbody2D>().gravityScale = 0.0f;
                bird.GetComponent<Rigidbody2D>().velocity = Vector3.zero;
            }
        }
    }

    void UnfreezeBirds()
    {
        foreach (Collider2D bird in birds)
        {
            if (null != bird)
            {
                // The gravity field is used as a gravityScale multiplier on physics gravity, not
                // as an acceleration.
                bird.GetComponent<Rigidbody2D>().gravityScale = gravity;
            }
        }
    }

    protected override void OnRoundStarted()
    {
        // New tubes start at x −1000, so the first interactable Update loops all of them. Tube 0
        // follows tube 3 (still at −1000) and is clamped to x 2.0. Tube 1 then lands 1 to 2 units
        // past tube 0, and so on, forming a spaced chain.
        CreateTubes();
        UnfreezeBirds();
        ResumeTubesMovement();
    }

    protected override void OnRoundEnded()
    {
        FreezeBirds();
        StopTubesMovement();
    }

    protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
        // Only the first button matching the frontmost tapped sprite flaps, so one tap moves one
        // bird.
        SpriteRenderer tappedSprite = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
        for (int i = 0; i < numPlayers; i++)
        {
            if (flapButtons[i] == tappedSprite)
            {
                FlapWingsOfBirdOfPlayer(i);
                break;
            }
        }
    }

    void FlapWingsOfBirdOfPlayer(int player)
    {
        if (null != birds[player])
        {
            // Replaces the bird's velocity rather than adding to it, so every flap gives the same
            // upward speed and zero horizontal speed.
            birds[player].GetComponent<Rigidbody2D>().velocity = new Vector2(0.0f, ySpeedAfterFlap);
        }
    }

    public void OnBirdEnteredCollisionWith(Collider2D bird, Collider2D otherCollider)
    {
        // Touching another bird or a flap button is harmless; any other collider, such as a tube,
        // the ground or the ceiling, kills the bird.
        if (IsColliderABird(otherCollider) || IsColliderAButton(otherCollider))
        {
            return;
        }
        KillBird(bird);

        if (AreAllBirdsDead())
        {
            EndRound();
        }
    }

    bool IsColliderABird(Collider2D collider)
    {
        if (null != birds)
        {
            foreach (Collider2D birdCollider in birds)
            {
                if (birdCollider == collider)
                {
                    return true;
                }
            }
        }
        return false;
    }

    bool IsColliderAButton(Collider2D collider)
    {
        if (null != flapButtons)
        {
            foreach (SpriteRenderer flapButton in flapButtons)
            {
                if (flapButton.GetComponent(typeof(Collider2D)) == collider)
                {
                    return true;
                }
            }
        }
        return false;
    }

    void KillBird(Collider2D bird)
    {
        // A repeat report for a bird already nulled in birds finds −1 and does nothing, so the
        // death sound plays once.
        int index = Array.IndexOf(birds, bird);
        if (-1 != index)
        {
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioBirdDeath);
            Destroy(bird.gameObject);
            birds[index] = null;
            // Hides that player's button, so taps no longer match it.
            flapButtons[index].gameObject.SetActive(false);
        }
    }

    private bool AreAllBirdsDead()
    {
        for (int i = 0; i < numPlayers; i++)
        {
            if (null != birds[i])
            {
                return false;
            }
        }
        return true;
    }

    protected override void Update()
    {
        if (IsGameInteractable())
        {
            LoopTubesIfNeeded();
            CheckIfTubesMovedPastBirds();
        }
        // Tube looping and scoring run before the base update.
        base.Update();
    }

    void LoopTubesIfNeeded()
    {
        for (int i = 0; i < MAX_TUBES; i++)
        {
            // Past x −2.0 the tube is off the left side and gets recycled.
            if (tubes[i].transform.position.x < -2.0f)
            {
                LoopTube(i);
            }
        }
    }

    void CleanUpTubes()
    {
        if (null != tubes)
        {
            foreach (Collider2D tubeCollider in tubes)
            {
                Destroy(tubeCollider.gameObject);
            }
        }
        tubes = null;
    }

    void CreateTubes()
    {
        tubes = new Collider2D[MAX_TUBES];
        for (int i = 0; i < MAX_TUBES; i++)
        {
            tubes[i] = Instantiate(
                prefabTube.gameObject,
                new Vector3(-1000f, 100.0f * i, 0.0f),
                Quaternion.identity
            ).GetComponent(typeof(Collider2D)) as Collider2D;
            tubes[i].GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
        }
    }

    void LoopTube(int tube)
    {
        // Tubes form a ring in index order: each one is placed relative to the tube before it, and
        // tube 0 follows tube 3.
        int prevTube = tube - 1;
        if (prevTube < 0)
        {
            prevTube = MAX_TUBES - 1;
        }
        // If the previous tube is at 3.0 and the random gap is 1.4, this tube goes to 4.4.
        float newXPos = tubes[prevTube].transform.position.x + UnityEngine.Random.Range(minXDistanceBtwTubes, maxXDistanceBtwTubes);
        // tube should not generate till at least 2.0f away from screen
        // so that the player won't know it's a reused tube
        if (newXPos < 2.0f)
        {
            // The minimum of 2.0 only applies when the previous tube is still close, for example
            // on the first loop after CreateTubes.
            newXPos = 2.0f;
        }
        float newYPos = UnityEngine.Random.Range(minYTubePos, maxYTubePos);
        tubes[tube].transform.position = new Vector3(newXPos, newYPos, 0.0f);
        // The rotation is reset to identity, matching the orientation tubes are created with.
        tubes[tube].transform.localRotation = Quaternion.identity;
    }

    void StopTubesMovement()
    {
        if (null != tubes)
        {
            foreach (Collider2D tube in tubes)
            {
                tube.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            }
        }
    }

    void ResumeTubesMovement()
    {
        if (null != tubes)
        {
            foreach (Collider2D tube in tubes)
            {
                // A negative x velocity scrolls each tube leftwards at tubeSpeed.
                tube.GetComponent<Rigidbody2D>().velocity = new Vector2(-tubeSpeed, 0.0f);
            }
        }
    }

    void CheckIfTubesMovedPastBirds()
    {
        for (int tube = 0; tube < MAX_TUBES; tube++)
        {
            for (int player = 0; player < numPlayers; player++)
            {
                if (null != birds[player])
                {
                    CheckIfTubeMovedPastBirdOfPlayer(tube, player);
                }
            }
            // Stored only after all players are checked, so every comparison in this frame uses
            // the previous frame's x.
            tubeXPosInPrevUpdate[tube] = tubes[tube].transform.position.x;
        }
    }

    void CheckIfTubeMovedPastBirdOfPlayer(int tube, int player)
    {
        float birdXPos = birds[player].transform.position.x;
        // A point is earned when the tube was to the right of the bird last frame and is to its
        // left now. For example, a bird at −1.0 scores when a tube moves from −0.98 to −1.01. A
        // looped tube jumps from below −2.0 to 2.0 or more; with the default bird positions its
        // previous x is not greater than the bird's, so the jump never scores.
        if (tubeXPosInPrevUpdate[tube] > birdXPos)
        {
            if (tubes[tube].transform.position.x < birdXPos)
            {
                Earn1Point(player);
            }
        }
    }
}
