/*
 * Runs a reaction round: each round picks a random subset of shape prefabs sized by the player
 * count, gives every player a copy of each in their own colour, and scatters all copies at random
 * around a central area without letting them crowd together. Each turn shows one shape in the
 * central area, and a progress bar shrinks while the turn's time limit runs out. Tapping a
 * matching copy scores a point and starts a new turn, and every new turn lowers the limit by a
 * fixed step, down to a floor. In singleplayer a wrong tap or a timeout ends the round; in
 * multiplayer a wrong tap only plays a sound and a timeout switches the shape.
 */
using UnityEngine;

/// <summary>Reaction game: tap your own copy of the shape shown in the central area before time runs out.</summary>
public class GameReaction : GameSameScreenMultiplayerScored {
    /// <summary>
    /// Squared once in OnAwake so that the distance checks can compare sqrMagnitude without taking
    /// square roots.
    /// </summary>
    private float minSqDistanceBtwShapes;
    
    public SpriteRenderer centralArea;
    /// <summary>At least 3 because at least two different shapes are needed in each turn.</summary>
    public SpriteRenderer[] prefabsShapesPool = new SpriteRenderer[6];
    /// <summary>
    /// How many random shapes from shapes pool should be picked for single/multiplayer games,
    /// needed to cut higher difficulty shapes to lower difficulty games.
    /// Must contain elements for 1~6 players! Element at [0] must be 0!
    /// </summary>
    public int[] numShapesPerPlayer = new int[] { 0, 6, 5, 4, 4, 3, 3 };

    private SpriteRenderer[] prefabsShapes;
    private SpriteRenderer shapeToMatch;
    /// <summary>
    /// Index into prefabsShapes and into every player's row of shapesOfPlayers; SwitchShape always
    /// changes it to a different value.
    /// </summary>
    private int correctShapeIndex;
    public SpriteRenderer turnProgressBar;
    /// <summary>
    /// The bar's full width, captured in OnAwake; the shown width is this times the fraction of the
    /// turn still left.
    /// </summary>
    private float turnProgressBarXScaleAtTurnStart;
    private float timestampTurnStarted;
    /// <summary>
    /// shapesOfPlayers[p][i] is player p's copy of prefabsShapes[i], so the same i means the same
    /// shape for every player.
    /// </summary>
    private SpriteRenderer[][] shapesOfPlayers;
    public AudioClip audioIncorrect, audioTimeout;
    public float fieldWidth = 2.2f, fieldHeight = 2.2f, fieldYCenter = 0.1f;
    public float minDistanceBetweenShapes = 0.3f;
    /// <summary>
    /// Set again on every new round from the singleplayer or multiplayer initial value, then
    /// lowered by ResetTurnProgress at each turn.
    /// </summary>
    private float turnDurationLimitSec = 2f;
    public float initialTurnDurationLimitSec = 3f;
    public float shortenTurnDurationLimitBySecPerTurn = 0.01f;
    public float minimalTurnDurationLimitSec = 0.3f;
    public float initialTurnDurationLimit1Player = 2f;
    public float shapeOpacity = 1f;

    protected override void OnAwake() {
        base.OnAwake();
        this.minSqDistanceBtwShapes = this.minDistanceBetweenShapes * this.minDistanceBetweenShapes;
        this.turnProgressBarXScaleAtTurnStart = this.turnProgressBar.transform.localScale.x;
    }

    protected override void ApplyCurrentGUITheme() {
        base.ApplyCurrentGUITheme();
        centralArea.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
        turnProgressBar.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
    }

    private void SetShapesPrefabsDependingOnNumPlayers() {
        // Indexed directly by the player count, e.g. 3 players use numShapesPerPlayer[3] = 4
        // shapes each. If more are asked for than the pool holds, the count is clamped after an
        // error is logged.
        int numShapes = numShapesPerPlayer[numPlayers];
        if (numShapes > prefabsShapesPool.Length) {
            Debug.LogError("Shapes pool not enough! Only " + prefabsShapesPool.Length +
                " shapes are available but for " + numPlayers + " players " + numShapes + " shapes are needed!");
            numShapes = prefabsShapesPool.Length;
        }
        PopulatePrefabsWithRandomShapesFromPool(numShapes);
    }

    private void PopulatePrefabsWithRandomShapesFromPool(int numShapes) {
        // A fresh random subset is drawn every round, so the set of shapes can change between
        // rounds.
        prefabsShapes = RandomnessUtils.CreateRandomShallowSubsetOfSet(prefabsShapesPool, numShapes);
    }

