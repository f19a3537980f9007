/*
 * Runs a turn-based grid game in which players place pieces in their colour and score a point for
 * each line of three own pieces that a new piece completes. Turns pass round-robin through human
 * and AI seats, and a solo human is joined by three AI seats. A tap on an empty tile places a
 * piece for the human whose turn it is. AI seats move from Update after a short delay, trying a
 * scoring tile first, then one next to their own pieces, then any empty tile. tileOwner is the
 * grid state read by scoring, AI choice and empty-tile checks, and the round ends once every tile
 * holds a piece.
 */
using System;
using UnityEngine;

public class GameRows : GameSameScreenMultiplayerScored
{
	#region UI props
	/// how far a tile is from all other tiles (measured from tile's center)
	public float distanceBtwTiles = 0.2f;
	/// vertical position of where the center of the field with shapes is
	public float fieldYCenter = 0.1f;
	/// alpha value of the pieces, between 0 and 1
	public float pieceOpacity = 1.0f;
	/// how much to scale the pieces after drawing them
	public float pieceScale = 1.0f;
	/// number of rows in the field
	public int rows = 6;
	/// number of columns in the field
	public int columns = 6;

	/// <summary>
	/// A random subset of one prefab per participant is drawn from this pool each round, so it
	/// needs at least numPlayersIncludingAIs entries.
	/// </summary>
	public SpriteRenderer[] prefabsPiecesPool = new SpriteRenderer[MAX_PLAYERS];
	private SpriteRenderer[]prefabsPlayersPieces;
	public SpriteRenderer prefabTile;
	#endregion

	#region field state
	private SpriteRenderer[][] tiles;
	/// <summary>
	/// Player index per cell, or NO_OWNER when empty. It is set before scoring runs, because the
	/// line checks read it.
	/// </summary>
	private int[][] tileOwner;
	private const int NO_OWNER = -1;
	/// <summary>
	/// Piece instances per cell, null when empty. These are destroyed on reset, and the full-board
	/// check reads them.
	/// </summary>
	private SpriteRenderer [][] placedPieces;
	#endregion

	#region gameplay
	/// <summary>
	/// −1 before the first turn, so the first ProceedToNextTurn yields seat 0.
	/// </summary>
	private int playerMakingTurn = -1;
	#endregion

	#region turn timing
	/// how much time after a turn starts will time be up and turn turn over
	public float turnDurationLimitSec = 2;
	public SpriteRenderer turnProgressBar;
	private float turnProgressBarXScaleAtTurnStart;
	private float timestampTurnStarted;
	#endregion

	#region other
	public SpriteRenderer field;
	public AudioClip audioPutCircle;
	public AudioClip audioTimeout;
	#endregion

	#region multiplayer with AIs
	private bool[] isPlayerAI;
	private int numPlayersIncludingAIs;
	public float secAITakesToMakeTurn = 0.5f;
	#endregion

	#region implementation
	protected override void OnAwake(){
		base.OnAwake();
		InitAI();
		CreateField();
		turnProgressBarXScaleAtTurnStart = turnProgressBar.transform.localScale.x;
	}

	/// <summary>
	/// Seats from numPlayers upward are AI. Example: 1 human gives 4 seats, with seats 1–3 AI; 2
	/// humans give 2 seats and no AI turns.
	/// </summary>
	private void InitAI(){
		isPlayerAI = new bool[MAX_PLAYERS];
		numPlayersIncludingAIs = numPlayers == 1 ? 4 : numPlayers;
		for( int p = numPlayers; p < MAX_PLAYERS; ++p ){
			isPlayerAI[p] = true;
		}
	}

