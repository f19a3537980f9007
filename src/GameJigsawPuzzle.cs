/*
 * Builds a rows-by-columns grid of square tiles, each carrying four coloured connector sprites,
 * and runs a rotate-and-match round on it. OnAwake picks the colour count and creates the grid
 * once. Each scheduled round resets every tile and deals connector owners so that no two facing
 * connectors match. A tap on an unglued, idle tile starts an animated 90-degree clockwise turn in
 * Update. When the turn finishes, the tile's owners are shifted instead of keeping the rotation,
 * and any connector matching the facing neighbour connector glues both tiles and may score. The
 * round ends once no unglued tile can still score for a player.
 */
using UnityEngine;
using System;

using Object = UnityEngine.Object;

public class GameJigsawPuzzle : GameSameScreenMultiplayerScored {

    /// <summary>
    /// Listed in clockwise order starting at the right, so a direction's index times 90 degrees is
    /// its clockwise angle from RIGHT, and the index doubles as the slot in Tile.connectors.
    /// </summary>
    private enum Direction {
        RIGHT,
        DOWN,
        LEFT,
        UP,
        NUM_OF
    }

    public SpriteRenderer prefabTile;
    public SpriteRenderer prefabConnectorRight;

    /// <summary>
    /// Logical state of one grid cell; the instantiated tile object is reached through its
    /// collider.
    /// </summary>
    class Tile {
        public int row;
        public int column;
        public Collider2D collider; // = transform
        public bool isRotating;
        /// <summary>
        /// Degrees turned so far in the current quarter turn, from 0 to 90.
        /// </summary>
        public float angle;
        public Connector[] connectors = new Connector[(int)Direction.NUM_OF];
        public bool isGlued;
    }

    /// <summary>
    /// One coloured edge marker; its sprite is a child of its tile's transform, so it turns with
    /// the tile during the animation.
    /// </summary>
    class Connector {
        public const int NO_OWNER = -1;
        public SpriteRenderer spr; // = transform
        public Tile tile;
        public int direction; // Direction
        /// <summary>
        /// Index passed to PlayersColors; values from numPlayers up to numColors - 1 are colours
        /// that no player can score with.
        /// </summary>
        public int owner = NO_OWNER;
    }

    /// <summary>
    /// Indexed as tiles[row][column]; row 0 is the top row on screen.
    /// </summary>
    private Tile[][] tiles;

    public int rows = 6;
    public int columns = 6;
    public float distanceBtwTiles = 0.2f;
    [CanBeZero, CanBeNegative]
    public float fieldYCenter = 0.1f;
    public float rotatableTileScale = 0.9f;
    public float gluedTileScale = 1;
    public float connectorRelDistFromCenter = 0.35f;
    public float tileRotatePerSec = 360;

    public SpriteRenderer field;

    public AudioClip audioRotate;

    /// <summary>
    /// When set, connectors next to glued tiles or the grid edge are faded once a match happens.
    /// </summary>
    public bool hideGluedConnectors;
    /// <summary>
    /// Number of distinct owners dealt to connectors.
    /// </summary>
    private int numColors;

    protected override void OnAwake()
    {
        base.OnAwake ();
        // One player gets 6 colours; otherwise 2 per player capped at 6, so 2 players get 4
        // colours and owners 2 and 3 score for nobody.
        if (numPlayers == 1) {
            numColors = 6;
        } else {
            numColors = Mathf.Min(6, numPlayers * 2);
        }
        CreateField ();
    }

    /// <summary>
    /// Instantiated tiles take their colour from SetTileGlued rather than from the prefab colour
    /// set here.
    /// </summary>
    protected override void ApplyCurrentGUITheme()
    {
        base.ApplyCurrentGUITheme();
        prefabTile.color = GUITheme.CurrentTheme.cameraBackgroundColor;
        field.color = GUITheme.CurrentTheme.cameraBackgroundColor;
    }