    private void CreateShapes() {
        // Destroys the previous round's copies before new ones are made.
        CleanUpShapes();
        shapesOfPlayers = new SpriteRenderer[numPlayers][];
        for (int p = 0; p < numPlayers; ++p) {
            shapesOfPlayers[p] = new SpriteRenderer[prefabsShapes.Length];
            for (int i = 0; i < prefabsShapes.Length; ++i) {
                // Copies start at the prefab's own position and are moved later by
                // PlaceShapesRandomly.
                var shape = Instantiate(prefabsShapes[i].gameObject).GetComponent<SpriteRenderer>();
                shape.color = PlayersColors.GetColorOfPlayerWithAlpha(p, this.shapeOpacity);
                shapesOfPlayers[p][i] = shape;
            }
        }
    }

    private void CleanUpShapes() {
        if (shapesOfPlayers != null) {
            for (int player = 0; player < shapesOfPlayers.Length; ++player) {
                for (int i = 0; i < shapesOfPlayers[player].Length; ++i) {
                    Destroy(shapesOfPlayers[player][i].gameObject);
                }
            }
        }
        shapesOfPlayers = null;
    }

    private void PlaceShapesRandomly() {
        if (!TryPlaceShapesRandomlyManyTimes()) {
            // The round still goes ahead with whatever layout the last attempt left behind.
            Debug.LogError("Can't place shapes! Try setting fewer shape types!");
        }
    }

    private void PutAllShapesOfAllPlayersFarOutside() {
        for (int player = 0; player < numPlayers; ++player) {
            PutAllShapesOfPlayerFarOutside(player);
        }
    }

    private bool TryPlaceShapesRandomlyManyTimes() {
        // Up to 100 whole-layout attempts, each allowing up to 1000 random positions per shape
        // before the attempt gives up.
        for (int i = 0; i < 100; ++i) {
            if (TryPlaceShapesRandomly()) {
                return true;
            }
        }
        return false;
    }

    private bool TryPlaceShapesRandomly() {
        // Every copy first goes far off the field, so no copy keeps a spot from an earlier failed
        // attempt.
        PutAllShapesOfAllPlayersFarOutside();
        for (int player = 0; player < numPlayers; ++player) {
            for (int i = 0; i < prefabsShapes.Length; ++i) {
                if (!TryPlaceShapeRandomlyManyTimes(i, player)) {
                    return false;
                }
            }
        }
        return true;
    }

    private void PutAllShapesOfPlayerFarOutside(int player) {
        for (int i = 0; i < prefabsShapes.Length; ++i) {
            // With the default field this is (220, 220), well outside the visible field.
            shapesOfPlayers[player][i].transform.position = new Vector3(fieldWidth * 100, fieldHeight * 100, 0);
        }
    }

    private bool TryPlaceShapeRandomlyManyTimes(int shapeIndex, int player) {
        for (int i = 0; i < 1000; ++i) {
            if (TryPlaceShapeRandomly(shapeIndex, player)) {
                return true;
            }
        }
        return false;
    }

    private bool TryPlaceShapeRandomly(int shapeIndex, int player) {
        // With the defaults, x lies in [-1.1, 1.1] and y in [-1.0, 1.2] around fieldYCenter.
        float x = Random.Range(-fieldWidth * 0.5f, fieldWidth * 0.5f);
        float y = fieldYCenter + Random.Range(-fieldHeight * 0.5f, fieldHeight * 0.5f);
        var pos = new Vector3(x, y, 0);
        // The shape is moved before it is checked, so a rejected shape stays at its last tried
        // spot until the next try.
        var shape = shapesOfPlayers[player][shapeIndex];
        shape.transform.position = pos;
        // Don't place shapes over the central area
        if (GFXUtils.AreSpriteBoundsColliding(shape,centralArea)) {
            return false;
        }
        // Don't place shapes together - they shouldn't intersect!
        if (IsShapeIntersectingWithAlreadyPlacedShapes(shape, shapeIndex, player)) {
            return false;
        }

        return true;
    }

    private bool IsShapeIntersectingWithAlreadyPlacedShapes(SpriteRenderer shape, int shapeIndex, int shapeOwner) {
        // Shapes are placed player by player and index by index, so the already-placed copies are
        // all those of earlier players plus this player's copies below shapeIndex. For example,
        // owner 1 and index 2 check all of player 0 and then player 1's copies 0 and 1.
        for (int p = 0; p <= shapeOwner;++p) {
            int toI = p < shapeOwner ? prefabsShapes.Length : shapeIndex;
            for (int i = 0; i < toI; ++i) {
                // This compares transform centres, unlike the central-area check, which compares
                // sprite bounds.
                float sqDist = (shape.transform.position - shapesOfPlayers[p][i].transform.position).sqrMagnitude;
                if (sqDist < minSqDistanceBtwShapes) {
                    return true;
                }
            }
        }
        return false;
    }

