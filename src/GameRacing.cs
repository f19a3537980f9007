/*
 * Runs a tap race in which each player taps their own gas pedal sprite to push their car up a
 * vertical lane from startY toward finishY. On awake it places one pedal per player at a fixed
 * layout spot and splits roadWidth into equal lanes, each with a line sprite and a car. With
 * several players, a car's score is its share of the distance times MAX_SCORE, and the first car
 * to reach finishY ends the round. With one player, the score starts at MAX_SCORE and drains over
 * time while taps only move the car. Scheduling a new round puts every car back at startY.
 */
using UnityEngine;

/// <summary>Simple "Cookie Clicker"-like speed game.</summary>
public class GameRacing : GameSameScreenMultiplayerScored {
    public SpriteRenderer prefabCar, prefabGasPedal, prefabRacingLine;
    private SpriteRenderer[] cars, gasPedals;
    /// <summary>
    /// A score sound plays each time a player's score moves into a higher block of 10, e.g. from 19
    /// to 20.
    /// </summary>
    private const int MAX_SCORE = 100, MIN_INTERVAL_TO_PLAY_SCORE_SOUND = 10;
    [CanBeNegative, CanBeZero]
    public float startY = -1.5f, finishY = 1.5f;
    /// <summary>Max score will be scored after passing [finishY - startY] distance.</summary>
    public float movementPerTap = 0.01f;
    /// <summary>Center of road has X=0</summary>
    public float roadWidth = 1f;
    public float carsScale = 0.1f;
    /// <summary>
    /// At the default of 1, a singleplayer score of 100 runs out after 100 seconds.
    /// </summary>
    public float loseScorePerSecondInSingleplayer = 1f;

    protected override void OnAwake() {
        base.OnAwake();
        CreateGasPedals();
        CreateRacingLinesAndCars();
    }

    private void CreateGasPedals() {
        gasPedals = new SpriteRenderer[numPlayers];
        // For player counts outside 1 to 6, the positions array is left at its default zero
        // vectors after the error is logged.
        Vector3[] pedalsPositions = CalculatePedalsPositons();
        for (int i = 0; i < numPlayers; ++i) {
            gasPedals[i] = Instantiate(prefabGasPedal.gameObject, pedalsPositions[i], prefabGasPedal.transform.localRotation)
                .GetComponent<SpriteRenderer>();
            gasPedals[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabGasPedal.color.a);
        }
    }

    /// <summary>
    /// Pedals sit in a left and a right column at x = ±0.9, in rows at y = 1.2, 0 or -1.2; the
    /// array index is the player index, which also picks the pedal colour.
    /// </summary>
    private Vector3[] CalculatePedalsPositons() {
        Vector3[] pPoss = new Vector3[numPlayers];
        if (numPlayers == 1) {
            pPoss[0] = new Vector3(0.9f, -1.2f, 0f);
        } else if (numPlayers == 2) {
            pPoss[0] = new Vector3(-0.9f, 0, 0);
            pPoss[1] = new Vector3(+0.9f, 0, 0);
        } else if (numPlayers == 3) {
            pPoss[0] = new Vector3(-0.9f, 0, 0);
            pPoss[1] = new Vector3(+0.9f, 1.2f, 0);
            pPoss[2] = new Vector3(+0.9f, -1.2f, 0);
        } else if (numPlayers == 4) {
            pPoss[0] = new Vector3(-0.9f, 1.2f, 0);
            pPoss[1] = new Vector3(+0.9f, 1.2f, 0);
            pPoss[2] = new Vector3(-0.9f, -1.2f, 0);
            pPoss[3] = new Vector3(+0.9f, -1.2f, 0);
        } else if (numPlayers == 5) {
            pPoss[0] = new Vector3(-0.9f, 1.2f, 0);
            pPoss[1] = new Vector3(+0.9f, 1.2f, 0);
            pPoss[2] = new Vector3(-0.9f, -1.2f, 0);
            pPoss[3] = new Vector3(+0.9f, -1.2f, 0);
            pPoss[4] = new Vector3(+0.9f, 0, 0);
        } else if (numPlayers == 6) {
            pPoss[0] = new Vector3(-0.9f, 1.2f, 0);
            pPoss[1] = new Vector3(+0.9f, 1.2f, 0);
            pPoss[2] = new Vector3(-0.9f, -1.2f, 0);
            pPoss[3] = new Vector3(+0.9f, -1.2f, 0);
            pPoss[4] = new Vector3(+0.9f, 0, 0);
            pPoss[5] = new Vector3(-0.9f, 0, 0);
        } else {
            Debug.LogError("Unexpected number of players: " + numPlayers);
        }
        return pPoss;
    }

