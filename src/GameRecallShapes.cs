/*
 * Runs a shared-screen memory game: each turn a few shapes are shown, then every player gets their
 * own scattered copy of a larger set and must tap the shapes seen before. ProceedToNextTurn grows
 * the shape counts after a fully solved turn, lengthens the show and tap times, and picks a random
 * subset of the pool whose first entries are the ones to memorize. Update then times the show
 * phase, switches to the tap phase and enforces the turn limit. A fixed pool of tile colliders,
 * built once in OnAwake, is reused every turn, and curTableSize says how many leading tiles are
 * live. A correct tap scores and hides the tile; a wrong one ends a solo round, or costs a point
 * and all of that player's tiles.
 */
using System;
using UnityEngine;

public class GameRecallShapes : GameSameScreenMultiplayerScored
{
	#region UI props
	/// how far a tile is from all other tiles (measured from tile's center)
	public float distBtwTiles = 0.2f;
	/// vertical position of where the center of the field with shapes is
	public float fieldYCenter = 0.1f;
	/// what fraction of a tile should a shape occupy
	public float shapeScale = 0.8f;
	/// max shapes per row on a path which leads to game's victory
	public int maxColumns = 6;
	/// max shapes per column on a path which leads to game's victory
	public int maxRows = 9;

	/// <summary>
	/// Random subsets of this pool are drawn each turn, so it needs at least as many entries as
	/// numTotalShapesPerPlayer can reach.
	/// </summary>
	public SpriteRenderer[] prefabsShapesPool = new SpriteRenderer[12];
	private SpriteRenderer[]prefabsShapes;
	public SpriteRenderer prefabTile;
	#endregion
	#region gameplay
	/// <summary>
	/// When set, the field is sized for maxRows × maxColumns tiles and growth is capped by that
	/// grid and the pool size. Otherwise the max*PerPlayer limits are used.
	/// </summary>
	public bool increaseNumShapesUntilTableFull;

	/// <summary>
	/// Current per-turn counts. They are reset to the min values each round and raised by
	/// IncreaseNumShapes after a turn in which a player cleared all their correct shapes.
	/// </summary>
	private int numCorrectShapesPerPlayer = 1;
	private int numTotalShapesPerPlayer = 2;

	/// <summary>
	/// Number of leading entries of tiles in use right now. Tap matching, counting and positioning
	/// loops scan only this many.
	/// </summary>
	private int curTableSize = 1;

	/// <summary>
	/// Reusable tile pool. Its length is fixed at creation and must cover numTotalShapesPerPlayer ×
	/// numPlayers tiles in the tap phase.
	/// </summary>
	private Tile [] tiles;

	public int minCorrectShapesPerPlayer = 1;
	/// how many shapes (including incorrect ones) in each player's "table" (group of shapes he should memorize)
	public int minTotalShapesPerPlayer = 2;
	public int maxCorrectShapesPerPlayer = 6;
	public int maxTotalShapesPerPlayer = 12;

	private class Tile
	{
		public Collider2D collider;
		public SpriteRenderer shape;
		public SpriteRenderer shapePrefab;
		/// <summary>
		/// Player index whose copy this tile belongs to. NO_OWNER is used for the shared
		/// memorize-phase tiles and for hidden tiles.
		/// </summary>
		public int owner;

		public const int NO_OWNER = -1;
	}

	/// <summary>
	/// Random order of this turn's shapes. The first numCorrectShapesPerPlayer entries are the
	/// correct ones, and the rest act as decoys.
	/// </summary>
	private SpriteRenderer [] shapesPrefabsUsedThisTurn;
	/// <summary>
	/// True during the memorize phase. It makes the IsGameInteractable override report false, and
	/// it makes Update run the show timer instead of the tap timer.
	/// </summary>
	private bool isShowingCorrectShapes = true;
	#endregion

	#region turn timing
	public SpriteRenderer waitProgressBar;
	private float waitProgressBarXScaleAtMaxWidth;

