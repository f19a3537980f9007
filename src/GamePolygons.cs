/*
 * Runs a turn-based same-screen game on a grid whose cells each hold nothing or one polygon,
 * stored as a vertex count starting at 3. A direction button slides every polygon that way until
 * it meets the edge or another polygon, and equal counts merge into one polygon with one more
 * vertex, scoring for the player on turn. The slide runs either in one call or as a per-frame
 * animation that moves one polygon at a time with the same move and merge code. Each tilt or
 * timeout passes the turn on and adds triangles, and a full grid or the largest polygon ends the
 * round.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Assertions;

public class GamePolygons : GameSameScreenMultiplayerScored {
    /// <summary>
    /// Grid size; CreateField sizes the arrays from these once, and every later loop indexes the
    /// arrays with the current values, so they must not change after OnAwake.
    /// </summary>
    public int rows = 5;
    public int columns = 5;
    /// <summary>
    /// Spacing in world units between tile centers, which is also how far an animated polygon
    /// travels per cell.
    /// </summary>
    public float distanceBtwTiles = 0.25f;
    /// <summary>
    /// World y of the grid's center; horizontally the grid is always centered on x = 0.
    /// </summary>
    public float fieldYCenter = 0.1f;

    public SpriteRenderer btnLeft;
    public SpriteRenderer btnRight;
    public SpriteRenderer btnUp;
    public SpriteRenderer btnDown;

    public SpriteRenderer prefabPolygon;
    /// <summary>
    /// The sprite for a polygon with n vertices is at index n-3, so index 0 is the triangle; the
    /// array length also sets the largest vertex count checked in WasMaxPolygonReached.
    /// </summary>
    public Sprite[] sprPolygonWithVertices = new Sprite[6];
    /// <summary>
    /// Points for creating a polygon, indexed like the sprites by vertex count minus 3; a merge
    /// always yields at least 4 vertices, so index 0 is never awarded.
    /// </summary>
    public int[] scoreForCreatingPolygon = new int[] { 1, 2, 3, 4, 5, 6 };

    public SpriteRenderer prefabTile;
    /// <summary>
    /// One tile renderer per cell, indexed [row][column]; row 0 is the top row and column 0 the
    /// leftmost.
    /// </summary>
    private SpriteRenderer[][] tiles;

    /// <summary>
    /// Game state per cell: 0 means empty, otherwise the vertex count of the polygon on it.
    /// </summary>
    private int[][] verticesOfPolygonOnTile;
    /// <summary>
    /// One polygon renderer per cell, made once and reused: it is shown with the matching sprite
    /// while the cell's count is above 0 and hidden otherwise.
    /// </summary>
    private SpriteRenderer[][] polygonsOnTiles;

    /// <summary>
    /// Index of the player on turn; it is -1 between rounds so the first ProceedToNextTurn call
    /// makes it 0.
    /// </summary>
    private int playerMakingTurn = -1;
    public SpriteRenderer turnProgressBar;
    /// <summary>
    /// Full-width x scale of the progress bar, read once in OnAwake and multiplied by the remaining
    /// fraction of the turn.
    /// </summary>
    private float turnProgressBarXScaleAtTurnStart;
    public float turnDurationLimitSec = 2.0f;
    /// <summary>
    /// Time.time when the current turn began; both the timeout and the bar width are measured from
    /// it.
    /// </summary>
    private float timestampTurnStarted;

    public int numNewTrianglesPerTurn = 2;
    /// <summary>
    /// Merge points collected during a tilt; they are paid out at the end of the turn only when
    /// animations are off.
    /// </summary>
    private int scoreEarnedThisTurn;

    public SpriteRenderer field;

    public AudioClip audioThump;
    public AudioClip audioTimeout;

    /// <summary>
    /// Chooses between sliding all polygons in one call or one by one over several frames; it also
    /// changes when points are paid and when the thump sound plays.
    /// </summary>
    public bool showAnimations;
    private bool isShowingTiltLeftAnimation = false;
    private bool isShowingTiltRightAnimation = false;
    private bool isShowingTiltUpAnimation = false;
    private bool isShowingTiltDownAnimation = false;
    /// <summary>
    /// Polygons still to slide in the current animated tilt, in processing order; the front entry
    /// is the moving one, identified by its cell before the move.
    /// </summary>
    private List<Tile> unprocessedAnimatedTiltingPolygons = new List<Tile>();
    /// <summary>
    /// World position where the moving polygon stops, taken from the stop cell's tile.
    /// </summary>
    private Vector2 stopPolygonTiltAtPos;
    /// <summary>
    /// Cell where the moving polygon ends up: the free cell before the obstacle, or the obstacle
    /// cell itself for a merge.
    /// </summary>
    private Tile stopPolygonTiltAtTile;
    /// <summary>
    /// Renderer being moved during the animation; it belongs to the source cell and is put back
    /// there once the state is updated.
    /// </summary>
    private SpriteRenderer tiltingPolygon;
    /// <summary>
    /// Animation speed in world units per second; with the default spacing of 0.25 a polygon
    /// crosses one cell in 0.25 seconds.
    /// </summary>
    public float polygonTiltDistPerSec = 1.0f;

    protected override void OnAwake() {
        base.OnAwake();

        CreateField();
        // The bar's scale at this point counts as a full turn, so it is read before any turn
        // shrinks it.
        turnProgressBarXScaleAtTurnStart = turnProgressBar.transform.localScale.x;
    }

    /// <summary>
    /// Centers the grid on x = 0 and fieldYCenter: with 5 columns and spacing 0.25, x0 = -0.5 and
    /// the columns sit at -0.5, -0.25, 0, 0.25 and 0.5; rows go downward from y0, so row 0 is the
    /// top.
    /// </summary>
    private void CreateField() {
        // Set on the prefab before cloning so every instantiated tile gets the theme background
        // color.
        prefabTile.color = GUITheme.CurrentTheme.cameraBackgroundColor;

        tiles = new SpriteRenderer[rows][];
        verticesOfPolygonOnTile = new int[rows][];
        polygonsOnTiles = new SpriteRenderer[rows][];
        float x0 = -distanceBtwTiles*(columns-1)*0.5f;
        float y0 = fieldYCenter+distanceBtwTiles*(rows-1)*0.5f;
        for(var row=0;row<rows;row++) {
            tiles[row] = new SpriteRenderer[columns];
            verticesOfPolygonOnTile[row] = new int[columns];
            polygonsOnTiles[row] = new SpriteRenderer[columns];
            for(var col=0;col<columns;col++) {
                var x = x0 + distanceBtwTiles * col;
                var y = y0 - distanceBtwTiles * row;

                // Tile
                tiles[row][col] = Object.Instantiate(prefabTile.gameObject,
                    new Vector3(x, y, 0), Quaternion.identity
                    ).GetComponent<SpriteRenderer>();
                verticesOfPolygonOnTile[row][col] = 0;

                // Polygon
                polygonsOnTiles[row][col] = Object.Instantiate(prefabPolygon.gameObject,
                    new Vector3(x, y, 0), Quaternion.identity
                    ).GetComponent<SpriteRenderer>();
                // Polygons start hidden because every cell starts empty.
                polygonsOnTiles[row][col].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Clears the grid and hides the bar until the round starts; playerMakingTurn returns to -1 so
    /// the first turn goes to player 0.
    /// </summary>
    protected override void OnNewRoundScheduled() {
        ResetField();
        turnProgressBar.gameObject.SetActive(false);

        playerMakingTurn = -1;
        field.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    protected override void OnRoundStarted() {
        if(isTimerOn) {
            turnProgressBar.gameObject.SetActive(true);
        }

        // Starting the first turn also places the first triangles on the empty grid.
        ProceedToNextTurn();
    }

    protected override void OnRoundEnded() {
        if(isTimerOn) {
            turnProgressBar.gameObject.SetActive(false);
        }
    }
    
    /// <summary>
    /// Empties every cell in both the state and the view; the renderers are kept for reuse.
    /// </summary>
    private void ResetField() {
        for(var row=0;row<rows;row++) {
            for(var col=0;col<columns;col++) {
                verticesOfPolygonOnTile[row][col] = 0;
                polygonsOnTiles[row][col].gameObject.SetActive(false);
            }
        }
    }

    // Overrides GameSameScreenMultiplayer.HandleOnTouchDownEvent
    protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
        var spr = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
        // Inactive sprites are ignored, which keeps the direction buttons from reacting while
        // HideButtons has them switched off during an animation.
        if(null == spr || !spr.gameObject.activeSelf) return;
        if(IsGameInteractable()) {
            OnSpriteTapped(spr);
        }
    }

    /// <summary>
    /// Only the four direction buttons react; taps on tiles or polygons do nothing.
    /// </summary>
    private void OnSpriteTapped(SpriteRenderer s) {
        if(btnLeft == s) {
            TiltFieldLeft();
        } else if(btnRight == s) {
            TiltFieldRight();
        } else if(btnUp == s) {
            TiltFieldUp();
        } else if(btnDown == s) {
            TiltFieldDown();
        }
    }

    /// <summary>
    /// Each of the four tilt methods dispatches on showAnimations; both paths end in
    /// ProceedToNextTurn, the animated one only after the last polygon has stopped.
    /// </summary>
    private void TiltFieldLeft() {
        if(showAnimations) {
            TiltFieldLeftAnimated();
        } else {
            TiltFieldLeftInstantly();
        }
    }

    private void TiltFieldRight() {
        if(showAnimations) {
            TiltFieldRightAnimated();
        } else {
            TiltFieldRightInstantly();
        }
    }

    private void TiltFieldUp() {
        if(showAnimations) {
            TiltFieldUpAnimated();
        } else {
            TiltFieldUpInstantly();
        }
    }

    private void TiltFieldDown() {
        if (showAnimations) {
            TiltFieldDownAnimated();
        } else {
            TiltFieldDownInstantly();
        }
    }

    /// <summary>
    /// Scans each row from the left so polygons nearer the left edge settle first and later ones
    /// stop against them or merge into them. Example row [0,3,3]: column 1 moves to column 0, then
    /// column 2 finds the 3 in column 0 and merges into a 4 there.
    /// </summary>
    private void TiltFieldLeftInstantly() {
        for(var row=0;row<rows;row++) {
            for(var col=0;col<columns;col++) {
                if(verticesOfPolygonOnTile[row][col] > 0) {
                    PushPolygonLeftInstantly(row, col);
                }
            }
        }

        ProceedToNextTurn();
    }

    /// <summary>
    /// Mirror of the left tilt: each row is scanned from the right edge inward.
    /// </summary>
    private void TiltFieldRightInstantly() {
        for(var row=0;row<rows;row++) {
            for(var col=columns-1;col>=0;col--) {
                if(verticesOfPolygonOnTile[row][col] > 0) {
                    PushPolygonRightInstantly(row, col);
                }
            }
        }

        ProceedToNextTurn();
    }

    /// <summary>
    /// Row 0 is the top, so scanning from row 0 downward settles the polygons nearest the top
    /// first.
    /// </summary>
    private void TiltFieldUpInstantly() {
        for(var row=0;row<rows;row++) {
            for(var col=0;col<columns;col++) {
                if(verticesOfPolygonOnTile[row][col] > 0) {
                    PushPolygonUpInstantly(row, col);
                }
            }
        }

        ProceedToNextTurn();
    }

    /// <summary>
    /// Rows are scanned from the bottom up so the lowest polygons settle first.
    /// </summary>
    private void TiltFieldDownInstantly() {
        for(var row=rows-1;row>=0;row--) {
            for(var col=0;col<columns;col++) {
                if(verticesOfPolygonOnTile[row][col] > 0) {
                    PushPolygonDownInstantly(row, col);
                }
            }
        }

        ProceedToNextTurn();
    }

    /// <summary>
    /// Slides the polygon at (row, column) left: it merges into the nearest polygon in that
    /// direction if their vertex counts match, otherwise stops in the cell just right of it, which
    /// is column 0 when the obstacle is -1.
    /// </summary>
    private void PushPolygonLeftInstantly(int row, int column) {
        int columnObstacle = GetObstacleColumnWhenTiltingLeftFrom(row, column);

        // Can a polygon be created?
        if(columnObstacle >= 0 && verticesOfPolygonOnTile[row][columnObstacle] == verticesOfPolygonOnTile[row][column]) {
            MergePolygonFromIntoInstantly(row, column, row, columnObstacle);
        } else {
            // When the obstacle sits right next to the polygon this target is its own cell, and
            // the move returns early.
            MovePolygonFromToInstantly(row, column, row, columnObstacle+1);
        }
    }

    /// <summary>
    /// Returns the column of the first occupied cell left of the given one, or -1 when the row is
    /// empty up to the edge.
    /// </summary>
    private int GetObstacleColumnWhenTiltingLeftFrom(int row, int column) {
        int columnObstacle = column-1;
        while(columnObstacle >= 0 && verticesOfPolygonOnTile[row][columnObstacle] == 0) {
            columnObstacle--;
        }
        return columnObstacle;
    }

    /// <summary>
    /// Same as the left push, with an obstacle of columns standing for the right edge, so the
    /// fallback target is columns-1.
    /// </summary>
    private void PushPolygonRightInstantly(int row, int column) {
        int columnObstacle = GetObstacleColumnWhenTiltingRightFrom(row, column);

        // Can a polygon be created?
        if(columnObstacle < columns && verticesOfPolygonOnTile[row][columnObstacle] == verticesOfPolygonOnTile[row][column]) {
            MergePolygonFromIntoInstantly(row, column, row, columnObstacle);
        } else {
            MovePolygonFromToInstantly(row, column, row, columnObstacle-1);
        }
    }

    /// <summary>
    /// Returns the first occupied column right of the given one, or columns when there is none.
    /// </summary>
    private int GetObstacleColumnWhenTiltingRightFrom(int row, int column) {
        int columnObstacle = column+1;
        while(columnObstacle < columns && verticesOfPolygonOnTile[row][columnObstacle] == 0) {
            columnObstacle++;
        }
        return columnObstacle;
    }

    /// <summary>
    /// Up means toward row 0; a rowObstacle of -1 stands for the top edge.
    /// </summary>
    private void PushPolygonUpInstantly(int row, int column) {
        int rowObstacle = GetObstacleRowWhenTiltingUpFrom(row, column);
        // Can a polygon be created?
        if(rowObstacle >= 0 && verticesOfPolygonOnTile[rowObstacle][column] == verticesOfPolygonOnTile[row][column]) {
            MergePolygonFromIntoInstantly(row, column, rowObstacle, column);
        } else {
            MovePolygonFromToInstantly(row, column, rowObstacle+1, column);
        }
    }

    /// <summary>
    /// Returns the first occupied row above the given cell, or -1 when there is none.
    /// </summary>
    private int GetObstacleRowWhenTiltingUpFrom(int row, int column) {
        int rowObstacle = row-1;
        while(rowObstacle >= 0 && verticesOfPolygonOnTile[rowObstacle][column] == 0) {
            rowObstacle--;
        }
        return rowObstacle;
    }

    /// <summary>
    /// Down means toward the last row; a rowObstacle of rows stands for the bottom edge.
    /// </summary>
    private void PushPolygonDownInstantly(int row, int column) {
        int rowObstacle = GetObstacleRowWhenTiltingDownFrom(row, column);
        // Can a polygon be created?
        if(rowObstacle < rows && verticesOfPolygonOnTile[rowObstacle][column] == verticesOfPolygonOnTile[row][column]) {
            MergePolygonFromIntoInstantly(row, column, rowObstacle, column);
        } else {
            MovePolygonFromToInstantly(row, column, rowObstacle-1, column);
        }
    }
    
    /// <summary>
    /// Returns the first occupied row below the given cell, or rows when there is none.
    /// </summary>
    private int GetObstacleRowWhenTiltingDownFrom(int row, int column) {
        int rowObstacle = row+1;
        while(rowObstacle < rows && verticesOfPolygonOnTile[rowObstacle][column] == 0) {
            rowObstacle++;
        }
        return rowObstacle;
    }

    /// <summary>
    /// Combines the source polygon into a target with the same vertex count: the target gains one
    /// vertex, the current player's color and the matching sprite, and the source is emptied.
    /// Example: two triangles give 4 vertices, sprite index 1 and scoreForCreatingPolygon[1]
    /// points.
    /// </summary>
    private void MergePolygonFromIntoInstantly(int fromRow, int fromColumn, int intoRow, int intoColumn) {
        // In the animated path a polygon that cannot move has its own cell as stop cell and
        // compares equal to itself, so this return keeps it from merging with itself.
        if(fromRow == intoRow && fromColumn == intoColumn) return;

        verticesOfPolygonOnTile[intoRow][intoColumn]++;
        verticesOfPolygonOnTile[fromRow][fromColumn] = 0;

        var numVertices = verticesOfPolygonOnTile[intoRow][intoColumn];
        polygonsOnTiles[intoRow][intoColumn].sprite = sprPolygonWithVertices[numVertices-3];
        polygonsOnTiles[intoRow][intoColumn].color = PlayersColors.GetColorOfPlayer(playerMakingTurn);
        polygonsOnTiles[intoRow][intoColumn].gameObject.SetActive(true);
        polygonsOnTiles[fromRow][fromColumn].gameObject.SetActive(false);

        var score = scoreForCreatingPolygon[numVertices-3];
        // Points are always added to the turn total; with animations they are also paid at once
        // per merge, because ProceedToNextTurn pays the total only when animations are off.
        scoreEarnedThisTurn += score;
        if (showAnimations) {
            EarnPoints(score, playerMakingTurn);
        }
    }

    /// <summary>
    /// Moves a polygon to an empty cell by copying its vertex count, sprite and color to that
    /// cell's renderer and hiding the source renderer; the renderers themselves stay on their own
    /// cells.
    /// </summary>
    private void MovePolygonFromToInstantly(int fromRow, int fromColumn, int toRow, int toColumn) {
        // Returns early when the polygon already sits where it would stop, so nothing is hidden
        // and no sound plays.
        if(fromRow == toRow && fromColumn == toColumn) return;

        verticesOfPolygonOnTile[toRow][toColumn] = verticesOfPolygonOnTile[fromRow][fromColumn];
        verticesOfPolygonOnTile[fromRow][fromColumn] = 0;

        polygonsOnTiles[toRow][toColumn].sprite = polygonsOnTiles[fromRow][fromColumn].sprite;
        polygonsOnTiles[toRow][toColumn].color = polygonsOnTiles[fromRow][fromColumn].color;
        polygonsOnTiles[toRow][toColumn].gameObject.SetActive(true);
        polygonsOnTiles[fromRow][fromColumn].gameObject.SetActive(false);

        if(showAnimations) {
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioThump);
        }
    }

    /// <summary>
    /// Ends the current turn and starts the next; it is reached after an instant tilt, after the
    /// last polygon of an animated tilt, on a timeout and at the start of a round.
    /// </summary>
    private void ProceedToNextTurn() {
        isShowingTiltLeftAnimation =
            isShowingTiltRightAnimation =
            isShowingTiltUpAnimation =
            isShowingTiltDownAnimation = false;
        ShowButtons();

        // Must run before playerMakingTurn advances, since it credits the player who just moved.
        if(!showAnimations) {
            ProcessEarnedScore();
        }

        timestampTurnStarted = Time.time;

        // Cycles through the players: with 3 players the sequence is -1, 0, 1, 2, 0.
        playerMakingTurn = (playerMakingTurn+1) % numPlayers;
        if(isTimerOn) {
            turnProgressBar.color = PlayersColors.GetColorOfPlayerWithAlpha(playerMakingTurn, turnProgressBar.color.a);
            UpdateTurnProgressBar();
        }
        field.color = PlayersColors.GetColorOfPlayerWithAlpha(playerMakingTurn, 0.33f);
        btnLeft.color = PlayersColors.GetColorOfPlayerWithAlpha(playerMakingTurn, 0.5f);
        btnRight.color = PlayersColors.GetColorOfPlayerWithAlpha(playerMakingTurn, 0.5f);
        btnUp.color = PlayersColors.GetColorOfPlayerWithAlpha(playerMakingTurn, 0.5f);
        btnDown.color = PlayersColors.GetColorOfPlayerWithAlpha(playerMakingTurn, 0.5f);

        // Can we add any polygons?
        if(!ShowAFewTriangles()) {
            OnFieldFull();
        }

        // Checked after the new triangles are placed, against the merges made during the finished
        // tilt.
        if(WasMaxPolygonReached()) {
            EndRound();
        }
    }

    /// <summary>
    /// Pays the collected merge points to the current player and clears them, or plays the thump
    /// when the tilt earned nothing.
    /// </summary>
    private void ProcessEarnedScore() {
        if(scoreEarnedThisTurn > 0) {
            EarnPoints(scoreEarnedThisTurn, playerMakingTurn);
            scoreEarnedThisTurn = 0;
        } else {
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioThump);
        }
    }

    /// <summary>
    /// Places min(free cells, numNewTrianglesPerTurn) triangles on distinct random empty cells,
    /// removing each picked cell from the list so it cannot be picked twice; with 1 free cell and 2
    /// per turn one triangle is placed. Returns false only when no cell was empty.
    /// </summary>
    private bool ShowAFewTriangles() {
        var freeTiles = GetEmptyTiles();
        if(freeTiles.Count == 0) return false;

        var numTrianglesToAdd = Mathf.Min(freeTiles.Count, numNewTrianglesPerTurn);
        for(var i=0;i<numTrianglesToAdd;i++) {
            var randIndex = Random.Range(0, freeTiles.Count);
            var freeTile = freeTiles[randIndex];
            freeTiles.RemoveAt(randIndex);
            ShowTriangleAt(freeTile.row, freeTile.column);
        }

        return true;
    }

    private void ShowTriangleAt(int row, int column) {
        var renderer = polygonsOnTiles[row][column];
        renderer.gameObject.SetActive(true);
        renderer.sprite = sprPolygonWithVertices[0];
        renderer.color = PlayersColors.GetColorOfPlayer(playerMakingTurn);
        verticesOfPolygonOnTile[row][column] = 3;
    }

    private void OnFieldFull() {
        EndRound();
    }

    /// <summary>
    /// With 6 sprites the largest count is 3 + 6 - 1 = 8 vertices, the last sprite; reaching it in
    /// any cell ends the round.
    /// </summary>
    private bool WasMaxPolygonReached() {
        int maxScorePolygon = 3 + sprPolygonWithVertices.Length - 1;
        for(var  row=0;row<rows;row++) {
            for(var col=0;col<columns;col++) {
                if(verticesOfPolygonOnTile[row][col] >= maxScorePolygon) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// While players may act only the turn timer runs; during an animation IsGameInteractable is
    /// false and the animation is stepped instead.
    /// </summary>
    protected override void Update() {
        base.Update();

        if(IsGameInteractable()) {
            if(isTimerOn) {
                UpdateTurnProgress();
            }
        } else if(IsShowingTiltAnimation()) {
            UpdateTiltAnimation();
        }
    }

    /// <summary>
    /// Once the limit passes, the turn is skipped without a tilt and the next player gets the turn
    /// along with new triangles.
    /// </summary>
    private void UpdateTurnProgress() {
        var timePassedSec = Time.time - timestampTurnStarted;
        if (timePassedSec > turnDurationLimitSec) {
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioTimeout);
            ProceedToNextTurn();
        } else {
            UpdateTurnProgressBar();
        }
    }

    private void UpdateTurnProgressBar() {
        var timePassedSec = Time.time - timestampTurnStarted;
        // Fraction of the turn left: with a 2 s limit and 0.5 s passed it is 0.75, so the bar is
        // three quarters of its starting width.
        var progressLeft = (turnDurationLimitSec-timePassedSec)/turnDurationLimitSec;
        var scaleX = turnProgressBarXScaleAtTurnStart * progressLeft;
        turnProgressBar.transform.localScale = new Vector3(scaleX, turnProgressBar.transform.localScale.y, 1);
    }

    /// <summary>
    /// Cell coordinates; as a value type, copies such as stopPolygonTiltAtTile can be changed
    /// without touching the queued entries.
    /// </summary>
    struct Tile {
        public int row;
        public int column;
    }

    /// <summary>
    /// Lists the empty cells in row-major order.
    /// </summary>
    private List<Tile> GetEmptyTiles() {
        var emptyTiles = new List<Tile>();
        for(var row=0;row<rows;row++) {
            for(var col=0;col<columns;col++) {
                if(verticesOfPolygonOnTile[row][col] == 0) {
                    emptyTiles.Add(new Tile(){
                        row=row, column=col
                    });
                }
            }
        }
        return emptyTiles;
    }

    /// <summary>
    /// Hides the buttons, queues the polygons in the same order as the instant tilt and starts the
    /// first one; the flag set here blocks input until ProceedToNextTurn clears it.
    /// </summary>
    private void TiltFieldLeftAnimated() {
        HideButtons();
        SortTilesForAnimatedTiltLeft();
        isShowingTiltLeftAnimation = true;
        SwitchToTiltNextPolygon();
    }

    private void TiltFieldRightAnimated() {
        HideButtons();
        SortTilesForAnimatedTiltRight();
        isShowingTiltRightAnimation = true;
        SwitchToTiltNextPolygon();
    }

    private void TiltFieldUpAnimated() {
        HideButtons();
        SortTilesForAnimatedTiltUp();
        isShowingTiltUpAnimation = true;
        SwitchToTiltNextPolygon();
    }

    private void TiltFieldDownAnimated() {
        HideButtons();
        SortTilesForAnimatedTiltDown();
        isShowingTiltDownAnimation = true;
        SwitchToTiltNextPolygon();
    }

    /// <summary>
    /// Queues occupied cells left to right in each row, the order TiltFieldLeftInstantly uses.
    /// </summary>
    private void SortTilesForAnimatedTiltLeft() {
        unprocessedAnimatedTiltingPolygons.Clear();
        for(var row=0;row<rows;row++) {
            for(var col=0;col<columns;col++) {
                if(verticesOfPolygonOnTile[row][col] > 0) {
                    unprocessedAnimatedTiltingPolygons.Add(new Tile() {
                        row=row, column=col
                    });
                }
            }
        }        
    }

    private void SortTilesForAnimatedTiltRight() {
        unprocessedAnimatedTiltingPolygons.Clear();
        for(var row=0;row<rows;row++) {
            for(var col=columns-1;col>=0;col--) {
                if(verticesOfPolygonOnTile[row][col] > 0) {
                    unprocessedAnimatedTiltingPolygons.Add(new Tile() {
                        row=row, column=col
                    });
                }
            }
        }
    }

    /// <summary>
    /// Same order as the left tilt with the top row first, which suits sliding up since each row is
    /// done before the one below it.
    /// </summary>
    private void SortTilesForAnimatedTiltUp() {
        unprocessedAnimatedTiltingPolygons.Clear();
        for(var row=0;row<rows;row++) {
            for(var col=0;col<columns;col++) {
                if(verticesOfPolygonOnTile[row][col] > 0) {
                    unprocessedAnimatedTiltingPolygons.Add(new Tile() {
                        row=row, column=col
                    });
                }
            }
        }
    }

    private void SortTilesForAnimatedTiltDown() {
        unprocessedAnimatedTiltingPolygons.Clear();
        for(var row=rows-1;row>=0;row--) {
            for(var col=0;col<columns;col++) {
                if(verticesOfPolygonOnTile[row][col] > 0) {
                    unprocessedAnimatedTiltingPolygons.Add(new Tile() {
                        row=row, column=col
                    });
                }
            }
        }
    }

    /// <summary>
    /// Blocks taps and the turn timer while a tilt animation runs.
    /// </summary>
    public override bool IsGameInteractable() {
        return !IsShowingTiltAnimation() && base.IsGameInteractable();
    }

    private bool IsShowingTiltAnimation() {
        return isShowingTiltLeftAnimation
            || isShowingTiltRightAnimation
            || isShowingTiltUpAnimation
            || isShowingTiltDownAnimation;
    }
    
    /// <summary>
    /// One frame of the animation: either commit the current polygon or move it further.
    /// </summary>
    private void UpdateTiltAnimation() {
        if(HasCurPolygonCompletedTilting()) {
            OnCurPolygonCompletedTilting();
        } else {
            UpdateCurPolygonTilt();
        }
    }

    /// <summary>
    /// The position is clamped to the stop point while moving, so these checks become true exactly
    /// on arrival; a polygon that does not move starts at its stop point and completes on the first
    /// frame.
    /// </summary>
    private bool HasCurPolygonCompletedTilting() {
        if(isShowingTiltLeftAnimation) {
            return tiltingPolygon.transform.position.x <= stopPolygonTiltAtPos.x;
        } else if(isShowingTiltRightAnimation) {
            return tiltingPolygon.transform.position.x >= stopPolygonTiltAtPos.x;
        } else if(isShowingTiltUpAnimation) {
            return tiltingPolygon.transform.position.y >= stopPolygonTiltAtPos.y;
        } else if(isShowingTiltDownAnimation) {
            return tiltingPolygon.transform.position.y <= stopPolygonTiltAtPos.y;
        }
        return true;
    }

    /// <summary>
    /// Commits the finished slide to the grid with the same merge and move code as the instant
    /// tilt, then returns the moved renderer to its own cell, where it is now hidden or unchanged
    /// if the polygon did not move.
    /// </summary>
    private void OnCurPolygonCompletedTilting() {
        if (CanCurPolygonMergeAtStopTile()) {
            MergePolygonFromIntoInstantly(
                unprocessedAnimatedTiltingPolygons[0].row,
                unprocessedAnimatedTiltingPolygons[0].column,
                stopPolygonTiltAtTile.row,
                stopPolygonTiltAtTile.column
            );
        } else {
            MovePolygonFromToInstantly(
                unprocessedAnimatedTiltingPolygons[0].row,
                unprocessedAnimatedTiltingPolygons[0].column,
                stopPolygonTiltAtTile.row,
                stopPolygonTiltAtTile.column
            );
        }
        // Must follow the state update: the destination renderer now shows the polygon, and
        // without this the source renderer would stay at the stop position when it is next shown.
        PutCurPolygonBackAtProperPlaceAfterAnimation();

        // The entry is removed only after the merge or move, since both read it as the source
        // cell.
        unprocessedAnimatedTiltingPolygons.RemoveAt(0);
        SwitchToTiltNextPolygon();
    }

    private bool CanCurPolygonMergeAtStopTile() {
        return verticesOfPolygonOnTile[unprocessedAnimatedTiltingPolygons[0].row][unprocessedAnimatedTiltingPolygons[0].column]
            == verticesOfPolygonOnTile[stopPolygonTiltAtTile.row][stopPolygonTiltAtTile.column];
    }

    /// <summary>
    /// An empty queue means the tilt is over and the turn advances; otherwise the front polygon
    /// becomes the moving one.
    /// </summary>
    private void SwitchToTiltNextPolygon() {
        if(unprocessedAnimatedTiltingPolygons.Count == 0) {
            ProceedToNextTurn();
        } else {
            tiltingPolygon = polygonsOnTiles[
                unprocessedAnimatedTiltingPolygons[0].row
            ]
            [
                unprocessedAnimatedTiltingPolygons[0].column
            ];

            CalculateWhereToStopCurPolygonTilt();
        }
    }

    /// <summary>
    /// Applies the instant push's obstacle rules but only computes the target; it runs when a
    /// polygon becomes current, after the earlier ones are committed, so it sees the grid as the
    /// instant tilt would at that point.
    /// </summary>
    private void CalculateWhereToStopCurPolygonTilt() {
        var tilePolygon = unprocessedAnimatedTiltingPolygons[0];
        // Starts as the polygon's own cell; only the row or column along the tilt axis is changed
        // below.
        stopPolygonTiltAtTile = tilePolygon;

        if(isShowingTiltLeftAnimation) {
            var columnObstacle = GetObstacleColumnWhenTiltingLeftFrom(tilePolygon.row, tilePolygon.column);
            // Can a polygon be created?
            if(columnObstacle >= 0 && verticesOfPolygonOnTile[tilePolygon.row][columnObstacle] == verticesOfPolygonOnTile[tilePolygon.row][tilePolygon.column]) {
                stopPolygonTiltAtTile.column = columnObstacle;
            } else {
                stopPolygonTiltAtTile.column = columnObstacle+1;
            }
        } else if(isShowingTiltRightAnimation) {
            var columnObstacle = GetObstacleColumnWhenTiltingRightFrom(tilePolygon.row, tilePolygon.column);
            // Can a polygon be created?
            if(columnObstacle < columns && verticesOfPolygonOnTile[tilePolygon.row][columnObstacle] == verticesOfPolygonOnTile[tilePolygon.row][tilePolygon.column]) {
                stopPolygonTiltAtTile.column = columnObstacle;
            } else {
                stopPolygonTiltAtTile.column = columnObstacle-1;
            }
        } else if(isShowingTiltUpAnimation) {
            var rowObstacle = GetObstacleRowWhenTiltingUpFrom(tilePolygon.row, tilePolygon.column);
            // Can a polygon be created?
            if(rowObstacle >= 0 && verticesOfPolygonOnTile[rowObstacle][tilePolygon.column] == verticesOfPolygonOnTile[tilePolygon.row][tilePolygon.column]) {
                stopPolygonTiltAtTile.row = rowObstacle;
            } else {
                stopPolygonTiltAtTile.row = rowObstacle+1;
            }
        } else if(isShowingTiltDownAnimation) {
            var rowObstacle = GetObstacleRowWhenTiltingDownFrom(tilePolygon.row, tilePolygon.column);
            // Can a polygon be created?
            if(rowObstacle < rows && verticesOfPolygonOnTile[rowObstacle][tilePolygon.column] == verticesOfPolygonOnTile[tilePolygon.row][tilePolygon.column]) {
                stopPolygonTiltAtTile.row = rowObstacle;
            } else {
                stopPolygonTiltAtTile.row = rowObstacle-1;
            }
        }

        stopPolygonTiltAtPos = GetTilePos(stopPolygonTiltAtTile);
    }

    /// <summary>
    /// Advances the polygon by polygonTiltDistPerSec times deltaTime toward the stop point without
    /// passing it: at 1 unit per second and 0.02 s per frame it moves 0.02 units.
    /// </summary>
    private void UpdateCurPolygonTilt() {
        if(isShowingTiltLeftAnimation) {
            var x = Mathf.Max(stopPolygonTiltAtPos.x,
                tiltingPolygon.transform.position.x - Time.deltaTime*polygonTiltDistPerSec
            );
            tiltingPolygon.transform.position = new Vector2(x, tiltingPolygon.transform.position.y);
        } else if(isShowingTiltRightAnimation) {
            var x = Mathf.Min(stopPolygonTiltAtPos.x,
                tiltingPolygon.transform.position.x + Time.deltaTime*polygonTiltDistPerSec
            );
            tiltingPolygon.transform.position = new Vector2(x, tiltingPolygon.transform.position.y);
        } else if(isShowingTiltUpAnimation) {
            var y = Mathf.Min(stopPolygonTiltAtPos.y,
                tiltingPolygon.transform.position.y + Time.deltaTime*polygonTiltDistPerSec
            );
            tiltingPolygon.transform.position = new Vector2(tiltingPolygon.transform.position.x, y);
        } else if(isShowingTiltDownAnimation) {
            var y = Mathf.Max(stopPolygonTiltAtPos.y,
                tiltingPolygon.transform.position.y - Time.deltaTime*polygonTiltDistPerSec
            );
            tiltingPolygon.transform.position = new Vector2(tiltingPolygon.transform.position.x, y);
        }
    }

    private Vector2 GetTilePos(Tile tile) {
        return tiles[tile.row][tile.column].transform.position;
    }

    private void PutCurPolygonBackAtProperPlaceAfterAnimation() {
        tiltingPolygon.transform.position = GetTilePos(unprocessedAnimatedTiltingPolygons[0]);
    }

    private void HideButtons() {
        btnLeft.gameObject.SetActive(false);
        btnRight.gameObject.SetActive(false);
        btnUp.gameObject.SetActive(false);
        btnDown.gameObject.SetActive(false);
    }

    /// <summary>
    /// Called at every new turn, which is how the buttons come back after an animation.
    /// </summary>
    private void ShowButtons() {
        btnLeft.gameObject.SetActive(true);
        btnRight.gameObject.SetActive(true);
        btnUp.gameObject.SetActive(true);
        btnDown.gameObject.SetActive(true);
    }
}