    private void CreateRacingLinesAndCars() {
        cars = new SpriteRenderer[numPlayers];
        float w = roadWidth / numPlayers;
        for (int i = 0; i < numPlayers; ++i) {
            // Lane centre: for example, roadWidth 1 and 2 players give w = 0.5 and x = -0.5 + 0.25
            // + 0.5i, so the lanes sit at -0.25 and +0.25.
            float x = -roadWidth * 0.5f + w * 0.5f + w * i;
            var rl = Instantiate(prefabRacingLine.gameObject, new Vector3(x, 0, 0), prefabRacingLine.transform.localRotation)
                .GetComponent<SpriteRenderer>();
            rl.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
            var pos = new Vector3(x, startY, 0);
            cars[i] = Instantiate(prefabCar.gameObject, pos, prefabCar.transform.localRotation)
                .GetComponent<SpriteRenderer>();
            cars[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabCar.color.a);
            cars[i].transform.localScale = new Vector3(carsScale, carsScale, carsScale);
        }
    }

    protected override void OnNewRoundScheduled() {
        PutCarsAtStart();
        // Singleplayer starts full at MAX_SCORE because UpdateScoreInSingleplayer counts the score
        // down.
        if (numPlayers == 1) {
            SetScore(MAX_SCORE, 0);
        }
    }

    private void PutCarsAtStart() {
        foreach (SpriteRenderer car in cars) {
            car.transform.position = new Vector3(car.transform.position.x, startY, car.transform.position.z);
        }
    }

    protected override void OnRoundStarted() { }

    protected override void OnRoundEnded() { }

    protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
        var sprite = GetComponent<Camera>().GetFrontmostSpriteAtTapPos(tapPos);
        for (int i = 0; i < numPlayers; ++i) {
            // A touch moves a car only when the frontmost sprite under it is a pedal, and at most
            // one car moves per touch-down.
            if (gasPedals[i] == sprite) {
                MoveCarOfPlayer(i);
                break;
            }
        }
    }

    private void MoveCarOfPlayer(int player) {
        // Translate with no Space argument moves along the car's own axes, while the finish check
        // below reads the world Y position.
        cars[player].transform.Translate(0, movementPerTap, 0);
        float cy = cars[player].transform.position.y;
        if (numPlayers > 1) {
            UpdateScoreInMultiplayer(cy, player);
        }
        // Reaching finishY ends the round in both single and multiplayer.
        if (cy >= finishY) {
            EndRound();
        }
    }

    private void UpdateScoreInMultiplayer(float carY, int player) {
        // For example, with startY -1.5, finishY 1.5 and carY 0: (1.5 / 3) * 100 = 50. The int
        // cast truncates toward zero.
        int newScore = (int) (MAX_SCORE * ((carY - startY) / (finishY - startY)));
        // Integer division compares blocks of 10: an old score of 19 and a new one of 20 give 1 <
        // 2, so the sound plays.
        if (playersScore[player] / MIN_INTERVAL_TO_PLAY_SCORE_SOUND < newScore / MIN_INTERVAL_TO_PLAY_SCORE_SOUND) {
            PlayScoreEarnedSound(player);
        }
        // The car can pass finishY on its last tap, so the stored score is clamped to the range 0
        // to MAX_SCORE.
        SetScore(Mathf.Min(MAX_SCORE,Mathf.Max(0,newScore)), player);
    }

    protected override void Update() {
        base.Update();
        // Only singleplayer drains the score, and only while the game is interactable.
        if (IsGameInteractable() && numPlayers == 1) {
            UpdateScoreInSingleplayer();
        }
    }

    private void UpdateScoreInSingleplayer() {
        float dur = Time.time - roundStartedAt;
        // Rounded up: after 2.5 s at 1 point per second, 97.5 becomes 98, so the score reaches 0
        // only once the full time has passed.
        int newScore = Mathf.Max(0, Mathf.CeilToInt(MAX_SCORE - dur * loseScorePerSecondInSingleplayer));
        SetScore(newScore, 0);
        if (newScore == 0) {
            EndRound();
        }
    }
}