	/// each turn, player only sees correct shapes to memorize for this fixed time, then he sees all shapes and should tap on memorized ones
	public float minShowCorrectShapesForSec = 2;
	public float extraShowCorrectShapesPerCorrectShape = 1;
	private float showCorrectShapesForSec;

	/// if turnLimit is up, and player hasn't tapped all memorized shapes, he loses
	public float minTurnLimitSec = 10;
	public float extraTurnLimitPerCorrectShape = 5;
	private float turnLimitSec;
	/// <summary>
	/// Time.time at the start of the current phase. It is reset both when the correct shapes appear
	/// and when the tap phase begins.
	/// </summary>
	private float timestampWaitStarted;
	#endregion

	#region other
	public SpriteRenderer field;
	public AudioClip audioTimeout;
	#endregion

	#region implementation
	protected override void OnAwake(){
		base.OnAwake();

		// A solo game clears isTimerOn, yet Update and ShowRandomlyPlacedShapesForPlayers still
		// time the tap phase whenever numPlayers is 1.
		if (numPlayers == 1) {
			isTimerOn = false;
		}

		CreateField();
		// The bar's full width is captured once here, and UpdateWaitProgressBar scales it down
		// from this value.
		waitProgressBarXScaleAtMaxWidth = waitProgressBar.transform.localScale.x;
	}

	protected override void ApplyCurrentGUITheme(){
		base.ApplyCurrentGUITheme();
		prefabTile.color = GUITheme.CurrentTheme.cameraBackgroundColor;
		field.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
		waitProgressBar.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
	}

	private void CreateField(){
		// Example: 2 players with maxTotalShapesPerPlayer 12 gives 24 tiles; the grow-until-full
		// mode gives 9 × 6 = 54 tiles.
		int numTiles = increaseNumShapesUntilTableFull ? maxRows * maxColumns : maxTotalShapesPerPlayer * numPlayers;
		tiles = new Tile[numTiles];
		for( int i = 0; i < numTiles; ++i ){
			Tile t = new Tile();
			t.collider = GameObject.Instantiate(prefabTile.gameObject, Vector3.zero, prefabTile.transform.localRotation).GetComponent(typeof(Collider2D)) as Collider2D;
			tiles[i] = t;
		}
	}

	protected override void OnNewRoundScheduled(){
		HideAllTiles();
		numCorrectShapesPerPlayer = minCorrectShapesPerPlayer;
		numTotalShapesPerPlayer = minTotalShapesPerPlayer;
		showCorrectShapesForSec = minShowCorrectShapesForSec;
		turnLimitSec = minTurnLimitSec;

		waitProgressBar.gameObject.SetActive(false);
	}

	protected override void OnRoundStarted(){
		ProceedToNextTurn(false);
	}

	/// <summary>
	/// The order of steps matters: counts grow first so the durations and the subset size match
	/// them, and the timestamp is taken after the table is built so the show phase starts full.
	/// </summary>
	private void ProceedToNextTurn(bool wereAllShapesTapped){
		if (wereAllShapesTapped) {
			IncreaseNumShapes();
		}
		AdjustTurnDurationToNumShapes();
		PickShapesForThisTurn();
		ShowCorrectShapes();
		timestampWaitStarted = Time.time;
		waitProgressBar.gameObject.SetActive(true);
		UpdateWaitProgressBar(0, showCorrectShapesForSec);
	}

	private void IncreaseNumShapes(){
		if (increaseNumShapesUntilTableFull) {
			// Caps growth by the pool size and by each player's share of the grid. Example: pool
			// of 12, 2 players: min(12, 54 / 2) = 12 total shapes, of which at most 6 are correct.
			int maxShapes = Mathf.Min(prefabsShapesPool.Length, maxRows * maxColumns / numPlayers);
			int maxCorrectShapes = maxShapes / 2;
			numCorrectShapesPerPlayer = Mathf.Min(maxCorrectShapes, numCorrectShapesPerPlayer + 1);
			numTotalShapesPerPlayer = Mathf.Min(maxShapes, numTotalShapesPerPlayer + 2);
		}else{
			numCorrectShapesPerPlayer = Mathf.Min(maxCorrectShapesPerPlayer, numCorrectShapesPerPlayer + 1);
			numTotalShapesPerPlayer = Mathf.Min(maxTotalShapesPerPlayer, numTotalShapesPerPlayer + 2);
		}
	}