	/// <summary>
	/// Builds a centred grid of tile sprites. Example: 6 × 6 with spacing 0.2: x runs from −0.5 to
	/// 0.5 and y from 0.6 down to −0.4.
	/// </summary>
	private void CreateField(){
		prefabTile.color = GUITheme.CurrentTheme.cameraBackgroundColor;

		tiles = new SpriteRenderer[rows][];
		tileOwner = new int[rows][];
		placedPieces = new SpriteRenderer[rows][];

		float leftmostTileX = -distanceBtwTiles * (columns - 1) * 0.5f;
		float topmostTileY = fieldYCenter + distanceBtwTiles * (rows - 1) * 0.5f;
		for( int row = 0; row < rows; ++row ){
			tiles[row] = new SpriteRenderer[columns];
			tileOwner[row] = new int[columns];
			placedPieces[row] = new SpriteRenderer[columns];
			for( int column = 0; column < columns; ++column ){
				float x = leftmostTileX + distanceBtwTiles * column;
				float y = topmostTileY - distanceBtwTiles * row;
				tiles[row][column] = GameObject.Instantiate(prefabTile.gameObject, new Vector3(x, y, 0), Quaternion.identity).GetComponent<SpriteRenderer>();
				tileOwner[row][column] = NO_OWNER;
			}
		}
	}

	protected override void OnNewRoundScheduled(){
		ResetField();
		PickRandomPiecesTypesForPlayers();
		turnProgressBar.gameObject.SetActive (false);
		playerMakingTurn = -1;
		field.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
	}

	protected override void OnRoundStarted(){
		if (isTimerOn) {
			turnProgressBar.gameObject.SetActive (true);
		}
		ProceedToNextTurn();
	}

	protected override void OnRoundEnded(){
		if (isTimerOn) {
			turnProgressBar.gameObject.SetActive (false);
		}
	}

	/// <summary>
	/// Tile sprites are kept; only ownership and the placed piece objects are cleared.
	/// </summary>
	private void ResetField(){
		for( int row = 0; row < rows; ++row ){
			for( int column = 0; column < columns; ++column ){
				tileOwner[row][column] = NO_OWNER;
				if( null != placedPieces[row][column] ){
					Destroy(placedPieces[row][column].gameObject);
					placedPieces[row][column] = null;
				}
			}
		}
	}

	private void PickRandomPiecesTypesForPlayers(){
		prefabsPlayersPieces = RandomnessUtils.CreateRandomShallowSubsetOfSet(
			prefabsPiecesPool,
			numPlayersIncludingAIs);
	}

	protected override void HandleOnTouchDownEvent(Vector3 tapPos){
		SpriteRenderer tappedSprite = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
		if( null == tappedSprite || ! tappedSprite.gameObject.activeSelf ){
			return;
		}
		// Taps during an AI seat's turn are ignored.
		if (!isPlayerAI[playerMakingTurn]) {
			OnSpriteTapped(tappedSprite);
		}
	}

	/// <summary>
	/// Only tile sprites match; any other sprite found at the tap does nothing.
	/// </summary>
	private void OnSpriteTapped(SpriteRenderer s){
		for( int row = 0; row < rows; ++row ){
			for( int column = 0; column < columns; ++column ){
				if( tiles[row][column] == s ){
					OnTileTapped(row, column);
					return;
				}
			}
		}
	}

	private void OnTileTapped(int row, int column){
		if (tileOwner[row][column] == NO_OWNER) {
			PlacePieceOnTile(row, column);
		}
	}

	/// <summary>
	/// The owner is recorded before scoring because the line check reads tileOwner at the new cell.
	/// Only human placements earn points here. The full-board check follows, so the last piece ends
	/// the round instead of passing the turn.
	/// </summary>
	private void PlacePieceOnTile(int row, int column){
		SpriteRenderer pieceToPlacePrefab = prefabsPlayersPieces[playerMakingTurn];
		SpriteRenderer placedPiece = GameObject.Instantiate(pieceToPlacePrefab.gameObject, tiles[row][column].transform.position, pieceToPlacePrefab.transform.localRotation).GetComponent<SpriteRenderer>();
		placedPiece.transform.localScale = pieceToPlacePrefab.transform.localScale * pieceScale;
		placedPiece.color = PlayersColors.GetColorOfPlayerWithAlpha (playerMakingTurn, pieceOpacity);
		placedPieces[row][column] = placedPiece;
		tileOwner[row][column] = playerMakingTurn;

		AudioUtils.PlaySound(GetComponent<AudioSource>(), audioPutCircle);

		if (!isPlayerAI[playerMakingTurn]) {
			CheckIfNewPieceCreatesLinesOf3SameColor (row, column);
		}

		if (IsFieldFullWithPieces()) {
			EndRound ();
		} else {
			ProceedToNextTurn ();
		}
	}

