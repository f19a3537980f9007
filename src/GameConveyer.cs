/*
 * Runs a same-screen shape-tapping round on a scrolling grid. The rows × columns tile colliders
 * stay fixed under bandRoot, while the camera-carrying object rises. Each time it has risen a full
 * tile, it is pulled back by that tile, the shapes shift down one row and the top row is refilled.
 * Each player is given one shape type, shown in an example panel. Tapping a shape scores for the
 * player owning that type. With one player, tapping any tile without player 0's shape, or letting
 * such a shape sink below the deadline marker, ends the round.
 */
using UnityEngine;

public class GameConveyer : GameSameScreenMultiplayerScored {
	/// <summary>
	/// A grid cell. The collider never moves, while owner, shape instance and source prefab travel
	/// together between cells; prefabShape identifies the shape type for scoring.
	/// </summary>
	private class Tile {
		public int owner;
		public const int NO_OWNER = -1;

		public SpriteRenderer prefabShape;
		public SpriteRenderer shape;
		public Collider2D collider;
	}

	public Collider2D prefabTile;

	public SpriteRenderer examplePanel;
	public SpriteRenderer band;
	public SpriteRenderer singleplayerDeadline;
	public GameObject bandRoot;

	/// <summary>
	/// At most 9 entries are used per round. OnAwake only logs an error when fewer than MAX_PLAYERS
	/// are given.
	/// </summary>
	public SpriteRenderer[] shapesPrefabsPool = new SpriteRenderer[9];
	/// <summary>
	/// This round's random subset of the pool; every band shape is drawn from it.
	/// </summary>
	SpriteRenderer[] shapesPrefabs;
	/// <summary>
	/// MAX_PLAYERS shapes drawn from shapesPrefabs. Only the first numPlayers entries belong to a
	/// player, so the rest score for nobody.
	/// </summary>
	SpriteRenderer[] shapesPrefabsOfPlayers;
	public SpriteRenderer prefabExampleSlot; // used for every player
	SpriteRenderer[] examplePanelSlots; // actually placed, 1 per player
	SpriteRenderer[] exampleShapesOfPlayers; // 1 per player

	public AudioClip audioShapeNoScore;

	public float bandWidth = 2.0f;
	public int columns = 6;
	public int rows = 14;
	/// <summary>
	/// Set in CreateBand to bandWidth / columns, which is 2.0 / 6 ≈ 0.333 with the defaults.
	/// </summary>
	float tileSize = 1.0f;

	public float initialBandSpeed = 1.0f;
	public float accelerateBandPerSecBy = 0.01f;

	/// <summary>
	/// Upward speed of this object. Update raises it continuously, and StopBand sets it to 0.
	/// </summary>
	float curBandSpeed = 1.0f;

	Tile[][] tiles;
	// index: [row][col]
	// i.e.: [y][x]


	public float exampleShapeScale = 0.5f;

	#region Behaviour

	/// <summary>
	/// CreateBand must run before CreateExamplePanel, which sizes and places the slots from
	/// tileSize.
	/// </summary>
	protected override void OnAwake()
	{
		if(shapesPrefabsPool.Length < MAX_PLAYERS){
			Debug.LogError("shapesPrefabsPool must have at least "+MAX_PLAYERS+" elements!");
		}

		base.OnAwake();

		CreateBand();
		CreateExamplePanel();

		singleplayerDeadline.gameObject.SetActive( 1==numPlayers );
	}

	void CreateBand()
	{
		tiles = new Tile[rows][];

		bandRoot.transform.position = Vector3.zero;

		tileSize = bandWidth / columns;
		// Centres the grid on bandRoot. With 6 columns and 14 rows of 0.333, x runs from -0.833 to
		// 0.833 and y from 2.167 at row 0 down to -2.167 at row 13, so row index grows downward.
		float leftestTileX = - (columns-1)*0.5f * tileSize;
		float topestTileY = (rows-1)*0.5f * tileSize;

		for(int row=0;row<rows;row++){
			tiles[row] = new Tile[columns];

			for(int col=0;col<columns;col++){
				float tileX = leftestTileX + (col)*tileSize;
				float tileY = topestTileY - row*tileSize;

				Collider2D tile = Instantiate( prefabTile.gameObject, new Vector3( tileX, tileY, 0.0f), Quaternion.identity).GetComponent(typeof(Collider2D)) as Collider2D;
				tile.gameObject.transform.parent = bandRoot.transform;

				Tile tileData = new Tile();
				tileData.collider = tile;

				tiles[row][col] = tileData;
			}
		}
	}