	/// <summary>
	/// Each correct shape above the minimum adds time. Example: 3 correct with a minimum of 1 gives
	/// 2 extra, so the show phase is 2 + 1·2 = 4 s and the turn limit is 10 + 5·2 = 20 s.
	/// </summary>
	private void AdjustTurnDurationToNumShapes(){
		int numShapesAboveMin = numCorrectShapesPerPlayer - minCorrectShapesPerPlayer;
		showCorrectShapesForSec = minShowCorrectShapesForSec + extraShowCorrectShapesPerCorrectShape * numShapesAboveMin;
		turnLimitSec = minTurnLimitSec + extraTurnLimitPerCorrectShape * numShapesAboveMin;
	}

	private void PickShapesForThisTurn(){
		shapesPrefabsUsedThisTurn = RandomnessUtils.CreateRandomShallowSubsetOfSet(
			prefabsShapesPool,
			numTotalShapesPerPlayer);
	}

	private void ShowCorrectShapes(){
		curTableSize = numCorrectShapesPerPlayer;
		isShowingCorrectShapes = true;
		BuildTableOfCorrectShapes();
	}

	/// <summary>
	/// Memorize phase: only the correct shapes, unowned and drawn in the theme font colour, placed
	/// on the first tiles in prefab order.
	/// </summary>
	private void BuildTableOfCorrectShapes(){
		HideAllTiles();
		for( int i = 0; i < numCorrectShapesPerPlayer; ++i ){
			PopulateTile(tiles[i], Tile.NO_OWNER, shapesPrefabsUsedThisTurn[i]);
		}
		PositionTilesAsTable();
	}

	/// <summary>
	/// The shape is instantiated fresh and parented to the tile, so moving the collider later in
	/// PositionTilesAsTable carries the shape with it. HideTile destroys the instance.
	/// </summary>
	private void PopulateTile(Tile tile, int owner, SpriteRenderer shapePrefab){
		tile.collider.gameObject.SetActive(true);
		tile.shapePrefab = shapePrefab;
		tile.owner = owner;
		tile.shape = GameObject.Instantiate(shapePrefab.gameObject, tile.collider.transform.position, shapePrefab.transform.localRotation).GetComponent<SpriteRenderer>();
		tile.shape.transform.localScale = shapePrefab.transform.localScale * shapeScale;
		if (owner == Tile.NO_OWNER) {
			tile.shape.color = GUITheme.CurrentTheme.fontColor;
		}else{
			tile.shape.color = PlayersColors.GetColorOfPlayer(owner);
		}
		tile.shape.transform.parent = tile.collider.transform;
	}

	/// <summary>
	/// Lays out the live tiles row by row in a grid of up to maxColumns, centred horizontally and
	/// around fieldYCenter vertically. Example: 8 tiles, maxColumns 6, dist 0.2: 2 rows × 6
	/// columns, left x = −0.5, top y = 0.2, so tile 7 lands at (−0.3, 0.0).
	/// </summary>
	private void PositionTilesAsTable(){
		int numRows = Mathf.CeilToInt( (float)curTableSize / maxColumns );
		int numColumns = Mathf.Min( maxColumns, curTableSize );
		float leftmostTileX = -distBtwTiles * (numColumns - 1) * 0.5f;
		float topmostTileY = fieldYCenter + distBtwTiles * (numRows - 1) * 0.5f;
		for( int i = 0; i < curTableSize; ++i ){
			int row = i / numColumns;
			int column = i % numColumns;
			float x = leftmostTileX + distBtwTiles * column;
			float y = topmostTileY - distBtwTiles * row;
			tiles[i].collider.transform.position = new Vector2(x, y);
		}
	}