    protected override void OnNewRoundScheduled() {
        // The order matters: prefabs are chosen, then copies are made, then they are placed. The
        // bar stays hidden until the round starts.
        SetShapesPrefabsDependingOnNumPlayers();
        CreateShapes();
        PlaceShapesRandomly();
        turnProgressBar.gameObject.SetActive(false);
        if (numPlayers == 1) {
            this.turnDurationLimitSec = this.initialTurnDurationLimit1Player;
        } else {
            this.turnDurationLimitSec = this.initialTurnDurationLimitSec;
        }
    }

    protected override void OnRoundStarted() {
        turnProgressBar.gameObject.SetActive(true);
        // SwitchShape shows the first shape and starts the turn timer.
        SwitchShape();
    }

    protected override void OnRoundEnded() {
        turnProgressBar.gameObject.SetActive(false);
    }

    protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
        var s = GetComponent<Camera>().GetFrontmostSpriteAtTapPos(tapPos);
        // Taps on empty space or on an inactive sprite are ignored.
        if (null == s || !s.gameObject.activeSelf) {
            return;
        }
        // The central area and the shape on show are not answers.
        if (centralArea == s || shapeToMatch == s) {
            return;
        }
        ProcessTapOnShape(s);
    }

    private void ProcessTapOnShape(SpriteRenderer s) {
        // A linear search maps the tapped sprite to its owner and shape index; sprites outside
        // shapesOfPlayers are ignored.
        for (int p = 0; p < numPlayers; ++p) {
            for (int i = 0; i < prefabsShapes.Length; ++i) {
                if (s == shapesOfPlayers[p][i]) {
                    OnShapeTapped(i, p);
                    return;
                }
            }
        }
    }

    private void OnShapeTapped(int shapeIndex, int shapeOwner) {
        if (numPlayers == 1) {
            if (shapeIndex == correctShapeIndex && shapeOwner == 0) {
                Earn1Point(0);
                SwitchShape();
            } else {
                EndRound();
            }
        } else {
            // Several players
            if (shapeIndex == correctShapeIndex) {
                // On the shared screen the point goes to the owner of the tapped copy, whoever
                // tapped it.
                Earn1Point(shapeOwner);
                SwitchShape();
            } else {
                AudioUtils.PlaySound(GetComponent<AudioSource>(), audioIncorrect);
            }
        }
    }

    protected override void Update() {
        base.Update();
        if (IsGameInteractable()) {
            UpdateTurnProgress();
        }
    }

    private void UpdateTurnProgress() {
        float dur = Time.time - timestampTurnStarted;
        // A timeout plays its sound in both modes; it ends the round only in singleplayer.
        if (dur > turnDurationLimitSec) {
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioTimeout);
            if (numPlayers == 1) {
                EndRound();
            } else {
                SwitchShape();
            }
        } else {
            UpdateTurnProgressBar();
        }
    }

    private void UpdateTurnProgressBar() {
        float dur = Time.time - timestampTurnStarted;
        // The fraction falls from 1 toward 0. For example, a limit of 2 s with 0.5 s gone gives
        // 0.75, so the bar is at 75% of its full width.
        float perc = (turnDurationLimitSec - dur) / turnDurationLimitSec;
        float w = this.turnProgressBarXScaleAtTurnStart * perc;
        turnProgressBar.transform.localScale = new Vector3(w, turnProgressBar.transform.localScale.y, 1f);
    }

    private void SwitchShape() {
        int oldIndex = correctShapeIndex;
        // Forces a different shape each turn; this needs at least two prefabs in prefabsShapes,
        // otherwise the loop never ends.
        while (correctShapeIndex == oldIndex) {
            correctShapeIndex = Random.Range(0, prefabsShapes.Length);
        }
        
        if (null != shapeToMatch) {
            Destroy(shapeToMatch.gameObject);
            shapeToMatch = null;
        }
        // A new instance of the chosen prefab replaces the old one at the centre of the central
        // area and takes the theme's font colour.
        shapeToMatch = Instantiate(prefabsShapes[correctShapeIndex].gameObject, centralArea.transform.position,
                Quaternion.identity).GetComponent<SpriteRenderer>();
        shapeToMatch.color = GUITheme.CurrentTheme.fontColor;
        ResetTurnProgress();
    }

    private void ResetTurnProgress() {
        this.timestampTurnStarted = Time.time;
        // The limit shrinks on every turn, including the first: in multiplayer 3 s becomes 2.99 s,
        // and it reaches the 0.3 s floor after 270 turns.
        this.turnDurationLimitSec = Mathf.Max(this.minimalTurnDurationLimitSec,
            this.turnDurationLimitSec - this.shortenTurnDurationLimitBySecPerTurn);
        UpdateTurnProgressBar();
    }
}
