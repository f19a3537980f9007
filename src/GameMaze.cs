using System;
using System.Collections.Generic;
using UnityEngine;

public class GameMaze : GameSameScreenMultiplayerScored
{
    //Tiles of the maze, indexed as tiles[row][column], 
    //where tiles[0][0] is the upper-left corner.
    class Tile
    {
        public int row;
        public int column;
        public SpriteRenderer floor;
        //Walls where element 0 is the right wall, 1 the top, 2 the left, 3 the bottom
        public Wall[] walls = new Wall[(int)Direction.NUM_OF];
        //Neighbor tiles where element 0 is the right, 1 top, 2 left, 3 bottom.
        //If the tile is at the maze border, then the border wall is invisible, 
        //but there is no neighbor tile in that direction.
        public Tile[] neighborTile = new Tile[(int)Direction.NUM_OF];
        //= 1 for a deadend, 2 corridor tile, > 2 junction
        public int numConnectedTiles;
        public SpriteRenderer corn;
        //Store the first tile to step on, if we want to move along the shortest 
        //path from this tile to tile at row and column.
        //To calculate this need to memorize each tile's path-length to the seed tile during BFS.
        public GameMaze.Tile[][] firstTileInShortestPathToTile;
        //If pathLengthToTile[row][col] == -1, it means there is no path.
        public int[][] pathLengthToTile;
    }

    class Wall
    {
        public Tile tile1; //tile clockwise after drawn wall
        public Tile tile2; //tile counterclockwise after drawn wall
        public SpriteRenderer spr;
    }

    //0, 1, 2, 3
    enum Direction { RIGHT, UP, LEFT, DOWN, NUM_OF } //Order matters

    class MouseRunner
    {
        public int owner;
        public SpriteRenderer spr; //player icon the play as
        public GameMaze.Direction curFacing;
        public GameMaze.Tile curTile; //tile the mouse is currently on
        public GameMaze.Tile nextTile; //tile that mouse wants to step on next
        //If just arrived at tile with numConnectedTiles > 2, the player should tap the button
        //to order the mouse how to continue.
        //Given the order the mouse rotates at a junction, the first tile he will step on, if chooses to 
        //move, is at the direction where wall is inactive.
        public bool isWaitingAtJunction;        
        public float timestapLastRotatedAtJunction;
        public Collider2D collider; //to check if the cat is touching this mouse
        public SpriteRenderer arrow; // The direction arrow of mouse
    }

    class Cat
    {
        public SpriteRenderer spr;
        public Tile curTile; //tile the cat is currently on
        public Tile nextTile; //tile that cat wants to step on next

        public bool isAtTileCenter;// = transform.position == curTile.floor.transform.position

        public Collider2D collider; //to check if the mouse is touching the cat
    }

    private Tile[][] tiles;
    public SpriteRenderer prefabFloor, prefabHorizontalWall, prefabVerticalWall;
    //one for each player
    public SpriteRenderer prefabBtnMove;
    private SpriteRenderer[] btnMove;

    private MouseRunner[] mice;
    public SpriteRenderer prefabMouse;
    //If player taps while the mouse is moving do we turn it back along the opposite
    //direction at once?
    public bool reverseMouseIfTapWhileMoving;
    public AudioClip audioMouseAtJunction;

    public SpriteRenderer prefabCorn;
    //We know the game is over when all corn are eaten
    private int numUneatenCornInMaze;

    public SpriteRenderer prefabCat;
    private Cat cat;

    //defaults to have 11 rows and 11 columns, so 121 tiles total
    public int rows = 11;
    public int columns = 11;
    //the spacing between this tile's center and the two horizontally or verticall
    //adjacent tiles' centers
    public float distanceBtwTiles = 0.2f;
    //vertical position of the center of the maze, which is the center
    //of the tile at rows / 2 and columns / 2
    [CanBeZero]
    [CanBeNegative]
    public float fieldYCenter = 0.1f;
    //fraction of internal walls removed after the maze is generated,
    //0 so that will be a perfect maze.
    [Range(0.0f, 0.2f)]
    public float mazeSparsity = 0.04f;
    public float mouseSpeed = 1.0f;
    public float mouseWaitSecBtwRotating = 1.0f;
    public float catSpeed = 1.0f;

    protected override void OnAwake()
    {
        base.OnAwake();
        CreateField();
        CreateButtons();
        CreateMice();
        CreateCat();
    }

    private void CreateField()
    {
        CreateTiles();
        CreateWalls();
        CreateCorn();
    }

    private void CreateTiles()
    {
        tiles = new Tile[rows][];
        Vector2 posOfTopLeftTile = GetPosOfTopLeftTile();
        //create their positions
        for(int row = 0; row < rows; row++)
        {
            tiles[row] = new Tile[columns];
            for(int column = 0; column < columns; column++)
            {
                float x = posOfTopLeftTile.x + distanceBtwTiles * column;
                float y = posOfTopLeftTile.y - distanceBtwTiles * row;
                Tile tile = new Tile();
                tile.row = row;
                tile.column = column;
                GameObject floorObj = 
                    Instantiate(prefabFloor.gameObject, new Vector3(x, y, 0), Quaternion.identity);
                tile.floor = floorObj.GetComponent<SpriteRenderer>();
                //only color it of current camera's background color so that should be invisible
                tile.floor.color = GUITheme.CurrentTheme.cameraBackgroundColor;
                tiles[row][column] = tile;
            }
        }

        //bind neighbor tiles
        BindNeighborTiles();
    }