	private bool IsFieldFullWithPieces(){
		for( int row = 0; row < rows; ++row ){
			for( int column = 0; column < columns; ++column ){
				if( null == placedPieces[row][column] ){
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// The seat index wraps modulo the seat count. Resetting the timestamp restarts both the
	/// timeout and the AI delay for the new seat.
	/// </summary>
	private void ProceedToNextTurn(){
		timestampTurnStarted = Time.time;
		playerMakingTurn = (playerMakingTurn + 1) % numPlayersIncludingAIs;
		if (isTimerOn) {
			turnProgressBar.color = PlayersColors.GetColorOfPlayerWithAlpha (playerMakingTurn, turnProgressBar.color.a);
			UpdateTurnProgressBar ();
		}
		// The field is tinted in the current seat's colour as a turn indicator.
		field.color = PlayersColors.GetColorOfPlayerWithAlpha(playerMakingTurn, 0.33f);
	}

	private void CheckIfNewPieceCreatesLinesOf3SameColor(int row, int column){
		int playerNum = tileOwner[row][column];
		int numPoints = GetNumPointsFromLinesOf3SameColorNewPieceCreates(row, column, playerNum);
		if (numPoints > 0) {
			EarnPoints(numPoints, playerNum);
		}
	}

	/// <summary>
	/// Counts every line of three that includes the new cell: four checks at the far end of a line
	/// in each direction, plus four checks with the new cell in the middle (diagonal, vertical,
	/// anti-diagonal, horizontal). Each bounds test comes before its indexing. Example: if a player
	/// owns (2,0), (2,1), (2,3) and (2,4), placing at (2,2) scores 3: left end, right end and
	/// middle.
	/// </summary>
	private int GetNumPointsFromLinesOf3SameColorNewPieceCreates(int row, int column, int newTileOwner){
		int numPoints = 0;
		// \\
		if (row >= 2 && column >= 2 &&
			tileOwner[row - 2][column - 2] == newTileOwner && tileOwner[row - 1][column - 1] == newTileOwner)
		{
			numPoints++;
		}
		// ||
		if (row >= 2 &&
			tileOwner[row - 2][column] == newTileOwner && tileOwner[row - 1][column] == newTileOwner)
		{
			numPoints++;
		}
		// //
		if (row >= 2 && column < columns - 2 &&
			tileOwner[row - 2][column + 2] == newTileOwner && tileOwner[row - 1][column + 1] == newTileOwner)
		{
			numPoints++;
		}
		// --
		if (column >= 2 &&
			tileOwner[row][column - 2] == newTileOwner && tileOwner[row][column - 1] == newTileOwner)
		{
			numPoints++;
		}
		// -
		if (column < columns - 2 &&
			tileOwner[row][column + 2] == newTileOwner && tileOwner[row][column + 1] == newTileOwner)
		{
			numPoints++;
		}
		// //
		if (row < rows - 2 && column >= 2 &&
			tileOwner[row + 2][column - 2] == newTileOwner && tileOwner[row + 1][column - 1] == newTileOwner)
		{
			numPoints++;
		}
		// ||
		if (row < rows - 2 &&
			tileOwner[row + 2][column] == newTileOwner && tileOwner[row + 1][column] == newTileOwner)
		{
			numPoints++;
		}
		// \\
		if (row < rows - 2 && column < columns - 2 &&
			tileOwner[row + 2][column + 2] == newTileOwner && tileOwner[row + 1][column + 1] == newTileOwner)
		{
			numPoints++;
		}
		// -\-
		if (row >= 1 && column >= 1 && row < rows - 1 && column < columns - 1 &&
			tileOwner[row - 1][column - 1] == newTileOwner && tileOwner[row + 1][column + 1] == newTileOwner)
		{
			numPoints++;
		}
		// |-|
		if (row >= 1 && row < rows - 1 &&
			tileOwner[row - 1][column] == newTileOwner && tileOwner[row + 1][column] == newTileOwner)
		{
			numPoints++;
		}
		// -/-
		if (row >= 1 && column >= 1 && row < rows - 1 && column < columns - 1 &&
			tileOwner[row - 1][column + 1] == newTileOwner && tileOwner[row + 1][column - 1] == newTileOwner)
		{
			numPoints++;
		}
		// --
		if (column >= 1 && column < columns - 1 &&
			tileOwner[row][column - 1] == newTileOwner && tileOwner[row][column + 1] == newTileOwner)
		{
			numPoints++;
		}
		return numPoints;
	}

	/// <summary>
	/// AI turns and timeouts only run here, and only while isTimerOn. An AI seat's wait also counts
	/// toward the turn limit until its delay passes.
	/// </summary>
	protected override void Update(){
		base.Update();
		if (isTimerOn) {
			if (IsGameInteractable()) {
				if (isPlayerAI [playerMakingTurn] && Time.time - timestampTurnStarted >= secAITakesToMakeTurn) {
					DoAITurn ();
				} else {
					UpdateTurnProgress ();
				}
			}
		}
	}

	private void UpdateTurnProgress(){
		float time = Time.time - timestampTurnStarted;
		if (time > turnDurationLimitSec) {
			AudioUtils.PlaySound(GetComponent<AudioSource>(), audioTimeout);
			ProceedToNextTurn();
		}else{
			UpdateTurnProgressBar();
		}
	}

	/// <summary>
	/// Example: 0.5 s into a 2 s turn the bar is at 75% of its starting width.
	/// </summary>
	private void UpdateTurnProgressBar(){
		float time = Time.time - timestampTurnStarted;
		float progress = (turnDurationLimitSec - time) / turnDurationLimitSec;
		float newBarWidth = turnProgressBarXScaleAtTurnStart * progress;
		turnProgressBar.transform.localScale = new Vector3 (newBarWidth, turnProgressBar.transform.localScale.y, 1);
	}

	/// <summary>
	/// Each step places a piece and returns true when it has candidates, so only one piece is
	/// placed per call. The last step picks any empty tile.
	/// </summary>
	private void DoAITurn(){
		if (!PlacePieceOnRandomTileWithHighestReward()) {
			if (!PlacePieceNearAnyCurrentPlayersPiece()) {
				PlacePieceOnRandomEmptyTile();
			}
		}
	}

	private void PlacePieceOnRandomEmptyTile(){
		System.Collections.Generic.List<Tile> emptyTiles = GetEmptyTiles ();
		PlacePieceOnRandomTileFromList (emptyTiles);
	}

	/// <summary>
	/// Returns false on an empty list so DoAITurn can fall through to its next choice.
	/// </summary>
	private bool PlacePieceOnRandomTileFromList(System.Collections.Generic.List<Tile> list){
		if (list.Count == 0) {
			return false;
		}
		Tile tile = list [UnityEngine.Random.Range (0, list.Count)];
		PlacePieceOnTile (tile.row, tile.column);
		return true;
	}

	private System.Collections.Generic.List<Tile> GetEmptyTiles(){
		System.Collections.Generic.List<Tile> tiles = new System.Collections.Generic.List<Tile> ();
		for (int r = 0; r < this.rows; ++r) {
			for (int c = 0; c < this.columns; ++c) {
				if (this.tileOwner [r] [c] == NO_OWNER) {
					tiles.Add (new Tile () { row = r, column = c });
				}
			}
		}
		return tiles;
	}

	struct Tile{
		public int row;
		public int column;
	}

	private bool PlacePieceOnRandomTileWithHighestReward(){
		System.Collections.Generic.List<Tile> tiles = GetTilesEarningHighestScoreIfPieceIsPlacedThere ();
		return PlacePieceOnRandomTileFromList (tiles);
	}

	/// <summary>
	/// maxScore starts at 1, so tiles scoring zero are never included. Ties are all kept, and a
	/// higher score clears the list. Example: scores 1, 2, 1 leave only the tile scoring 2.
	/// </summary>
	private System.Collections.Generic.List<Tile> GetTilesEarningHighestScoreIfPieceIsPlacedThere(){
		System.Collections.Generic.List<Tile> tilesWhichEarnHighestScore = new System.Collections.Generic.List<Tile> ();
		int maxScore = 1;
		for (int r = 0; r < this.rows; ++r) {
			for (int c = 0; c < this.columns; ++c) {
				if (this.tileOwner [r] [c] == NO_OWNER) {
					int tileScore = GetNumPointsFromLinesOf3SameColorNewPieceCreates (r, c, playerMakingTurn);
					if (tileScore > maxScore) {
						maxScore = tileScore;
						tilesWhichEarnHighestScore.Clear ();
						tilesWhichEarnHighestScore.Add (new Tile () { row = r, column = c });
					} else if (tileScore == maxScore) {
						tilesWhichEarnHighestScore.Add (new Tile () { row = r, column = c });
					}
				}
			}
		}
		return tilesWhichEarnHighestScore;
	}

	private bool PlacePieceNearAnyCurrentPlayersPiece(){
		System.Collections.Generic.List<Tile> tiles = GetTilesWhichHaveMaxPiecesOfPlayerAdjacent(playerMakingTurn);
		return PlacePieceOnRandomTileFromList (tiles);
	}

	/// <summary>
	/// Same selection as the scoring search, but ranks empty tiles by how many of the player's
	/// pieces touch them. Tiles with no neighbours are left out by the starting threshold of 1.
	/// </summary>
	private System.Collections.Generic.List<Tile> GetTilesWhichHaveMaxPiecesOfPlayerAdjacent(int player){
		System.Collections.Generic.List<Tile> tilesWhichEarnMostPoints = new System.Collections.Generic.List<Tile> ();
		int maxPoints = 1;
		for (int r = 0; r < this.rows; ++r) {
			for (int c = 0; c < this.columns; ++c) {
				if (this.tileOwner [r] [c] == NO_OWNER) {
					int tilePoints = GetNumPiecesOfPlayerNearTile(r, c, player);
					if (tilePoints > maxPoints) {
						maxPoints = tilePoints;
						tilesWhichEarnMostPoints.Clear ();
						tilesWhichEarnMostPoints.Add (new Tile () { row = r, column = c });
					} else if (tilePoints == maxPoints) {
						tilesWhichEarnMostPoints.Add (new Tile () { row = r, column = c });
					}
				}
			}
		}
		return tilesWhichEarnMostPoints;
	}

	/// <summary>
	/// Counts the up to eight surrounding cells owned by the player, skipping those off the grid.
	/// The result ranges from 0 to 8.
	/// </summary>
	private int GetNumPiecesOfPlayerNearTile(int row, int column, int player){
		int numPoints = 0;
		if (row > 0) {
			if (tileOwner [row - 1] [column] == player) {
				numPoints++;
			}
			if (column > 0 && tileOwner [row - 1] [column - 1] == player) {
				numPoints++;
			}
			if (column < columns - 1 && tileOwner [row - 1] [column + 1] == player) {
				numPoints++;
			}
		}
		if (column > 0 && tileOwner [row] [column - 1] == player) {
			numPoints++;
		}
		if (column < columns - 1 && tileOwner [row] [column + 1] == player) {
			numPoints++;
		}
		if (row < rows - 1) {
			if (tileOwner [row + 1] [column] == player) {
				numPoints++;
			}
			if (column > 0 && tileOwner [row + 1] [column - 1] == player) {
				numPoints++;
			}
			if (column < columns - 1 && tileOwner [row + 1] [column + 1] == player) {
				numPoints++;
			}
		}
		return numPoints;
	}
	#endregion
}