	protected override void OnRoundEnded(){
	}

	/// <summary>
	/// Covers the whole pool, not just curTableSize, so no tiles from a larger earlier table stay
	/// visible.
	/// </summary>
	private void HideAllTiles(){
		foreach (Tile tile in tiles) {
			HideTile(tile);
		}
	}

	/// <summary>
	/// Resetting owner to NO_OWNER keeps hidden tiles out of GetNumShownCorrectTilesOfPlayer and
	/// HideAllTilesOfPlayer.
	/// </summary>
	private void HideTile(Tile tile){
		if( null != tile.shape ){
			Destroy(tile.shape.gameObject);
			tile.shape = null;
			tile.shapePrefab = null;
		}
		tile.collider.gameObject.SetActive(false);
		tile.owner = Tile.NO_OWNER;
	}

	protected override void HandleOnTouchDownEvent(Vector3 tapPos){
		Vector3 tapWorldPos = GetComponent<Camera>().ScreenToWorldPoint(tapPos);
		// Every collider under the point is passed on, and each is then matched against the live
		// tiles.
		Collider2D[] colliders = Physics2D.OverlapPointAll(tapWorldPos);
		foreach( Collider2D collider in colliders ){
			OnColliderTapped(collider);
		}
	}

	private void OnColliderTapped(Collider2D collider){
		for( int i = 0; i < curTableSize; ++i ){
			Tile tile = tiles[i];
			if( tile.collider == collider ){
				OnTileTapped(tile);
			}
		}
	}

	/// <summary>
	/// A tap on a tile without a shape does nothing. A correct tap hides the tile, and once its
	/// owner has no correct shapes left on screen, the turn advances with growth. A wrong tap may
	/// empty the table, which advances the turn without growth.
	/// </summary>
	private void OnTileTapped(Tile tile){
		if( null != tile.shape ){
			if (IsShapePrefabCorrect(tile.shapePrefab)) {
				int owner = tile.owner;
				Earn1Point(owner);
				HideTile(tile);
				if (GetNumShownCorrectTilesOfPlayer(owner) == 0) {
					ProceedToNextTurn(true);
				}
			}else{
				PunishPlayerForIncorrectTap(tile.owner);
				if (AreAllTilesHidden()) {
					ProceedToNextTurn(false);
				}
			}
		}
	}

	/// <summary>
	/// Correct means the prefab sits among the first numCorrectShapesPerPlayer entries of this
	/// turn's random subset. Prefabs outside the subset, or null, give index −1 and return false.
	/// </summary>
	private bool IsShapePrefabCorrect(SpriteRenderer shapePrefab){
		int i = Array.IndexOf(shapesPrefabsUsedThisTurn, shapePrefab);
		return i >= 0 && i < numCorrectShapesPerPlayer;
	}

	private int GetNumShownCorrectTilesOfPlayer(int player){
		int numCorrectAndShown = 0;
		for( int i = 0; i < curTableSize; ++i ){
			Tile tile = tiles[i];
			if (tile.owner == player) {
				if (IsShapePrefabCorrect(tile.shapePrefab)) {
					numCorrectAndShown++;
				}
			}
		}
		return numCorrectAndShown;
	}

	/// <summary>
	/// Solo play ends the round on any wrong tap. With several players the offender loses a point
	/// and their whole copy is hidden, leaving the others to continue.
	/// </summary>
	private void PunishPlayerForIncorrectTap(int player){
		if (numPlayers == 1 && player == 0) {
			AudioUtils.PlaySound(GetComponent<AudioSource>(), Assets.Instance.audioPlayerFail);
			EndRound();
		}else{
			EarnPoints(-1, player);
			HideAllTilesOfPlayer(player);
		}
	}

	private void HideAllTilesOfPlayer(int player){
		for( int i = 0; i < curTableSize; ++i ){
			Tile tile = tiles[i];
			if (tile.owner == player) {
				HideTile(tile);
			}
		}
	}