    //The center of the maze is on fieldYCenter. And the maze's width around 1.0.
    //So topLeftTile's x is at mazeCenter.x - distanceBtwTiles * (columns - 1) * 0.5f;
    //topLeftTile's y is at mazeCenter.y + distanceBtwTiles * (rows - 1) * 0.5f;
    private Vector2 GetPosOfTopLeftTile()
    {
        float x = -distanceBtwTiles * (columns - 1) * 0.5f;
        float y = fieldYCenter + distanceBtwTiles * (rows - 1) * 0.5f;
        return new Vector2(x, y);
    }

    private void BindNeighborTiles()
    {
        for(int row = 0; row < rows; row++)
        {
            for(int column = 0; column < columns; column++)
            {
                Tile tile = tiles[row][column];
                //neighbor tile array's element 0 is the right, 1 top, 2 left, 3 bottom.
                if (row > 0)
                    tile.neighborTile[(int)Direction.UP] = tiles[row - 1][column];
                if (row < rows - 1)
                    tile.neighborTile[(int)Direction.DOWN] = tiles[row + 1][column];
                if (column > 0)
                    tile.neighborTile[(int)Direction.LEFT] = tiles[row][column - 1];
                if (column < columns - 1)
                    tile.neighborTile[(int)Direction.RIGHT] = tiles[row][column + 1];
            }
        }
    }

    private void CreateWalls()
    {
        CreateTopAndLeftWalls();
        BindOrCreateRightAndBottomWalls();
    }

    private void CreateTopAndLeftWalls()
    {
        for(int row = 0; row < rows; row++)
        {
            for(int column = 0; column < columns; column++)
            {
                Tile tile = tiles[row][column];
                //Create left wall, which is vertical
                Wall leftWall = new Wall();
                leftWall.spr = Instantiate(prefabVerticalWall.gameObject,
                    tile.floor.transform.position + new Vector3(-distanceBtwTiles * 0.5f, 0, 0),
                    prefabVerticalWall.transform.rotation).GetComponent<SpriteRenderer>();
                leftWall.spr.transform.parent = tile.floor.transform;
                leftWall.spr.color = GUITheme.CurrentTheme.fontColor;
                tile.walls[(int)Direction.LEFT] = leftWall;
                leftWall.tile2 = tile;
                
                //Create top wall, which is horizontal
                Wall topWall = new Wall();
                topWall.spr = Instantiate(prefabHorizontalWall.gameObject,
                    tile.floor.transform.position + new Vector3(0, distanceBtwTiles * 0.5f, 0),
                    prefabHorizontalWall.transform.rotation).GetComponent<SpriteRenderer>();
                topWall.spr.transform.parent = tile.floor.transform;
                topWall.spr.color = GUITheme.CurrentTheme.fontColor;
                tile.walls[(int)Direction.UP] = topWall;
                topWall.tile2 = tile;
            }
        }
    }

    /// <summary>
    /// This must run after CreateTopAndLeftWalls. Interior right and bottom walls are the same Wall
    /// objects as the neighbor's left and top walls, so toggling one side's wall opens both tiles.
    /// New walls are made only along the right and bottom border.
    /// </summary>
    private void BindOrCreateRightAndBottomWalls()
    {
        for(int row = 0; row < rows; row++)
        {
            for(int column = 0; column < columns; column++)
            {
                Tile tile = tiles[row][column];
                //Bind bottom wall
                if(row < rows - 1)
                {
                    // This is the same Wall object as the lower tile's top wall, not a copy.
                    tile.walls[(int)Direction.DOWN] = tiles[row + 1][column].walls[(int)Direction.UP];
                }
                else
                {
                    Wall bottomWall = new Wall();
                    bottomWall.spr = Instantiate(prefabHorizontalWall.gameObject,
                    tile.floor.transform.position + new Vector3(0, -distanceBtwTiles * 0.5f, 0),
                    prefabHorizontalWall.transform.rotation).GetComponent<SpriteRenderer>();
                    bottomWall.spr.transform.parent = tile.floor.transform;
                    bottomWall.spr.color = GUITheme.CurrentTheme.fontColor;
                    tile.walls[(int)Direction.DOWN] = bottomWall;
                }
                // tile1 is the tile above or to the left of the wall and tile2 is the tile below
                // or to the right. Border walls have only one of the two set, which is fine
                // because only internal walls are ever looked up in the disjoint set.
                tile.walls[(int)Direction.DOWN].tile1 = tile;

                //Bind right wall
                if (column < columns - 1)
                {
                    tile.walls[(int)Direction.RIGHT] = tiles[row][column + 1].walls[(int)Direction.LEFT];
                }
                else
                {
                    Wall rightWall = new Wall();
                    rightWall.spr = Instantiate(prefabVerticalWall.gameObject,
                    tile.floor.transform.position + new Vector3(distanceBtwTiles * 0.5f, 0, 0),
                    prefabVerticalWall.transform.rotation).GetComponent<SpriteRenderer>();
                    rightWall.spr.transform.parent = tile.floor.transform;
                    rightWall.spr.color = GUITheme.CurrentTheme.fontColor;
                    tile.walls[(int)Direction.RIGHT] = rightWall;
                }
                tile.walls[(int)Direction.RIGHT].tile1 = tile;
            }
        }
    }

