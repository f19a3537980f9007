/*
 * Runs a memory game of finding pairs on a grid of cards. The card sprites are built once on
 * awake. Each new round destroys the old pictures, deals a random subset of the picture pool in
 * pairs onto random cards and hides them all. A tap resolves to a grid cell: the first flip is
 * remembered, and the second starts a coroutine that compares the prefabs behind both pictures,
 * then either awards a point and a bonus turn or hides both after a delay and passes the turn. An
 * optional per-turn timer shrinks a progress bar and passes the turn when it runs out, while solo
 * play has no timer and loses one point per failed pair.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GamePairs : GameSameScreenMultiplayerScored
{
    public SpriteRenderer[] prefabsCardPicturesPool = new SpriteRenderer[18]; //pool of the pair pictures to place on the cards
    /// <summary>
    /// Pictures chosen for the current round, where index i is the prefab dealt for the i-th pair;
    /// indices 0 to numPairs-1 are read.
    /// </summary>
    private SpriteRenderer[] prefabsUsedCardPictures;
    public SpriteRenderer prefabCard;
    /// <summary>
    /// Alpha used when a matched pair is tinted with its owner's color.
    /// </summary>
    public float cardPicturesOpacity = 1f;
    /// <summary>
    /// Multiplier applied to each picture prefab's own local scale.
    /// </summary>
    public float cardPictureScale = 1f;
    public int rows = 6; //number of rows of the cards field
    public int columns = 6; //number of columns of the cards field
    public float distanceBtwCards = 0.2f; //distance between the centers of adjacent cards
    public float fieldYCenter = 0.1f; //y coordinate of cards field center

    /// <summary>
    /// Starts at -1 so the first non-bonus turn computes (-1+1) % numPlayers = 0, giving the first
    /// turn to player 0.
    /// </summary>
    private int playerMakingTurn = -1;
    /// <summary>
    /// Set by CalculateNumPairs; a 6x6 grid gives 18, which equals the default pool size.
    /// </summary>
    private int numPairs;
    private SpriteRenderer[][] cards; //SpriteRenderer[i][j] is the card that occupies the i-th row and j-th column
    private SpriteRenderer[][] picturesOnCards; // SpriteRenderer[i][j] is the picture on cards[i][j]
    private SpriteRenderer[][] prefabsOfPicturesOnCards; // prefab to be instatiated into a picture above a card

    public SpriteRenderer turnProgressBar;
    /// <summary>
    /// Full bar width, captured on awake before the bar is ever shrunk.
    /// </summary>
    private float turnProgressBarXScaleAtTurnStart;
    public float turnDurationLimitSec = 2f;
    /// <summary>
    /// Time.time at the start of the current turn, which is the reference for timeouts and the bar.
    /// </summary>
    private float timestampTurnStarted = 0f;
    private int firstCardRow = -1; //the row of a first card in the pair that the player tried to open; -1 otherwise
    private int firstCardColumn = -1; //As above, but for the column
    private int secondCardRow = -1; //the row of the second searched card
    private int secondCardColumn = -1; //the column of the second searched card
    private bool isShowing2FlippedCards = false; //true while game is showing 2nd opened cards, but hasn't changed them back yet
    public float show2FlippedCardsForSec = 1f; //number of seconds for which to show 2 opened cards, if they don't match each other

    public SpriteRenderer field;

    public AudioClip audioFlipCard;
    public AudioClip audioTimeout;

    protected override void OnAwake()
    {
        base.OnAwake();
        if (numPlayers == 1)
        {
            isTimerOn = false;
        }
        CalculateNumPairs();
        CreateField();
        // Stored before any turn shrinks the bar.
        turnProgressBarXScaleAtTurnStart = turnProgressBar.transform.localScale.x;
    }

    private void CalculateNumPairs()
    {
        // An odd card count gets one more row, e.g. 5 columns by 3 rows is 15 cards, so rows
        // becomes 4, giving 20 cards and 10 pairs.
        if (((columns * rows)%2) != 0){
            Debug.LogError("Num cards in Pairs minigame must be even, or there will be one extra card without a match. Adding 1 more row to fix this.");
            rows++;
        }
        numPairs = (columns * rows) / 2;
    }

    private void CreateField()
    {
        // The prefab itself is tinted, so every card cloned from it gets the theme's background
        // color.
        prefabCard.color = GUITheme.CurrentTheme.cameraBackgroundColor;
        cards = new SpriteRenderer[rows][];
        picturesOnCards = new SpriteRenderer[rows][];
        prefabsOfPicturesOnCards = new SpriteRenderer[rows][];
        // Centers the grid on x = 0 and y = fieldYCenter; with 6 columns and 0.2 spacing, x runs
        // from -0.5 to 0.5.
        float firstCardX = -(this.distanceBtwCards) * (columns - 1) / 2;
        float firstCardY = fieldYCenter + (this.distanceBtwCards) * (rows - 1) / 2;
        for (int i=0; i<rows; ++i){
            cards[i] = new SpriteRenderer[columns];
            picturesOnCards[i] = new SpriteRenderer[columns];
            prefabsOfPicturesOnCards[i] = new SpriteRenderer[columns];
            for (int j=0; j<columns; ++j){
                float cardX = firstCardX + (this.distanceBtwCards) * j;
                // Row 0 is the top row, and each later row sits one spacing lower.
                float cardY = firstCardY - (this.distanceBtwCards) * i;
                // Only cards are created here, and the picture arrays stay null until a round
                // deals pictures.
                cards[i][j] = Instantiate(prefabCard.gameObject, new Vector3(cardX, cardY, 0), Quaternion.identity).GetComponent<SpriteRenderer>();
            }
        }
    }

    protected override void OnNewRoundScheduled()
    {
        ResetField();
        PlacePicturesOnCards();
        HideAllPictures();
        turnProgressBar.gameObject.SetActive(false);
        // Resets the turn order so that the round's first turn goes to player 0.
        playerMakingTurn = -1;
        this.field.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
        if (numPlayers == 1){ //in solo mode, start with full score and lose points for failed turns
            // A 6x6 grid starts the solo score at 36.
            EarnPoints(rows * columns, 0);
        }
    }

    protected override void OnRoundStarted()
    {
        if (isTimerOn)
        {
            turnProgressBar.gameObject.SetActive(true);
        }
        // A non-bonus turn, so playerMakingTurn advances from -1 to 0.
        ProceedToNextTurn(false);
    }

    protected override void OnRoundEnded()
    {
        if (isTimerOn)
        {
            turnProgressBar.gameObject.SetActive(false);
        }
    }

    private void ResetField()
    {
        for (int i=0; i<rows; ++i){
            for (int j=0; j<columns; ++j){
                if (null != picturesOnCards[i][j]){
                    Destroy(picturesOnCards[i][j].gameObject);
                    picturesOnCards[i][j] = null;
                }
            }
        }
    }

    private void PlacePicturesOnCards()
    {
        // Flat indices row * columns + column, one per card.
        List<int> freeCardIndices = BuildListOfCardIndices();
        PickRandomSubsetOfPicturesForCards();
        // Each pair removes two indices, so numPairs pairs use up every index of the even-sized
        // grid.
        for (int i=0; i<numPairs; ++i){
            SpriteRenderer pairPicturePrefab = prefabsUsedCardPictures[i];
            int cardIndex1 = RandomnessUtils.GetAndRemoveRandomElementFromList(ref freeCardIndices);
            int cardIndex2 = RandomnessUtils.GetAndRemoveRandomElementFromList(ref freeCardIndices);
            // Decodes a flat index, e.g. index 14 with 6 columns is row 2, column 2.
            PlacePictureOnCard(pairPicturePrefab, cardIndex1 / columns, cardIndex1 % columns);
            PlacePictureOnCard(pairPicturePrefab, cardIndex2 / columns, cardIndex2 % columns);
        }
    }

    private List<int> BuildListOfCardIndices()
    {
        List<int> freeCardIndices = new List<int>();
        for (int i = 0; i < rows; ++i){
            for (int j = 0; j < columns; ++j){
                freeCardIndices.Add(i * columns + j);
            }
        }
        return freeCardIndices;
    }

    private void PickRandomSubsetOfPicturesForCards()
    {
        this.prefabsUsedCardPictures = RandomnessUtils.CreateRandomShallowSubsetOfSet(this.prefabsCardPicturesPool, this.numPairs);
    }

    private void PlacePictureOnCard(SpriteRenderer picturePrefab, int row, int column)
    {
        SpriteRenderer pictureOnCard = Instantiate(picturePrefab.gameObject, cards[row][column].transform.position, picturePrefab.transform.rotation).GetComponent<SpriteRenderer>();
        // Unmatched face-up pictures use the theme font color until a match recolors them.
        pictureOnCard.color = GUITheme.CurrentTheme.fontColor;
        pictureOnCard.transform.localScale = picturePrefab.transform.localScale * cardPictureScale;
        // The instance is toggled to show or hide the picture, and the prefab kept beside it is
        // what decides a match.
        picturesOnCards[row][column] = pictureOnCard;
        prefabsOfPicturesOnCards[row][column] = picturePrefab;
    }

    private void HideAllPictures()
    {
        for (int i=0; i<rows; ++i){
            for (int j=0; j<columns; ++j){
                // Inactive means face down, and the active state serves as the face-up flag in all
                // later checks.
                picturesOnCards[i][j].gameObject.SetActive(false);
            }
        }
    }

    protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
        SpriteRenderer frontmostSpriteAtTapPos = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
        // Taps that find no sprite or an inactive sprite are ignored.
        if ((null == frontmostSpriteAtTapPos) || (!frontmostSpriteAtTapPos.gameObject.activeSelf)){
            return;
        }
        OnSpriteTapped(frontmostSpriteAtTapPos);
    }

    private void OnSpriteTapped(SpriteRenderer s)
    {
        // A tap on either the card or its picture maps to the same cell, and sprites outside the
        // grid fall through unhandled.
        for (int i=0; i<rows; ++i){
            for (int j=0; j<columns; ++j){
                if ((this.cards[i][j] == s) || (this.picturesOnCards[i][j] == s)){
                    OnCardTapped(i, j);
                    return;
                }
            }
        }
    }

    private void OnCardTapped(int row, int column)
    {
        // Face-up cards ignore taps, so one card cannot be picked twice in a pair and matched
        // cards stay put.
        if (!this.picturesOnCards[row][column].gameObject.activeSelf){
            FlipCard(row, column);
        }
    }

    private void FlipCard(int row, int column)
    {
        this.picturesOnCards[row][column].gameObject.SetActive(true);
        AudioUtils.PlaySound(GetComponent<AudioSource>(), audioFlipCard);
        // Both values being -1 means no card is open this turn, so this flip becomes the first
        // card.
        if ((-1 == this.firstCardRow) && (-1 == this.firstCardColumn)){
            this.firstCardRow = row;
            this.firstCardColumn = column;
            return;
        }
        this.secondCardRow = row;
        this.secondCardColumn = column;
        StartCoroutine(CheckIf2FlippedCardsMatch());
    }

    private IEnumerator CheckIf2FlippedCardsMatch()
    {
        // Blocks input through IsGameInteractable; only the mismatch branch yields, so the match
        // branch clears the flag in the same call.
        this.isShowing2FlippedCards = true;
        // Two pictures match when they were instantiated from the same prefab reference.
        bool isMatch = this.prefabsOfPicturesOnCards[this.secondCardRow][this.secondCardColumn] == this.prefabsOfPicturesOnCards[this.firstCardRow][this.firstCardColumn];
        if (isMatch){
            // Matched pictures stay active, so they count as found from now on.
            SetCurPlayerAsCardOwner(this.secondCardRow, this.secondCardColumn);
            SetCurPlayerAsCardOwner(this.firstCardRow, this.firstCardColumn);
            Earn1Point(this.playerMakingTurn);
            // All pictures active means every pair has been found.
            if (AreAllCardsMatched()){
                EndRound();
            }else{ //continue
                // A match gives the same player another turn.
                ProceedToNextTurn(true);
            }
        }else{
            AudioUtils.PlaySound(GetComponent<AudioSource>(), Assets.Instance.audioPlayerFail);
            if (numPlayers == 1){
                EarnPoints(-1, this.playerMakingTurn); //penalty for failing 1 turn
            }
            // While waiting, the flag stops both input and the turn timer in Update.
            yield return new WaitForSeconds(show2FlippedCardsForSec);
            this.picturesOnCards[this.firstCardRow][this.firstCardColumn].gameObject.SetActive(false);
            this.picturesOnCards[this.secondCardRow][this.secondCardColumn].gameObject.SetActive(false);
            AudioUtils.PlaySound(GetComponent<AudioSource>(), this.audioFlipCard);
            // Passes the turn before the flag clears, which also resets the timestamp so the delay
            // does not count against the next player.
            ProceedToNextTurn(false);
        }
        this.isShowing2FlippedCards = false;
    }

    private void SetCurPlayerAsCardOwner(int row, int column)
    {
        this.picturesOnCards[row][column].color = PlayersColors.GetColorOfPlayerWithAlpha(this.playerMakingTurn, this.cardPicturesOpacity);
    }

    private bool AreAllCardsMatched()
    {
        for (int i=0; i<rows; ++i){
            for (int j=0; j<columns; ++j){
                if (!picturesOnCards[i][j].gameObject.activeSelf){
                    return false;
                }
            }
        }
        return true;
    }

    public override bool IsGameInteractable()
    {
        // Adds the rule that input is locked while a mismatched pair is on show.
        return base.IsGameInteractable() && (!isShowing2FlippedCards);
    }

    private void ProceedToNextTurn(bool isBonusTurnForTheSamePlayer)
	{
        timestampTurnStarted = Time.time;
        if (!isBonusTurnForTheSamePlayer){
            // Round robin, e.g. with 3 players, player 2 passes to player 0.
            playerMakingTurn = (playerMakingTurn + 1) % numPlayers;
        }
        if (isTimerOn){
            turnProgressBar.color = PlayersColors.GetColorOfPlayerWithAlpha(this.playerMakingTurn, turnProgressBar.color.a);
            UpdateTurnProgressBar();
        }
        // Tints the field with the current player's color at a fixed alpha of 0.33.
        this.field.color = PlayersColors.GetColorOfPlayerWithAlpha(this.playerMakingTurn, 0.33f);
        // Clears the pair selection so that the next flip counts as a first card.
        firstCardRow = firstCardColumn = secondCardRow = secondCardColumn = -1;
	}

    protected override void Update()
    {
        base.Update();
        if (isTimerOn && IsGameInteractable())
        { 
            UpdateTurnProgress();
        }
    }

    private void UpdateTurnProgress()
    {
        float turnDuration = Time.time - this.timestampTurnStarted;
        if (turnDuration > turnDurationLimitSec){
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioTimeout);
            // Turns face down any card opened during the expired turn, so an unfinished pair does
            // not stay visible.
            if ((this.firstCardRow != -1) && (this.firstCardColumn != -1)){
                this.picturesOnCards[this.firstCardRow][this.firstCardColumn].gameObject.SetActive(false);
            }
            if ((this.secondCardRow != -1) && (this.secondCardColumn != -1)){
                this.picturesOnCards[this.secondCardRow][this.secondCardColumn].gameObject.SetActive(false);
            }
            // A timeout passes the turn on without a bonus.
            ProceedToNextTurn(false);
        }else{
            UpdateTurnProgressBar();
        }
    }

    private void UpdateTurnProgressBar()
    {
        float turnDuration = Time.time - this.timestampTurnStarted;
        // The fraction of time left, e.g. a 2 s limit after 0.5 s gives (2-0.5)/2 = 0.75 of the
        // full width.
        float timeLeftBeforeTurnTimeout = (turnDurationLimitSec - turnDuration) / turnDurationLimitSec;
        float turnProgressBarXScale = turnProgressBarXScaleAtTurnStart * timeLeftBeforeTurnTimeout;
        // Only x shrinks; y is kept as it is and z is set to 1.
        turnProgressBar.transform.localScale = new Vector3(turnProgressBarXScale, turnProgressBar.transform.localScale.y, 1f);
    }
}