	void CreateExamplePanel()
	{
		examplePanelSlots = new SpriteRenderer[ numPlayers ];
		exampleShapesOfPlayers = new SpriteRenderer[ numPlayers ];

		// Slots are centred and spaced one scaled tile apart. With 4 players and the defaults, the
		// spacing is 0.333 × 0.5 ≈ 0.167 and the first slot sits at -1.5 × 0.167 = -0.25. Y is
		// half a scaled tile above the panel's bottom edge.
		float leftestExampleSlotX = -(numPlayers-1)*0.5f *tileSize*exampleShapeScale;
		float exampleSlotY = examplePanel.bounds.min.y + 0.5f*tileSize*exampleShapeScale;

		for(int p=0;p<numPlayers;p++){
			SpriteRenderer exampleSlot = Instantiate( prefabExampleSlot.gameObject,
				new Vector2( leftestExampleSlotX + tileSize*p*exampleShapeScale, exampleSlotY),
				prefabExampleSlot.transform.localRotation).GetComponent<SpriteRenderer>();

			exampleSlot.transform.localScale = prefabExampleSlot.transform.localScale * exampleShapeScale;
			exampleSlot.color = PlayersColors.GetColorOfPlayer(p);

			exampleSlot.transform.parent = examplePanel.transform;

			examplePanelSlots[p] = exampleSlot;
		}
	}
	#endregion

	#region GUI Theme
	protected override void ApplyCurrentGUITheme()
	{
		base.ApplyCurrentGUITheme();

		examplePanel.color = GUITheme.CurrentTheme.cameraBackgroundColor;

		band.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

		singleplayerDeadline.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

		// Only the prefab is recoloured; tiles already instantiated keep their own colour.
		prefabTile.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.cameraBackgroundColor;

		// example panel sets itself in CreateExamplePanel (if we don't, colors
		// may not never refresh b/c the function is not repeatable)
	}
	#endregion

	#region Round Flow

	/// <summary>
	/// The shape subset must be chosen before player shapes are drawn from it, and both before the
	/// band is filled.
	/// </summary>
	protected override void OnNewRoundScheduled()
	{
		ClearBand();

		PickUsedShapesPrefabsFromPool();

		PickShapesForPlayers();

		// generate first few rows of contents
		PopulateTopHalfOfBand();
	}

	void ClearBand()
	{
		for(int row=0;row<rows;row++){
			for(int col=0;col<columns;col++){
				ClearTile( tiles[row][col] );
			}
		}
	}

	void ClearTile(Tile tile)
	{
		// Only a tile holding a shape instance loses it; the owner is reset to NO_OWNER either
		// way.
		if( null != tile.shape){
			Destroy( tile.shape.gameObject );
			tile.shape = null;
			tile.prefabShape = null;
		}

		tile.owner = Tile.NO_OWNER;
	}

	void PickUsedShapesPrefabsFromPool()
	{
		// A pool smaller than 9 is used in full.
		int usedShapesPrefabsSize = Mathf.Min( 9, shapesPrefabsPool.Length );
		shapesPrefabs = RandomnessUtils.CreateRandomShallowSubsetOfSet<SpriteRenderer>(shapesPrefabsPool, usedShapesPrefabsSize);
	}

