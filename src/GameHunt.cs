/*
 * Runs a same-screen shooting game on a rectangular field centered on the origin. Each player owns
 * one area of the field, has a hunter at a fixed spot in it, and fires one bullet at a time toward
 * where they tap inside that area. OnAwake builds the borders, hunters and pooled bullets and
 * birds for one to six players. Update then spawns birds from the pool on the field perimeter with
 * a shrinking pause and a growing speed, moves them, and hides those that leave. Bullet collisions
 * come back through OnBulletEnteredCollisionWith, which hides bullets and awards points for birds.
 * With one player, a turn timer ends the round unless a bird is hit in time.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Hunt;

/// <summary>
/// Array index doubles as player index throughout: hunters[i], bullets[i], area owner i and
/// PlayersColors color i all refer to the same player.
/// </summary>
public class GameHunt : GameSameScreenMultiplayerScored
{
    // prefabs:
    public SpriteRenderer prefabHunter;
    /// <summary>
    /// Template bullet; CreateBullets clones it once per player, so each player has exactly one
    /// bullet object that is reused for every shot.
    /// </summary>
    public SpriteRenderer prefabBullet;
    /// <summary>
    /// Template for the bird pool; its sprite alpha is kept when each spawned bird is recolored to
    /// its owner.
    /// </summary>
    public Bird prefabBird;
    public SpriteRenderer prefabAreaBorder;
    /// <summary>
    /// Template for the four outer walls; their cloned colliders are later compared by reference to
    /// recognise a wall hit.
    /// </summary>
    public BoxCollider2D fieldBorder;

    // references:
    private SpriteRenderer[] hunters;
    private SpriteRenderer[] bullets;
    /// <summary>
    /// Wall colliders kept so bullet collisions can be matched against them by identity.
    /// </summary>
    private BoxCollider2D topBorder;
    private BoxCollider2D bottomBorder;
    private BoxCollider2D leftBorder;
    private BoxCollider2D rightBorder;
    /// <summary>
    /// Fixed pool of maxBirds birds; a bird is in play exactly while its GameObject is active, and
    /// no birds are created after CreateBirds.
    /// </summary>
    private Bird[] birds;
    /// <summary>
    /// Time.time of the last spawn attempt; reset to 0 each new round, so the first bird appears as
    /// soon as play resumes if the game clock is already past the pause.
    /// </summary>
    private float timestampLastBirdShown = 0;
    /// <summary>
    /// Player index that the next spawned bird will belong to, advanced in a cycle by
    /// GetNextCycledBirdOwner.
    /// </summary>
    private int nextBirdOwner;
    public AudioClip audioShot;
    public AudioClip audioBirdHit;
    public SpriteRenderer turnProgressBar;
    /// <summary>
    /// Bar's full x scale, read once in OnAwake; the bar is shrunk from this width in proportion to
    /// the time left in the turn.
    /// </summary>
    private float turnProgressBarXScaleAtTurnStart;
    /// <summary>
    /// Time.time when the current one-player turn began; set at round start and after every scoring
    /// hit.
    /// </summary>
    private float timestampTurnStarted;

    // parameters:
    public float fieldWidth = 2f;
    /// <summary>
    /// Field extents in world units, centered on the origin, so x runs from -fieldWidth/2 to
    /// fieldWidth/2 and y likewise; the area splits, perimeter spawns and outside checks all derive
    /// from these two values.
    /// </summary>
    public float fieldHeight = 2.5f;
    /// <summary>
    /// Inset of edge-placed hunters from each field edge they sit against.
    /// </summary>
    public float hunterDistFromBorder = 0.1f;
    public float bulletSpeed = 2f;
    public float initPauseBtwNewBirds = 0.3f;
    /// <summary>
    /// Subtracted from the spawn pause per second of play: with the defaults 0.3 and 0.01 the pause
    /// reaches its floor of 0 after 30 seconds.
    /// </summary>
    public float decreasePauseBtwNewBirdsPerSecBy = 0.01f;
    /// <summary>
    /// Live spawn pause for the current round, reset from initPauseBtwNewBirds on each new round.
    /// </summary>
    private float curPauseBtwNewBirds = 0.3f;
    public float initNewAvgBirdSpeed = 1f;
    /// <summary>
    /// Added to the average speed per second of play: with the defaults the average grows from 1 to
    /// 1.6 after 60 seconds.
    /// </summary>
    public float increaseNewAvgBirdSpeedPerSecBy = 0.01f;
    /// <summary>
    /// Relative spread of a new bird's speed: 0.2 gives 0.8 to 1.2 times the current average.
    /// </summary>
    public float newBirdSpeedVariationPlusMinus = 0.2f;
    private float curNewAvgBirdSpeed = 1f;
    /// <summary>
    /// Pool size, and therefore the most birds on screen at once; spawns are skipped while all of
    /// them are active.
    /// </summary>
    public int maxBirds = 15;
    /// <summary>
    /// Goes to the shooter when the bird's owner matches the bullet's owner; otherwise the shooter
    /// gets scoreForShootingWrongColorBird.
    /// </summary>
    public int scoreForShootingSameColorBird = 3;
    public int scoreForShootingWrongColorBird = 1;
    /// <summary>
    /// Seconds a single player has to hit a bird before the round is ended.
    /// </summary>
    public float turnDurationLimitSec = 2f;
    

    /// <summary>
    /// Every per-player array and the field layout are sized from numPlayers as read here, and
    /// later code indexes them by player number, so the player count must not change afterwards.
    /// </summary>
    protected override void OnAwake()
    {
        base.OnAwake();
        
        CreateField();
        CreateBullets();
        CreateBirds();

        // Only a single player gets the turn timer; it is tinted with player 0's color while
        // keeping the bar's own alpha.
        if (numPlayers == 1)
        {
            // set up timer:
            turnProgressBarXScaleAtTurnStart = turnProgressBar.transform.localScale.x;
            turnProgressBar.color = PlayersColors.GetColorOfPlayerWithAlpha(0, turnProgressBar.color.a);
        }
        else 
        {
            // hide timer
            turnProgressBar.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Builds the hunters and outer walls, then the layout for the player count, which positions
    /// each hunter and draws the thin dividers between areas. A count outside 1..6 only logs an
    /// error and leaves the hunters where they were instantiated.
    /// </summary>
    private void CreateField()
    {
        CreateHunters();
        PutFieldBorders();

        if (numPlayers == 1)
        {
            SetUpFieldFor1Player();
        }
        else if (numPlayers == 2)
        {
            SetUpFieldFor2Players();
        }
        else if (numPlayers == 3)
        {
            SetUpFieldFor3Players();
        }
        else if (numPlayers == 4)
        {
            SetUpFieldFor4Players();
        }
        else if (numPlayers == 5)
        {
            SetUpFieldFor5Players();
        }
        else if (numPlayers == 6)
        {
            SetUpFieldFor6Players();
        }
        else
        {
            Debug.LogError("Unexpected num players: " + numPlayers);
        }
    }

    private void CreateHunters()
    {
        // One hunter per player, tinted with that player's color at the prefab's alpha; positions
        // are set later by the layout method.
        hunters = new SpriteRenderer[numPlayers];
        for (int i = 0; i < numPlayers; i++)
        {
            hunters[i] = Instantiate(prefabHunter.gameObject).GetComponent<SpriteRenderer>();
            hunters[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabHunter.color.a);
        }
    }

    /// <summary>
    /// Each wall is centered on one field edge and stretched along it to 1.5 times that edge's
    /// length, with a 0.1 thickness. For example, with a 2 x 2.5 field the top wall sits at y =
    /// 1.25 with an x scale of 3.
    /// </summary>
    private void PutFieldBorders()
    {
        // place borders:
        topBorder = Instantiate(fieldBorder.gameObject, new Vector3(0f, fieldHeight * 0.5f, 0f), Quaternion.identity).GetComponent<BoxCollider2D>();
        topBorder.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.1f, 1f);
        topBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

        bottomBorder = Instantiate(fieldBorder.gameObject, new Vector3(0f, -fieldHeight * 0.5f, 0f), Quaternion.identity).GetComponent<BoxCollider2D>();
        bottomBorder.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.1f, 1f);
        bottomBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

        leftBorder = Instantiate(fieldBorder.gameObject, new Vector3(-fieldWidth * 0.5f, 0f, 0f), Quaternion.identity).GetComponent<BoxCollider2D>();
        leftBorder.transform.localScale = new Vector3(0.1f, fieldHeight * 1.5f, 1f);
        leftBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

        rightBorder = Instantiate(fieldBorder.gameObject, new Vector3(fieldWidth * 0.5f, 0f, 0f), Quaternion.identity).GetComponent<BoxCollider2D>();
        rightBorder.transform.localScale = new Vector3(0.1f, fieldHeight * 1.5f, 1f);
        rightBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
    }

    /// <summary>
    /// With one player the whole field is theirs, so the hunter sits at the center and no dividers
    /// are drawn.
    /// </summary>
    private void SetUpFieldFor1Player()
    {
        // place hunters:
        hunters[0].transform.position = new Vector3(0f, 0f, 0f);
    }

    /// <summary>
    /// Two halves split at y = 0, with player 0 at the bottom and player 1 at the top, each hunter
    /// inset from its own edge; GetOwnerOfAreaOn2PlayersFieldAt uses the same y = 0 split.
    /// </summary>
    private void SetUpFieldFor2Players()
    {
        // place hunters:
        hunters[0].transform.position = new Vector3(0f, -fieldHeight * 0.5f + hunterDistFromBorder, 0f);
        hunters[1].transform.position = new Vector3(0f, fieldHeight * 0.5f - hunterDistFromBorder, 0f);

        // place area borders:
        GameObject aab = Instantiate(prefabAreaBorder.gameObject, Vector3.zero, Quaternion.identity);
        aab.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1f);
        aab.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Player 0 gets the bottom third (below y = -H/6), and players 1 and 2 split the upper two
    /// thirds at x = 0. Hunters 1 and 2 sit on the side edges at y = H/6, the middle of the upper
    /// region. The factors 0.167 and 0.667 approximate one sixth and two thirds and must match
    /// GetOwnerOfAreaOn3PlayersFieldAt.
    /// </summary>
    private void SetUpFieldFor3Players()
    {
        // place hunters:
        hunters[0].transform.position = new Vector3(0f, -fieldHeight * 0.5f + hunterDistFromBorder, 0f);
        hunters[1].transform.position = new Vector3(-fieldWidth * 0.5f + hunterDistFromBorder, fieldHeight * 0.167f, 0f);
        hunters[2].transform.position = new Vector3(fieldWidth * 0.5f - hunterDistFromBorder, fieldHeight * 0.167f, 0f);

        // place area borders:
        GameObject aab1 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0f, -fieldHeight * 0.167f, 0f), Quaternion.identity);
        aab1.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1f);
        aab1.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        GameObject aab2 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0f, fieldHeight * 0.167f, 0f), Quaternion.identity);
        // The vertical divider is centered at y = H*0.167 with length H*0.667, so it spans from
        // about -H/6 up to the top edge at H/2, meeting the horizontal divider.
        aab2.transform.localScale = new Vector3(0.05f, fieldHeight * 0.667f * 1.5f, 1f);
        aab2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Four triangles cut by the two field diagonals: bottom 0, top 1, left 2 and right 3, with
    /// each hunter at the middle of its edge.
    /// </summary>
    private void SetUpFieldFor4Players()
    {
        // place hunters:
        hunters[0].transform.position = new Vector3(0f, -fieldHeight * 0.5f + hunterDistFromBorder, 0f);
        hunters[1].transform.position = new Vector3(0f, fieldHeight * 0.5f - hunterDistFromBorder, 0f);
        hunters[2].transform.position = new Vector3(-fieldWidth * 0.5f + hunterDistFromBorder, 0f, 0f);
        hunters[3].transform.position = new Vector3(fieldWidth * 0.5f - hunterDistFromBorder, 0f, 0f);
        
        // place area borders:
        float diag = Mathf.Sqrt(fieldWidth * fieldWidth + fieldHeight * fieldHeight);
        // Angle of the corner-to-corner diagonal, about 51.3 degrees for a 2 x 2.5 field; the
        // second divider uses the negative angle. diag is the full diagonal length, about 3.2
        // here.
        float angle = Mathf.Rad2Deg * Mathf.Atan(fieldHeight / fieldWidth);
        GameObject aab1 = Instantiate(prefabAreaBorder.gameObject, Vector3.zero, Quaternion.AngleAxis(angle, Vector3.forward));
        aab1.transform.localScale = new Vector3(diag * 1.5f, 0.05f, 1f);
        aab1.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        GameObject aab2 = Instantiate(prefabAreaBorder.gameObject, Vector3.zero, Quaternion.AngleAxis(-angle, Vector3.forward));
        aab2.transform.localScale = new Vector3(diag * 1.5f, 0.05f, 1f);
        aab2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Player 4 owns a central diamond, a square turned 45 degrees with corners at (±l/2, 0) and
    /// (0, ±l/2), where l is half the field height. Players 0 to 3 own the corner regions (0
    /// top-left, 1 bottom-left, 2 top-right, 3 bottom-right), separated by dividers from each
    /// diamond corner to the nearest field edge. This layout needs fieldWidth &gt; l for w to be
    /// positive.
    /// </summary>
    private void SetUpFieldFor5Players()
    {
        // place hunters:
        hunters[0].transform.position = new Vector3(-fieldWidth * 0.5f + hunterDistFromBorder, fieldHeight * 0.5f - hunterDistFromBorder, 0f);
        hunters[1].transform.position = new Vector3(-fieldWidth * 0.5f + hunterDistFromBorder, -fieldHeight * 0.5f + hunterDistFromBorder, 0f);
        hunters[2].transform.position = new Vector3(fieldWidth * 0.5f - hunterDistFromBorder, fieldHeight * 0.5f - hunterDistFromBorder, 0f);
        hunters[3].transform.position = new Vector3(fieldWidth * 0.5f - hunterDistFromBorder, -fieldHeight * 0.5f + hunterDistFromBorder, 0f);
        hunters[4].transform.position = new Vector3(0f, 0f, 0f);

        // place area borders:
        float l = fieldHeight * 0.5f;
        // w is the gap between a side corner of the diamond and the side edge, and d is the
        // diamond's side length: with the 2 x 2.5 defaults, l = 1.25, w = 0.375 and d ≈ 0.884.
        float w = (fieldWidth - l) * 0.5f;
        float d = Mathf.Sqrt(2f) * l * 0.5f;
        GameObject aab1 = Instantiate(prefabAreaBorder.gameObject, new Vector3(-l*0.5f-w*0.5f, 0f, 0f), Quaternion.identity);
        // Centered at x = -l/2 - w/2 (-0.8125 with the defaults), the left divider spans from the
        // left edge at -1 to the diamond's left corner at -0.625.
        aab1.transform.localScale = new Vector3(w * 1.5f, 0.05f, 1f);
        aab1.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        // l/2 + (fieldWidth - l)/4 equals l/2 + w/2, mirroring the left divider.
        GameObject aab2 = Instantiate(prefabAreaBorder.gameObject, new Vector3(l*0.5f+(fieldWidth-l)*0.25f, 0f, 0f), Quaternion.identity);
        aab2.transform.localScale = new Vector3(w * 1.5f, 0.05f, 1f);
        aab2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        // Vertical dividers are centered at ±3H/8 with length H/4, joining the diamond's top and
        // bottom corners at ±H/4 to the top and bottom edges.
        GameObject aab3 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0f, fieldHeight*0.375f, 0f), Quaternion.identity);
        aab3.transform.localScale = new Vector3(0.05f, fieldHeight*0.25f*1.5f, 1f);
        aab3.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        GameObject aab4 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0f, -fieldHeight*0.375f, 0f), Quaternion.identity);
        aab4.transform.localScale = new Vector3(0.05f, fieldHeight*0.25f*1.5f, 1f);
        aab4.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        // The four diamond sides, each centered midway between two adjacent corners at (±l/4,
        // ±l/4) and turned ±45 degrees to lie along that side.
        GameObject aab5 = Instantiate(prefabAreaBorder.gameObject, new Vector3(-l*0.25f, l*0.25f), Quaternion.AngleAxis(45f, Vector3.forward));
        aab5.transform.localScale = new Vector3(d * 1.5f, 0.05f, 1f);
        aab5.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        GameObject aab6 = Instantiate(prefabAreaBorder.gameObject, new Vector3(-l*0.25f, -l*0.25f), Quaternion.AngleAxis(-45f, Vector3.forward));
        aab6.transform.localScale = new Vector3(d * 1.5f, 0.05f, 1f);
        aab6.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        GameObject aab7 = Instantiate(prefabAreaBorder.gameObject, new Vector3(l*0.25f, -l*0.25f), Quaternion.AngleAxis(45f, Vector3.forward));
        aab7.transform.localScale = new Vector3(d * 1.5f, 0.05f, 1f);
        aab7.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        GameObject aab8 = Instantiate(prefabAreaBorder.gameObject, new Vector3(l*0.25f, l*0.25f), Quaternion.AngleAxis(-45f, Vector3.forward));
        aab8.transform.localScale = new Vector3(d * 1.5f, 0.05f, 1f);
        aab8.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Three rows split at y = ±H/6 and two columns split at x = 0: players 0 to 2 on the left from
    /// top to bottom and 3 to 5 on the right, with hunters inset on the side edges.
    /// </summary>
    private void SetUpFieldFor6Players()
    {
        // place hunters:
        hunters[0].transform.position = new Vector3(-fieldWidth * 0.5f + hunterDistFromBorder, fieldHeight * 0.5f - hunterDistFromBorder, 0f);
        hunters[1].transform.position = new Vector3(-fieldWidth * 0.5f + hunterDistFromBorder, 0f, 0f);
        hunters[2].transform.position = new Vector3(-fieldWidth * 0.5f + hunterDistFromBorder, -fieldHeight * 0.5f + hunterDistFromBorder, 0f);
        hunters[3].transform.position = new Vector3(fieldWidth * 0.5f - hunterDistFromBorder, fieldHeight * 0.5f - hunterDistFromBorder, 0f);
        hunters[4].transform.position = new Vector3(fieldWidth * 0.5f - hunterDistFromBorder, 0f, 0f);
        hunters[5].transform.position = new Vector3(fieldWidth * 0.5f - hunterDistFromBorder, -fieldHeight * 0.5f + hunterDistFromBorder, 0f);

        // place area borders:

        GameObject aabh1 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0f, fieldHeight * 0.167f, 0f), Quaternion.identity);
        aabh1.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1f);
        aabh1.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        GameObject aabh2 = Instantiate(prefabAreaBorder.gameObject, new Vector3(0f, -fieldHeight * 0.167f, 0f), Quaternion.identity);
        aabh2.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1f);
        aabh2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        // Single vertical divider running the full field height at x = 0.
        GameObject aabv = Instantiate(prefabAreaBorder.gameObject, new Vector3(0f, 0f, 0f), Quaternion.identity);
        aabv.transform.localScale = new Vector3(0.05f, fieldHeight * 1f * 1.5f, 1f);
        aabv.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Each player gets one bullet, hidden until fired and carrying a Bullet component bound to
    /// this game; its array index is the owner index used when scoring.
    /// </summary>
    private void CreateBullets()
    {
        bullets = new SpriteRenderer[numPlayers];
        for (int i = 0; i < numPlayers; i++)
        {
            bullets[i] = Instantiate(prefabBullet.gameObject).GetComponent<SpriteRenderer>();
            bullets[i].gameObject.AddComponent<Bullet>().BindToGame(this);
            bullets[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabBullet.color.a);
            bullets[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Pre-creates all birds hidden, so spawning only reactivates them. The owner cycle starts at
    /// player 0 here and is not reset between rounds.
    /// </summary>
    private void CreateBirds()
    {
        birds = new Bird[maxBirds];
        for (int i = 0; i < maxBirds; i++)
        {
            birds[i] = Instantiate(prefabBird.gameObject).GetComponent<Bird>();
            birds[i].gameObject.SetActive(false);
        }
        nextBirdOwner = 0;
    }

    /// <summary>
    /// Clears the field and restores the starting spawn pace and bird speed, so each round ramps
    /// difficulty from the same point. The timer bar is hidden here; OnRoundStarted is where it is
    /// shown again, and only for one player.
    /// </summary>
    protected override void OnNewRoundScheduled()
    {
        HideAllBirds();
        curPauseBtwNewBirds = initPauseBtwNewBirds;
        timestampLastBirdShown = 0;
        curNewAvgBirdSpeed = initNewAvgBirdSpeed;
        HideAllBullets();
        turnProgressBar.gameObject.SetActive(false);
    }
    
    private void HideAllBirds()
    {
        foreach (Bird bird in birds)
        {
            bird.gameObject.SetActive(false);
        }
    }

    private void HideAllBullets()
    {
        foreach (SpriteRenderer bullet in bullets)
        {
            bullet.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// With one player the bar is shown and the turn clock restarted, so the full
    /// turnDurationLimitSec is available from the start of each round.
    /// </summary>
    protected override void OnRoundStarted()
    {
        if (numPlayers == 1)
        {
            // show turn progress bar:
            turnProgressBar.gameObject.SetActive(true);
            Reset1PlayerTurnTimer();
        }
    }

    /// <summary>
    /// Bullets are frozen in place rather than hidden: they stay visible and, while active, keep
    /// their owners from firing until OnNewRoundScheduled hides them.
    /// </summary>
    protected override void OnRoundEnded()
    {
        StopAllBullets();

        if (numPlayers == 1)
        {
            // hide turn progress bar:
            turnProgressBar.gameObject.SetActive(false);
        }
    }

    private void StopAllBullets()
    {
        foreach (SpriteRenderer bullet in bullets) 
        {
            bullet.GetComponent<Rigidbody2D>().velocity = Vector3.zero;
        }
    }

    /// <summary>
    /// The tap's screen position goes through this object's Camera to world space, and the tapped
    /// area decides which player fires. Taps outside the field or at a point with no owner are
    /// ignored, so a player can only aim inside their own area.
    /// </summary>
    protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
        Vector3 tapWorldPos = GetComponent<Camera>().ScreenToWorldPoint(tapPos);
        int owner = GetOwnerOfAreaAt(tapWorldPos);
        if (owner != -1)
        {
            // z is forced to 0 so the aim direction stays in the 2D plane of the hunters.
            ShootBulletAt(new Vector3(tapWorldPos.x, tapWorldPos.y, 0f), owner);
        }
    }

    /// <summary>
    /// Returns the player index whose area contains worldPos, or -1 when the point is outside the
    /// field, the player count is unsupported, or, with four players only, the point is exactly the
    /// center.
    /// </summary>
    private int GetOwnerOfAreaAt(Vector3 worldPos)
    {
        if (IsOutsideField(worldPos))
        {
            return -1;
        }

        if (numPlayers == 1)
        {
            return 0;
        }
        else if (numPlayers == 2)
        {
            return GetOwnerOfAreaOn2PlayersFieldAt(worldPos);
        }
        else if (numPlayers == 3)
        {
            return GetOwnerOfAreaOn3PlayersFieldAt(worldPos);
        }
        else if (numPlayers == 4)
        {
            return GetOwnerOfAreaOn4PlayersFieldAt(worldPos);
        }
        else if (numPlayers == 5)
        {
            return GetOwnerOfAreaOn5PlayersFieldAt(worldPos);
        }
        else if (numPlayers == 6)
        {
            return GetOwnerOfAreaOn6PlayersFieldAt(worldPos);
        }
        else
        {
            Debug.LogError("Unexpected num players: " + numPlayers);
            return -1;
        }
    }

    /// <summary>
    /// Strict comparisons mean points exactly on an edge count as inside; birds spawned on the
    /// perimeter rely on this to survive their first update.
    /// </summary>
    private bool IsOutsideField(Vector3 worldPos)
    {
        return worldPos.x < -fieldWidth * 0.5f || worldPos.x > fieldWidth * 0.5f ||
            worldPos.y < -fieldHeight * 0.5f || worldPos.y > fieldHeight * 0.5f;
    }

    private int GetOwnerOfAreaOn2PlayersFieldAt(Vector3 worldPos)
    {
        return worldPos.y < 0f ? 0 : 1;
    }

    /// <summary>
    /// Below y = -H*0.167 belongs to player 0; above it, the left half belongs to 1 and the right
    /// half to 2, matching SetUpFieldFor3Players.
    /// </summary>
    private int GetOwnerOfAreaOn3PlayersFieldAt(Vector3 worldPos)
    {
        if (worldPos.y < -fieldHeight * 0.167f)
        {
            return 0;
        }
        else if (worldPos.x < 0f)
        {
            return 1;
        }
        else
        {
            return 2;
        }
    }

    /// <summary>
    /// Compares the point's slope from the center with the diagonal's slope H/W to decide which
    /// triangle it falls in. Example with W = 2, H = 2.5 (slope 1.25): (-0.8, -0.2) gives 0.25 &lt;
    /// 1.25, a shallow angle, so the left player 2; (-0.2, -0.8) gives 4, so the bottom player 0.
    /// </summary>
    private int GetOwnerOfAreaOn4PlayersFieldAt(Vector3 worldPos)
    {
        float slope = fieldHeight / fieldWidth;
        // Points on an axis are handled separately to avoid dividing by x = 0; on the vertical
        // axis the point belongs to the top or bottom player.
        if (worldPos.y < 0)
        {
            if (worldPos.x < 0)
            {
                if (worldPos.y / worldPos.x < slope)
                {
                    return 2;
                }
                else
                {
                    return 0;
                }
            }
            else if (worldPos.x == 0)
            {
                return 0;
            }
            else
            {
                // For x > 0 and y < 0 the ratio y/x is negative, so it is negated to compare
                // magnitudes with the positive slope.
                if (-worldPos.y / worldPos.x < slope)
                {
                    return 3;
                }
                else
                {
                    return 0;
                }
            }
        }
        else if (worldPos.y == 0)
        {
            if (worldPos.x < 0)
            {
                return 2;
            }
            else if (worldPos.x == 0)
            {
                // The exact center touches all four triangles and gets no owner, so such a tap
                // does not fire.
                return -1;
            }
            else
            {
                return 3;
            }
        }
        else
        {
            if (worldPos.x < 0)
            {
                // Same negation as in the lower right, here because x < 0 and y > 0.
                if (-worldPos.y / worldPos.x < slope)
                {
                    return 2;
                }
                else
                {
                    return 1;
                }
            }
            else if (worldPos.x == 0)
            {
                return 1;
            }
            else
            {
                if (worldPos.y / worldPos.x < slope)
                { 
                    return 3;
                }
                else
                {
                    return 1;
                }
            }
        }
    }

    /// <summary>
    /// Inside the diamond |x| + |y| &lt; l/2 the point is player 4's. With the defaults l/2 =
    /// 0.625, so (0.3, 0.2), with a sum of 0.5, goes to 4, while (0.5, 0.3) falls through to the
    /// quadrant test and gives 2. The quadrants map as in SetUpFieldFor5Players.
    /// </summary>
    private int GetOwnerOfAreaOn5PlayersFieldAt(Vector3 worldPos)
    {
        float l = fieldHeight * 0.5f;
        if (Mathf.Abs(worldPos.x) + Mathf.Abs(worldPos.y) < l * 0.5f)
        {
            return 4;
        }

        if (worldPos.y > 0)
        {
            return worldPos.x < 0 ? 0 : 2;
        }
        else
        {
            return worldPos.x < 0 ? 1 : 3;
        }
    }

    /// <summary>
    /// Rows are tested from the top: above H*0.167 is the top row, above -H*0.167 the middle row,
    /// and the rest the bottom row. x &lt; 0 picks the left column (0-2) over the right (3-5).
    /// </summary>
    private int GetOwnerOfAreaOn6PlayersFieldAt(Vector3 worldPos)
    {
        if (worldPos.y > fieldHeight * 0.167f)
        {
            return worldPos.x < 0f ? 0 : 3;
        }
        else if (worldPos.y > -fieldHeight * 0.167f)
        {
            return worldPos.x < 0f ? 1 : 4;
        }
        else
        {
            return worldPos.x < 0 ? 2 : 5;
        }
    }

    /// <summary>
    /// Each player has a single bullet, so a tap is ignored while that bullet is still flying;
    /// otherwise the bullet is launched from the hunter toward the tap.
    /// </summary>
    private void ShootBulletAt(Vector3 pos, int owner)
    {
        SpriteRenderer bullet = bullets[owner];
        if (!bullet.gameObject.activeSelf)
        {
            // show bullet:
            bullet.gameObject.SetActive(true);
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioShot);

            // apply speed:
            Vector3 direction = (pos - hunters[owner].transform.position).normalized;
            // Velocity is the unit direction times bulletSpeed, so bullet speed does not depend on
            // how far the tap is from the hunter.
            bullet.GetComponent<Rigidbody2D>().velocity = direction * bulletSpeed;

            // set position:
            bullet.transform.position = hunters[owner].transform.position;
        }
    }

    /// <summary>
    /// Handles a bullet's collisions. Wall hits are checked first and end the handling, and other
    /// colliders without a SpriteRenderer are ignored. The collider is then matched against each
    /// bird and against the other bullets.
    /// </summary>
    public void OnBulletEnteredCollisionWith(Bullet bullet, Collider2D otherCollider)
    {
        if (otherCollider == topBorder || otherCollider == bottomBorder || otherCollider == leftBorder || otherCollider == rightBorder)
        {
            OnBulletHitWall(bullet);
            return;
        }

        SpriteRenderer otherBullet = otherCollider.GetComponent<SpriteRenderer>();
        if (null == otherBullet)
            return;

        foreach (Bird bird in birds) 
        {
            if (bird.GetComponent(typeof(Collider2D)) as Collider2D == otherCollider)
            {
                OnBirdShotByBullet(bird, bullet);
            }
        }

        // Bullets of two different players that meet cancel each other out: both are hidden.
        foreach (SpriteRenderer bul in bullets)
        {
            if (bul != bullet && bul == otherBullet)
            {
                bullet.gameObject.SetActive(false);
                otherBullet.gameObject.SetActive(false);
            }
        }
    }

    private void OnBulletHitWall(Bullet bullet)
    {
        bullet.gameObject.SetActive(false);
    }

    /// <summary>
    /// The shooter is found from the bullet's position in the bullets array. A bird of the
    /// shooter's own color scores scoreForShootingSameColorBird for that player, and any other
    /// colored bird scores scoreForShootingWrongColorBird for the shooter. A bird with owner -1
    /// scores nothing and stays in play, while the bullet is hidden in every case.
    /// </summary>
    private void OnBirdShotByBullet(Bird bird, Bullet bullet)
    {
        int owner = Array.IndexOf(bullets, bullet.GetComponent<SpriteRenderer>());
        if (bird.owner != -1)
        {
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioBirdHit);

            if (bird.owner == owner)
            {   
                EarnPoints(scoreForShootingSameColorBird, bird.owner);
            }
            else
            {
                EarnPoints(scoreForShootingWrongColorBird, owner);
            }
            // A scoring hit with one player restarts the turn clock, which is what keeps a
            // one-player round going.
            if (numPlayers == 1)
            {
                Reset1PlayerTurnTimer();
            }
            bird.gameObject.SetActive(false);
        }
        bullet.gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs each frame while the game is interactable: ramps the spawn pace and speed, attempts a
    /// spawn once the pause has elapsed, moves the birds and, with one player, advances the turn
    /// timer. Time spent not interactable does not count toward the ramp.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (IsGameInteractable())
        {
            // update speed of game (pauses between showing birds and avg speed of birds):
            curPauseBtwNewBirds = Mathf.Max(0f, curPauseBtwNewBirds - Time.deltaTime * decreasePauseBtwNewBirdsPerSecBy);
            // The pause is clamped at 0, after which a spawn is attempted every frame, limited
            // only by the pool size; the speed has no upper bound.
            curNewAvgBirdSpeed += increaseNewAvgBirdSpeedPerSecBy * Time.deltaTime;

            // check if it's time to show a new bird, and show it if it is:
            if (Time.time - timestampLastBirdShown > curPauseBtwNewBirds)
            {
                // The timestamp is updated even when the pool is full and no bird appears, so a
                // skipped spawn waits a full pause again.
                timestampLastBirdShown = Time.time;
                SendNewBirdRunning();
            }

            // move all birds:
            UpdateBirds();

            if (numPlayers == 1)
            {
                Update1PlayerTurnTimer();
            }
        }   
    }

    /// <summary>
    /// Activates a free pooled bird, gives it the next owner's color, places it on the perimeter
    /// and aims it at a random point inside the field. It does nothing if all maxBirds birds are
    /// active.
    /// </summary>
    private void SendNewBirdRunning()
    {
        // get a hidden bird object:
        Bird bird = GetAHiddenBird();
        if (null == bird)
        {
            return;
        }

        // show bird:
        bird.gameObject.SetActive(true);
        // set owner & color:
        bird.owner = GetNextCycledBirdOwner();
        // Alpha comes from the bird prefab, so recoloring keeps its transparency.
        bird.GetComponent<SpriteRenderer>().color = PlayersColors.
            GetColorOfPlayerWithAlpha(bird.owner, prefabBird.GetComponent<SpriteRenderer>().color.a);
        
        PlaceBirdAtRandomStartPoint(bird);
        // The velocity depends on the position, so placement must come before
        // SetRandomVelocityForBird; the sprite is then flipped when the bird heads left.
        SetRandomVelocityForBird(bird);

        // flip:
        bird.GetComponent<SpriteRenderer>().flipX = bird.curVelocity.x < 0;
    }

    /// <summary>
    /// Returns the first inactive bird in array order, or null when the whole pool is in use.
    /// </summary>
    private Bird GetAHiddenBird()
    {
        foreach (Bird bird in birds)
        {
            if (!bird.gameObject.activeSelf)
            {
                return bird;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the current owner and advances the cycle. With several players, owners rotate 0, 1,
    /// ..., numPlayers-1. With one player they rotate through MAX_PLAYERS colors, and a bird whose
    /// owner is not 0 scores only the wrong-color amount.
    /// </summary>
    private int GetNextCycledBirdOwner()
    {
        int owner = nextBirdOwner;
        nextBirdOwner++;
        if (numPlayers == 1)
        {
            nextBirdOwner %= MAX_PLAYERS;
        }
        else
        {
            nextBirdOwner %= numPlayers;
        }
        return owner;
    }

    private void PlaceBirdAtRandomStartPoint(Bird bird)
    {
        PlaceBirdAtRandomPointOnFieldPerimeter(bird);
    }

    /// <summary>
    /// Picks a uniform distance along the perimeter, 2(W + H), and walks it clockwise from the
    /// top-left corner: top edge left to right, right edge top to bottom, bottom edge right to
    /// left, then left edge bottom to top. Example with W = 2, H = 2.5: dist = 3 passes the top
    /// edge (2), leaving 1 on the right edge, so the bird starts at (1, 0.25).
    /// </summary>
    private void PlaceBirdAtRandomPointOnFieldPerimeter(Bird bird)
    {
        float p = 2 * (fieldWidth + fieldHeight);
        float dist = UnityEngine.Random.Range(0, p);
        
        // choose a line & place bird on it:
        if (dist < fieldWidth)
        {
            bird.transform.position = new Vector3(dist - fieldWidth * 0.5f, fieldHeight * 0.5f, 0f);
        }
        else 
        {
            dist -= fieldWidth;
            if (dist < fieldHeight)
            {
                bird.transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.5f - dist, 0f);
            }
            else
            {
                dist -= fieldHeight;
                if (dist < fieldWidth)
                {
                    bird.transform.position = new Vector3(fieldWidth * 0.5f - dist, -fieldHeight * 0.5f, 0f);
                }
                else
                {
                    dist -= fieldWidth;
                    // The remainder here is under H and is measured upward from the bottom-left
                    // corner.
                    bird.transform.position = new Vector3(-fieldWidth * 0.5f, dist - fieldHeight * 0.5f, 0f);
                }
            }
        }
    }

    /// <summary>
    /// The direction has unit length, so the bird's speed is exactly the value drawn in
    /// GetRandomSpeedForNewBird.
    /// </summary>
    private void SetRandomVelocityForBird(Bird bird)
    {
        Vector3 direction = GetRandomDirectionForBird(bird); // normalized
        float speed = GetRandomSpeedForNewBird();

        int index = Array.IndexOf(birds, bird);
        birds[index].curVelocity = direction * speed;
    }

    private Vector3 GetRandomDirectionForBird(Bird bird)
    {
        return GetDirectionToRandomDotOnFieldFrom(bird.transform.position);
    }

    /// <summary>
    /// The target is uniform over the field rectangle, so every new bird's path crosses the
    /// interior before it can leave.
    /// </summary>
    private Vector3 GetDirectionToRandomDotOnFieldFrom(Vector3 pos)
    {
        float x = UnityEngine.Random.Range(0f, fieldWidth) - fieldWidth * 0.5f;
        float y = UnityEngine.Random.Range(0f, fieldHeight) - fieldHeight * 0.5f;
        Vector3 dest = new Vector3(x, y, 0f);
        return (dest - pos).normalized;
    }

    private float GetRandomSpeedForNewBird()
    {
        // Scales the current average by a factor in [1 - v, 1 + v]; with an average of 1.3 and v =
        // 0.2 the speed lies between 1.04 and 1.56.
        return curNewAvgBirdSpeed * (1f + UnityEngine.Random.Range(-newBirdSpeedVariationPlusMinus, newBirdSpeedVariationPlusMinus));
    }

    /// <summary>
    /// A bird already outside is hidden before it moves, so a bird that crosses an edge still shows
    /// for one frame beyond it and returns to the pool on the next update.
    /// </summary>
    private void UpdateBirds()
    {
        for (int i = 0; i < birds.Length; i++)
        {
            Bird bird = birds[i];
            if (bird.gameObject.activeSelf)
            {
                if (IsOutsideField(bird.transform.position))
                {
                    bird.gameObject.SetActive(false);
                    continue;
                }

                // Velocity is in units per second and is scaled by frame time.
                bird.transform.Translate(birds[i].curVelocity * Time.deltaTime);
            }
        }
    }

    /// <summary>
    /// Restarts the turn at the current time and redraws the bar at its full width.
    /// </summary>
    private void Reset1PlayerTurnTimer()
    {
        timestampTurnStarted = Time.time;
        Update1PlayerTimerBar();
    }

    /// <summary>
    /// Ends the round once more than turnDurationLimitSec has passed since the turn began; before
    /// that it only shrinks the bar.
    /// </summary>
    private void Update1PlayerTurnTimer()
    {
        float timePassed = Time.time - timestampTurnStarted;
        if (timePassed > turnDurationLimitSec)
        {
            EndRound();
        }
        else
        {
            Update1PlayerTimerBar();
        }
    }

    private void Update1PlayerTimerBar()
    {
        float timePassed = Time.time - timestampTurnStarted;
        // Fraction of the turn left, from 1 at the start to 0 at the limit: with a 2 s limit and
        // 0.5 s passed it is 0.75, so the bar's x scale is three quarters of its starting value.
        float fraction = (turnDurationLimitSec - timePassed) / turnDurationLimitSec;
        float x = turnProgressBarXScaleAtTurnStart * fraction;
        turnProgressBar.transform.localScale = new Vector3(x, 
            turnProgressBar.transform.localScale.y, 1);
    }
}
