/*
 * Runs a minesweeper-style round on one grid split into territories, one per player. OnAwake
 * builds the tile sprites once and assigns territories for 1 to 6 players. Each scheduled round
 * clears the old images, places bombs per territory at the current density, and counts neighbours
 * across the whole grid, including across borders. It then hides the images for play. Unveiling a
 * number earns its owner a point, and clearing all numbers of a territory disarms its bombs for a
 * bonus and ends the round. A bomb reveals the owner's territory and ends the round in single
 * player or costs 10 points otherwise; density rises after each round.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameBombs : GameSameScreenMultiplayerScored {
	/// <summary>
	/// Indexed by neighbour count 0 to 8; index 0 is used only when showEmptyTilesAs0 is set.
	/// </summary>
	public SpriteRenderer[] prefabsNumbers = new SpriteRenderer[9];
	public SpriteRenderer prefabBomb;
	public SpriteRenderer prefabTile;
	
	public int rows = 12;
	public int columns = 18;
	public float distanceBtwTiles = 0.15f;
	public float fieldYCenter = 0.1f;
	/// <summary>
	/// Starts at minBombDensity in OnAwake and grows at each round end.
	/// </summary>
	float bombDensity;
	public float minBombDensity = 0.15f;
	public float maxBombDensity = 0.35f;
	public float increaseBombDensityPerRound = 0.05f;
	
	/// <summary>
	/// Per-cell state; bg lives as long as the game, while image is a bomb or number instance
	/// recreated each round and stays null on empty tiles when zeros are not shown.
	/// </summary>
	class Tile {
		public int row;
		public int column;
		
		public SpriteRenderer bg;
		public SpriteRenderer image;
		
		/// <summary>
		/// Player index set when territories are assigned.
		/// </summary>
		public int owner;
		
		public int numBombsNearby;
		/// <summary>
		/// Also guards against scoring the same tile twice.
		/// </summary>
		public bool isUnveiled;
		public bool isBomb;
	}
	/// <summary>
	/// Indexed [row][column], with row 0 at the top.
	/// </summary>
	Tile[][] tiles;
	
	/// <summary>
	/// Tiles of each territory, used for bomb placement and per-player checks.
	/// </summary>
	List<Tile>[] tilesOfPlayers;
	/// <summary>Background tiles of every player's territory</summary>
	public SpriteRenderer[] borders;
	
	public Color bombDisarmedColor = Color.green;
	
	public bool showEmptyTilesAs0 = true;
	
	
	/// <summary>NOTE: On Android, this is called before Start</summary>
	protected override void OnAwake() {
		base.OnAwake();
		
		// The field must exist before splitting, since splitting indexes tiles and relies on the
		// adjusted row and column counts.
		this.CreateField();
		this.SplitFieldAmongPlayers();
		
		this.bombDensity = minBombDensity;
	}
	
	/// <summary>
	/// Applies the current GUI theme.
	/// </summary>
	protected override void ApplyCurrentGUITheme() {
		base.ApplyCurrentGUITheme();
		
		foreach (SpriteRenderer spr in this.borders) {
			spr.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
		}
	}
	
	/// <summary>
	/// Generates field.
	/// </summary>
	void CreateField() {
		// Runs first so allocation and positions use the adjusted size.
		this.EnsureFieldSizeOKForSplittingAmongPlayers();
		
		tiles = new Tile[this.rows][];
		// Example: 18 columns at 0.15 gives xc = -1.275, so the last column lands at 1.275; 12
		// rows give yc = 0.925.
		float xc = -this.distanceBtwTiles * (this.columns - 1) * 0.5f;
		float yc = this.fieldYCenter + this.distanceBtwTiles * (this.rows - 1) * 0.5f;
		for (int row = 0; row < this.rows; row++) {
			tiles[row] = new Tile[this.columns];
			for (int column = 0; column < this.columns; column++) {
				Tile t = new Tile();
				
				t.row = row;
				t.column = column;
				
				float x = xc + this.distanceBtwTiles * column;
				float y = yc - this.distanceBtwTiles * row;
				
				t.bg = Instantiate(this.prefabTile.gameObject
					, new Vector3(x, y, 0)
					, Quaternion.identity).GetComponent(typeof(SpriteRenderer)) as SpriteRenderer;
				
				tiles[row][column] = t;
			}
		}
	}
	
	void EnsureFieldSizeOKForSplittingAmongPlayers() {
		// An even count lets the field split into equal left and right halves.
		if (this.columns % 2 != 0) {
			this.columns++;
			Debug.LogWarning("Num columns must be even. Setting num columns to " + this.columns);
		}
		
		if (this.rows % 6 != 0) {
			// Example: 14 rows become (2 + 1) * 6 = 18; a multiple of 6 divides evenly into halves
			// and thirds.
			this.rows = (this.rows / 6 + 1) * 6;
			Debug.LogWarning("Num rows must be divisible by 6. Setting num rows to " + this.rows);
		}
	}
	
	void SplitFieldAmongPlayers() {
		this.tilesOfPlayers = new List<Tile>[this.numPlayers];
		for (int p = 0; p < this.numPlayers; p++) {
			this.tilesOfPlayers[p] = new List<Tile>();
		}
		
		// Counts outside 1 to 6 only log an error, leaving every list empty and no tile colored.
		if (this.numPlayers == 1) {
			this.GiveWholeFieldToPlayer0();
		}
		else if (this.numPlayers == 2) {
			this.SplitFieldAmong2Players();
		}
		else if (this.numPlayers == 3) {
			this.SplitFieldAmong3Players();
		}
		else if (this.numPlayers == 4) {
			this.SplitFieldAmong4Players();
		}
		else if (this.numPlayers == 5) {
			this.SplitFieldAmong5Players();
		}
		else if (this.numPlayers == 6) {
			this.SplitFieldAmong6Players();
		}
		else {
			Debug.LogError("Unhandled numPlayers: " + this.numPlayers);
		}
	}
	
	void GiveWholeFieldToPlayer0() {
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				this.GiveTileToPlayer(row, column, 0);
			}
		}
	}
	
	void GiveTileToPlayer(int row, int column, int player) {
		this.tilesOfPlayers[player].Add(this.tiles[row][column]);
		this.tiles[row][column].owner = player;
		// Keeps the prefab's alpha while applying the player's color.
		this.tiles[row][column].bg.color = PlayersColors.GetColorOfPlayerWithAlpha(player, this.prefabTile.color.a);
	}
	
	void SplitFieldAmong2Players() {
		int rowsPerPlayer = this.rows / 2;
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				// Top half goes to player 1, bottom half to player 0.
				this.GiveTileToPlayer(row, column, row < rowsPerPlayer ? 1 : 0);
			}
		}
	}
	
	void SplitFieldAmong3Players() {
		// The top third goes to player 2; the rest is split left to player 0 and right to player
		// 1. Example: with 12 rows, rows 0 to 3 go to player 2.
		int rowsPerPlayer = this.rows / 3;
		int columnsPerPlayer = this.columns / 2;
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				if (row < rowsPerPlayer) {
					this.GiveTileToPlayer(row, column, 2);
				} else {
					this.GiveTileToPlayer(row, column, column < columnsPerPlayer ? 0 : 1);
				}
			}
		}
	}
	
	/// <summary>
	/// Quadrants: top-left player 3, top-right player 2, bottom-left player 0, bottom-right player
	/// 1.
	/// </summary>
	void SplitFieldAmong4Players() {
		int columnsPerPlayer = this.columns / 2;
		int rowsPerPlayer = this.rows / 2;
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				if (row < rowsPerPlayer) {
					this.GiveTileToPlayer(row, column, column < columnsPerPlayer ? 3 : 2);
				} else {
					this.GiveTileToPlayer(row, column, column < columnsPerPlayer ? 0 : 1);
				}
			}
		}
	}
	
	void SplitFieldAmong5Players() {
		int columnsPerPlayer = this.columns / 2;
		int rowsPerPlayer = this.rows / 2;
		// Player 4 takes a central diamond over the four quadrants. Example: 12 x 18 gives
		// portionToGive 3, and halved Manhattan distance under 3 from (6, 9) means raw distance up
		// to 5.
		int portionToGive = Mathf.Min(this.rows, this.columns) / 4;
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				// compute distance to center
				var distance = (Mathf.Abs(row - rowsPerPlayer) + Mathf.Abs(column - columnsPerPlayer)) / 2;
				if (distance < portionToGive) {
					this.GiveTileToPlayer(row, column, 4);
				} else if (row < rowsPerPlayer) {
					this.GiveTileToPlayer(row, column, column < columnsPerPlayer ? 3 : 2);
				} else {
					this.GiveTileToPlayer(row, column, column < columnsPerPlayer ? 0 : 1);
				}
			}
		}
	}
	
	void SplitFieldAmong6Players() {
		int columnsPerPlayer = this.columns / 2;
		// Three row bands, each split left and right: top is players 3 and 2, middle 5 and 4,
		// bottom 0 and 1.
		int row1to3 = this.rows / 3;
		int row3to5 = (this.rows / 3) * 2;
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				if (row < row1to3) {
					this.GiveTileToPlayer(row, column, column < columnsPerPlayer ? 3 : 2);
				} else if (row < row3to5) {
					this.GiveTileToPlayer(row, column, column < columnsPerPlayer ? 5 : 4);
				} else {
					this.GiveTileToPlayer(row, column, column < columnsPerPlayer ? 0 : 1);
				}
			}
		}
	}
	
	protected override void OnNewRoundScheduled() {
		// Order matters: old images go first, bombs are placed before counts, and hiding comes
		// after both.
		this.RemoveBombsAndNumbers();
		
		this.PopulateFieldWithBombsAndNumbers();
		
		if (this.showEmptyTilesAs0) {
			// With zeros shown, empty tiles start revealed; otherwise their backgrounds are hidden
			// and every image is hidden.
			this.HideBombsAndNumbersExcept0();
		} else {
			this.HideEmptyTiles();
			this.HideImagesOnTiles();
		}
	}
	
	void RemoveBombsAndNumbers() {
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				Tile t = this.tiles[row][column];
				
				// destroy image, if any
				if (null != t.image) {
					Destroy(t.image.gameObject);
					t.image = null;
				}
				
				// make background tile again
				t.bg.gameObject.SetActive (true);
				t.isBomb = false;
				t.isUnveiled = false;
				
				t.numBombsNearby = 0;
			}
		}
	}
	
	
	void PopulateFieldWithBombsAndNumbers() {
		this.PlaceBombs();
		this.PlaceNumbers();
	}
	
	void PlaceBombs() {
		for (int p = 0; p < this.numPlayers; p++) {
			this.PlaceBombsInTerritoryOfPlayer(p);
		}
	}
	
	void PlaceBombsInTerritoryOfPlayer(int player) {
		// Example: 4 players on 12 x 18 gives 54 tiles each, and 54 * 0.15 = 8.1 rounds to 8
		// bombs.
		int tilesToBomb = Mathf.RoundToInt(this.tilesOfPlayers[player].Count * this.bombDensity);
		var bombedTiles = RandomnessUtils.CreateRandomShallowSubsetOfSet<Tile>(
				this.tilesOfPlayers[player].ToArray(), tilesToBomb);
		foreach (Tile t in bombedTiles) {
			t.isBomb = true;
			t.image = Instantiate(this.prefabBomb.gameObject
				, t.bg.transform.position
				, this.prefabBomb.transform.localRotation).GetComponent(typeof(SpriteRenderer)) as SpriteRenderer;
			// Parented to the background, so deactivating the background also hides the image.
			t.image.transform.parent = t.bg.transform;
		}
	}
	
	void PlaceNumbers() {
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				// Bombs get no number image.
				if (!this.tiles[row][column].isBomb) {
					this.PlaceNumberOnTileIfHasBombsNearby(row, column);
				}
			}
		}
	}
	
	void PlaceNumberOnTileIfHasBombsNearby(int row, int column) {
		// Clamps the 3 x 3 window to the grid edges; neighbours in other territories count too.
		int columnFirst = Mathf.Max(0, column - 1);
		int columnLast = Mathf.Min(this.columns - 1, column + 1);
		int rowFirst = Mathf.Max(0, row - 1);
		int rowLast = Mathf.Min(this.rows - 1, row + 1);
		
		Tile t = this.tiles[row][column];
		
		t.numBombsNearby = 0;
		for (int r = rowFirst; r <= rowLast; r++) {
			for (int c = columnFirst; c <= columnLast; c++) {
				// skip central element
				if (r == row && c == column)
					continue;
				
				if (this.tiles[r][c].isBomb) {
					t.numBombsNearby++;
				}
			}
		}
		
		// A zero count with zeros not shown leaves image null.
		if (t.numBombsNearby > 0 || this.showEmptyTilesAs0) {
			// place number on tile
			SpriteRenderer numberPrefab = this.prefabsNumbers[ t.numBombsNearby ];
			t.image = Instantiate(numberPrefab.gameObject
				, t.bg.transform.position
				, numberPrefab.transform.localRotation).GetComponent(typeof(SpriteRenderer)) as SpriteRenderer;
			t.image.transform.parent = t.bg.transform;
		}
	}
	
	void HideEmptyTiles() {
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				Tile t = this.tiles[row][column];
				
				// These tiles have no image in this mode, and an inactive background cannot be
				// tapped.
				if (!t.isBomb && t.numBombsNearby == 0) {
					// hide background
					t.bg.gameObject.SetActive (false);
				}
			}
		}
	}
	
	void HideImagesOnTiles() {
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				Tile t = this.tiles[row][column];
				
				if (null != t.image) {
					// hide image
					t.image.gameObject.SetActive (false);
				}
			}
		}
	}
	
	void HideBombsAndNumbersExcept0() {
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				Tile t = this.tiles[row][column];
				
				if (null != t.image) {
					// Zero tiles start unveiled, so they neither score nor block
					// HasPlayerUnveiledAllNumbers.
					if (t.numBombsNearby == 0 && !t.isBomb) {
						// make tile grey and show its image
						t.isUnveiled = true;
						t.bg.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
						t.image.gameObject.SetActive(true);
					} else {
						// make tile colored and hide its image
						t.isUnveiled = false;
						// Restores the owner color, in case the zero branch grayed this tile in an
						// earlier round.
						t.bg.color = PlayersColors.GetColorOfPlayerWithAlpha(t.owner, this.prefabTile.color.a);
						t.image.gameObject.SetActive(false);
					}
				}
			}
		}
	}
	
	protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
		SpriteRenderer frontmostSprite = GFXUtils.GetFrontmostSpriteAtTapPos(this.GetComponent<Camera>(), tapPos);
		
		if (null == frontmostSprite || !frontmostSprite.gameObject.activeSelf) {
			return;
		}
		
		this.OnSpriteTapped(frontmostSprite);
	}
	
	void OnSpriteTapped(SpriteRenderer s) {
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				Tile t = this.tiles[row][column];
				
				// A tap on either the background or the image selects the tile; inactive sprites
				// were already rejected.
				if (t.bg == s || t.image == s) {
					this.OnTileTapped( t );
					return;
				}
			}
		}
	}
	
	void OnTileTapped(Tile tile) {
		// Taps on tiles already unveiled are ignored, so each tile is handled once.
		if (!tile.isUnveiled) {
			tile.isUnveiled = true;
			
			if (tile.isBomb) {
				this.UnveilBombOn( tile );
			} else {
				this.UnveilNumberOn( tile );
			}
		}
	}
	
	void UnveilNumberOn(Tile tile) {
		// Tiles reaching here always have a number image: empty tiles are either pre-unveiled or
		// have an inactive background.
		tile.image.gameObject.SetActive(true);
		
		// The point goes to the territory owner.
		this.Earn1Point( tile.owner );
		
		// Check if all numbers are unveiled by the player who owns this territory
		if (this.HasPlayerUnveiledAllNumbers( tile.owner )) {
			this.UnveilAllBombsAsDisarmedForPlayer( tile.owner );
			
			// Give multi-disarm bonus
			this.EarnPoints(10, tile.owner);
			
			this.EndRound();
		}
	}
	
	bool HasPlayerUnveiledAllNumbers(int player) {
		foreach (Tile t in this.tilesOfPlayers[player]) {
			// Bombs and zero tiles are excluded from the check.
			if (!t.isBomb && t.numBombsNearby > 0 && !t.isUnveiled) {
				return false;
			}
		}
		return true;
	}
	
	void UnveilAllBombsAsDisarmedForPlayer(int player) {
		foreach (Tile t in this.tilesOfPlayers[player]) {
			if (t.isBomb) {
				t.isUnveiled = true;
				t.image.gameObject.SetActive(true);
				t.image.color = this.bombDisarmedColor;
			}
		}
	}
	
	void UnveilBombOn(Tile tile) {
		// Reveals the owner's whole territory, marking its bombs unveiled for AreAllBombsUnveiled.
		this.UnveilAllTilesInTerritoryOfPlayer( tile.owner );
		
		if (this.numPlayers == 1) {
			// End game
			this.EndRound();
		} else {
			// Give explosion penalty
			this.EarnPoints(-10, tile.owner);
			
			// In multiplayer the round ends once every bomb on the grid has been revealed.
			if (this.AreAllBombsUnveiled()) {
				this.EndRound();
			}
		}
	}
	
	void UnveilAllTilesInTerritoryOfPlayer(int player) {
		foreach (Tile t in this.tilesOfPlayers[player]) {
			t.isUnveiled = true;
			
			if (null != t.image) {
				t.image.gameObject.SetActive(true);
			}
		}
	}
	
	bool AreAllBombsUnveiled() {
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				Tile t = this.tiles[row][column];
				
				if (t.isBomb && !t.isUnveiled) {
					// found unveiled bomb
					return false;
				}
			}
		}
		// haven't found any unveiled bomb
		return true;
	}
	
	protected override void OnRoundStarted() {
		if (this.numPlayers == 1) {
			// In single player the numbers bordering empty tiles are revealed at start without
			// scoring.
			this.UnveilAllNumbersNearEmptyTiles();
		}
	}
	
	void UnveilAllNumbersNearEmptyTiles() {
		for (int row = 0; row < this.rows; row++) {
			for (int column = 0; column < this.columns; column++) {
				Tile t = this.tiles[row][column];
				
				if (t.numBombsNearby == 0 && !t.isBomb) {
					this.UnveilAllNumbersAroundTile(t);
				}
			}
		}
	}
	
	void UnveilAllNumbersAroundTile(Tile tile) {
		int columnFirst = Mathf.Max(0, tile.column - 1);
		int columnLast = Mathf.Min(this.columns - 1, tile.column + 1);
		int rowFirst = Mathf.Max(0, tile.row - 1);
		int rowLast = Mathf.Min(this.rows - 1, tile.row + 1);
		
		for (int row = rowFirst; row <= rowLast; row++) {
			for (int column = columnFirst; column <= columnLast; column++) {
				// Skip central element
				if (row == tile.row && column == tile.column)
					continue;
				
				Tile t = this.tiles[row][column];
				// Tiles with a nonzero count always carry a number image.
				if (!t.isBomb && t.numBombsNearby != 0) {
					t.isUnveiled = true;
					t.image.gameObject.SetActive(true);
				}
			}
		}
	}
	
	protected override void OnRoundEnded() {
		this.IncreaseBombDensityBeforeNextRound();
	}
	
	void IncreaseBombDensityBeforeNextRound() {
		// Example: 0.15 → 0.20 → … capped at 0.35.
		this.bombDensity = Mathf.Min(this.bombDensity + this.increaseBombDensityPerRound, this.maxBombDensity);
	}
}