	void PickShapesForPlayers()
	{
		// Drawing from this round's subset means every player's shape can appear on the band.
		shapesPrefabsOfPlayers = RandomnessUtils.CreateRandomShallowSubsetOfSet<SpriteRenderer>( shapesPrefabs, MAX_PLAYERS );

		for(int p=0;p<numPlayers; p++){
			// remove previous shape if exists
			if( null != exampleShapesOfPlayers[p]){
				Destroy( exampleShapesOfPlayers[p].gameObject );
				exampleShapesOfPlayers[p] = null;
			}

			// instaniate example shape...
			SpriteRenderer exampleShapeOfPlayer = Instantiate( shapesPrefabsOfPlayers[p].gameObject,
				examplePanelSlots[p].transform.position,
				shapesPrefabsOfPlayers[p].transform.localRotation).GetComponent<SpriteRenderer>();

			exampleShapeOfPlayer.transform.localScale = shapesPrefabsOfPlayers[p].transform.localScale * exampleShapeScale;

			exampleShapeOfPlayer.color = GUITheme.CurrentTheme.cameraBackgroundColor;
			// Drawn one sorting step above the player-coloured slot, so it shows on top of it.
			exampleShapeOfPlayer.sortingOrder = prefabExampleSlot.sortingOrder+1;

			exampleShapeOfPlayer.transform.parent = examplePanelSlots[p].transform;

			exampleShapesOfPlayers[p] = exampleShapeOfPlayer;
		}
	}

	void PopulateTopHalfOfBand()
	{
		// Fills rows rows/2 down to 0 inclusive. With 14 rows that is rows 7 to 0, eight rows,
		// leaving the lower six empty.
		for(int row=rows/2; row >= 0; row--){
			for(int col=0; col<columns; col++){
				Tile tile = tiles[row][col];

				PopulateTile( tile );
			}
		}
	}

	protected override void OnRoundStarted ()
	{
		SetBandInMotion();
	}

	void SetBandInMotion()
	{
		curBandSpeed = initialBandSpeed;
	}

	protected override void OnRoundEnded()
	{
		StopBand();
	}

	void StopBand()
	{
		curBandSpeed = 0.0f;
	}

	protected override void HandleOnTouchDownEvent (Vector3 tapPos)
	{
		// Every collider under the tap is checked, and each one is matched against all tiles by a
		// full scan.
		Collider2D[] cols = Physics2D.OverlapPointAll( GetComponent<Camera>().ScreenToWorldPoint(tapPos) );
		foreach(Collider2D col in cols){
			OnColliderTapped(col);
		}
	}
	

	void OnColliderTapped(Collider2D collider)
	{
		for(int row=0;row<rows;row++){
			for(int col=0;col<columns;col++){
				Tile tile = tiles[row][col];
				if(tile.collider == collider){
					OnTileTapped( tile );
				}
			}
		}
	}

	void OnTileTapped(Tile tile)
	{
		// In single-player, tapping a tile whose shape type is not player 0's ends the round. An
		// empty tile, whose prefabShape is null, counts too.
		if( numPlayers == 1 && tile.prefabShape != shapesPrefabsOfPlayers[0]){
			AudioUtils.PlaySound( GetComponent<AudioSource>(), Assets.Instance.audioPlayerFail );
			EndRound();
			return;
		}

		if(null != tile.shape){
			// Points go to the owner of the shape type, not to whoever tapped: 3 when the tile's
			// colour owner is that same player, 1 otherwise. Ownerless types only play a sound,
			// and the shape is removed in every case.
			int shapeOwner = GetShapePrefabOwner( tile.prefabShape );

			if( Tile.NO_OWNER != shapeOwner ){
				if( tile.owner == shapeOwner ) EarnPoints(+3, shapeOwner);
				else Earn1Point( shapeOwner );
			} else {
				AudioUtils.PlaySound( GetComponent<AudioSource>(), audioShapeNoScore );
			}

			ClearTile( tile );
		}
	}

	/// <summary>
	/// Checks only the first numPlayers entries, so the remaining draws count as ownerless.
	/// </summary>
	int GetShapePrefabOwner(SpriteRenderer shapePrefab)
	{
		for(int p=0;p<numPlayers;p++){
			if(shapesPrefabsOfPlayers[p] == shapePrefab){
				return p;
			}
		}

		return Tile.NO_OWNER;
	}

	protected override void Update()
	{
		base.Update();

		if(IsGameInteractable() ){
			// Speed grows continuously. With an initial speed of 1.0 and 0.01 per second, it
			// reaches about 1.1 after ten seconds.
			curBandSpeed += Time.deltaTime * accelerateBandPerSecBy;
			UpdateBandMovement();
		}
	}

