/*
 * Runs a same-screen dodging game on a rectangular field centred on the origin, where each player
 * owns one zone. A tap inside a zone moves that zone's figure to the tapped point, if the figure
 * is still alive. Bullets are spawned on the field's edge and fly across it. A figure hit by a
 * bullet is deactivated, and each bullet that leaves the field earns a point for every player
 * whose figure is still active. OnAwake builds the figures, outer borders, zone dividers and a
 * fixed pool of hidden bullets once; OnNewRoundScheduled resets positions and difficulty; Update,
 * while the game is interactable, speeds up spawning, launches pooled bullets and moves them.
 * GameObject active state is the shared state throughout: for figures it means alive, for bullets
 * it means in flight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Dodgers;

public class GameDodgers : GameSameScreenMultiplayerScored {

    /// <summary>
    /// Cloned once per player; the clone's sprite keeps this prefab's alpha while its colour is
    /// replaced per player.
    /// </summary>
    public Collider2D                        prefabHuman;
    public Bullet                            prefabBullet;
    public SpriteRenderer                    prefabAreaBorder;

    public SpriteRenderer                    fieldBorder;
    /// <summary>
    /// The field spans -fieldWidth/2..fieldWidth/2 and -fieldHeight/2..fieldHeight/2; borders,
    /// zones, start positions and bullet spawn points are all derived from these two values.
    /// </summary>
    public float                             fieldWidth               = 2f;
    public float                             fieldHeight              = 2.5f;

    public float                             bulletSpeed              = 2f;
    /// <summary>
    /// The pause shrinks linearly by the per-second rate and is floored at zero; with 0.3 and 0.01
    /// it reaches zero after 30 interactable seconds.
    /// </summary>
    public float                             initPauseBtwNewBullets   = 0.3f;
    public float                             decreasePauseBtwNewBulletsPerSecBy = 0.01f;
    float                                    curPauseBtwNewBullets    = 0.3f;
    /// <summary>
    /// The average speed grows linearly by the per-second rate with no cap; each new bullet varies
    /// from it by up to the plus-minus fraction, so an average of 1 with 0.2 gives speeds from 0.8
    /// to 1.2.
    /// </summary>
    public float                             initNewAvgBulletSpeed    = 1f;
    public float                             increaseNewAvgBulletSpeedPerSecBy = 0.01f;
    public float                             newBulletSpeedVariationPlusMinus = 0.2f;
    float                                    curNewAvgBulletSpeed     = 1f;
    public AudioClip                         audioShot;
    public AudioClip                         audioDeath;

    /// <summary>
    /// Size of the bullet pool, created once in OnAwake; when every pooled bullet is in flight, new
    /// spawns are skipped.
    /// </summary>
    public int                               maxBullets               = 40;
    /// <summary>
    /// Chance, between 0 and 1, that a new bullet aims at a random living figure instead of a
    /// random point on the field.
    /// </summary>
    public float                             probablityForBulletsToTargetPlayers = 0.5f;


    /// <summary>
    /// The index in this array is the player index used for colours, zones, start positions and
    /// scoring.
    /// </summary>
    Collider2D[]                             humans;
    Bullet[]                                 bullets;
    SpriteRenderer                           topBorder;
    SpriteRenderer                           bottomBorder;
    SpriteRenderer                           leftBorder;
    SpriteRenderer                           rightBorder;

    /// <summary>
    /// Time.time of the last spawn attempt; it is reset to 0 for each new round.
    /// </summary>
    float                                    timestampLastBulletShown = 0f;


    /// <summary>
    /// Figures and borders are created before the bullet pool; all of them live for the whole game
    /// and are reused from round to round.
    /// </summary>
    protected override void OnAwake() {
        base.OnAwake();
        CreateField();
        CreateBullets();
    }

    /// <summary>
    /// Only player counts from 1 to 6 get zone dividers; any other count only logs an error, though
    /// the figures and outer borders are still created.
    /// </summary>
    private void CreateField() {
        CreateHumans();
        PutFieldBorders();
        if (numPlayers == 1) {
            SetUpFieldFor1Player();
        } else if (numPlayers == 2) {
            SetUpFieldFor2Players();
        } else if (numPlayers == 3) {
            SetUpFieldFor3Players();
        } else if (numPlayers == 4) {
            SetUpFieldFor4Players();
        } else if (numPlayers == 5) {
            SetUpFieldFor5Players();
        } else if (numPlayers == 6) {
            SetUpFieldFor6Players();
        } else {
            Debug.LogError("Unexpected num players: " + numPlayers);
        }
    }

    private void CreateHumans() {
        humans = new Collider2D[numPlayers];
        for (int i = 0; i < numPlayers; ++i) {
            humans[i] = Instantiate(prefabHuman.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;
            // Colour is chosen by player index, so it matches the zone and score of the same
            // index.
            humans[i].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabHuman.GetComponent<SpriteRenderer>().color.a); // pretty colors for players!
        }
    }

    /// <summary>
    /// Each outer border is centred on one edge and scaled to 1.5 times that edge's length along it
    /// and to 0.1 across it.
    /// </summary>
    private void PutFieldBorders() {
        topBorder = Instantiate(fieldBorder.gameObject, new Vector3(0, fieldHeight * 0.5f, 0), Quaternion.identity).GetComponent<SpriteRenderer>();
        topBorder.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.1f, 1f);
        topBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        bottomBorder = Instantiate(fieldBorder.gameObject, new Vector3(0, -fieldHeight * 0.5f, 0), Quaternion.identity).GetComponent<SpriteRenderer>();
        bottomBorder.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.1f, 1f);
        bottomBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        leftBorder = Instantiate(fieldBorder.gameObject, new Vector3(-fieldWidth * 0.5f, 0, 0), Quaternion.identity).GetComponent<SpriteRenderer>();
        leftBorder.transform.localScale = new Vector3(0.1f, fieldHeight * 1.5f, 1f);
        leftBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        rightBorder = Instantiate(fieldBorder.gameObject, new Vector3(fieldWidth * 0.5f, 0, 0), Quaternion.identity).GetComponent<SpriteRenderer>();
        rightBorder.transform.localScale = new Vector3(0.1f, fieldHeight * 1.5f, 1f);
        rightBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    private void SetUpFieldFor1Player() {
        /// Nothing to do.
    }

    /// <summary>
    /// One divider along y = 0, matching GetOwnerOfAreaOn2PlayersFieldAt, which gives the lower
    /// half to player 0 and the upper half to player 1.
    /// </summary>
    private void SetUpFieldFor2Players() {
        var areaBorder = Instantiate(prefabAreaBorder.gameObject, Vector3.zero, Quaternion.identity);
        areaBorder.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        areaBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// A horizontal divider at y = -fieldHeight*0.167 cuts off the bottom third for player 0. The
    /// vertical divider is centred at y = +fieldHeight*0.167 with length 0.667*fieldHeight, so it
    /// runs from that line to the top edge and splits the rest into left and right zones.
    /// </summary>
    private void SetUpFieldFor3Players() {
        var areaBorder1 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0, -fieldHeight * 0.167f, 0), Quaternion.identity);
        areaBorder1.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        areaBorder1.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        var areaBorder2 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0, fieldHeight * 0.167f, 0), Quaternion.identity);
        areaBorder2.transform.localScale = new Vector3(0.05f, fieldHeight * 0.667f * 1.5f, 1);
        areaBorder2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Both field diagonals cross at the centre, forming four triangles: bottom 0, top 1, left 2
    /// and right 3. With the defaults of 2 by 2.5, the angle is atan(1.25), about 51.3 degrees, and
    /// the diagonal length is sqrt(10.25), about 3.2.
    /// </summary>
    private void SetUpFieldFor4Players() {
        float length = Mathf.Sqrt(fieldWidth * fieldWidth + fieldHeight * fieldHeight);
        float angle = Mathf.Rad2Deg * Mathf.Atan(fieldHeight / fieldWidth);

        var areaBorder1 = Instantiate(prefabAreaBorder.gameObject, Vector3.zero, Quaternion.AngleAxis(angle, Vector3.forward));
        areaBorder1.transform.localScale = new Vector3(length * 1.5f, 0.05f, 1);
        areaBorder1.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        var areaBorder2 = Instantiate(prefabAreaBorder.gameObject, Vector3.zero, Quaternion.AngleAxis(-angle, Vector3.forward));
        areaBorder2.transform.localScale = new Vector3(length * 1.5f, 0.05f, 1);
        areaBorder2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Builds a diamond in the middle whose corners lie on the axes at distance smallSquareSide/2
    /// from the centre, with four straight dividers running from those corners to the field edges.
    /// With the defaults, smallSquareSide is 1.25, rectangleSide is 0.375 and each diamond edge is
    /// sqrt(2)*0.625, about 0.88.
    /// </summary>
    private void SetUpFieldFor5Players() {
        float smallSquareSide  = fieldHeight * 0.5f;           // small square in the middle of the field
        float rectangleSide    = (fieldWidth - smallSquareSide) * 0.5f;
        float diagonal         = Mathf.Sqrt(2f) * smallSquareSide * 0.5f;

        // Its centre is at -(s/2 + r/2), so it spans from the diamond's left corner at -s/2 to the
        // field edge at -s/2 - r = -fieldWidth/2.
        var leftBorder = Instantiate(prefabAreaBorder.gameObject, new Vector3(-smallSquareSide * 0.5f - rectangleSide * 0.5f, 0, 0), Quaternion.identity);
        leftBorder.transform.localScale = new Vector3(rectangleSide * 1.5f, 0.05f, 1);
        leftBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        var rightBorder = Instantiate(prefabAreaBorder.gameObject, new Vector3(smallSquareSide * 0.5f + (fieldWidth - smallSquareSide) * 0.25f, 0, 0), Quaternion.identity);
        rightBorder.transform.localScale = new Vector3(rectangleSide * 1.5f, 0.05f, 1);
        rightBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        // Centred at 0.375*fieldHeight with length 0.25*fieldHeight, it spans from the diamond's
        // top corner at fieldHeight/4 to the top edge.
        var topBorder = Instantiate(prefabAreaBorder.gameObject, new Vector3(0, fieldHeight * 0.375f, 0), Quaternion.identity);
        topBorder.transform.localScale = new Vector3(0.05f, fieldHeight * 0.25f * 1.5f, 1);
        topBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        var bottomBorder = Instantiate(prefabAreaBorder.gameObject, new Vector3(0, -fieldHeight * 0.375f, 0), Quaternion.identity);
        bottomBorder.transform.localScale = new Vector3(0.05f, fieldHeight * 0.25f * 1.5f, 1);
        bottomBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
        
        // Each diamond edge is centred halfway between two corners, for example at (-s/4, s/4)
        // between (-s/2, 0) and (0, s/2), and rotated by 45 or -45 degrees to match its slope.
        var border1 = Instantiate(prefabAreaBorder.gameObject, new Vector3(-smallSquareSide * 0.25f , smallSquareSide * 0.25f), Quaternion.AngleAxis(45, Vector3.forward));
        border1.transform.localScale = new Vector3(diagonal * 1.5f, 0.05f, 1);
        border1.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        var border2 = Instantiate(prefabAreaBorder.gameObject, new Vector3(-smallSquareSide * 0.25f, -smallSquareSide * 0.25f), Quaternion.AngleAxis(-45, Vector3.forward));
        border2.transform.localScale = new Vector3(diagonal * 1.5f, 0.05f, 1);
        border2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        var border3 = Instantiate(prefabAreaBorder.gameObject, new Vector3(smallSquareSide * 0.25f, -smallSquareSide * 0.25f), Quaternion.AngleAxis(45, Vector3.forward));
        border3.transform.localScale = new Vector3(diagonal * 1.5f, 0.05f, 1);
        border3.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        var border4 = Instantiate(prefabAreaBorder.gameObject, new Vector3(smallSquareSide * 0.25f , smallSquareSide * 0.25f), Quaternion.AngleAxis(-45, Vector3.forward));
        border4.transform.localScale = new Vector3(diagonal * 1.5f, 0.05f, 1);
        border4.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Two horizontal dividers at plus and minus fieldHeight*0.167 cut the field into thirds, and
    /// one full-height vertical divider at x = 0 cuts it into columns: six zones in three rows and
    /// two columns.
    /// </summary>
    private void SetUpFieldFor6Players() {
        var border1 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0, fieldHeight * 0.167f), Quaternion.identity);
        border1.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        border1.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        var border2 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0, -fieldHeight * 0.167f), Quaternion.identity);
        border2.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        border2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        var border3 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0, 0), Quaternion.identity);
        border3.transform.localScale = new Vector3(0.05f, fieldHeight * 1.0f * 1.5f, 1);
        border3.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// An inactive bullet counts as free in the pool; BindToGame passes this game to each bullet
    /// before it is hidden.
    /// </summary>
    private void CreateBullets() {
        bullets = new Bullet[maxBullets];
        for (int i = 0; i < maxBullets; ++i) {
            var newBullet = Instantiate(prefabBullet.gameObject).GetComponent<Bullet>();
            newBullet.BindToGame(this);
            newBullet.gameObject.SetActive(false);
            bullets[i] = newBullet;
        }
    }

    /// <summary>
    /// Resets the spawn pause and average speed to their starting values, so difficulty restarts
    /// each round; PlaceHumansAtDefaultPos also revives every figure.
    /// </summary>
    protected override void OnNewRoundScheduled() {
        HideAllBullets();
        PlaceHumansAtDefaultPos();

        curPauseBtwNewBullets  = initPauseBtwNewBullets;
        timestampLastBulletShown = 0;
        curNewAvgBulletSpeed   = initNewAvgBulletSpeed;
    }

    private void HideAllBullets() {
        foreach (var b in bullets) {
            b.gameObject.SetActive(false);
        }
    }

    protected override void OnRoundStarted() {
        /// Nothing to do.
    }

    /// <summary>
    /// Bullets stay active where they are until the next scheduled round hides them.
    /// </summary>
    protected override void OnRoundEnded() {
        StopAllBullets();
    }

    private void StopAllBullets() {
        foreach (var b in bullets) {
            b.GetComponent<Rigidbody2D>().velocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Every figure is reactivated after being positioned, which brings back the figures killed in
    /// the previous round.
    /// </summary>
    private void PlaceHumansAtDefaultPos() {
        if (numPlayers == 1) {
            PlaceHumansAtDefaultPosFor1Player();
        } else if (numPlayers == 2) {
            PlaceHumansAtDefaultPosFor2Players();
        } else if (numPlayers == 3) {
            PlaceHumansAtDefaultPosFor3Players();
        } else if (numPlayers == 4) {
            PlaceHumansAtDefaultPosFor4Players();
        } else if (numPlayers == 5) {
            PlaceHumansAtDefaultPosFor5Players();
        } else if (numPlayers == 6) {
            PlaceHumansAtDefaultPosFor6Players();
        } else {
            Debug.LogError("Unexpected num players: " + numPlayers);
        }
        foreach (var human in humans) {
            human.gameObject.SetActive(true);
        }
    }

    private void PlaceHumansAtDefaultPosFor1Player() {
        humans[0].transform.position = new Vector3(0, 0, 0);
    }

    /// <summary>
    /// Each start point lies inside its owner's zone, so the zone check and the start position
    /// agree for every player count.
    /// </summary>
    private void PlaceHumansAtDefaultPosFor2Players() {
        humans[0].transform.position = new Vector3(0, -fieldHeight * 0.25f, 0);
        humans[1].transform.position = new Vector3(0,  fieldHeight * 0.25f, 0);
    }

    private void PlaceHumansAtDefaultPosFor3Players() {
        // With the defaults, the starts are (0, -0.625) in the bottom third, and (-0.5, 0.4175)
        // and (0.5, 0.4175) above the divider at y = -0.4175.
        humans[0].transform.position = new Vector3(             0, -fieldHeight * 0.25f, 0);
        humans[1].transform.position = new Vector3(-fieldWidth * 0.25f,  fieldHeight * 0.167f, 0);
        humans[2].transform.position = new Vector3( fieldWidth * 0.25f,  fieldHeight * 0.167f, 0);
    }

    private void PlaceHumansAtDefaultPosFor4Players() {
        humans[0].transform.position = new Vector3(             0, -fieldHeight * 0.25f, 0);
        humans[1].transform.position = new Vector3(             0,  fieldHeight * 0.25f, 0);
        humans[2].transform.position = new Vector3(-fieldWidth * 0.25f,              0, 0);
        humans[3].transform.position = new Vector3( fieldWidth * 0.25f,              0, 0);
    }

    /// <summary>
    /// The four corner figures sit at (±fieldWidth/4, ±fieldHeight/4), outside the diamond because
    /// 0.5 + 0.625 = 1.125 is more than 0.625 with the defaults; player 4 starts at the diamond's
    /// centre.
    /// </summary>
    private void PlaceHumansAtDefaultPosFor5Players() {
        humans[0].transform.position = new Vector3(-fieldWidth * 0.25f,  fieldHeight * 0.25f, 0);
        humans[1].transform.position = new Vector3(-fieldWidth * 0.25f, -fieldHeight * 0.25f, 0);
        humans[2].transform.position = new Vector3( fieldWidth * 0.25f,  fieldHeight * 0.25f, 0);
        humans[3].transform.position = new Vector3( fieldWidth * 0.25f, -fieldHeight * 0.25f, 0);
        humans[4].transform.position = new Vector3(                 0,                    0, 0);
    }

    private void PlaceHumansAtDefaultPosFor6Players() {
        humans[0].transform.position = new Vector3(-fieldWidth * 0.25f,  fieldHeight * 0.25f, 0);
        humans[1].transform.position = new Vector3(-fieldWidth * 0.25f,                 0, 0);
        humans[2].transform.position = new Vector3(-fieldWidth * 0.25f, -fieldHeight * 0.25f, 0);
        humans[3].transform.position = new Vector3( fieldWidth * 0.25f,  fieldHeight * 0.25f, 0);
        humans[4].transform.position = new Vector3( fieldWidth * 0.25f,                 0, 0);
        humans[5].transform.position = new Vector3( fieldWidth * 0.25f, -fieldHeight * 0.25f, 0);
    }

    /// <summary>
    /// Converts the screen point with the Camera on this same GameObject; -1 means no zone owns the
    /// point, and then nothing moves.
    /// </summary>
    protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
        var worldPos = GetComponent<Camera>().ScreenToWorldPoint(tapPos);
        
        int teleportTargetPlayer = GetOwnerOfAreaAt(worldPos);
        if (teleportTargetPlayer != -1) {
            TeleportHumanIfAlive(teleportTargetPlayer, worldPos);
        }
    }

    /// <summary>
    /// Points outside the field are rejected first, so the per-count zone checks only ever see
    /// points inside the field.
    /// </summary>
    private int GetOwnerOfAreaAt(Vector3 worldPos) {
        if (IsOutsideField(worldPos)) {
            return -1;
        }

        if (numPlayers == 1) {
            return 0;
        } else if (numPlayers == 2) {
            return GetOwnerOfAreaOn2PlayersFieldAt(worldPos);
        } else if (numPlayers == 3) {
            return GetOwnerOfAreaOn3PlayersFieldAt(worldPos);
        } else if (numPlayers == 4) {
            return GetOwnerOfAreaOn4PlayersFieldAt(worldPos);
        } else if (numPlayers == 5) {
            return GetOwnerOfAreaOn5PlayersFieldAt(worldPos);
        } else if (numPlayers == 6) {
            return GetOwnerOfAreaOn6PlayersFieldAt(worldPos);
        } else {
            Debug.LogError("Unexpected num players: " + numPlayers);
            return -1;
        }
    }

    /// <summary>
    /// The comparisons are strict, so points exactly on an edge count as inside; bullets spawned on
    /// the perimeter are therefore not removed at once.
    /// </summary>
    private bool IsOutsideField(Vector3 worldPos) {
        return  worldPos.x < -fieldWidth * 0.5f  || worldPos.x > fieldWidth * 0.5f  ||
                worldPos.y < -fieldHeight * 0.5f || worldPos.y > fieldHeight * 0.5f;
    }

    private int GetOwnerOfAreaOn2PlayersFieldAt(Vector3 worldPos) {
        // A point exactly on y = 0 goes to player 1.
        return worldPos.y < 0 ? 0 : 1;
    }

    /// <summary>
    /// With fieldHeight 2.5, y below about -0.4175 belongs to player 0; above it, negative x goes
    /// to player 1, and zero or positive x goes to player 2.
    /// </summary>
    private int GetOwnerOfAreaOn3PlayersFieldAt(Vector3 worldPos) {
        if (worldPos.y < -fieldHeight * 0.167f) {
            return 0;
        }
        return worldPos.x < 0 ? 1 : 2;
    }

    /// <summary>
    /// Compares |y/x| with the diagonal's slope. A smaller ratio means the point is nearer the
    /// horizontal axis than the diagonal, so it is in the left or right triangle. With the defaults
    /// the slope is 1.25: (-0.8, -0.5) gives 0.625, which goes to player 2, and (-0.2, -1) gives 5,
    /// which goes to player 0. Points with x = 0 are handled separately to avoid dividing by zero,
    /// and the exact centre has no owner.
    /// </summary>
    private int GetOwnerOfAreaOn4PlayersFieldAt(Vector3 worldPos) {
        float fieldSlope = fieldHeight / fieldWidth;

        if (worldPos.y < 0) {
            if (worldPos.x < 0) {
                if (worldPos.y / worldPos.x < fieldSlope) {
                    return 2;
                } else {
                    return 0;
                }
            } else if (worldPos.x == 0) {
                return 0;
            } else {
                if (-worldPos.y / worldPos.x < fieldSlope) {
                    return 3;
                } else {
                    return 0;
                }
            }
        } else if (worldPos.y == 0) {
            if (worldPos.x < 0) {
                return 2;
            } else if (worldPos.x == 0) {
                return -1; /// exactly at the center of the field, no owner
            } else {
                return 3;
            }
        } else {
            if (worldPos.x < 0) {
                if (-worldPos.y / worldPos.x < fieldSlope) { 
                    return 2;
                } else {
                    return 1;
                }
            } else if (worldPos.x == 0) {
                return 1;
            } else {
                if (worldPos.y / worldPos.x < fieldSlope) {
                    return 3;
                } else {
                    return 1;
                }
            }
        }
    }

    /// <summary>
    /// The diamond is the set of points where |x|+|y| is less than fieldHeight/4. Outside it, the
    /// quadrant decides: upper-left 0, lower-left 1, upper-right 2, lower-right 3. A point with y =
    /// 0 counts as lower and x = 0 counts as right.
    /// </summary>
    private int GetOwnerOfAreaOn5PlayersFieldAt(Vector3 worldPos) {

        float smallSquareSide  = fieldHeight * 0.5f; /// small square in the middle of the field

        /// First distinguish the small square in the middle.
        if (Mathf.Abs(worldPos.x) + Mathf.Abs(worldPos.y) < smallSquareSide * 0.5f) {
            return 4;
        }

        /// Then examine the 4 remaining areas.
        if (worldPos.y > 0) {
            return worldPos.x < 0 ? 0 : 2;
        } else {
            return worldPos.x < 0 ? 1 : 3;
        }
    }

    /// <summary>
    /// A point exactly on a row boundary goes to the lower row, and x = 0 goes to the right column.
    /// </summary>
    private int GetOwnerOfAreaOn6PlayersFieldAt(Vector3 worldPos) {
        /// --- 0 --- 3 ---
        /// --- 1 --- 4 ---
        /// --- 2 --- 5 ---
        if (worldPos.y > fieldHeight * 0.167f) {
            return worldPos.x < 0 ? 0 : 3;
        } else if (worldPos.y > -fieldHeight * 0.167f) {
            return worldPos.x < 0 ? 1 : 4;
        } else {
            return worldPos.x < 0 ? 2 : 5;
        }
    }

    /// <summary>
    /// Only the x and y of the tap are used; z is forced to 0 so the figure stays in the play
    /// plane.
    /// </summary>
    private void TeleportHumanIfAlive(int player, Vector3 worldPos) {
        /// If human is dead, he may not teleport with the touch. :)
        if (humans[player].gameObject.activeSelf) {
            humans[player].transform.position = new Vector3(worldPos.x, worldPos.y, 0);
        }
    }

    /// <summary>
    /// Array.IndexOf on the figures array filters out every collider that is not a figure, so hits
    /// on anything else are ignored.
    /// </summary>
    public void OnBulletEnteredCollisionWith(Bullet bullet, Collider2D otherCollider) {
        int humanIdx = Array.IndexOf(humans, otherCollider);
        if (humanIdx != -1) {
            OnHumanHitByBullet(otherCollider, bullet);
        }
    }

    /// <summary>
    /// The hit bullet goes back to the pool without awarding any points, and the figure's
    /// deactivation is what marks it as dead for zones, targeting and scoring.
    /// </summary>
    private void OnHumanHitByBullet(Collider2D human, Bullet bullet) {
        bullet.gameObject.SetActive(false);
        human.gameObject.SetActive(false);
        AudioUtils.PlaySound(GetComponent<AudioSource>(), audioDeath);

        if (AreAllHumansDead()) {
            EndRound();
        }

        /// Survivors earn points in UpdateBullets(), whenever a bullet leaves the field.
    }

    private bool AreAllHumansDead() {
        foreach (var human in humans) {
            if (human.gameObject.activeSelf) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Example of the ramp: after 10 interactable seconds with the defaults, the pause is 0.3 - 0.1
    /// = 0.2 and the average speed is 1 + 0.1 = 1.1.
    /// </summary>
    protected override void Update() {
        base.Update();

        if (IsGameInteractable()) {
            curPauseBtwNewBullets   = Mathf.Max(0f, curPauseBtwNewBullets - Time.deltaTime * decreasePauseBtwNewBulletsPerSecBy);
            curNewAvgBulletSpeed    += increaseNewAvgBulletSpeedPerSecBy * Time.deltaTime;

            // At most one bullet starts per frame, so once the pause hits zero the spawn rate is
            // limited by the frame rate. The timestamp is updated even when the pool is empty, so
            // the next attempt waits a full pause again.
            if (Time.time - timestampLastBulletShown > curPauseBtwNewBullets) {
                timestampLastBulletShown = Time.time;
                SendNewBulletRunning();
            }

            UpdateBullets();
        }
    }

    /// <summary>
    /// The bullet is activated and recoloured, then placed, then given its velocity, because the
    /// aiming step reads the bullet's new position.
    /// </summary>
    private void SendNewBulletRunning() {
        var bullet = GetAHiddenBullet();
        if (null == bullet) { /// Max num bullets is reached.
            return;
        }
        
        bullet.gameObject.SetActive(true);
        bullet.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
        PlaceBulletAtRandomStartPoint(bullet);
        SetRandomVelocityForBullet(bullet);
        AudioUtils.PlaySound(GetComponent<AudioSource>(), audioShot);
    }

    /// <summary>
    /// Takes the first inactive bullet in array order, or returns null when the whole pool is in
    /// flight.
    /// </summary>
    private Bullet GetAHiddenBullet() {
        foreach (var bullet in bullets) {
            if (!bullet.gameObject.activeSelf) {
                return bullet;
            }
        }
        return null;
    }

    private void PlaceBulletAtRandomStartPoint(Bullet bullet) {
        PlaceBulletAtRandomPointOnFieldPerimeter(bullet);
    }

    /// <summary>
    /// A uniform draw along the perimeter is walked clockwise: top edge left to right, right edge
    /// top to bottom, bottom edge right to left, then left edge bottom to top. With the defaults
    /// the perimeter is 9, and a draw of 3 goes past the 2-long top edge, leaving 1 on the right
    /// edge, so the bullet starts at (1, 0.25).
    /// </summary>
    private void PlaceBulletAtRandomPointOnFieldPerimeter(Bullet bullet) {
        float perimeterLength = 2 * (fieldWidth + fieldHeight);
        float val = UnityEngine.Random.Range(0, perimeterLength);

        if (val < fieldWidth) {                                 /// bullet starts at the top of the field
            bullet.transform.position = new Vector3(val - fieldWidth * 0.5f, fieldHeight * 0.5f, 0f);
        } else {
            val -= fieldWidth;
            if (val < fieldHeight) {                            /// bullet starts at the right side of the field
                bullet.transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.5f - val, 0f);
            } else {
                val -= fieldHeight;
                if (val < fieldWidth) {                         /// bullet starts at the bottom of the field
                    bullet.transform.position = new Vector3(fieldWidth * 0.5f - val, -fieldHeight * 0.5f, 0f);
                } else {
                    val -= fieldWidth;
                    bullet.transform.position = new Vector3(-fieldWidth * 0.5f, val - fieldHeight * 0.5f, 0f);
                }
            }
        }
    }

    /// <summary>
    /// Stores a unit direction times speed in curVelocity, which UpdateBullets reads every frame to
    /// move the bullet.
    /// </summary>
    private void SetRandomVelocityForBullet(Bullet bullet) {
        var unitDir = GetRandomDirectionForBullet(bullet);
        var speed   = GetRandomSpeedForNewBullet();

        int bulletIdx = Array.IndexOf(bullets, bullet);
        bullets[bulletIdx].curVelocity = unitDir * speed;
    }

    private Vector3 GetRandomDirectionForBullet(Bullet bullet) {
        if (UnityEngine.Random.Range(0f, 1f) < probablityForBulletsToTargetPlayers) {
            return GetDirectionToRandomAliveHumanFrom(bullet.transform.position);
        } else {
            return GetDirectionToRandomDotOnFieldFrom(bullet.transform.position);
        }
    }

    /// <summary>
    /// The int overload of Random.Range excludes its upper bound, so each active figure is equally
    /// likely to be the target.
    /// </summary>
    private Vector3 GetDirectionToRandomAliveHumanFrom(Vector3 pos) {
        List<Collider2D> aliveHumans = GetAliveHumans();
        var randTargetHuman = aliveHumans[UnityEngine.Random.Range(0, aliveHumans.Count)];
        return (randTargetHuman.transform.position - pos).normalized;
    }

    private List<Collider2D> GetAliveHumans() {
        List<Collider2D> aliveHumans = new List<Collider2D>();
        foreach (var human in humans) {
            if (human.gameObject.activeSelf) {
                aliveHumans.Add(human);
            }
        }
        return aliveHumans;
    }

    /// <summary>
    /// Aims from the spawn point toward a point drawn uniformly inside the field.
    /// </summary>
    private Vector3 GetDirectionToRandomDotOnFieldFrom(Vector3 pos) {
        float x    = UnityEngine.Random.Range(0, fieldWidth)  - fieldWidth  * 0.5f;
        float y    = UnityEngine.Random.Range(0, fieldHeight) - fieldHeight * 0.5f;
        var   dest = new Vector3(x, y, 0);
        return (dest - pos).normalized;
    }

    /// <summary>
    /// With an average of 1.1 and a variation of 0.2, the speed lies between 0.88 and 1.32.
    /// </summary>
    private float GetRandomSpeedForNewBullet() {
        return curNewAvgBulletSpeed * (1f + UnityEngine.Random.Range(-newBulletSpeedVariationPlusMinus, newBulletSpeedVariationPlusMinus));
    }

    /// <summary>
    /// A bullet is checked before it moves, so one that crosses an edge during this frame is
    /// removed and scored on the next frame.
    /// </summary>
    private void UpdateBullets() {
        for (int i = 0; i < bullets.Length; ++i) {
            Bullet bullet = bullets[i];
            if (bullet.gameObject.activeSelf) {
                if (IsOutsideField(bullet.transform.position)) {
                    bullet.gameObject.SetActive(false);
                    RewardSurvivorsForDodgingABullet();
                } else {
                    bullet.transform.Translate(bullets[i].curVelocity * Time.deltaTime);
                }
            }
        }
    }

    /// <summary>
    /// The loop index is both the figure index and the player index, so each bullet that leaves the
    /// field earns one point for every player whose figure is active at that moment.
    /// </summary>
    private void RewardSurvivorsForDodgingABullet() {
        for (int i = 0; i < numPlayers; ++i) {
            if (humans[i].gameObject.activeSelf) {
                Earn1Point(i);
            }
        }
    }
}