    void CreateCorn()
    {
        //Create corn on all tiles, but decide if to show them
        //when round is scheduled.
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                Tile tile = tiles[row][column];
                tile.corn = Instantiate(prefabCorn.gameObject,
                    tile.floor.transform.position, Quaternion.identity).GetComponent<SpriteRenderer>(); 
                tile.corn.transform.parent = tile.floor.transform;
            }
        }
    }

    protected override void OnNewRoundScheduled()
    {
        // Everything after GenerateMaze depends on the new wall layout, so the maze must be
        // generated first in each round.
        GenerateMaze();

        ShowAllMiceAndButtons();
        // Mice must be placed before corn because RemoveCornFromTilesWhereMiceAre reads each
        // mouse's curTile.
        PlaceMiceAtStartPositions();
        PlaceCornInDeadends();
        PlaceCatAtFieldCenter();
        // Paths are recomputed every round because the cached tables depend on which walls are
        // active in this maze.
        CalculateAllShortestPathsInMaze();
    }

    /// <summary>
    /// The order is required: the perfect maze first, then extra openings, and only then the
    /// open-side counts, because corn placement, mouse movement and pathfinding all read
    /// numConnectedTiles.
    /// </summary>
    private void GenerateMaze()
    {
        GenerateMazeWithKruskalAlgorithm();
        DeactivateSomeInternalWallsRandomly();
        CalculateNumConnectedTilesForTiles();
    }

    /// <summary>
    /// Every internal wall is examined once, and a wall is opened only if it joins two separate
    /// sets. The result is a spanning tree: every tile is reachable, there are no loops, and
    /// exactly rows*columns-1 walls are opened (120 for 11x11).
    /// </summary>
    private void GenerateMazeWithKruskalAlgorithm()
    {
        List<Wall> internalWalls = GetListOfInternalWalls();

        //Activate all internal walls
        foreach (Wall wall in internalWalls)
        {
            // Walls must be reactivated first because the previous round left some of them
            // inactive.
            wall.spr.gameObject.SetActive(true);
        }

        //Each tile is at the beginning a separate set, as in disjoint-set.
        Dictionary<Tile, DisjointSet.Node> tileNodes = new Dictionary<Tile, DisjointSet.Node>();
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                tileNodes[tiles[row][column]] = new DisjointSet.Node();
            }
        }

        //randomly choose a wall. If it separates two sets, then remove it and join
        //the two sets into one.
        while (internalWalls.Count > 0)
        {
            Wall wall = RandomnessUtils.GetAndRemoveRandomElementFromList(ref internalWalls);
            DisjointSet.Node set1 = tileNodes[wall.tile1].GetRootOfSetRecursively();
            DisjointSet.Node set2 = tileNodes[wall.tile2].GetRootOfSetRecursively();
            // Equal roots mean the two tiles are already connected, so opening this wall would
            // create a loop.
            if (set1 != set2)
            {
                set1.JoinSetsWith(set2);

                //Inactivate the wall
                wall.spr.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Only the top walls of rows above 0 and the left walls of columns above 0 are collected, so
    /// every interior wall is listed exactly once and border walls are never included. For the
    /// default 11x11 grid that is 10*11 + 11*10 = 220 walls.
    /// </summary>
    private List<Wall> GetListOfInternalWalls()
    {
        List<Wall> internalWalls = new List<Wall>();
        //Store all internal walls.
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                Tile tile = tiles[row][column];
                //Store wall on top
                if (row > 0)
                    internalWalls.Add(tile.walls[(int)Direction.UP]);
                //Store wall on left
                if (column > 0)
                    internalWalls.Add(tile.walls[(int)Direction.LEFT]);
            }
        }

        return internalWalls;
    }

    //Randomly turn some of the internal walls invisible.
    private void DeactivateSomeInternalWallsRandomly()
    {
        List<Wall> internalWalls = GetListOfInternalWalls();

        //Inactivate some internal walls randomly
        int countSparseWall = Mathf.RoundToInt(mazeSparsity * internalWalls.Count);
        while (countSparseWall > 0)
        {
            Wall wall = RandomnessUtils.GetAndRemoveRandomElementFromList(ref internalWalls);
            if (wall.spr.gameObject.activeSelf)
            {
                wall.spr.gameObject.SetActive(false);
                countSparseWall--;
            }
        }
    }

    /// <summary>
    /// This counts the inactive walls, which is the number of open sides. Border walls are never
    /// deactivated, so an edge tile cannot count a side that has no neighbor.
    /// </summary>
    private void CalculateNumConnectedTilesForTiles()
    {
        //Calculate numConnectedTiles for each tile
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                Tile tile = tiles[row][column];
                tile.numConnectedTiles = 0;

                for(int i = 0; i < (int)Direction.NUM_OF; i++)
                {
                    if (!tile.walls[i].spr.gameObject.activeSelf)
                        tile.numConnectedTiles++;
                }
            }
        }
    }

    private void CreateButtons()
    {
        // There is one button per player, indexed by player number to match the mice array.
        btnMove = new SpriteRenderer[numPlayers];
        float btnXdistance = 0.8f;
        float btnYDistance = 1.5f;
        float btnYDistanceBottom = 1.3f;
        if (numPlayers == 1)
        {
            btnMove[0] = Instantiate(prefabBtnMove.gameObject,
                new Vector3(0, - btnYDistanceBottom, 0),
                Quaternion.identity).GetComponent<SpriteRenderer>();
        }
        else   
        {
            //If there are multiple players, whose buttons will local rotation
            //differ based on their seats
            btnMove[0] = Instantiate(prefabBtnMove.gameObject,
                new Vector3(-btnXdistance, -btnYDistanceBottom, 0),
                Quaternion.identity).GetComponent<SpriteRenderer>();
            if (numPlayers > 1)
            {
                btnMove[1] = Instantiate(prefabBtnMove.gameObject,
                    new Vector3(btnXdistance, -btnYDistanceBottom, 0),
                    Quaternion.identity).GetComponent<SpriteRenderer>();
            }
            if (numPlayers > 2)
            {
                btnMove[2] = Instantiate(prefabBtnMove.gameObject,
                    new Vector3(btnXdistance, btnYDistance, 0),
                    Quaternion.identity).GetComponent<SpriteRenderer>();
                //Rotate this player's button 180 degrees
                btnMove[2].flipY = true;
            }
            if (numPlayers > 3)
            {
                btnMove[3] = Instantiate(prefabBtnMove.gameObject,
                    new Vector3(-btnXdistance, btnYDistance, 0),
                    Quaternion.identity).GetComponent<SpriteRenderer>();
                //Rotate this player's button 180 degrees
                btnMove[3].flipY = true;
            }
            // The fifth player's button is at the same spot as the single-player button, between
            // players 1 and 2.
            if (numPlayers > 4)
            {
                //5th player's button between 1st and 2nd player's
                btnMove[4] = Instantiate(prefabBtnMove.gameObject,
                    new Vector3(0, -btnYDistanceBottom, 0),
                    Quaternion.identity).GetComponent<SpriteRenderer>();
            }
            if (numPlayers > 5)
            {
                //6th player's button between 3rd and 4th player's
                btnMove[5] = Instantiate(prefabBtnMove.gameObject,
                    new Vector3(0, btnYDistance, 0),
                    Quaternion.identity).GetComponent<SpriteRenderer>();
                //Rotate this player's button 180 degrees
                btnMove[5].flipY = true;
            }
            if (numPlayers > 6)
            {
                Debug.LogError("Unhandled numPlayers: " + numPlayers);
            }
        }

        //Color by numPlayers
        for (int i = 0; i < numPlayers; i++)
        {
            // The button's alpha comes from the prefab, and the color comes from the player index.
            btnMove[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabBtnMove.color.a);
        }
    }

    private void CreateMice()
    {
        mice = new MouseRunner[numPlayers];
        for(int i = 0; i < numPlayers; i++)
        {
            MouseRunner mouse = new MouseRunner();
            mouse.owner = i;
            mouse.spr = GameObject.Instantiate(prefabMouse.gameObject).GetComponent<SpriteRenderer>();
            mouse.spr.color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabMouse.color.a);
            // IsTouching in CheckIfCatEatsAnyMice needs this collider, so the mouse prefab must
            // have a Collider2D.
            mouse.collider = mouse.spr.GetComponent(typeof(Collider2D)) as Collider2D;
            // The arrow must be the mouse prefab's first child. It is shown only while the mouse
            // waits at a junction.
            mouse.arrow = mouse.spr.transform.GetChild(0).GetComponent<SpriteRenderer>();
            mouse.arrow.color = PlayersColors.GetColorOfPlayerWithAlpha(i, mouse.arrow.color.a);
            mouse.arrow.gameObject.SetActive(false);
            mice[i] = mouse;
        }
    }

    private void ShowAllMiceAndButtons()
    {
        for (int i = 0; i < numPlayers; i++)
        {
            mice[i].spr.gameObject.SetActive(true);
            btnMove[i].gameObject.SetActive(true);
        }
    }

    private void PlaceMiceAtStartPositions()
    {
        // A single player starts at the bottom-center tile.
        if (1 == numPlayers)
        {
            mice[0].curTile = tiles[rows - 1][columns / 2];
            mice[0].curFacing = Direction.UP;
        }
        else
        {
            //The starting positions differ by numPlayers
            if (numPlayers > 0)
            {
                //for player 1, at lower-left corner, face up
                mice[0].curTile = tiles[rows - 1][0];
                mice[0].curFacing = Direction.UP;
            }
            if (numPlayers > 1)
            {
                //for player 2, at lower-right corner, face up
                mice[1].curTile = tiles[rows - 1][columns - 1];
                mice[1].curFacing = Direction.UP;
            }
            if (numPlayers > 2)
            {
                //for player 3, at upper-right corner, face down
                mice[2].curTile = tiles[0][columns - 1];
                mice[2].curFacing = Direction.DOWN;
            }
            if (numPlayers > 3)
            {
                //for player 4, at upper-left corner, face down
                mice[3].curTile = tiles[0][0];
                mice[3].curFacing = Direction.DOWN;
            }
            if (numPlayers > 4)
            {
                //for player 5, at bottom-center, face up
                mice[4].curTile = tiles[rows - 1][columns / 2];
                mice[4].curFacing = Direction.UP;
            }
            if (numPlayers > 5)
            {
                //for player 6, at upper-center, face down
                mice[5].curTile = tiles[0][columns / 2];
                mice[5].curFacing = Direction.DOWN;
            }
            if (numPlayers > 6)
            {
                Debug.LogError("Unhandled numPlayers: " + numPlayers);
            }
        }

        //Move the mice to those positions
        foreach (MouseRunner mouse in mice)
        {
            mouse.spr.transform.position = mouse.curTile.floor.transform.position;
            mouse.spr.transform.localRotation = Quaternion.AngleAxis(
                90 * (int)mouse.curFacing, Vector3.forward);
            // The next tile is set to the current one so that OnRoundStarted's arrival handling
            // stays on the start tile.
            mouse.nextTile = mouse.curTile;
        }
    }

    /// <summary>
    /// At the start, nextTile equals curTile, so this runs the same arrival logic as a normal step
    /// and lets the start tile decide between dead end, corridor and junction.
    /// </summary>
    protected override void OnRoundStarted()
    {
        //To trigger the mice to determine their moving directions on arriving at tiles.
        foreach (MouseRunner mouse in mice)
            OnMouseArrivedAtTile(mouse);
    }

    protected override void OnRoundEnded()
    {
    }

    private void ResetTiles()
    {
        //not used
    }

    protected override void Update()
    {
        base.Update();

        if (!IsGameInteractable())
            return;

        UpdateMice();
        UpdateCat();
    }

    private void UpdateMice()
    {
        for (int i = 0; i < numPlayers; i++)
        {
            UpdateMouse(mice[i]);
        }
    }

    private void UpdateMouse(MouseRunner mouse)
    {
        // Dead mice are hidden and skipped, but they keep their slot in mice.
        if (!mouse.spr.gameObject.activeSelf)
            return;

        if (mouse.isWaitingAtJunction)
        {
            //If waiting at a junction, then rotate CCW by timer.
            if (Time.time - mouse.timestapLastRotatedAtJunction > mouseWaitSecBtwRotating)
            {
                mouse.timestapLastRotatedAtJunction = Time.time;
                RotateMouseToNextAvailableDirectionAtJunction(mouse);
            }
        }
        else
        {
            UpdateMouseMovement(mouse);
        }
    }

    //Rotate the mouse to face along the CCW direction that is the first to scan and do not have a wall
    private void RotateMouseToNextAvailableDirectionAtJunction(MouseRunner mouse)
    {
        Direction direction = GetNextAvailableDirectionForMouseInCCW(mouse);
        SetMouseFacing(mouse, direction);
    }

    private void SetMouseFacing(MouseRunner mouse, Direction direction)
    {
        mouse.curFacing = direction;
        mouse.spr.transform.localRotation = Quaternion.AngleAxis(
                    90 * (int)mouse.curFacing, Vector3.forward);
    }

    /// <summary>
    /// This starts one step counterclockwise from the current facing, so tapping at a junction
    /// cycles through the open sides in turn. It loops forever if all four walls of curTile are
    /// active, and the maze generation never produces such a tile.
    /// </summary>
    private Direction GetNextAvailableDirectionForMouseInCCW(MouseRunner mouse)
    {
        //In CCW order walls are arranged:
        //In C# generate 0, 1, 2, 3.
        Direction direction = GetNextCCWDirectionFrom(mouse.curFacing);

        //This might be an infinite loop if surrounded by walls, but we consider that
        //a mouse always start at junction so not possible for this loop to be infinite.
        while (mouse.curTile.walls[(int)direction].spr.gameObject.activeSelf)
        {
            direction = GetNextCCWDirectionFrom(direction);
        }

        return direction;
    }

    //Walls are arranged:
    //0, 1, 2, 3
    private Direction GetNextCCWDirectionFrom(Direction direction)
    {
        // This is counterclockwise because of the enum order. For example, LEFT (2) goes to DOWN
        // (3), and DOWN (3) wraps to RIGHT (0).
        return (Direction)(((int)direction + 1) % (int)Direction.NUM_OF);
    }

    /// <summary>
    /// Skipping the reverse direction means a corridor tile, with exactly two open sides, always
    /// yields the side the mouse did not come from. This is how a mouse turns corners.
    /// </summary>
    private Direction GetNextAvailableDirectionForMouseInCCWButNotReverse(MouseRunner mouse)
    {
        Direction reverseDir = GetReverseDirectionTo(mouse.curFacing);

        //In CCW order walls are arranged as:
        Direction nextCCW = GetNextCCWDirectionFrom(mouse.curFacing);
        //This might be an infinite loop if surrouned by walls, but we consider that
        //a mouse always start at junction so not possible for this loop to be infinite.
        while (mouse.curTile.walls[(int)nextCCW].spr.gameObject.activeSelf
            || nextCCW == reverseDir)
        {
            nextCCW = GetNextCCWDirectionFrom(nextCCW);
        }

        return nextCCW;
    }

    /// <summary>
    /// Snapping to the tile center when the remaining distance is smaller than one frame's step
    /// keeps the mouse from overshooting or oscillating around the center. That snap is the only
    /// place arrival is detected.
    /// </summary>
    private void UpdateMouseMovement(MouseRunner mouse)
    {
        //	Calculate moving direction
        Vector3 dDis = mouse.nextTile.floor.transform.position - mouse.spr.transform.position;
        //	speed control
        float dDisLen = Time.deltaTime * mouseSpeed;

        //	Check stops.
        if (dDis.sqrMagnitude < dDisLen * dDisLen)
        {
            //	Arrive.
            mouse.spr.transform.position = mouse.nextTile.floor.transform.position;
            OnMouseArrivedAtTile(mouse);
        }
        else
        {
            mouse.spr.transform.Translate(dDis.normalized * dDisLen, Space.World);
        }
    }

    /// <summary>
    /// curTile changes only on arrival, so while the mouse is between tiles curTile is the tile it
    /// left.
    /// </summary>
    private void OnMouseArrivedAtTile(MouseRunner mouse)
    {
        mouse.curTile = mouse.nextTile;

        CheckIfMouseEatsCorn(mouse);

        // A dead end has exactly one open side, so the counterclockwise scan always finds the way
        // back.
        if (mouse.curTile.numConnectedTiles == 1)
        {
            //1 means deadend, so order the mouse to leave at once.
            OrderMouseToLeaveDeadend(mouse);
        }
        else if (mouse.curTile.numConnectedTiles == 2)
        {
            //2 means corridor, so ignore player's button, and continue
            //moving along the corridor, and rotating at corners.
            ContinueMovingMouseAlongCorridor(mouse);
        }
        else //> 2, which means junction, so don't leave unless tap the button.
        {
            //Wait and rotate
            OrderMouseToWaitAndRotateAtJunction(mouse);

            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioMouseAtJunction);
        }
    }

    private void OrderMouseToLeaveDeadend(MouseRunner mouse)
    {
        Direction dir = GetNextAvailableDirectionForMouseInCCW(mouse);
        StartMovingMouseInDirection(mouse, dir);
    }

    private void StartMovingMouseInDirection(MouseRunner mouse, Direction direction)
    {
        SetMouseFacing(mouse, direction);
        mouse.nextTile = mouse.curTile.neighborTile[(int)direction];
        mouse.isWaitingAtJunction = false;
        mouse.arrow.gameObject.SetActive(false);
    }

    private void ContinueMovingMouseAlongCorridor(MouseRunner mouse)
    {
        Direction dir = mouse.curFacing;
        
        if (IsMouseFacingAWall(mouse))
        {
            dir = GetNextAvailableDirectionForMouseInCCWButNotReverse(mouse);
        }
        
        StartMovingMouseInDirection(mouse, dir);
    }

    private bool IsMouseFacingAWall(MouseRunner mouse)
    {
        return mouse.curTile.walls[(int)mouse.curFacing].spr.gameObject.activeSelf;
    }

    private void OrderMouseToWaitAndRotateAtJunction(MouseRunner mouse)
    {
        mouse.isWaitingAtJunction = true;
        mouse.arrow.gameObject.SetActive(true);
        // If the mouse entered the junction facing a wall, it is turned to an open side first.
        // Otherwise a tap would send it into a wall.
        if (IsMouseFacingAWall(mouse))
        {
            //Rotate the mouse out of the wall
            RotateMouseToNextAvailableDirectionAtJunction(mouse);
        }
        // This resets the rotation timer so the first automatic turn happens a full
        // mouseWaitSecBtwRotating after arriving.
        mouse.timestapLastRotatedAtJunction = Time.time;
    }

    protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
        SpriteRenderer sr = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
        // Hidden buttons, such as the button of a dead mouse, are ignored here.
        if (null == sr || !sr.gameObject.activeSelf)
            return;

        //Check if tapped the button of any player
        //i is the player index
        for (int i = 0; i < numPlayers; i++)
        {
            if (btnMove[i] == sr)
            {
                OnMoveBtnPressedByPlayer(i);
                break;
            }
        }
    }

    private void OnMoveBtnPressedByPlayer(int player)
    {
        MouseRunner mouse = mice[player];

        // At a junction the mouse is already facing an open side, so a tap sends it to that
        // neighbor.
        if (mouse.isWaitingAtJunction)
        {
            StartMovingMouseInDirection(mouse, mouse.curFacing);
        }
        else //currently moving between tiles
        {
            if (reverseMouseIfTapWhileMoving)
            {
                InstantlyReverseMovementOfMouse(mouse);
            }
        }
    }

    /// <summary>
    /// The tiles are swapped because the mouse is heading back to the tile it left. The tile it was
    /// heading toward becomes curTile, so arrival handling still works.
    /// </summary>
    private void InstantlyReverseMovementOfMouse(MouseRunner mouse)
    {
        Tile tmp = mouse.nextTile;
        mouse.nextTile = mouse.curTile;
        mouse.curTile = tmp;
        SetMouseFacing(mouse, GetReverseDirectionTo(mouse.curFacing));
        mouse.isWaitingAtJunction = false;
        mouse.arrow.gameObject.SetActive(false);
    }

    private Direction GetReverseDirectionTo(Direction direction)
    {
        // For example, UP (1) gives DOWN (3), and DOWN (3) gives (5 % 4) = UP (1).
        return (Direction)(((int)direction + 2) % (int)Direction.NUM_OF);
    }

    /// <summary>
    /// Corn goes only in dead ends, and numUneatenCornInMaze is rebuilt from zero every round. The
    /// round ends when it reaches zero.
    /// </summary>
    private void PlaceCornInDeadends()
    {
        numUneatenCornInMaze = 0;
        //Hide corns all tiles not dead-end
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                Tile tile = tiles[row][column];

                if (tile.numConnectedTiles == 1) //corn only in dead-ends
                {
                    tile.corn.gameObject.SetActive(true);
                    numUneatenCornInMaze++;
                }
                else //not dead-end so don't have corn
                {
                    tile.corn.gameObject.SetActive(false);
                }
            }
        }

        RemoveCornFromTilesWhereMiceAre();
    }

    //Mice are placed at some tiles, which may be dead-ends with corn.
    //Their corns should be removed.
    private void RemoveCornFromTilesWhereMiceAre()
    {
        foreach (MouseRunner mouse in mice)
        {
            // The active check means two mice starting on the same tile only reduce the count
            // once.
            if (mouse.curTile.corn.gameObject.activeSelf)
            {
                mouse.curTile.corn.gameObject.SetActive(false);
                numUneatenCornInMaze--;
            }
        }
    }

    private void CheckIfMouseEatsCorn(MouseRunner mouse)
    {
        if (mouse.curTile.corn.gameObject.activeSelf)
        {
            mouse.curTile.corn.gameObject.SetActive(false);
            Earn1Point(mouse.owner);

            // Using <= rather than == still ends the round if the count has already gone below
            // zero.
            if (--numUneatenCornInMaze <= 0)
            {
                EndRound();
            }
        }
    }

    private void CreateCat()
    {
        cat = new Cat();
        cat.spr = GameObject.Instantiate(prefabCat.gameObject).GetComponent<SpriteRenderer>();
        cat.spr.color = GUITheme.CurrentTheme.fontColor;
        cat.collider = cat.spr.GetComponent(typeof(Collider2D)) as Collider2D;
    }

    private void PlaceCatAtFieldCenter()
    {
        //Tile at middle is at rows / 2 and columns / 2
        cat.curTile = cat.nextTile = tiles[rows / 2][columns / 2];
        cat.spr.transform.position = cat.curTile.floor.transform.position;
        cat.isAtTileCenter = true;
    }

    private void UpdateCat()
    {
        // The cat picks a new route only at tile centers, so it never turns between tiles. If it
        // is already on the nearest mouse's tile, nextTile stays the same tile and the cat stays
        // put.
        if (cat.isAtTileCenter)
            PickNewDirectionForCat();
        UpdateCatMovement();
        CheckIfCatEatsAnyMice();
    }

    //Start to move towards along the shortest path to the tile of nearest mouse
    private void PickNewDirectionForCat()
    {
        MouseRunner mouse = GetNearestMouseToCat();
        // This is null only when no mouse is active. The cat then keeps its current nextTile.
        if (mouse != null)
        {
            //this.curTile is the tile center, so will be a node to pick direction
            cat.nextTile = GetNextTileInShortestPathToTileFrom(cat.curTile, mouse.curTile);
        }
    }

    /// <summary>
    /// The starting bound is rows*columns, which is 121 for 11x11. Every tile is reachable, so any
    /// real distance is smaller. The strict &lt; comparison means that on a tie the mouse with the
    /// lower player index is chosen.
    /// </summary>
    private MouseRunner GetNearestMouseToCat()
    {
        //Longest shortest-path is rows * columns between 2 tiles in worst case.
        int searchedMinDistance = rows * columns;
        MouseRunner nearestMouse = null;

        for (int i = 0; i < numPlayers; i++)
        {
            MouseRunner mouse = mice[i];
            if (mouse.spr.gameObject.activeSelf)
            {
                int distance = GetShortestPathDistanceToFileFrom(cat.curTile, mouse.curTile);
                if (distance < searchedMinDistance)
                {
                    searchedMinDistance = distance;
                    nearestMouse = mouse;
                }
            }
        }

        return nearestMouse;
    }

    private int GetShortestPathDistanceToFileFrom(Tile curTile, Tile dstTile)
    {
        return curTile.pathLengthToTile[dstTile.row][dstTile.column];
    }

    private void UpdateCatMovement()
    {
        //Will arrive at this.nextTile
        Vector3 dDis = cat.nextTile.floor.transform.position - cat.spr.transform.position;
        //	speed control
        float dDisLen = Time.deltaTime * catSpeed;

        //	Check stops.
        if (dDis.sqrMagnitude < dDisLen * dDisLen)
        {
            //	Arrive.
            cat.spr.transform.position = cat.nextTile.floor.transform.position;
            // The same snap-on-arrival rule as the mouse. isAtTileCenter is what triggers the next
            // path choice.
            cat.isAtTileCenter = true;
            cat.curTile = cat.nextTile;
        }
        else
        {
            cat.spr.transform.Translate(dDis.normalized * dDisLen, Space.World);
            cat.isAtTileCenter = false;
        }
    }

    private Tile GetNextTileInShortestPathToTileFrom(Tile curTile, Tile dstTile)
    {
        return curTile.firstTileInShortestPathToTile[dstTile.row][dstTile.column];
    }

    /// <summary>
    /// Every player is checked each frame, and dead mice are hidden. The round ends only once no
    /// mouse is active.
    /// </summary>
    private void CheckIfCatEatsAnyMice()
    {
        for (int i = 0; i < numPlayers; i++)
        {
            if (cat.collider.IsTouching(mice[i].collider))
            {
                KillMouseOfPlayer(i);
                if (AreAllMiceDead())
                {
                    EndRound();
                }
            }
        }
    }

    private void KillMouseOfPlayer(int player)
    {
        // Hiding the button makes the touch handler ignore this player's taps from now on.
        btnMove[player].gameObject.SetActive(false);
        mice[player].spr.gameObject.SetActive(false);

        //Play sound effect
        AudioUtils.PlaySound(GetComponent<AudioSource>(), Assets.Instance.audioPlayerFail);
    }

    //To determine if round ends.
    private bool AreAllMiceDead()
    {
        foreach (MouseRunner mouse in mice)
        {
            if (mouse.spr.gameObject.activeSelf)
                return false;
        }

        return true;
    }

    private void CalculateAllShortestPathsInMaze()
    {
        //Compute shortest paths for each tile to all other tiles in the maze.
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                Tile tile = tiles[row][column];
                // The tables must be reset to -1 every round. Otherwise lengths from the previous
                // maze would be treated as already visited.
                InitCashedPathfindingDataForTile(tile);
                CalculateAllShortestPathsLengthsFromTileWithDijkstraAlgo(tile);
                CalculateFirstTilesAlongShortestPathsToTilesFrom(tile);
            }
        }
    }

    private void InitCashedPathfindingDataForTile(Tile tile)
    {
        tile.firstTileInShortestPathToTile = new Tile[rows][];
        tile.pathLengthToTile = new int[rows][];
        for (int row = 0; row < rows; row++)
        {
            tile.firstTileInShortestPathToTile[row] = new Tile[columns];
            tile.pathLengthToTile[row] = new int[columns];
            for (int column = 0; column < columns; column++)
            {
                //no path at first
                tile.pathLengthToTile[row][column] = -1;
            }
        }        
    }

    //By doing BFS to find the shortest paths from this tile to all other tiles.
    private void CalculateAllShortestPathsLengthsFromTileWithDijkstraAlgo(Tile seedTile)
    {
        // The capacity is rows*columns, which is enough because a tile is enqueued only the first
        // time its length is -1. Every step costs 1, so the results are step counts between tile
        // centers.
        HeapPriorityQueue<Tile> heap = new HeapPriorityQueue<Tile>(rows * columns);

        //Don't forget init seedTile's path data
        heap.Enqueue(seedTile, 0);
        // The seed's own length is 0, and its first step is itself, so a query to the cat's own
        // tile returns that tile.
        seedTile.pathLengthToTile[seedTile.row][seedTile.column] = 0;
        seedTile.firstTileInShortestPathToTile[seedTile.row][seedTile.column] = seedTile;

        while (heap.Count > 0)
        {
            Tile visiting = heap.Dequeue();

            for (int direction = 0; direction < (int)Direction.NUM_OF; direction++)
            {
                Tile visitingNeighbor = visiting.neighborTile[direction];
                //do not forget to check if the neighbor exists (may be on boundary)
                if(visitingNeighbor != null && !visiting.walls[direction].spr.gameObject.activeSelf)
                {
                    //if neighbor visited
                    //if shorter, just update it
                    int pathLengthToGoThroughNeighbor =
                        seedTile.pathLengthToTile[visitingNeighbor.row][visitingNeighbor.column];
                    int pathLengthOfVisiting =
                        seedTile.pathLengthToTile[visiting.row][visiting.column] + 1;
                    // -1 means the tile has not been reached yet, so it is enqueued here exactly
                    // once.
                    if (pathLengthToGoThroughNeighbor == -1)
                    {
                        heap.Enqueue(visitingNeighbor, pathLengthOfVisiting);
                        seedTile.pathLengthToTile[visitingNeighbor.row][visitingNeighbor.column] =
                            pathLengthOfVisiting;
                    }
                    else if (pathLengthOfVisiting < pathLengthToGoThroughNeighbor)
                    {
                        heap.UpdatePriority(visitingNeighbor, pathLengthOfVisiting);
                        seedTile.pathLengthToTile[visitingNeighbor.row][visitingNeighbor.column] =
                            pathLengthOfVisiting;
                    }
                    //else if == then do not need to update
                }
            }
        }
    }

    //The next tile to visit if wants to go to some other tile along the shortest path.
    private void CalculateFirstTilesAlongShortestPathsToTilesFrom(Tile seedTile)
    {
        // This must run after the lengths are filled for this seed, because it reads only
        // seedTile.pathLengthToTile.
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                Tile destTile = tiles[row][column];

                CalculateFirstTileAlongShortestPathFromTo(seedTile, destTile);
            }
        }
    }

    //No BFS required if we have computed the shortest path length from seedTile to all tiles
    private void CalculateFirstTileAlongShortestPathFromTo(Tile seedTile, Tile destTile)
    {
        //If this is 0, then seedTile == destTile, so after the for loop tile == seedTile.
        //Starting with destTile and walk back over adjacent tiles with decreasing path length.
        Tile tile = destTile;
        // The loop runs once per step of the shortest path length. A length of 0, when the seed is
        // the destination, skips the loop and leaves tile equal to destTile.
        for (int length = seedTile.pathLengthToTile[destTile.row][destTile.column];
            length >= 1; length--)
        {
            //For each length, find the tile that is length away from seedTile
            //and is also adjacent to tile.
            for (int dir = 0; dir < (int)Direction.NUM_OF; dir++)
            {
                Tile next = tile.neighborTile[dir];
                if (next != null
                    && !tile.walls[dir].spr.gameObject.activeSelf
                    && seedTile.pathLengthToTile[next.row][next.column] == length)
                {
                    tile = next;
                    break;
                }
            }
        }

        //now tile is the first tile to step on from seedTile
        seedTile.firstTileInShortestPathToTile[destTile.row][destTile.column] = tile;
    }
}