	/// <summary>
	/// Checks only whether the colliders are active, which HideTile switches off.
	/// </summary>
	private bool AreAllTilesHidden(){
		for( int i = 0; i < curTableSize; ++i ){
			if (tiles[i].collider.gameObject.activeSelf) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Keeps input disabled while the correct shapes are on show.
	/// </summary>
	public override bool IsGameInteractable(){
		return base.IsGameInteractable() && !isShowingCorrectShapes;
	}

	protected override void Update(){
		base.Update();
		// The base check is used here because the override is false throughout the memorize phase,
		// and that phase's timer still has to run.
		if (base.IsGameInteractable()) {
			if (isShowingCorrectShapes) {
				UpdateCorrectShapeWaitProgress();
			}else{
				if (numPlayers == 1 || isTimerOn) {
					UpdateTurnProgress();
				}
			}
		}
	}

	private void UpdateCorrectShapeWaitProgress(){
		float time = Time.time - timestampWaitStarted;
		if (time > showCorrectShapesForSec) {
			ShowRandomlyPlacedShapesForPlayers();
		}else{
			UpdateWaitProgressBar(time, showCorrectShapesForSec);
		}
	}

	/// <summary>
	/// Each player gets all numTotalShapesPerPlayer shapes of the turn on distinct tile indices
	/// drawn at random without replacement. Because PositionTilesAsTable places tiles by index, the
	/// shuffle scatters the copies across the grid. Example: 2 players × 4 shapes fill tiles 0–7 in
	/// random order.
	/// </summary>
	private void ShowRandomlyPlacedShapesForPlayers(){
		HideAllTiles();
		isShowingCorrectShapes = false;
		curTableSize = numTotalShapesPerPlayer * numPlayers;
		var remainingTiles = GetListOfAscendingIntegers(curTableSize);
		for (int p = 0; p < numPlayers; p++) {
			for (int s = 0; s < numTotalShapesPerPlayer; s++) {
				int tileIndex = RandomnessUtils.GetAndRemoveRandomElementFromList(ref remainingTiles);
				PopulateTile(tiles[tileIndex], p, shapesPrefabsUsedThisTurn[s]);
			}
		}
		PositionTilesAsTable();
		// The progress bar and the tap time limit restart for the tapping phase.
		timestampWaitStarted = Time.time;
		if (isTimerOn || numPlayers == 1) {
			waitProgressBar.gameObject.SetActive(true);
			UpdateWaitProgressBar(0, turnLimitSec);
		}else{
			waitProgressBar.gameObject.SetActive(false);
		}
	}

	private System.Collections.Generic.List<int> GetListOfAscendingIntegers(int max){
		System.Collections.Generic.List<int> integers = new System.Collections.Generic.List<int>(max);
		for (int i = 0; i < max; i++) {
			integers.Add(i);
		}
		return integers;
	}

	/// <summary>
	/// Bar width falls linearly from full to zero as time runs out. Example: 1 s waited of 4 s
	/// gives 0.75 of full width.
	/// </summary>
	private void UpdateWaitProgressBar(float timeWaited, float waitProgressForMaxBar){
		float progress = (waitProgressForMaxBar - timeWaited) / waitProgressForMaxBar;
		float newBarWidth = waitProgressBarXScaleAtMaxWidth * progress;
		waitProgressBar.transform.localScale = new Vector3(newBarWidth, waitProgressBar.transform.localScale.y, 1);
	}

	/// <summary>
	/// On timeout a solo game ends the round. With several players the turn advances without
	/// growth, so the unfound shapes score nothing.
	/// </summary>
	private void UpdateTurnProgress(){
		float time = Time.time - timestampWaitStarted;
		if (time > turnLimitSec) {
			AudioUtils.PlaySound(GetComponent<AudioSource>(), audioTimeout);
			if (numPlayers == 1) {
				EndRound();
			}else{
				ProceedToNextTurn(false);
			}
		}else{
			UpdateWaitProgressBar(time, turnLimitSec);
		}
	}
	#endregion
}
