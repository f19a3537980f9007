/*
 * Runs a same-screen reaction game: each turn a random shape appears in the central area, and the
 * first player to press a grab button claims it. An animal gives that player 1 point and a small
 * copy in a shared table. Any other shape costs 1 point and that player's latest animal, or ends a
 * solo game. Each turn runs on a timer that shortens every turn down to a floor and is drawn as a
 * shrinking progress bar; in a solo game, letting an animal pass ends the round.
 * OnNewRoundScheduled resets the limits and collections, OnRoundStarted shows the first shape, and
 * Update drives the timer.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameZoo : GameSameScreenMultiplayerScored {

    SpriteRenderer[] btnGrab;

    public SpriteRenderer prefabGrabButton;

    public SpriteRenderer centralArea;
    SpriteRenderer displayedShape;
    SpriteRenderer prefabDisplayedShape;
    bool isDisplayedShapeAnAnimal;

    /// <summary>
    /// Set on the first grab of a turn so that later presses in that turn are ignored; SwitchShape
    /// clears it.
    /// </summary>
    bool wasShapeGrabbedThisTurn;

    public float fieldWidth = 2.2f;
    public float fieldHeight = 2.2f;
    public float fieldYCenter = 0.1f;

    public SpriteRenderer[] prefabsAnimalShapes = new SpriteRenderer[2];
    public SpriteRenderer[] prefabsOtherShapes = new SpriteRenderer[2];

    [Range(0, 1)]
    public float probabilityOfAnimal = 0.5f;

    /// <summary>
    /// The live limit. It is overwritten from the initial values each round and shortened by
    /// ResetTurnProgress each turn.
    /// </summary>
    float turnDurationLimitSec = 2;
    public float initialTurnDurationLimitSec = 1;
    public float shortenTurnDurationLimitBySecPerTurn = 0.01f;
    public float minimalTurnDurationLimitSec = 0.7f;

    public float initialTurnDurationLimit1Player = 1;
    public float minimalTurnDurationLimit1Player = 0.4f;

    public SpriteRenderer turnProgressBar;
    /// <summary>
    /// The bar's full x scale, read once in OnAwake. The bar is scaled to a fraction of it as the
    /// turn runs out.
    /// </summary>
    float turnProgressBarXScaleAtTurnStart;
    float timestampTurnStarted;

    public AudioClip audioNewShape;

    List<SpriteRenderer>[] collectedAnimals;
    /// <summary>
    /// Next free slot in the shared table of collected animals. It only grows within a round, so
    /// the slot of a removed animal stays empty.
    /// </summary>
    int lastUsedIndexInCommonAnimalsTable;

    [Range(0, 1)]
    public float collectedAnimalsOpacity = 1;
    [Range(0, 1)]
    public float collectedAnimalsScale = 0.25f;

    protected override void OnAwake() {
        base.OnAwake();
        turnProgressBarXScaleAtTurnStart = turnProgressBar.transform.localScale.x;
        // PickNextShapePrefab redraws until it gets a prefab other than the last one, so each list
        // needs at least two different entries for that loop to end.
        if (prefabsAnimalShapes.Length < 2 || prefabsOtherShapes.Length < 2) {
            Debug.LogError("prefabsAnimalShapes and prefabsOtherShapes must have at least 2 elements each!");
        }
        CreateGrabButtons();
    }

    void CreateGrabButtons() {
        btnGrab = new SpriteRenderer[numPlayers];
        Vector3[] positions = CalculateGrabButtonsPositons();
        for (int i = 0; i < numPlayers; i++) {
            btnGrab[i] = Instantiate(prefabGrabButton.gameObject, positions[i], prefabGrabButton.transform.localRotation).GetComponent<SpriteRenderer>();
            btnGrab[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabGrabButton.color.a);
        }
    }

    /// <summary>
    /// Fixed spots for one to six players. Any other count logs an error and leaves every position
    /// at the origin.
    /// </summary>
    Vector3[] CalculateGrabButtonsPositons() {
        Vector3[] result = new Vector3[numPlayers];
        if(numPlayers == 1) {
            result[0] = new Vector3(0, -1.2f, 1);
        } else if (numPlayers == 2) {
            result[0] = new Vector3(-0.85f, -1.2f, 1);
            result[1] = new Vector3(0.85f, -1.2f, 1);
        } else if (numPlayers == 3) {
            result[0] = new Vector3(-0.85f, -1.2f, 1);
            result[1] = new Vector3(0.85f, -1.2f, 1);
            result[2] = new Vector3(0.85f, 1.2f, 1);
        } else if (numPlayers == 4) {
            result[0] = new Vector3(-0.85f, -1.2f, 1);
            result[1] = new Vector3(0.85f, -1.2f, 1);
            result[2] = new Vector3(0.85f, 1.2f, 1);
            result[3] = new Vector3(-0.85f, 1.2f, 1);
        } else if (numPlayers == 5) {
            result[0] = new Vector3(-0.85f, -1.2f, 1);
            result[1] = new Vector3(0.85f, -1.2f, 1);
            result[2] = new Vector3(0.85f, 1.2f, 1);
            result[3] = new Vector3(-0.85f, 1.2f, 1);
            result[4] = new Vector3(0.85f, 0, 1);
        } else if (numPlayers == 6) {
            result[0] = new Vector3(-0.85f, -1.2f, 1);
            result[1] = new Vector3(0.85f, -1.2f, 1);
            result[2] = new Vector3(0.85f, 1.2f, 1);
            result[3] = new Vector3(-0.85f, 1.2f, 1);
            result[4] = new Vector3(0.85f, 0, 1);
            result[5] = new Vector3(-0.85f, 0, 1);
        }
        else {
            Debug.LogError("Unexpected number of players: " + numPlayers);
        }

        return result;
    }

    void ShowAllGrabButtons() {
        foreach (var item in btnGrab) {
            item.gameObject.SetActive(true);
        }
    }

    protected override void ApplyCurrentGUITheme() {
        base.ApplyCurrentGUITheme();
        centralArea.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
        turnProgressBar.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
    }

    protected override void OnNewRoundScheduled() {
        turnProgressBar.gameObject.SetActive(false);
        if(numPlayers == 1) {
            // Solo and group play use separate starting limits and separate floors.
            turnDurationLimitSec = initialTurnDurationLimit1Player;
        } else {
            turnDurationLimitSec = initialTurnDurationLimitSec;
        }
        ShowAllGrabButtons();
        ResetCollectedAnimals();
    }

    protected override void OnRoundStarted() {
        turnProgressBar.gameObject.SetActive(true);
        SwitchShape();
        lastUsedIndexInCommonAnimalsTable = 0;
    }

    protected override void OnRoundEnded() {
        turnProgressBar.gameObject.SetActive(false);
    }

    protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
        SpriteRenderer frontmostSprite = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
        // Ignores taps that hit nothing or hit an inactive sprite.
        if (null == frontmostSprite || !frontmostSprite.gameObject.activeSelf) {
            return;
        }
        for (int i = 0; i < numPlayers; i++) {
            if (btnGrab[i] == frontmostSprite) {
                GrabShapeForPlayerOncePerTurn(i);
                break;
            }
        }
    }

    void GrabShapeForPlayerOncePerTurn(int player) {
        if (!wasShapeGrabbedThisTurn) {
            wasShapeGrabbedThisTurn = true;
            GrabShapeForPlayer(player);
        }
    }

    void GrabShapeForPlayer(int player) {
        // The shape takes the grabber's color to show who claimed it.
        displayedShape.color = PlayersColors.GetColorOfPlayer(player);

        if (isDisplayedShapeAnAnimal) {
            GiveDisplayedAnimalToPlayer(player);
            Earn1Point(player);
        } else if(numPlayers == 1) {
            EndRound();
        } else {
            // The point is taken even when the player has no animal left to remove.
            Remove1AnimalFromPlayer(player);
            EarnPoints(-1, player);
        }
    }

    protected override void Update() {
        base.Update();
        if (IsGameInteractable()) {
            UpdateTurnProgress();
        }
    }

    void UpdateTurnProgress() {
        float time = Time.time;
        // When time runs out, a solo player who let an animal pass loses the round. Otherwise,
        // including in group play, the next shape simply appears.
        if (time - timestampTurnStarted > turnDurationLimitSec) {
            if(numPlayers == 1 && isDisplayedShapeAnAnimal && !wasShapeGrabbedThisTurn) {
                EndRound();
            } else {
                SwitchShape();
            }
        } else {
            UpdateTurnProgressBar();
        }
    }

    void UpdateTurnProgressBar() {
        float time = Time.time;
        // Runs from 1 at the turn's start to 0 at the limit. With a 0.8 s limit and 0.2 s gone,
        // the ratio is 0.75 and the bar is three quarters of its full width.
        float timeLeftRatio = (turnDurationLimitSec - (time - timestampTurnStarted)) / turnDurationLimitSec;
        float newScale = turnProgressBarXScaleAtTurnStart * timeLeftRatio;
        turnProgressBar.transform.localScale = new Vector3(newScale, turnProgressBar.transform.localScale.y, 1);
    }

    void SwitchShape() {
		// A new instance replaces the old one each turn. The prefab reference is kept so the next
		// pick can avoid repeating it.
		PickNextShapePrefab();

        if (null != displayedShape) {
            Destroy(displayedShape.gameObject);
            displayedShape = null;
        }

        displayedShape = Instantiate(prefabDisplayedShape.gameObject, centralArea.transform.position, Quaternion.identity).GetComponent<SpriteRenderer>();
        displayedShape.color = GUITheme.CurrentTheme.fontColor;

        AudioUtils.PlaySound(GetComponent<AudioSource>(), audioNewShape);
        ResetTurnProgress();
        wasShapeGrabbedThisTurn = false;
    }

    void PickNextShapePrefab() {
        // Chooses the kind first, then draws within that kind's list until the result differs from
        // the previous prefab. If the previous shape was of the other kind, the first draw is
        // kept.
        isDisplayedShapeAnAnimal = Random.Range(0.0f, 1.0f) < probabilityOfAnimal;
        SpriteRenderer nextPrefab = prefabDisplayedShape;
        while (nextPrefab == prefabDisplayedShape) {
            if (isDisplayedShapeAnAnimal) {
                nextPrefab = prefabsAnimalShapes[Random.Range(0, prefabsAnimalShapes.Length)];
            } else {
                nextPrefab = prefabsOtherShapes[Random.Range(0, prefabsOtherShapes.Length)];
            }
        }
        prefabDisplayedShape = nextPrefab;
    }

    void ResetTurnProgress() {
        timestampTurnStarted = Time.time;
        if(numPlayers == 1) {
            // The limit is shortened on the first turn of a round too. From a solo start of 1 s
            // with a 0.01 s step, turns last 0.99 s, 0.98 s and so on, reaching the 0.4 floor
            // after 60 turns; group play with the defaults reaches 0.7 after 30.
            turnDurationLimitSec = Mathf.Max(minimalTurnDurationLimit1Player, turnDurationLimitSec - shortenTurnDurationLimitBySecPerTurn);
        } else {
            turnDurationLimitSec = Mathf.Max(minimalTurnDurationLimitSec, turnDurationLimitSec - shortenTurnDurationLimitBySecPerTurn);
        }
        // Redraws the bar at full width right away.
        UpdateTurnProgressBar();
    }

    void ResetCollectedAnimals() {
        if(null != collectedAnimals) {
            foreach (var list in collectedAnimals) {
                foreach (var item in list) {
                    Destroy(item.gameObject);
                }
            }
        }

        // One list per player, holding that player's animal copies in the order they were won.
        collectedAnimals = new List<SpriteRenderer>[numPlayers];
        for (int i = 0; i < numPlayers; i++) {
            collectedAnimals[i] = new List<SpriteRenderer>();
        }
    }

    void GiveDisplayedAnimalToPlayer(int player) {
        SpriteRenderer addedAnimal = Instantiate(prefabDisplayedShape.gameObject).GetComponent<SpriteRenderer>();
        addedAnimal.transform.position = GetPositionForNewAnimalForPlayer(player);
        addedAnimal.color = PlayersColors.GetColorOfPlayerWithAlpha(player, collectedAnimalsOpacity);
        // The copy is a scaled-down version of the shape just grabbed, tinted with the player's
        // color at collectedAnimalsOpacity.
        addedAnimal.transform.localScale = prefabDisplayedShape.transform.localScale * collectedAnimalsScale;
        collectedAnimals[player].Add(addedAnimal);
    }

    Vector3 GetPositionForNewAnimalForPlayer(int player) {
        return GetPositionForNewAnimalForPlayer_CommonTable(player);
    }

    /// <summary>
    /// Lays out one column per player, 0.32 apart starting from x = -0.65, with each new animal 0.2
    /// lower. Player 2's fourth animal (three already held) goes to (-0.01, 1.15).
    /// </summary>
    Vector3 GetPositionForNewAnimalForPlayer_ColumnsUnderScore(int player) {
        float x = -0.65f + player * 0.32f;
        float y = 1.75f - collectedAnimals[player].Count * 0.2f;
        return new Vector3(x, y, 10);
    }

    /// <summary>
    /// Fills a shared grid of 9 per row, 0.12 apart, left to right and then downward. Slot 10 is
    /// column 1 of row 1, at (-0.36, 1.58). The slot counter advances on each call.
    /// </summary>
    Vector3 GetPositionForNewAnimalForPlayer_CommonTable(int player) {
        int maxAnimalsInTableRow = 9;
        float x = -0.48f + 0.12f * (lastUsedIndexInCommonAnimalsTable % maxAnimalsInTableRow);
        float y = 1.7f - 0.12f * (lastUsedIndexInCommonAnimalsTable / maxAnimalsInTableRow);
        lastUsedIndexInCommonAnimalsTable++;
        return new Vector3(x, y, 10);
    }

    void Remove1AnimalFromPlayer(int player) {
        // Removes the most recently won animal; if the player holds none, nothing happens.
        if(collectedAnimals[player].Count != 0) {
            int lastIndex = collectedAnimals[player].Count - 1;
            Destroy(collectedAnimals[player][lastIndex].gameObject);
            collectedAnimals[player].RemoveAt(lastIndex);
        }
    }
}