    private void CreateField()
    {
        tiles = new Tile[rows][];
        // Centres the grid horizontally at 0 and vertically at fieldYCenter; with 6 columns and
        // spacing 0.2, x runs from -0.5 to 0.5 in steps of 0.2.
        float firstX = -distanceBtwTiles * (columns - 1) * 0.5f;
        float firstY = fieldYCenter + distanceBtwTiles * (rows - 1) * 0.5f;
        for (int r = 0; r < rows; r++) {
            tiles[r] = new Tile[columns];
            for (int c = 0; c < columns; c++) {
                float x = firstX + distanceBtwTiles * c;
                float y = firstY - distanceBtwTiles * r;
                CreateTileAt(r, c, new Vector3(x, y, 0));
            }
        }
    }

    private void CreateTileAt(int row, int column, Vector3 pos) {
        Tile tile = new Tile ();

        GameObject tileObj = Object.Instantiate(
            prefabTile.gameObject, 
            pos, 
            Quaternion.identity
        );
        // This collider is what taps are matched against in OnColliderTapped.
        tile.collider = tileObj.GetComponent (typeof(Collider2D)) as Collider2D;
        tile.row = row;
        tile.column = column;

        for (int i = 0; i < (int)Direction.NUM_OF; i++) {
            CreateConnectorOnTile (tile, i);
        }
        tiles [row] [column] = tile;
    }

    /// <summary>
    /// Every connector is spawned on the tile's right side, then swung around the tile centre by 90
    /// * direction degrees clockwise; DOWN (1) ends up below, UP (3) above.
    /// </summary>
    private void CreateConnectorOnTile(Tile tile, int direction) {
        Vector3 pos = tile.collider.transform.position + 
            new Vector3(distanceBtwTiles * connectorRelDistFromCenter, 0, 0);

        SpriteRenderer conSpr = Object.Instantiate(
            prefabConnectorRight.gameObject,
            pos,
            prefabConnectorRight.transform.localRotation
        ).GetComponent<SpriteRenderer>();
        // Parenting before RotateAround keeps the connector attached, so it follows the tile's
        // later rotation and scale.
        conSpr.transform.parent = tile.collider.transform;
        conSpr.transform.RotateAround(
            tile.collider.transform.position,
            Vector3.back, 
            90 * direction
        );

        Connector conn = new Connector ();
        conn.spr = conSpr;
        conn.tile = tile;
        conn.direction = direction;
        tile.connectors [direction] = conn;
    }

    /// <summary>
    /// Resetting first leaves every tile unglued and upright before owners are dealt.
    /// </summary>
    protected override void OnNewRoundScheduled ()
    {
        ResetField ();
        SetRandomOwnersForConnectorsWithoutMatchingNeighbors ();
    }

    protected override void OnRoundStarted ()
    {
    }

    protected override void OnRoundEnded ()
    {
    }

    /// <summary>
    /// Also undoes any alpha fading, since SetConnectorOwner writes a fresh colour.
    /// </summary>
    private void ResetField()
    {
        for (int r = 0; r < rows; r++) {
            for (int c = 0; c < columns; c++) {
                Tile tile = tiles [r] [c];
                tile.isRotating = false;
                tile.angle = 0;
                tile.collider.transform.localRotation = Quaternion.identity;
                SetTileGlued (tile, false);
                ResetTileConnectors (tile);
            }
        }
    }

    private void SetTileGlued(Tile tile, bool isGlued)
    {
        tile.isGlued = isGlued;
        // Unglued tiles are drawn at rotatableTileScale and glued ones at gluedTileScale, both
        // relative to the prefab scale.
        tile.collider.transform.localScale = prefabTile.transform.localScale * (isGlued ? gluedTileScale : rotatableTileScale);
        tile.collider.GetComponent<SpriteRenderer>().color = isGlued ? 
            GUITheme.CurrentTheme.gameObjectSecondaryColor : 
            GUITheme.CurrentTheme.gameObjectPrimaryColor;
    }

    private void ResetTileConnectors(Tile tile)
    {
        foreach (Connector con in tile.connectors) {
            con.spr.gameObject.SetActive (true);
            // NO_OWNER shows the primary theme colour.
            SetConnectorOwner (con, Connector.NO_OWNER);
        }
    }