	void UpdateBandMovement()
	{
		transform.Translate(0.0f, curBandSpeed*Time.deltaTime, 0.0f);

		// The deadline is checked after the move and before any row shift in this frame.
		if(numPlayers==1) CheckIfAnyPlayer0ShapesPassedTheDeadline();


		// A loop rather than a single check, so a frame that moves more than one tile shifts the
		// contents several times. With tiles of 0.333, a y of 0.4 drops to about 0.067 after one
		// shift.
		while(transform.position.y > tileSize){
			// band has shifted down so much that it is like the contents of tiles have shifted down with the band
			// to make it simpler to implement, pretend like the contents are not sliding down but instead the whole band is being loopbackled to be just so
			transform.Translate( new Vector3(0.0f, -tileSize, 0.0f));

			// AND THEN, bad is returned to the position it should be - but to do this, the band is populated with new contents (which is what would happen if the contens would actually be sliding down)
			ShiftContentsOfTilesDownBy1Row();
			RepopulateTopRow(); // tiles of row 0 are now "old" tiles of row 14
		}
	}

	void ShiftContentsOfTilesDownBy1Row()
	{
		// this is the row we are going to delete contents of before they are shifted there from the above row
		ClearBottomRow();

		// shift contents of tiles onwards
		for(int row=rows-1; row >= 1; row--){
			// Rows are copied bottom-up so each row is read before it is overwritten. Afterwards
			// row 0 still references the same shapes as row 1. It must therefore be refilled
			// without being cleared; clearing it would destroy row 1's shapes.
			for(int col=0; col<columns; col++){
				MoveContentsFromTileToTile( tiles[row-1][col], tiles[row][col] );
			}
		}
	}

	void ClearBottomRow()
	{
		for(int col=0; col<columns; col++){
			Tile bottomRowTile = tiles[rows-1][col];
			ClearTile( bottomRowTile );
		}
	}

	void MoveContentsFromTileToTile(Tile src, Tile dst)
	{
		// Copies references, not objects, and leaves src unchanged. The shape is reparented and
		// snapped to the new cell's centre.
		dst.owner = src.owner;
		dst.prefabShape = src.prefabShape;
		dst.shape = src.shape;

		if(null != dst.shape){
			dst.shape.transform.parent = dst.collider.transform;
			dst.shape.transform.position = dst.collider.transform.position;
		}
	}

	void RepopulateTopRow()
	{
		for(int col=0;col<columns;col++){
			Tile topRowTile = tiles[0][col];
			PopulateTile( topRowTile );
		}
	}

	void PopulateTile(Tile tile)
	{
		// Owner is drawn from all MAX_PLAYERS and sets the colour and the 3-point match,
		// independently of the shape type. The tile's old references are overwritten without
		// destroying anything, so callers must pass empty tiles, or row 0 tiles whose old shapes
		// now belong to row 1.
		tile.owner = GetRandomOwnerForATile();
		tile.prefabShape = shapesPrefabs[ Random.Range(0, shapesPrefabs.Length) ];
		tile.shape = Instantiate( tile.prefabShape.gameObject, tile.collider.transform.position, tile.prefabShape.transform.localRotation).GetComponent<SpriteRenderer>();
		tile.shape.transform.parent = tile.collider.transform;
		tile.shape.color = PlayersColors.GetColorOfPlayer( tile.owner );
	}

	int GetRandomOwnerForATile()
	{
		return Random.Range(0, MAX_PLAYERS);
	}

	void CheckIfAnyPlayer0ShapesPassedTheDeadline()
	{
		// Scans from the bottom row up and stops at the first tile below the deadline that holds
		// player 0's shape type, so the round ends only once.
		for(int row=rows-1; row >= 0; row--){
			for(int col=0; col<columns; col++){
				Tile tile = tiles[row][col];

				if(tile.collider.transform.position.y < singleplayerDeadline.transform.position.y
					&& tile.prefabShape == shapesPrefabsOfPlayers[0] )
				{
					AudioUtils.PlaySound( GetComponent<AudioSource>(), Assets.Instance.audioPlayerFail );
					EndRound();
					return;
				}
			}
		}
	}
	#endregion
}
