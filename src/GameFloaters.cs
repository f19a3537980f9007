/*
 * A same-screen game where each player flies a pair of floaters, an upper and a lower one at the
 * same x, that fall under gravity and jump when that player's coloured button is tapped. A fixed
 * pool of line bars scrolls left as one chain, and a player earns a point whenever a bar passes
 * their floater column. A bar that drifts past x = -2 is recycled to the end of the chain with a
 * random angle and length. Buttons and the line pool are built once on awake, while floaters are
 * rebuilt each round. Floaters and bars are frozen when a round is scheduled or ends and released
 * when it starts. Any collision other than with a floater or a button kills that player's pair,
 * and the round ends once every pair is dead.
 */
using UnityEngine;
using Image = UnityEngine.UI.Image;
using Button = UnityEngine.UI.Button;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class GameFloaters : GameSameScreenMultiplayerScored
{
    public Collider2D prefabUpperFloater;
    public Collider2D prefabLowerFloater;
    public SpriteRenderer prefabFlapButton;
    /// <summary>
    /// These three arrays are indexed by player; a killed player's floater slots become null.
    /// </summary>
    Collider2D[] upperFloaters;
    Collider2D[] lowerFloaters;
    SpriteRenderer[] flapButtons;

    public AudioClip audioFloaterDeath;

    public Collider2D prefabLine;
    /// <summary>
    /// Pool of MAX_LINES bars that are reused, never destroyed.
    /// </summary>
    Line[] lines;
    const int MAX_LINES = 12;

    /// <summary>
    /// Floater columns start here and are spaced rightwards, with spacing shrunk so the last column
    /// stays within maxRightmostFloaterXPos.
    /// </summary>
    [CanBeNegative, CanBeZero]
    public float leftmostFloaterXPos = -1;
    [CanBeNegative, CanBeZero]
    public float desiredDistanceBtwFloaters = 0.25f;
    [CanBeNegative, CanBeZero]
    public float maxRightmostFloaterXPos = -0.5f;

    [CanBeZero, CanBeNegative]
    public float upperFloaterYPosAtStart = 1;
    [CanBeZero, CanBeNegative]
    public float lowerFloaterYPosAtStart = -1;

    /// <summary>
    /// Assigned as the vertical velocity on a tap, replacing any falling speed rather than adding
    /// to it.
    /// </summary>
    public float ySpeedAfterFlap = 1;
    /// <summary>
    /// Used as the Rigidbody2D gravityScale while a round runs.
    /// </summary>
    public float gravity = 0.5f;

    public float minLineLength = 0.1f;
    public float maxLineLength = 1;
    /// <summary>
    /// Degrees either side of horizontal.
    /// </summary>
    public float maxLineAngle = 80;
    /// <summary>
    /// A recycled bar whose start lies outside this y band may only slope back towards it.
    /// </summary>
    [CanBeNegative, CanBeZero]
    public float minYLinePos = -1.5f;
    [CanBeNegative, CanBeZero]
    public float maxYLinePos = 1.5f;
    public float lineSpeed = 1;
    
    /// <summary>
    /// Must not exceed MAX_LINES, since these bars are indexed straight out of the pool.
    /// </summary>
    public int numHorizLinesAtStart = 4;

    /// <summary>
    /// Floaters are not made here; OnNewRoundScheduled creates them for each round.
    /// </summary>
    protected override void OnAwake()
    {
        base.OnAwake();
        CreateFlapButtons();
        CreateLines();
    }

    void CreateFlapButtons()
    {
        flapButtons = new SpriteRenderer[numPlayers];

        Vector3[] positons = CalculateFlapButtonsPositons();

        for (int i = 0; i < numPlayers; i++)
        {
            var flapButton = GameObject.Instantiate(prefabFlapButton.gameObject, positons[i],
                prefabFlapButton.transform.localRotation);
            flapButtons[i] = flapButton.GetComponent<SpriteRenderer>();
            // Player colour, with the alpha kept from the prefab.
            flapButtons[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabFlapButton.color.a);
        }
    }

    /// <summary>
    /// Fixed layouts for 1 to 6 players; any other count logs an error and leaves the array at its
    /// default zero vectors.
    /// </summary>
    Vector3[] CalculateFlapButtonsPositons()
    {
        Vector3[] res = new Vector3[numPlayers];

        if (numPlayers == 1)
        {
            res[0] = new Vector3(0, -1.3f, 1);
        }
        else if(numPlayers == 2)
        {
            res[0] = new Vector3(-0.9f, -1.3f, 1);
            res[1] = new Vector3(0.9f, -1.3f, 1);
        }
        else if (numPlayers == 3)
        {
            res[0] = new Vector3(-0.9f, -1.3f, 1);
            res[1] = new Vector3(0f, -1.3f, 1);
            res[2] = new Vector3(0.9f, -1.3f, 1);
        }
        else if (numPlayers == 4)
        {
            res[0] = new Vector3(-0.9f, -1.3f, 1);
            res[1] = new Vector3(0f, -1.3f, 1);
            res[2] = new Vector3(0.9f, -1.3f, 1);
            // The fourth button sits at the top right, away from the bottom row.
            res[3] = new Vector3(0.9f, +1.52f, 1);
        }
        else if (numPlayers == 5)
        {
            res[0] = new Vector3(-0.9f, -1.3f, 1);
            res[1] = new Vector3(0f, -1.3f, 1);
            res[2] = new Vector3(0.9f, -1.3f, 1);
            res[3] = new Vector3(0.9f, +1.52f, 1);
            res[4] = new Vector3(-0.9f, -0.7f , 1);
        }
        else if (numPlayers == 6)
        {
            res[0] = new Vector3(-0.9f, -1.3f, 1);
            res[1] = new Vector3(0f, -1.3f, 1);
            res[2] = new Vector3(0.9f, -1.3f, 1);
            res[3] = new Vector3(0.9f, +1.52f, 1);
            res[4] = new Vector3(-0.9f, -0.7f, 1);
            res[5] = new Vector3(0.9f, -0.7f, 1);
        }
        else
        {
            Debug.LogError("Unexpected number of players: " + numPlayers);
        }
        
        return res;
    }

    void ShowAllFlapButtons()
    {
        foreach(SpriteRenderer flapButton in flapButtons)
        {
            flapButton.gameObject.SetActive(true);
        }
    }

    void CreateFloaters()
    {
        // Removes the previous round's floaters before fresh arrays replace them.
        Unity3dUtils.DestroyAndNullifyArray(ref upperFloaters);
        Unity3dUtils.DestroyAndNullifyArray(ref lowerFloaters);

        upperFloaters = new Collider2D[numPlayers];
        lowerFloaters = new Collider2D[numPlayers];

        float distanceBtwFloaters = 0;
        if(numPlayers > 1)
        {
            // Example with defaults: 4 players give (-0.5 - -1) / 3 ≈ 0.167, below 0.25, so x =
            // -1, -0.833, -0.667, -0.5; 2 players give 0.5, so 0.25 wins and x = -1, -0.75. One
            // player keeps 0, which avoids dividing by zero.
            distanceBtwFloaters = Mathf.Min(desiredDistanceBtwFloaters, (maxRightmostFloaterXPos - leftmostFloaterXPos) / (numPlayers - 1));
        }

        for (int i = 0; i < numPlayers; i++)
        {
            // upper floater
            float xPos = leftmostFloaterXPos + i * distanceBtwFloaters;
            Vector3 upperFloaterPos = new Vector3(xPos, upperFloaterYPosAtStart, 0);
            GameObject upperFloaterObj = GameObject.Instantiate(prefabUpperFloater.gameObject, 
                upperFloaterPos, prefabUpperFloater.transform.localRotation);
            upperFloaters[i] = upperFloaterObj.GetComponent(typeof(Collider2D)) as Collider2D;
            upperFloaters[i].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, 
                prefabUpperFloater.GetComponent<SpriteRenderer>().color.a);
            // Each floater gets its component at runtime and is bound to this game.
            upperFloaters[i].gameObject.AddComponent<Floaters.Floater>().BindToGame(this);

            // lower floater
            Vector3 lowerFloaterPos = new Vector3(xPos, lowerFloaterYPosAtStart, 0);
            GameObject lowerFloaterObj = GameObject.Instantiate(prefabLowerFloater.gameObject, 
                lowerFloaterPos, prefabLowerFloater.transform.localRotation);
            lowerFloaters[i] = lowerFloaterObj.GetComponent(typeof(Collider2D)) as Collider2D;
            lowerFloaters[i].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, 
                prefabLowerFloater.GetComponent<SpriteRenderer>().color.a);
            lowerFloaters[i].gameObject.AddComponent<Floaters.Floater>().BindToGame(this);
        }
    }

    /// <summary>
    /// Floaters are frozen so they hang in place until the round starts, and the bars are laid out
    /// and held still.
    /// </summary>
    protected override void OnNewRoundScheduled()
    {
        CreateFloaters();
        FreezeFloaters();

        SetUpDefaultLinesStart();
        StopLinesMovement();

        ShowAllFlapButtons();
    }

    /// <summary>
    /// Zeroes gravity and velocity; null slots belong to dead players.
    /// </summary>
    void FreezeFloaters()
    {
        foreach(var upperFloater in upperFloaters)
        {
            if (null != upperFloater)
            {
                var rb = upperFloater.GetComponent<Rigidbody2D>();
                rb.gravityScale = 0;
                rb.velocity = Vector3.zero;
            }
        }

        foreach (var lowerFloater in lowerFloaters)
        {
            if (null != lowerFloater)
            {
                var rb = lowerFloater.GetComponent<Rigidbody2D>();
                rb.gravityScale = 0;
                rb.velocity = Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Only gravity is restored; velocity stays zero until the floaters start to fall.
    /// </summary>
    void UnfreezeFloaters()
    {
        foreach (var upperFloater in upperFloaters)
        {
            if (null != upperFloater)
            {
                upperFloater.GetComponent<Rigidbody2D>().gravityScale = gravity;
            }
        }

        foreach (var lowerFloater in lowerFloaters)
        {
            if (null != lowerFloater)
            {
                lowerFloater.GetComponent<Rigidbody2D>().gravityScale = gravity;
            }
        }
    }

    /// <summary>
    /// With maxLineLength 1 and 4 flat bars: bar 0 spans x -2..-1, bar 1 -1..0, bar 2 0..1, bar 3
    /// 1..2. The remaining bars are then chained on, one by one.
    /// </summary>
    void SetUpDefaultLinesStart()
    {
        for(int i = 0; i < numHorizLinesAtStart; i++)
        {
            Line line = lines[i];
            line.angle = 0;
            line.length = maxLineLength;
            line.start = new Vector2(-2 + i * maxLineLength, 0);
            line.end = new Vector2(-2 + (i + 1) * maxLineLength, 0);
            UpdateLineSprite(line);
            // Laid out where it is, the bar has not passed any glider yet.
            line.xPosInPrevUpdate = line.collider.transform.position.x;
        }

        // Index order matters: LoopLine(i) attaches to bar i-1, which must already be placed.
        for(int i = numHorizLinesAtStart; i < MAX_LINES; i++)
        {
            LoopLine(i);
        }
    }

    /// <summary>
    /// Stretches the prefab's x scale by the bar length, rotates it about z by its angle and
    /// centres it between start and end.
    /// </summary>
    void UpdateLineSprite(Line line)
    {
        line.collider.transform.localRotation = Quaternion.identity;
        line.collider.transform.localScale = new Vector3(line.length * prefabLine.transform.localScale.x, 
            prefabLine.transform.localScale.y, 1);
        line.collider.transform.localRotation = Quaternion.AngleAxis(line.angle, Vector3.forward);
        line.collider.transform.position = (line.start + line.end) * 0.5f;
    }

    protected override void OnRoundStarted()
    {
        UnfreezeFloaters();
        ResumeLinesMovement();
    }

    protected override void OnRoundEnded()
    {
        FreezeFloaters();
        StopLinesMovement();
    }

    protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
        // Only the frontmost sprite counts; it is matched against each player's button.
        var senderButton = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
        
        for(int player = 0; player < numPlayers; player++)
        {
            if(flapButtons[player] == senderButton)
            {
                FlapWingsOfFloaterOfPlayer(player);
                break;
            }
        }
    }

    /// <summary>
    /// Both floaters of the pair jump together.
    /// </summary>
    void FlapWingsOfFloaterOfPlayer(int player)
    {
        if(null != upperFloaters[player])
        {
            upperFloaters[player].GetComponent<Rigidbody2D>().velocity = new Vector2(0, ySpeedAfterFlap);
        }
        if(null != lowerFloaters[player])
        {
            lowerFloaters[player].GetComponent<Rigidbody2D>().velocity = new Vector2(0, ySpeedAfterFlap);
        }
    }

    public void OnFloaterEnteredCollisionWith(Collider2D floater, Collider2D otherCollider)
    {
        // ignore collision with other floaters or buttons
        if (IsColliderAFloater(otherCollider) || IsColliderAButton(otherCollider))
        {
            return;
        }

        KillFloater(floater);
        if(AreAllFloatersDead())
        {
            EndRound();
        }
    }

    /// <summary>
    /// The arrays can be null before the first round has created them.
    /// </summary>
    bool IsColliderAFloater(Collider2D collider)
    {
        if(upperFloaters != null)
        {
            foreach (var floater in upperFloaters)
            {
                if (floater == collider)
                {
                    return true;
                }
            }
        }

        if (lowerFloaters != null)
        {
            foreach (var floater in lowerFloaters)
            {
                if (floater == collider)
                {
                    return true;
                }
            }
        }

        return false;
    }

    bool IsColliderAButton(Collider2D collider)
    {
        if(flapButtons != null)
        {
            foreach (var button in flapButtons)
            {
                // Compares against the button's own collider, not the renderer.
                if (button.GetComponent(typeof(Collider2D)) == collider)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The index found in either array is the player; both of that player's floaters die together
    /// and their button is hidden. A collider found in neither array changes nothing.
    /// </summary>
    void KillFloater(Collider2D floater)
    {
        int floaterIndex = System.Array.IndexOf(upperFloaters, floater);
        if(floaterIndex == -1)
        {
            floaterIndex = System.Array.IndexOf(lowerFloaters, floater);
        }
        if(floaterIndex != -1)
        {
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioFloaterDeath);
            
            GameObject.Destroy(upperFloaters[floaterIndex].gameObject);
            upperFloaters[floaterIndex] = null;

            GameObject.Destroy(lowerFloaters[floaterIndex].gameObject);
            lowerFloaters[floaterIndex] = null;

            flapButtons[floaterIndex].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Checking only the upper slots is enough, because KillFloater nulls both slots at once.
    /// </summary>
    bool AreAllFloatersDead()
    {
        for(int i = 0; i < numPlayers; i++)
        {
            if(null != upperFloaters[i])
            {
                return false;
            }
        }
        return true;
    }

    protected override void Update()
    {
        if (IsGameInteractable())
        {
            // Recycling runs before the crossing check, so a bar just sent right already has a new
            // x. Its previous x is below -2, left of any default floater column, and cannot score.
            LoopLinesIfNeeded();
            CheckIfLinesMovedPastFloaters();            
        }
        base.Update();
    }

    void LoopLinesIfNeeded()
    {
        for(int i = 0; i < MAX_LINES; i++)
        {
            // The transform has moved since placement, so this tests the bar's actual position.
            if(lines[i].collider.transform.position.x < -2)
            {
                LoopLine(i);
            }
        }
    }

    void CreateLines()
    {
        lines = new Line[MAX_LINES];
        for(int i = 0; i < MAX_LINES; i++)
        {
            lines[i] = new Line();
            lines[i].collider = GameObject.Instantiate(prefabLine.gameObject).
                GetComponent(typeof(Collider2D)) as Collider2D;
            lines[i].collider.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
        }
    }
    
    /// <summary>
    /// Bar 0 wraps round to follow bar 11. The preceding bar's stored start and end date from its
    /// placement, but its transform has since scrolled. The gap between its current position and
    /// its stored midpoint is that drift, so adding it to the stored end gives the real end.
    /// Example: stored 0..1 with midpoint 0.5, now centred at -0.3, drift -0.8, so the new start is
    /// x 0.2.
    /// </summary>
    void LoopLine(int line)
    {
        int prevLine = line - 1;
        if(prevLine < 0)
        {
            prevLine = MAX_LINES - 1;
        }

        Line loopedLine = lines[line];
        Line precedingLine = lines[prevLine];
        Vector2 pos = precedingLine.collider.transform.position;
        Vector2 centerOfPrevLine = (precedingLine.start + precedingLine.end) * 0.5f;
        Vector2 centerToPivotDist = pos - centerOfPrevLine;
        loopedLine.start = precedingLine.end + centerToPivotDist;

        float angleMax = maxLineAngle;
        float angleMin = -maxLineAngle;
        // Example: maxLineAngle 80 and start y 1.6 give the range [-80, 0], so the bar can only go
        // flat or down.
        if (loopedLine.start.y > maxYLinePos)
        {
            angleMax = 0;
        }
        if (loopedLine.start.y < minYLinePos)
        {
            angleMin = 0;
        }

        loopedLine.angle = Random.Range(angleMin, angleMax);
        loopedLine.length = Random.Range(minLineLength, maxLineLength);
        // Polar offset from start; angle 30 and length 0.5 give an end offset of (0.433, 0.25).
        loopedLine.end = (loopedLine.start + new Vector2(loopedLine.length * Mathf.Cos(loopedLine.angle * Mathf.Deg2Rad),
            loopedLine.length * Mathf.Sin(loopedLine.angle * Mathf.Deg2Rad)));
        // The bar keeps its Rigidbody2D velocity, so it carries on scrolling with the others.
        UpdateLineSprite(loopedLine);
    }

    void StopLinesMovement()
    {
        if(lines != null)
        {
            foreach (var line in lines)
            {
                line.collider.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            }
        }
    }

    void ResumeLinesMovement()
    {
        if(lines != null)
        {
            foreach (var line in lines)
            {
                // All bars share one speed, so the chain keeps its shape while it scrolls.
                line.collider.GetComponent<Rigidbody2D>().velocity = new Vector2(-lineSpeed, 0);
            }
        }
    }

    /// <summary>
    /// Each bar is tested against every living player, and only then is its x saved, so all players
    /// are compared with the same previous position.
    /// </summary>
    void CheckIfLinesMovedPastFloaters()
    {
        for(int line = 0; line < MAX_LINES; line++)
        {
            for(int player = 0; player < numPlayers; player++)
            {
                if(null != upperFloaters[player])
                {
                    CheckIfLineMovedPastFloaterOfPlayer(line, player);
                }
            }
            lines[line].xPosInPrevUpdate = lines[line].collider.transform.position.x;
        }
    }

    /// <summary>
    /// A point is scored when the bar crosses from right of the floater's x to left of it between
    /// two frames. Example: floater at -1, previous x -0.98, now -1.01. Only the upper floater is
    /// read, since both floaters share one x.
    /// </summary>
    void CheckIfLineMovedPastFloaterOfPlayer(int line, int player)
    {
        float floaterX = upperFloaters[player].transform.position.x;
        if(lines[line].xPosInPrevUpdate > floaterX)
        {
            if(lines[line].collider.transform.position.x < floaterX)
            {
                Earn1Point(player);
            }
        }
    }

    /// <summary>
    /// start, end, angle and length describe where the bar was placed; its collider's transform
    /// then moves on its own.
    /// </summary>
    class Line
    {
        public Collider2D collider;
        /// <summary>
        /// The bar's x from the last Update, used to detect crossings.
        /// </summary>
        public float xPosInPrevUpdate;

        public Vector2 start;
        public Vector2 end;
        public float angle;
        public float length;
    }
}