    private void SetConnectorOwner(Connector connector, int owner)
    {
        connector.owner = owner;
        if (owner == Connector.NO_OWNER) {
            connector.spr.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
        } else {
            connector.spr.color = PlayersColors.GetColorOfPlayer(owner);
        }
    }

    private void SetRandomOwnersForConnectors()
    {
        for (int r = 0; r < rows; r++) {
            for (int c = 0; c < columns; c++) {
                Tile tile = tiles[r][c];
                foreach (Connector con in tile.connectors) {
                    SetConnectorOwner (con, UnityEngine.Random.Range(0, numColors));
                }
            }
        }
    }

    /// <summary>
    /// An earlier connector avoids its neighbour's current owner, and the later neighbour then
    /// avoids that new owner, so after the sweep no facing pair shares an owner.
    /// </summary>
    private void SetRandomOwnersForConnectorsWithoutMatchingNeighbors()
    {
        for (int r = 0; r < rows; r++) {
            for (int c = 0; c < columns; c++) {
                Tile tile = tiles[r][c];
                foreach (Connector con in tile.connectors) {
                    Connector neigh = GetNeighborConnectorForConnector (con);
                    if (neigh == null) {
                        SetConnectorOwner (con, UnityEngine.Random.Range(0, numColors));
                    } else {
                        SetRandomOwnerForConnectorExcept (con, neigh.owner);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the connector facing this one across the shared edge, or null at the grid border.
    /// </summary>
    private Connector GetNeighborConnectorForConnector(Connector connector)
    {
        Tile neigh = GetNeighborTileInDirectionTo (connector.tile, connector.direction);
        if (neigh == null) {
            return null;
        }
        // The facing connector sits in the opposite direction slot, e.g. a RIGHT connector faces
        // the neighbour's LEFT one.
        return neigh.connectors [GetReverseDirectionTo (connector.direction)];
    }

    private Tile GetNeighborTileInDirectionTo(Tile tile, int direction)
    {
        switch ((Direction)direction) {
        case Direction.RIGHT:
            return GetTileOnTheRightFromTile (tile);
        case Direction.UP:
            return GetTileAboveTile (tile);
        case Direction.LEFT:
            return GetTileOnTheLeftFromTile (tile);
        case Direction.DOWN:
            return GetTileBelowTile (tile);
        // Only NUM_OF or an out-of-range integer reaches this branch.
        default:
            Debug.LogError ("Unhandled direction: " + direction);
            break;
        }
        return null;
    }

    private Tile GetTileOnTheRightFromTile(Tile tile)
    {
        if (tile.column >= columns - 1) {
            return null;
        }
        return tiles [tile.row] [tile.column + 1];
    }

    private Tile GetTileOnTheLeftFromTile(Tile tile)
    {
        if (tile.column <= 0) {
            return null;
        }
        return tiles [tile.row] [tile.column - 1];
    }

    private Tile GetTileAboveTile(Tile tile)
    {
        if (tile.row <= 0) {
            return null;
        }
        return tiles [tile.row - 1] [tile.column];
    }

    private Tile GetTileBelowTile(Tile tile)
    {
        if (tile.row >= rows - 1) {
            return null;
        }
        return tiles [tile.row + 1] [tile.column];
    }

    /// <summary>
    /// Adds half the direction count modulo 4: RIGHT (0) gives LEFT (2), UP (3) gives DOWN (1).
    /// </summary>
    private int GetReverseDirectionTo(int direction)
    {
        return (direction + (int)Direction.NUM_OF / 2) % (int)Direction.NUM_OF;
    }

    /// <summary>
    /// Rerolls until the result differs from forbiddenOwner.
    /// </summary>
    private void SetRandomOwnerForConnectorExcept(Connector connector, int forbiddenOwner)
    {
        int owner;
        do {
            owner = UnityEngine.Random.Range (0, numColors);
        } while (owner == forbiddenOwner);
        SetConnectorOwner (connector, owner);
    }

    protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
        Vector3 worldTapPos = GetComponent<Camera>().ScreenToWorldPoint(tapPos);
        // Every collider under the point is passed on; colliders that belong to no tile are
        // ignored.
        Collider2D[] collidersTapped = Physics2D.OverlapPointAll(new Vector2(worldTapPos.x, worldTapPos.y));
        foreach (Collider2D collider in collidersTapped) {
            OnColliderTapped(collider);
        }
    }
    
    /// <summary>
    /// Linear search over the grid; returns at the first tile whose collider matches.
    /// </summary>
    private void OnColliderTapped(Collider2D collider) {
        for(int r = 0; r < rows; r++) {
            for(int c = 0; c < columns; c++) {
                Tile tile = tiles[r][c];
                if(tile.collider == collider) {
                    OnTileTapped(tile);
                    return;
                }
            }
        }
    }

    private void OnTileTapped(Tile tile)
    {
        // Taps on glued or already-turning tiles are ignored, so a turn can't be restarted midway.
        if (!tile.isGlued && !tile.isRotating) {
            StartRotatingTile (tile);
        }
    }

    private void StartRotatingTile(Tile tile)
    {
        tile.isRotating = true;
        AudioUtils.PlaySound(GetComponent<AudioSource> (), audioRotate);
    }

    protected override void Update()
    {
        base.Update ();
        if (IsGameInteractable ()) {
            UpdateRotationOfTiles ();
        }
    }

    private void UpdateRotationOfTiles()
    {
        for(int r = 0; r < rows; r++) {
            for(int c = 0; c < columns; c++) {
                Tile tile = tiles[r][c];
                if (tile.isRotating) {
                    UpdateRotationOfTile (tile);
                }
            }
        }
    }

    /// <summary>
    /// Advances the turn by tileRotatePerSec * deltaTime, clamped to 90; at 360 per second and 0.1
    /// s, an angle of 72 would reach 108, so it is clamped and rotated by only 18.
    /// </summary>
    private void UpdateRotationOfTile(Tile tile)
    {
        float delta = Time.deltaTime * tileRotatePerSec;
        float newAngle = Mathf.Min (90, tile.angle + delta);
        tile.collider.transform.Rotate (Vector3.back, newAngle - tile.angle);
        tile.angle = newAngle;
        if (tile.angle >= 90) {
            CompleteTileRotation (tile);
        }
    }

    /// <summary>
    /// The visual turn is undone and replaced by a clockwise shift of owners, so colours end up
    /// where the rotation showed them while every connector keeps its fixed direction slot.
    /// </summary>
    private void CompleteTileRotation(Tile tile)
    {
        tile.angle = 0;
        // Resetting to identity discards the float drift left by the per-frame Rotate calls.
        tile.collider.transform.localRotation = Quaternion.identity;
        ShiftConnectorOwnersCWForTile (tile);
        tile.isRotating = false;
        CheckIfTileConnectsToNeighbors (tile);
    }

    /// <summary>
    /// Each slot takes the owner of the slot counter-clockwise from it: DOWN gets RIGHT's, LEFT
    /// gets DOWN's, UP gets LEFT's, and RIGHT gets UP's, which is saved first because the loop
    /// overwrites it.
    /// </summary>
    private void ShiftConnectorOwnersCWForTile(Tile tile)
    {
        int upOwner = tile.connectors [(int)Direction.UP].owner;
        for (int i = 3; i > 0; i--) {
            SetConnectorOwner (tile.connectors [i], tile.connectors [i - 1].owner);
        }
        SetConnectorOwner (tile.connectors [(int)Direction.RIGHT], upOwner);
    }

    /// <summary>
    /// Called only after a turn completes, so the tile is unglued and its owners reflect its new
    /// orientation.
    /// </summary>
    private void CheckIfTileConnectsToNeighbors(Tile tile)
    {
        for (int i = 0; i < (int)Direction.NUM_OF; i++) {
            Tile neigh = GetNeighborTileInDirectionTo (tile, i);
            // A neighbour that is still turning is skipped because its owners don't yet match what
            // is on screen; it runs this check itself when its turn finishes.
            if (neigh == null || neigh.isRotating) {
                continue;
            }
            int owner = tile.connectors [i].owner;
            if (owner == neigh.connectors [GetReverseDirectionTo (i)].owner) {
                // Any matching colour glues both tiles, but only owners below numPlayers earn a
                // point, once per matching edge.
                if (owner < numPlayers) {
                    Earn1Point (tile.connectors [i].owner);
                }
                // The neighbour may already be glued; gluing it again is harmless.
                SetTileGlued (tile, true);
                SetTileGlued (neigh, true);

                if (hideGluedConnectors) {
                    HideConnectorsToGluedTilesFromTile (tile);
                    HideConnectorsToGluedTilesFromTile (neigh);
                }
            }
        }

        // Checked after every finished turn, so the round ends as soon as no player can still
        // match.
        if (!CanStillEarnScore ()) {
            EndRound ();
        }
    }

    /// <summary>
    /// Fades only connectors at the grid edge or facing glued tiles: mismatched facing pairs drop
    /// to alpha 0.2, matched pairs to 0.5, and connectors facing unglued tiles keep their colour.
    /// </summary>
    private void HideConnectorsToGluedTilesFromTile(Tile tile)
    {
        for (int i = 0; i < (int)Direction.NUM_OF; i++) {
            Connector con = tile.connectors [i];
            Tile neigh = GetNeighborTileInDirectionTo (tile, i);
            if (neigh == null) {
                con.spr.color = PlayersColors.GetColorOfPlayerWithAlpha (con.owner, 0.2f);
            } else if (neigh.isGlued) {
                Connector neighCon = neigh.connectors [GetReverseDirectionTo (i)];
                if (con.owner != neighCon.owner) {
                    con.spr.color = PlayersColors.GetColorOfPlayerWithAlpha (con.owner, 0.2f);
                    neighCon.spr.color = PlayersColors.GetColorOfPlayerWithAlpha (neighCon.owner, 0.2f);
                } else {
                    con.spr.color = PlayersColors.GetColorOfPlayerWithAlpha (con.owner, 0.5f);
                    neighCon.spr.color = PlayersColors.GetColorOfPlayerWithAlpha (neighCon.owner, 0.5f);
                }
            }
        }
    }
    
    /// <summary>
    /// Stops at the first unglued tile that could still score.
    /// </summary>
    private bool CanStillEarnScore()
    {
        for(int r = 0; r < rows; r++) {
            for(int c = 0; c < columns; c++) {
                Tile tile = tiles[r][c];
                if (CouldTileEarnScore(tile)) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Glued tiles can't turn, so they can't create new matches.
    /// </summary>
    private bool CouldTileEarnScore(Tile tile)
    {
        if (tile.isGlued) {
            return false;
        }
        // Only player owners are checked; colours above numPlayers never keep a round alive.
        for (int i = 0; i < numPlayers; i++) {
            if (CouldTileEarnScoreForPlayer (tile, i)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A tile qualifies if it holds a connector of this player and some neighbour could receive it
    /// after rotating.
    /// </summary>
    private bool CouldTileEarnScoreForPlayer(Tile tile, int player)
    {
        if (!HasTileConnectorsOfPlayer (tile, player)) {
            return false;
        }
        for (int i = 0; i < (int)Direction.NUM_OF; i++) {
            if (CouldTileBeMatchedInDirectionToEarnSchoreForPlayer (tile, i, player)) {
                return true;
            }
        }
        return false;
    }

    private bool HasTileConnectorsOfPlayer(Tile tile, int player)
    {
        foreach (Connector con in tile.connectors) {
            if (con.owner == player) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An unglued neighbour qualifies if any of its connectors has the player, since both tiles can
    /// turn; a glued one qualifies only if its facing connector already has the player.
    /// </summary>
    private bool CouldTileBeMatchedInDirectionToEarnSchoreForPlayer(Tile tile, int direction, int player)
    {
        Tile neigh = GetNeighborTileInDirectionTo (tile, direction);
        if (neigh == null) {
            return false;
        }
        Connector conNeigh = neigh.connectors [GetReverseDirectionTo (direction)];

        if (neigh.isGlued) {
            return conNeigh.owner == player;
        } else {
            return HasTileConnectorsOfPlayer (neigh, player);
        }
    }
}
