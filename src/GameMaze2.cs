/*
 * Runs a same-screen multiplayer maze game in which each player's cat walks through a grid maze
 * toward tapped tiles and eats fish for points. OnAwake builds the tile grid, the shared wall
 * sprites and one hidden fish per tile once. Each new round carves a fresh maze with Kruskal's
 * method and opens a few extra walls. It then places cats and fish, precomputes shortest paths
 * between all tiles and gives every tile to the cat nearest by path. During play, Update moves
 * cats one tile at a time using the cached first-step tables, spoils and respawns fish, and
 * recomputes territories whenever a cat reaches a tile, while a tap steers the cat that owns the
 * tapped tile.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameMaze2 : GameSameScreenMultiplayerScored {
    /// <summary>
    /// Grid cell that also holds its own cached pathfinding tables, indexed [row][column] of the
    /// destination tile and refilled each round by CalculateAllShortestPathsInMaze.
    /// </summary>
    private class Tile {
        public int row;
        public int column;
        /// <summary>
        /// Indexed by Direction; the RIGHT and DOWN entries are the same Wall objects as the right
        /// neighbor's LEFT and the lower neighbor's UP, so opening one side opens it for both
        /// tiles.
        /// </summary>
        public Wall[] walls = new Wall[(int)Direction.NUM_OF];
        public SpriteRenderer floor;
        /// <summary>
        /// Null in directions that leave the grid, so border tiles have one or two null entries.
        /// </summary>
        public Tile[] neighborTile = new Tile[(int)Direction.NUM_OF];
        /// <summary>
        /// Number of sides whose wall sprite is inactive, counted after the maze is generated.
        /// </summary>
        public int numConnectedTiles;
        public Fish fish;
        /// <summary>
        /// Entry [r][c] is the tile to step onto next from this tile toward tile (r,c); when (r,c)
        /// is this tile, it is the tile itself, meaning stay.
        /// </summary>
        public Tile[][] firstTileInShortestPathToTile;
        /// <summary>
        /// Steps needed to reach tile (r,c) through open walls; -1 means the search has not reached
        /// it.
        /// </summary>
        public int[][] pathLengthToTile;
        /// <summary>
        /// Index of the cat whose territory this is, or -1 when no cat is active.
        /// </summary>
        public int owner;
    }
    /// <summary>
    /// Border between two tiles: tile1 is the tile left of or above it, tile2 the tile right of or
    /// below it, and on the outer border one of them stays null. A wall counts as open when its
    /// sprite's GameObject is inactive.
    /// </summary>
    private class Wall {
        public Tile tile1;
        public Tile tile2;
        public SpriteRenderer spr;
    }
    /// <summary>
    /// A cat is idle when nextTile equals curTile; otherwise it is walking from curTile toward
    /// nextTile.
    /// </summary>
    private class Cat {
        public int owner;
        public Tile curTile;
        public Tile nextTile;
        /// <summary>
        /// Tile the player tapped; null when the cat has no goal or its goal has left its
        /// territory.
        /// </summary>
        public Tile destinationTile;
        public SpriteRenderer spr;
        public Collider2D collider;
        /// <summary>
        /// Kept in 0..1 and used as the sprite alpha; reaching exactly 0 kills the cat.
        /// </summary>
        public float satiation;
    }
    private class Fish {
        public SpriteRenderer spr;
        public int owner;
        /// <summary>
        /// Seconds left before the fish disappears; PlaceFishAtTile resets it to fishSpoilTimeSec.
        /// </summary>
        public float remainingTimeToSpoil = 1;
    }

    /// <summary>
    /// Values double as indices into the walls and neighborTile arrays, and NUM_OF is their length.
    /// </summary>
    private enum Direction {
        RIGHT = 0,
        UP = 1,
        LEFT = 2,
        DOWN = 3,
        NUM_OF = 4
    }

    /// <summary>
    /// Jagged grid indexed [row][column], with row 0 at the top of the screen.
    /// </summary>
    private Tile[][] tiles;
    public SpriteRenderer prefabFloor;
    public SpriteRenderer prefabHorizontalWall;
    public SpriteRenderer prefabVerticalWall;
    private Cat[] cats;
    public SpriteRenderer prefabCat;
    public SpriteRenderer prefabFish;
    /// <summary>
    /// Time.time of the last regular fish attempt, restarted when a round starts.
    /// </summary>
    private float timestampLastFishPlaced;

    public int rows = 11;
    public int columns = 11;
    public float distanceBtwTiles = 0.2f;
    [CanBeZero] [CanBeNegative] public float fieldYCenter = 0.1f;
    /// <summary>
    /// Fraction of internal walls opened after the maze is carved, which adds loops so some tiles
    /// get more than one route.
    /// </summary>
    [Range(0,0.2f)] public float mazeSparsity = 0.04f;
    public float catSpeed = 1;
    public float fishSpoilTimeSec = 10;
    public float placeFishEverySec = 1;
    public float initialSatiationDecreasePerSec = 0.05f;
    public float accelerateSatiationDecreasePerSec = 0.005f;
    public float finalSatiationDecreasePerSec = 0.2f;
    public AudioClip audioFishAppears;
    public AudioClip audioFishSpoilt;
    public float territoryOpacity = 0.3f;

    /// <summary>
    /// Single-player starvation rate; starts at initialSatiationDecreasePerSec each round and grows
    /// toward finalSatiationDecreasePerSec.
    /// </summary>
    float curSatiationDecreasePerSec;
    /// <summary>
    /// World-space rectangle covering all tiles, used to map a tap to a tile.
    /// </summary>
    Rect fieldExtends;

    protected override void OnAwake() {
        base.OnAwake();

        // Builds the objects that persist across rounds; which walls are open and where cats stand
        // are set later in OnNewRoundScheduled.
        CreateField();
        CreateCats();
    }

    private void CreateField() {
        // Walls and fish read each tile's floor position, so tiles must exist before them.
        CalculateFieldExtends();
        CreateTiles();
        CreateWalls();
        CreateFish();
    }

    /// <summary>
    /// The rectangle reaches half a tile beyond the outer tile centers. With 11 columns, 11 rows,
    /// spacing 0.2 and fieldYCenter 0.1, the top-left center is (-1.0, 1.1), so xMin is -1.1, yMax
    /// is 1.2 and the rect spans 2.2 by 2.2 down to y = -1.0.
    /// </summary>
    private void CalculateFieldExtends() {
        Vector2 posOfTopLeftTile = GetPosOfTopLeftTile();
        float xMin = posOfTopLeftTile.x - distanceBtwTiles*0.5f;
        float yMax = posOfTopLeftTile.y + distanceBtwTiles*0.5f;
        float width = distanceBtwTiles * columns;
        float height = distanceBtwTiles * rows;
        fieldExtends = new Rect(xMin, yMax-height, width, height);
    }

    private void CreateTiles() {
        tiles = new Tile[rows][];
        Vector2 posOfTopLeftTile = GetPosOfTopLeftTile();
        for (int row = 0; row < rows; row++) {
            tiles[row] = new Tile[columns];
            for (int column = 0; column < columns; column++) {
                float x = posOfTopLeftTile.x + distanceBtwTiles * column;
                float y = posOfTopLeftTile.y - distanceBtwTiles * row;
                Tile tile = new Tile();
                tile.row = row;
                tile.column = column;
                // Each floor sprite later becomes the parent of that tile's wall and fish sprites.
                tile.floor = Instantiate(prefabFloor.gameObject, new Vector3(x, y), Quaternion.identity).GetComponent<SpriteRenderer>();
                tile.floor.color = GUITheme.CurrentTheme.cameraBackgroundColor;
                tiles[row][column] = tile;
            }
        }
        // Neighbor links need the whole grid filled, so binding runs after both loops.
        BindNeighborTiles();
    }

    /// <summary>
    /// Centers the grid horizontally on x = 0 and vertically on fieldYCenter; rows grow downward
    /// from here.
    /// </summary>
    private Vector2 GetPosOfTopLeftTile() {
        float x = -distanceBtwTiles * (columns-1) * 0.5f;
        float y = fieldYCenter + distanceBtwTiles * (rows-1) * 0.5f;
        return new Vector2(x, y);
    }

    private void BindNeighborTiles() {
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile tile = tiles[row][column];
                if (row > 0) {
                    tile.neighborTile[(int)Direction.UP] = tiles[row - 1][column];
                }
                if (row < rows-1) {
                    tile.neighborTile[(int)Direction.DOWN] = tiles[row + 1][column];
                }
                if (column > 0) {
                    tile.neighborTile[(int)Direction.LEFT] = tiles[row][column - 1];
                }
                if (column < columns-1) {
                    tile.neighborTile[(int)Direction.RIGHT] = tiles[row][column+1];
                }
            }
        }
    }

    /// <summary>
    /// Creating every tile's left and top walls first lets the second pass reuse them as its
    /// neighbors' right and bottom walls, so each internal border has exactly one Wall object.
    /// </summary>
    private void CreateWalls() {
        CreateTopAndLeftWalls();
        BindOrCreateRightAndBottomWalls();
    }

    /// <summary>
    /// For tiles in row 0 or column 0 these are outer border walls, whose tile1 is never set.
    /// </summary>
    private void CreateTopAndLeftWalls() {
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile tile = tiles[row][column];
                Wall leftWall = new Wall();
                leftWall.spr = Instantiate(prefabVerticalWall.gameObject, tile.floor.transform.position + new Vector3(-distanceBtwTiles*0.5f, 0   ), prefabVerticalWall.transform.rotation).GetComponent<SpriteRenderer>();
                leftWall.spr.transform.parent = tile.floor.transform;
                leftWall.spr.color = GUITheme.CurrentTheme.fontColor;
                tile.walls[(int)Direction.LEFT] = leftWall;
                leftWall.tile2 = tile;
                Wall topWall = new Wall();
                topWall.spr = Instantiate(prefabHorizontalWall.gameObject, tile.floor.transform.position + new Vector3(0, distanceBtwTiles * 0.5f), prefabHorizontalWall.transform.rotation).GetComponent<SpriteRenderer>();
                topWall.spr.transform.parent = tile.floor.transform;
                topWall.spr.color = GUITheme.CurrentTheme.fontColor;
                tile.walls[(int)Direction.UP] = topWall;
                topWall.tile2 = tile;
            }
        }
    }

    /// <summary>
    /// Inner tiles borrow the wall already made by the tile below or to the right; only the last
    /// row gets new bottom walls and only the last column new right walls. Setting tile1 here
    /// completes each shared wall, so internal walls end with both tiles set and border walls with
    /// one.
    /// </summary>
    private void BindOrCreateRightAndBottomWalls() {
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile tile = tiles[row][column];
                if (row < rows - 1) {
                    tile.walls[(int)Direction.DOWN] = tiles[row + 1][column].walls[(int)Direction.UP];
                } else {
                    Wall bottomWall = new Wall();
                    bottomWall.spr = Instantiate(prefabHorizontalWall.gameObject, tile.floor.transform.position + new Vector3(0, -distanceBtwTiles * 0.5f), prefabHorizontalWall.transform.rotation).GetComponent<SpriteRenderer>();
                    bottomWall.spr.transform.parent = tile.floor.transform;
                    bottomWall.spr.color = GUITheme.CurrentTheme.fontColor;
                    tile.walls[(int)Direction.DOWN] = bottomWall;
                }
                tile.walls[(int)Direction.DOWN].tile1 = tile;
                if (column < columns - 1) {
                    tile.walls[(int)Direction.RIGHT] = tiles[row][column + 1].walls[(int)Direction.LEFT];
                } else {
                    Wall rightWall = new Wall();
                    rightWall.spr = Instantiate(prefabVerticalWall.gameObject, tile.floor.transform.position + new Vector3(distanceBtwTiles * 0.5f, 0), prefabVerticalWall.transform.rotation).GetComponent<SpriteRenderer>();
                    rightWall.spr.transform.parent = tile.floor.transform;
                    rightWall.spr.color = GUITheme.CurrentTheme.fontColor;
                    tile.walls[(int)Direction.RIGHT] = rightWall;
                }
                tile.walls[(int)Direction.RIGHT].tile1 = tile;
            }
        }
    }

    /// <summary>
    /// Each tile owns one reusable fish object, hidden until placed; spawning a fish only activates
    /// and recolors it.
    /// </summary>
    private void CreateFish() {
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile tile = tiles[row][column];
                Fish fish = new Fish();
                fish.spr = Instantiate(prefabFish.gameObject, tile.floor.transform.position, Quaternion.identity).GetComponent<SpriteRenderer>();
                fish.spr.transform.parent = tile.floor.transform;
                tile.fish = fish;
                fish.spr.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Steps run in dependency order: paths need the new walls, fish placement checks the reset
    /// cats' tiles, and territories need both cat positions and path lengths.
    /// </summary>
    protected override void OnNewRoundScheduled() {
        GenerateMaze();
        ResetCats();
        PlaceCatsAtStartPositions();
        PlaceAFewFishAtStart();
        CalculateAllShortestPathsInMaze();
        UpdateTerritories();
        ResetSatiationParams();
    }

    private void GenerateMaze() {
        GenerateMazeWithKruskalAlgorithm();
        DeactivateSomeInternalWallsRandomly();
        CalculateNumConnectedTilesForTiles();
    }

    /// <summary>
    /// Randomized Kruskal: all internal walls are switched back on first because the previous round
    /// left some open. Each tile starts in its own disjoint set, and a random wall is opened only
    /// when its two tiles lie in different sets, which then merge. An 11 by 11 grid has 220
    /// internal walls, and 120 of them (tiles minus one) get opened, leaving exactly one route
    /// between any two tiles.
    /// </summary>
    private void GenerateMazeWithKruskalAlgorithm() {
        List<Wall> internalWalls = GetListOfInternalWalls();
        foreach (var internalWall in internalWalls) {
            internalWall.spr.gameObject.SetActive(true);
        }
        Dictionary<Tile, DisjointSet.Node> tileToNode = new Dictionary<Tile, DisjointSet.Node>();
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile tile = tiles[row][column];
                tileToNode[tile] = new DisjointSet.Node();
            }
        }
        // The loop ends only because each call takes the chosen wall out of the list.
        while (internalWalls.Count > 0) {
            Wall wall = RandomnessUtils.GetAndRemoveRandomElementFromList(ref internalWalls);
            DisjointSet.Node nodeOfTile1 = tileToNode[wall.tile1].GetRootOfSetRecursively();
            DisjointSet.Node nodeOfTile2 = tileToNode[wall.tile2].GetRootOfSetRecursively();
            if (nodeOfTile1 != nodeOfTile2) {
                nodeOfTile1.JoinSetsWith(nodeOfTile2);
                wall.spr.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Collects each internal wall once, through the tile below it (UP) or to its right (LEFT);
    /// border walls are left out, so they are never opened.
    /// </summary>
    private List<Wall> GetListOfInternalWalls() {
        List<Wall> internalWalls = new List<Wall>();
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile tile = tiles[row][column];
                if (row > 0) {
                    internalWalls.Add(tile.walls[(int)Direction.UP]);
                }
                if (column > 0) {
                    internalWalls.Add(tile.walls[(int)Direction.LEFT]);
                }
            }
        }
        return internalWalls;
    }

    /// <summary>
    /// Opens a mazeSparsity share of the internal walls, picking only walls that are still closed.
    /// With 220 internal walls and 0.04 the target is RoundToInt(8.8) = 9; walls already opened by
    /// the carving step are drawn and discarded without counting.
    /// </summary>
    private void DeactivateSomeInternalWallsRandomly() {
        List<Wall> internalWalls = GetListOfInternalWalls();
        int internalWallsToDeactivateCount = Mathf.RoundToInt(mazeSparsity * internalWalls.Count);
        while (internalWallsToDeactivateCount > 0) {
            Wall wallToDeactivate = RandomnessUtils.GetAndRemoveRandomElementFromList(ref internalWalls);
            if (wallToDeactivate.spr.gameObject.activeSelf) {
                wallToDeactivate.spr.gameObject.SetActive(false);
                internalWallsToDeactivateCount--;
            }
        }
    }


    /// <summary>
    /// Counts open sides, so a dead end in the carved maze gets 1 and a straight corridor 2.
    /// </summary>
    private void CalculateNumConnectedTilesForTiles() {
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile tile = tiles[row][column];
                tile.numConnectedTiles = 0;
                for (int i = 0; i < (int)Direction.NUM_OF; i++) {
                    if (tile.walls[i].spr.gameObject.activeSelf == false) {
                        tile.numConnectedTiles++;
                    }
                }
            }
        }
    }


    private void CreateCats() {
        // One cat per player, indexed by player number, so cats[owner].owner equals owner.
        cats = new Cat[numPlayers];
        for (int owner = 0; owner < numPlayers; owner++) {
            Cat cat = new Cat();
            cat.owner = owner;
            cat.spr = Instantiate(prefabCat.gameObject).GetComponent<SpriteRenderer>();
            cat.spr.color = PlayersColors.GetColorOfPlayer(owner);
            cat.collider = cat.spr.GetComponent(typeof(Collider2D)) as Collider2D;
            cats[owner] = cat;
        }
    }

    /// <summary>
    /// A single player starts at the bottom middle. With several players, the first four take the
    /// corners counter-clockwise from bottom-left, and the fifth and sixth take the bottom and top
    /// middles. For 11 columns the middle column is 11 / 2 = 5.
    /// </summary>
    private void PlaceCatsAtStartPositions() {
        if (numPlayers == 1) {
            cats[0].curTile = tiles[rows - 1][columns / 2];
        } else {
            if (numPlayers > 0) {
                cats[0].curTile = tiles[rows - 1][0];
            }
            if (numPlayers > 1) {
                cats[1].curTile = tiles[rows - 1][columns - 1];
            }
            if (numPlayers > 2) {
                cats[2].curTile = tiles[0][columns - 1];
            }
            if (numPlayers > 3) {
                cats[3].curTile = tiles[0][0];
            }
            if (numPlayers > 4) {
                cats[4].curTile = tiles[rows - 1][columns/2];
            }
            if (numPlayers > 5) {
                cats[5].curTile = tiles[0][columns / 2];
            }
            if (numPlayers > 6) {
                Debug.LogError("Unhandled numPlayers: " + numPlayers);
            }
        }
        // Snapping the sprite and setting nextTile to curTile leaves every cat idle on its start
        // tile.
        foreach (Cat cat in cats) {
            cat.spr.transform.position = cat.curTile.floor.transform.position;
            cat.nextTile = cat.curTile;
        }
    }

    /// <summary>
    /// Revives cats killed last round; satiation 1 also restores full sprite opacity, and clearing
    /// the destination keeps the cat idle.
    /// </summary>
    private void ResetCats() {
        foreach (Cat cat in cats) {
            cat.spr.gameObject.SetActive(true);
            SetSatiationOfCat(1, cat);
            cat.destinationTile = null;
        }
    }

    /// <summary>
    /// Aims for two fish per player; the attempt cap ends the loop even if too few free tiles are
    /// hit.
    /// </summary>
    private void PlaceAFewFishAtStart() {
        HideAllFish();
        int numFishLeft = 2*numPlayers;
        int attempts = 10000;
        for (int attempt = 0; attempt < attempts; attempt++) {
            bool placedNewFish = TryNewPlaceFishRandomly();
            if (placedNewFish) {
                numFishLeft--;
                if (numFishLeft <= 0) {
                    break;
                }
            }
        }
    }

    private void HideAllFish() {
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile tile = tiles[row][column];
                tile.fish.spr.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Picks one random tile and rejects it if it already shows a fish, or if an active cat stands
    /// on it or is heading to it; callers retry in a loop.
    /// </summary>
    private bool TryNewPlaceFishRandomly() {
        Tile tile = GetRandomTile();
        if (tile.fish.spr.gameObject.activeSelf) {
            return false;
        }
        if (IsAnyCatAtOrMovingToTile(tile)) {
            return false;
        }
        PlaceFishAtTile(tile);
        return true;
    }

    private Tile GetRandomTile() {
        int row = Random.Range(0, rows);
        int column = Random.Range(0, columns);
        return tiles[row][column];
    }

    private void PlaceFishAtTile(Tile tile) {
        tile.fish.spr.gameObject.SetActive(true);
        tile.fish.remainingTimeToSpoil = fishSpoilTimeSec;
        tile.fish.owner = GetRandomFishOwner();
        tile.fish.spr.color = PlayersColors.GetColorOfPlayer(tile.fish.owner);
    }

    /// <summary>
    /// With several players only their colors are used, so every fish matches some cat.
    /// </summary>
    private int GetRandomFishOwner() {
        if (numPlayers == 1) {
            // special case, it is single player game, so fish can be any of player colors
            return Random.Range(0, MAX_PLAYERS);
        }
        return Random.Range(0, numPlayers);
    }

    /// <summary>
    /// Dead cats are ignored, so fish may appear on the tile where one fell.
    /// </summary>
    private bool IsAnyCatAtOrMovingToTile(Tile tile) {
        foreach (Cat cat in cats) {
            if (cat.spr.gameObject.activeSelf) {
                if (cat.curTile == tile || cat.nextTile == tile) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Starts the fish timer here, so the first regular fish comes placeFishEverySec after play
    /// begins.
    /// </summary>
    protected override void OnRoundStarted() {
        timestampLastFishPlaced = Time.time;
    }

    protected override void OnRoundEnded() {
    }

    protected override void Update() {
        base.Update();
        if (IsGameInteractable()) {
            UpdateCats();
            UpdateFish();
            UpdateSatiationParams();
            PlaceNewFishRegularly();
        }
    }

    private void UpdateCats() {
        foreach (Cat cat in cats) {
            UpdateCat(cat);
        }
    }

    /// <summary>
    /// Dead cats are skipped; satiation drains only in single-player games, so in multiplayer no
    /// cat starves.
    /// </summary>
    private void UpdateCat(Cat cat) {
        if (cat.spr.gameObject.activeSelf) {
            UpdateCatMovement(cat);
            if (numPlayers == 1) {
                UpdateCatSatiation(cat);
            }
        }
    }

    /// <summary>
    /// Moves catSpeed world units per second toward nextTile. When the gap is shorter than this
    /// frame's step, the cat snaps onto the tile and the arrival logic runs. An idle cat has a zero
    /// gap, so it passes through arrival every frame, which is how a newly set destination gets it
    /// moving. Speed 1 at 60 fps gives about 0.0167 per frame, so a 0.2 gap takes about 12 frames.
    /// </summary>
    private void UpdateCatMovement(Cat cat) {
        Vector3 deltaPos = cat.nextTile.floor.transform.position - cat.spr.transform.position;
        float travelDistance = Time.deltaTime * catSpeed;
        if (deltaPos.sqrMagnitude < travelDistance * travelDistance) {
            cat.spr.transform.position = cat.nextTile.floor.transform.position;
            OnCatArrivedAtTile(cat);
        } else {
            cat.spr.transform.Translate(deltaPos.normalized * travelDistance);
        }
    }

    /// <summary>
    /// curTile must be updated before eating and before choosing the next step, since both read it.
    /// </summary>
    private void OnCatArrivedAtTile(Cat cat) {
        cat.curTile = cat.nextTile;
        CheckIfCatEatsFish(cat);
        SetNextTileForCatIfHasDestination(cat);
        UpdateTerritories();
    }

    /// <summary>
    /// The cached table yields the neighbor one step closer; on the destination tile it returns
    /// curTile itself, so the cat stops there while its destination stays set.
    /// </summary>
    private void SetNextTileForCatIfHasDestination(Cat cat) {
        if (cat.destinationTile != null) {
            cat.nextTile = cat.curTile.firstTileInShortestPathToTile[cat.destinationTile.row][cat.destinationTile.column];
        } else {
            cat.nextTile = cat.curTile;
        }
    }

    /// <summary>
    /// Clamps at 0 so SetSatiationOfCat sees exactly 0 and kills the cat; at the initial 0.05 per
    /// second a full cat starves in 20 seconds.
    /// </summary>
    private void UpdateCatSatiation(Cat cat) {
        float newSatiation = Mathf.Max(0, cat.satiation-Time.deltaTime*curSatiationDecreasePerSec);
        SetSatiationOfCat(newSatiation, cat);
    }

    private void UpdateFish() {
        for (int row=0; row<rows; row++) {
            for (int column=0; column<columns; column++) {
                Fish fish = tiles[row][column].fish;
                if (fish.spr.gameObject.activeSelf) {
                    UpdateTimeToSpoilOfFish(fish);
                }
            }
        }
    }

    /// <summary>
    /// Fades the fish linearly: with fishSpoilTimeSec 10 and 5 seconds left, alpha is 0.5. The
    /// clamp to 0 lets the spoil check use an exact comparison.
    /// </summary>
    private void UpdateTimeToSpoilOfFish(Fish fish) {
        fish.remainingTimeToSpoil = Mathf.Max(0, fish.remainingTimeToSpoil - Time.deltaTime);
        if (fish.remainingTimeToSpoil == 0) {
            fish.spr.gameObject.SetActive(false);
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioFishSpoilt);
        } else {
            float alpha = fish.remainingTimeToSpoil / fishSpoilTimeSec;
            Color playerColor = PlayersColors.GetColorOfPlayer(fish.owner);
            fish.spr.color = new Color(playerColor.r, playerColor.g, playerColor.b, alpha);
        }
    }

    /// <summary>
    /// The tap goes to the cat that owns the tapped tile, so each player can only steer within
    /// their own territory.
    /// </summary>
    protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
        Vector3 tapPosWorld = GetComponent<Camera>().ScreenToWorldPoint(tapPos);
        Tile tappedTile = GetTileAtPos(tapPosWorld);
        if (tappedTile != null) {
            Cat cat = cats[tappedTile.owner];
            SetDestinationForCat(tappedTile, cat);
        }
    }

    /// <summary>
    /// The destination must be stored before the direction check, which reads it.
    /// </summary>
    private void SetDestinationForCat(Tile tile, Cat cat) {
        cat.destinationTile = tile;
        InstantlyReverseCatIfMovingInWrongDirection(cat);
    }

    /// <summary>
    /// Compares the tile the cat is heading to with the best first step from the tile it left. A
    /// cat walking from A to B that is sent to A finds that the first step from A toward A is A
    /// itself, not B, so it turns around.
    /// </summary>
    private void InstantlyReverseCatIfMovingInWrongDirection(Cat cat) {
        if (cat.nextTile != cat.curTile.firstTileInShortestPathToTile[cat.destinationTile.row][cat.destinationTile.column]) {
            InstantlyReverseCat(cat);
        }
    }

    /// <summary>
    /// Rows count down from yMax and columns right from xMin, truncated to whole tiles. With the
    /// default extents a tap at (0, 0.1) gives row (1.2 - 0.1) / 0.2 = 5.5, so row 5, and column (0
    /// + 1.1) / 0.2 = 5.5, so column 5, the center tile.
    /// </summary>
    private Tile GetTileAtPos(Vector3 pos) {
        if (fieldExtends.Contains(pos)) {
            int row = (int) ((fieldExtends.yMax - pos.y)/distanceBtwTiles);
            int column = (int) ((pos.x - fieldExtends.xMin)/distanceBtwTiles);
            return tiles[row][column];
        }
        return null;
    }

    /// <summary>
    /// The swap sends the cat back toward the tile it left, starting from its current sprite
    /// position; for an idle cat it changes nothing.
    /// </summary>
    private void InstantlyReverseCat(Cat cat) {
        Tile temp = cat.nextTile;
        cat.nextTile = cat.curTile;
        cat.curTile = temp;
    }

    /// <summary>
    /// A fish of the cat's own color scores 3 and any other color 1 for the cat's owner; either
    /// kind fully refills satiation.
    /// </summary>
    private void CheckIfCatEatsFish(Cat cat) {
        Fish fish = cat.curTile.fish;
        if (fish.spr.gameObject.activeSelf) {
            fish.spr.gameObject.SetActive(false);
            if (fish.owner == cat.owner) {
                EarnPoints(3, fish.owner);
            } else {
                Earn1Point(cat.owner);
            }
            SetSatiationOfCat(1, cat);
        }
    }

    /// <summary>
    /// A value of 0 kills the cat, and any other value becomes the alpha of the player's color, so
    /// a hungrier cat looks fainter.
    /// </summary>
    private void SetSatiationOfCat(float satiation, Cat cat) {
        cat.satiation = satiation;
        if (cat.satiation == 0) {
            KillCat(cat);
        } else {
            Color playerColor = PlayersColors.GetColorOfPlayer(cat.owner);
            cat.spr.color = new Color(playerColor.r, playerColor.g, playerColor.b, cat.satiation);
        }
    }

    /// <summary>
    /// Reads the cached distance table, which is valid only after CalculateAllShortestPathsInMaze
    /// has run for the current maze.
    /// </summary>
    private int GetShortestPathDistanceToFileFrom(Tile curTile, Tile dstTile) {
        return curTile.pathLengthToTile[dstTile.row][dstTile.column];
    }

    private Tile GetNextTileInShortestPathToTileFrom(Tile curTile, Tile dstTile) {
        return curTile.firstTileInShortestPathToTile[dstTile.row][dstTile.column];
    }

    /// <summary>
    /// The round ends only once every cat is inactive.
    /// </summary>
    private void KillCat(Cat cat) {
        cat.spr.gameObject.SetActive(false);
        AudioUtils.PlaySound(GetComponent<AudioSource>(), Assets.Instance.audioPlayerFail);
        if (AreAllCatsDead()) {
            EndRound();
        }
    }
    private bool AreAllCatsDead() {
        foreach (Cat cat in cats) {
            if (cat.spr.gameObject.activeSelf) {
                return false;
            }
        }
        return true;
    }


    /// <summary>
    /// Fills, for every tile, the distance to every tile and the first step toward it, which is
    /// 14,641 entries per table for an 11 by 11 grid. Both tables follow open walls only, so they
    /// must be rebuilt whenever walls change.
    /// </summary>
    private void CalculateAllShortestPathsInMaze() {
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile tile = tiles[row][column];
                InitCashedPathfindingDataForTile(tile);
                CalculateAllShortestPathsLengthsFromTileWithDijkstraAlgo(tile);
                CalculateFirstTilesAlongShortestPathsToTilesFrom(tile);
            }
        }
    }

    /// <summary>
    /// Fresh arrays each round; -1 marks tiles not yet reached, which the search relies on.
    /// </summary>
    private void InitCashedPathfindingDataForTile(Tile tile) {
        tile.firstTileInShortestPathToTile = new Tile[rows][];
        tile.pathLengthToTile = new int[rows][];
        for (int row = 0; row < rows; row++) {
            tile.firstTileInShortestPathToTile[row] = new Tile[columns];
            tile.pathLengthToTile[row] = new int[columns];
            for (int column = 0; column < columns; column++) {
                tile.pathLengthToTile[row][column] = -1;
            }
        }
    }

    /// <summary>
    /// Dijkstra from seedTile over open walls, with every step costing 1, writing distances into
    /// seedTile's own table. A neighbor seen for the first time is enqueued, and a shorter route to
    /// a queued neighbor lowers its priority. The seed's first step to itself is itself.
    /// </summary>
    private void CalculateAllShortestPathsLengthsFromTileWithDijkstraAlgo(Tile seedTile) {
        HeapPriorityQueue<Tile> tilesPriorityQueue = new HeapPriorityQueue<Tile>(rows * columns);
        tilesPriorityQueue.Enqueue(seedTile, 0);
        seedTile.pathLengthToTile[seedTile.row][seedTile.column] = 0;
        seedTile.firstTileInShortestPathToTile[seedTile.row][seedTile.column] = seedTile;
        while (tilesPriorityQueue.Count > 0) {
            Tile curTile = tilesPriorityQueue.Dequeue();
            for (int i = 0; i < (int)Direction.NUM_OF; i++) {
                Tile neighborTile = curTile.neighborTile[i];
                // A side is passable only if a neighbor exists and the wall between them is open.
                if (neighborTile != null && curTile.walls[i].spr.gameObject.activeSelf == false) {
                    int minPathLengthToNeighbor = seedTile.pathLengthToTile[neighborTile.row][neighborTile.column];
                    int pathLengthToCurTile = seedTile.pathLengthToTile[curTile.row][curTile.column];
                    int pathLengthToNeighborViaCurTile = pathLengthToCurTile + 1;
                    if (minPathLengthToNeighbor == -1) {
                        tilesPriorityQueue.Enqueue(neighborTile, pathLengthToNeighborViaCurTile);
                        seedTile.pathLengthToTile[neighborTile.row][neighborTile.column] = pathLengthToNeighborViaCurTile;
                    } else if (pathLengthToNeighborViaCurTile < minPathLengthToNeighbor) {
                        tilesPriorityQueue.UpdatePriority(neighborTile, pathLengthToNeighborViaCurTile);
                        seedTile.pathLengthToTile[neighborTile.row][neighborTile.column] = pathLengthToNeighborViaCurTile;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Needs the seed's full distance table, so it runs after the search for the same seed.
    /// </summary>
    private void CalculateFirstTilesAlongShortestPathsToTilesFrom(Tile seedTile) {
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile destTile = tiles[row][column];
                CalculateFirstTileAlongShortestPathFromTo(seedTile, destTile);
            }
        }
    }

    /// <summary>
    /// Walks back from destTile, each pass moving to an open neighbor whose distance equals i, and
    /// ends on the tile at distance 1, the first step from the seed. Open neighbors on this grid
    /// differ in distance by exactly one, so for distance 3 the i = 3 pass moves nowhere and the i
    /// = 2 and i = 1 passes step to tiles at distances 2 and 1. For destTile equal to seedTile the
    /// loop is skipped and the seed itself is stored.
    /// </summary>
    private void CalculateFirstTileAlongShortestPathFromTo(Tile seedTile, Tile destTile) {
        Tile curTile = destTile;
        for (int i = seedTile.pathLengthToTile[destTile.row][destTile.column]; i >= 1; i--) {
            for (int dir = 0; dir < (int)Direction.NUM_OF; dir++) {
                Tile neighborTile = curTile.neighborTile[dir];
                if (neighborTile != null
                    && curTile.walls[dir].spr.gameObject.activeSelf == false
                    && seedTile.pathLengthToTile[neighborTile.row][neighborTile.column] == i) {
                    curTile = neighborTile;
                    break;
                }
            }
        }
        seedTile.firstTileInShortestPathToTile[destTile.row][destTile.column] = curTile;
    }


    /// <summary>
    /// Called once per round, so single-player starvation restarts at the slow rate.
    /// </summary>
    private void ResetSatiationParams() {
        this.curSatiationDecreasePerSec = initialSatiationDecreasePerSec;
    }

    /// <summary>
    /// Grows linearly up to the cap: starting at 0.05 and rising 0.005 per second, it reaches 0.2
    /// after 30 seconds.
    /// </summary>
    private void UpdateSatiationParams() {
        curSatiationDecreasePerSec = Mathf.Min(finalSatiationDecreasePerSec,
            curSatiationDecreasePerSec + Time.deltaTime * accelerateSatiationDecreasePerSec);
    }


    /// <summary>
    /// Reassigns every tile to its nearest active cat, then drops destinations that are no longer
    /// inside their cat's territory.
    /// </summary>
    private void UpdateTerritories() {
        for (int row = 0; row < rows; row++) {
            for (int column = 0; column < columns; column++) {
                Tile tile = tiles[row][column];
                UpdateOwnerOfTile(tile);
            }
        }
        InvalidateDestinationsOfCatsOutsideTheirTerritories();
    }

    /// <summary>
    /// An owned tile takes its owner's color with alpha equal to the floor prefab's alpha times
    /// territoryOpacity; with no active cat it reverts to the background color and owner -1.
    /// </summary>
    private void UpdateOwnerOfTile(Tile tile) {
        Cat nearestCat = GetClosestActiveCatToTile(tile);
        if (nearestCat != null) {
            tile.owner = nearestCat.owner;
            tile.floor.color = PlayersColors.GetColorOfPlayerWithAlpha(tile.owner, prefabFloor.color.a * territoryOpacity);
        } else {
            tile.owner = -1;
            tile.floor.color = GUITheme.CurrentTheme.cameraBackgroundColor;
        }
    }

    /// <summary>
    /// Distance is measured along the maze from each cat's curTile, not in straight lines. On ties
    /// the lower player index wins, because only a strictly shorter path replaces the best; returns
    /// null when all cats are inactive.
    /// </summary>
    private Cat GetClosestActiveCatToTile(Tile tile) {
        Cat nearestCat = null;
        int pathLengthToNearestCat = int.MaxValue;
        for (int owner = 0; owner < numPlayers; owner++) {
            if (cats[owner].spr.gameObject.activeSelf) {
                int pathLengthFromCatToTile = cats[owner].curTile.pathLengthToTile[tile.row][tile.column];
                if (pathLengthFromCatToTile < pathLengthToNearestCat) {
                    nearestCat = cats[owner];
                    pathLengthToNearestCat = pathLengthFromCatToTile;
                }
            }
        }
        return nearestCat;
    }

    /// <summary>
    /// A cleared destination makes the cat stop at the next tile it reaches.
    /// </summary>
    private void InvalidateDestinationsOfCatsOutsideTheirTerritories() {
        foreach (var cat in cats) {
            if (cat.destinationTile != null && cat.destinationTile.owner != cat.owner) {
                cat.destinationTile = null;
            }
        }
    }

    /// <summary>
    /// Tries one fish per interval; the timer restarts even when no free tile is found, and the
    /// sound plays only when a fish actually appears.
    /// </summary>
    private void PlaceNewFishRegularly() {
        if (Time.time - timestampLastFishPlaced >= placeFishEverySec) {
            timestampLastFishPlaced = Time.time;
            bool placedNewFish = PlaceNewFishAtRandomTile();
            if (placedNewFish) {
                AudioUtils.PlaySound(GetComponent<AudioSource>(), audioFishAppears);
            }
        }
    }

    /// <summary>
    /// Returns false only after every attempt has hit an occupied tile.
    /// </summary>
    private bool PlaceNewFishAtRandomTile() {
        int attempts = 10000; // give in to take into account situations when all tiles are busy (have fish or cats)
        for (int attempt=0; attempt<attempts; attempt++) {
            bool placedNewFish = TryNewPlaceFishRandomly();
            if (placedNewFish) {
                return true;
            }
        }
        return false;
    }
}
