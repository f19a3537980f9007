/*
 * Runs a same-screen round in which each player's switcher sits between a ground and a ceiling,
 * flips its gravity when that player taps their coloured button, and scores as obstacles slide
 * past it. OnNewRoundScheduled rebuilds frozen switchers and shows every button. OnRoundStarted
 * then creates 16 obstacles per lane, unfreezes the switchers, resets speed and spacing, and sets
 * everything moving. While the game is interactable, Update recycles obstacles that leave their
 * range, awards points for crossings, and tightens spacing and speed once a second. Each
 * switcher's Switcher component reports trigger contacts here, where they become landings or
 * deaths, and the round ends once no switcher is left.
 */
using System;
using UnityEngine;

public class GameSwitchers : GameSameScreenMultiplayerScored
{
    public Collider2D prefabSwitcher;
    public SpriteRenderer prefabSwitchButton;

    public Collider2D ground;
    public Collider2D ceiling;
    /// <summary>
    /// One entry per player, indexed by player number; an entry is set to null when that switcher
    /// dies, and most loops skip null entries.
    /// </summary>
    private Collider2D[] switchers;
    private SpriteRenderer[] switchButtons;

    public AudioClip audioSwitcherDeath;
    public AudioClip audioSwitch;
    public AudioClip audioLanding;

    public Collider2D prefabObstacleBelow;
    public Collider2D prefabObstacleAbove;
    
    public float desiredDistanceBtwSwitchers = 0.25f;
    public float maxSwitcherXDistFromCenter = 0.4f;
    public float gravityScale = 1.0f;
    public float ySpeedAfterJump = 5.0f;
    /// <summary>
    /// Used only for mid-air switches, where the current scale is negated and multiplied, so a
    /// scale of 1 becomes -1.5, and a second mid-air switch makes it 2.25.
    /// </summary>
    public float gravityMultiplierForMidAirSwitch = 1.5f;

    private Collider2D[] obstaclesBelow;
    private Collider2D[] obstaclesAbove;
    /// <summary>
    /// Size of each obstacle lane; the lane is treated as a ring in which each obstacle is placed
    /// relative to the one before it by index, with index 0 following index 15.
    /// </summary>
    private const int MAX_OBSTACLES = 16;

    public float initialMinXDistanceBtwObstacles = 1.0f;
    public float decreaseMinXDistanceBtwObstaclesPerSec = 0.01f;
    public float finalMinXDistanceBtwObstacles = 0.1f;
    /// <summary>
    /// Current spacing range for recycled obstacles; reset at round start and shrunk once a second
    /// toward the final values.
    /// </summary>
    private float minXDistanceBtwObstacles = 1f;

    public float initialMaxXDistanceBtwObstacles = 3.0f;
    public float decreaseMaxXDistanceBtwObstaclesPerSec = 0.01f;
    public float finalMaxXDistanceBtwObstacles = 1.0f;
    private float maxXDistanceBtwObstacles = 3f;

    public float initialObstaclesSpeed = 1.0f;
    public float multiplyObstaclesSpeedPerSecBy = 1.05f;
    public float finalObstaclesSpeed = 4.0f;
    private float obstaclesSpeed = 1f;

    /// <summary>
    /// Time.time of the last once-a-second tightening of spacing and speed.
    /// </summary>
    private float timestapLastObstaclesDensityUpdate;
    /// <summary>
    /// Per-player contact flags; at most one of the pair is set, and both are cleared on unfreeze
    /// and on every switch.
    /// </summary>
    private bool[] isSwitcherOnGround;
    private bool[] isSwitcherOnCeiling;

    /// <summary>
    /// Obstacle x positions from the previous scoring check, used to detect a crossing between two
    /// frames; they start at 0.
    /// </summary>
    private float[] obstaclesBelowXPosInPrevUpdate = new float[MAX_OBSTACLES];
    private float[] obstaclesAboveXPosInPrevUpdate = new float[MAX_OBSTACLES];


	protected override void OnAwake()
    {
        base.OnAwake();
        CreateSwitchButtons();
        // The flags are created once and sized to numPlayers, while switchers and obstacles are
        // rebuilt every round.
        isSwitcherOnGround = new bool[numPlayers];
        isSwitcherOnCeiling = new bool[numPlayers];
    }
	
	protected override void ApplyCurrentGUITheme()
	{
		base.ApplyCurrentGUITheme();
        ground.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
        ceiling.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
	}

    private void CreateSwitchButtons()
    {
        switchButtons = new SpriteRenderer[numPlayers];
        Vector3[] switchButtonsPositons = CalculateSwitchButtonsPositons();
        for (int i = 0; i < numPlayers; i++)
        {
            switchButtons[i] = GameObject.Instantiate(prefabSwitchButton.gameObject, switchButtonsPositons[i], prefabSwitchButton.transform.localRotation).GetComponent<SpriteRenderer>();
            switchButtons[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabSwitchButton.color.a);
        }
    }

    /// <summary>
    /// Buttons sit at y -1.3 or 1.3 and at x -0.9, 0 or 0.9; for every supported count even-indexed
    /// players get a bottom button and odd-indexed players a top one, the same parity
    /// UnfreezeSwitchers uses for the gravity sign.
    /// </summary>
    private Vector3[] CalculateSwitchButtonsPositons()
    {
        Vector3[] switchButtonsPositons = new Vector3[numPlayers];
        if (numPlayers == 1){
            switchButtonsPositons[0] = new Vector3(0f, -1.3f, 1f);
        }
        else if (numPlayers == 2)
        {
            switchButtonsPositons[0] = new Vector3(0f, -1.3f, 1f);
            switchButtonsPositons[1] = new Vector3(0f, 1.3f, 1f);
        }
        else if (numPlayers == 3)
        {
            switchButtonsPositons[0] = new Vector3(-0.9f, -1.3f, 1f);
            switchButtonsPositons[1] = new Vector3(0f, 1.3f, 1f);
            switchButtonsPositons[2] = new Vector3(0.9f, -1.3f, 1f);
        }
        else if (numPlayers == 4)
        {
            switchButtonsPositons[0] = new Vector3(-0.9f, -1.3f, 1f);
            switchButtonsPositons[1] = new Vector3(-0.9f, 1.3f, 1f);
            switchButtonsPositons[2] = new Vector3(0.9f, -1.3f, 1f);
            switchButtonsPositons[3] = new Vector3(0.9f, 1.3f, 1f);
        }
        else if (numPlayers == 5)
        {
            switchButtonsPositons[0] = new Vector3(-0.9f, -1.3f, 1f);
            switchButtonsPositons[1] = new Vector3(-0.9f, 1.3f, 1f);
            switchButtonsPositons[2] = new Vector3(0f, -1.3f, 1f);
            switchButtonsPositons[3] = new Vector3(0.9f, 1.3f, 1f);
            switchButtonsPositons[4] = new Vector3(0.9f, -1.3f, 1f);
        }
        else if (numPlayers == 6)
        {
            switchButtonsPositons[0] = new Vector3(-0.9f, -1.3f, 1f);
            switchButtonsPositons[1] = new Vector3(-0.9f, 1.3f, 1f);
            switchButtonsPositons[2] = new Vector3(0f, -1.3f, 1f);
            switchButtonsPositons[3] = new Vector3(0f, 1.3f, 1f);
            switchButtonsPositons[4] = new Vector3(0.9f, -1.3f, 1f);
            switchButtonsPositons[5] = new Vector3(0.9f, 1.3f, 1f);
        }
        else{
            // For any other count the error is logged and every entry keeps the zero vector.
            Debug.LogError("Unexpected number of players: " + numPlayers);
        }

        return switchButtonsPositons;
    }

    private void ShowAllSwitchButtons()
    {
        // Reactivates buttons that KillSwitcher hid during the previous round.
        foreach (SpriteRenderer switchButton in switchButtons){
            switchButton.gameObject.SetActive(true);
        }
    }

    private void CreateSwitchers()
    {
        // Destroys the previous round's switchers before the array is replaced.
        Unity3dUtils.DestroyAndNullifyArray(ref switchers);
        switchers = new Collider2D[numPlayers];

        float distanceBetweenSwitchers = 0;
        if (numPlayers > 1)
            distanceBetweenSwitchers = Mathf.Min(desiredDistanceBtwSwitchers, maxSwitcherXDistFromCenter * 2 / (numPlayers - 1));

        float firstX = -(numPlayers - 1) * 0.5f * distanceBetweenSwitchers;
        for (int i = 0; i < numPlayers; i++)
        {
            float x = firstX + distanceBetweenSwitchers * i;
            Vector3 pos = new Vector3(x, 0, 0);

            switchers[i] = GameObject.Instantiate(prefabSwitcher.gameObject, pos, prefabSwitcher.transform.localRotation).GetComponent(typeof(Collider2D)) as Collider2D;
            switchers[i].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabSwitcher.GetComponent<SpriteRenderer>().color.a);

            // The added component forwards this switcher's trigger contacts to
            // OnSwitcherEnteredCollisionWith.
            switchers[i].gameObject.AddComponent<Switchers.Switcher>().BindToGame(this);
        }
    }

    protected override void OnNewRoundScheduled()
    {
        // The obstacle arrays stay null until OnRoundStarted, which is why the obstacle loops
        // check for null.
        Unity3dUtils.DestroyAndNullifyArray(ref obstaclesBelow);
        Unity3dUtils.DestroyAndNullifyArray(ref obstaclesAbove);

        CreateSwitchers();
        // Zero gravity and velocity keep the new switchers hovering at y 0 until the round starts.
        FreezeSwitchers();
        StopObstaclesMovement();
        ShowAllSwitchButtons();
    }

    private void FreezeSwitchers()
    {
        foreach (Collider2D switcher in switchers){
            if (null != switcher){
                Rigidbody2D switcherBody = switcher.GetComponent<Rigidbody2D>();
                switcherBody.gravityScale = 0;
                switcherBody.velocity = Vector2.zero;
            }
        }
    }

    private void UnfreezeSwitchers()
    {
        for (int i = 0; i < numPlayers; i++){
            Collider2D switcher = switchers[i];
            if (null != switcher){
                // Even-indexed switchers get a positive scale and odd-indexed ones a negative
                // scale, so neighbours head toward opposite surfaces.
                float polar = i % 2 == 0 ? 1 : -1;
                switcher.GetComponent<Rigidbody2D>().gravityScale = polar * gravityScale;
                isSwitcherOnGround[i] = isSwitcherOnCeiling[i] = false;
                // The velocity is still zero after freezing, so the button starts unflipped.
                UpdateSwitchButtonForPlayer(i);
            }
        }
    }

    protected override void OnRoundStarted()
    {
        // Obstacles must exist before ResumeObstaclesMovement gives them velocity, and the speed
        // is reset first so they start at initialObstaclesSpeed.
        CreateObstacles();
        UnfreezeSwitchers();
        ResetObstaclesDensityAndSpeed();
        ResumeObstaclesMovement();
    }

    protected override void OnRoundEnded()
    {
        FreezeSwitchers();
        StopObstaclesMovement();
    }

    protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
        // The tapped sprite is matched against the buttons; a dead player's button does nothing,
        // because SwitchGravityForPlayer skips null switchers.
        SpriteRenderer touchedSprite = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
        for (int i = 0; i < numPlayers; i++)
        {
            if (switchButtons[i] == touchedSprite)
            {
                SwitchGravityForPlayer(i);
                break;
            }
        }
    }

    /// <summary>
    /// A landed switcher has a gravity scale of 0, so the two landed cases set an explicit scale
    /// and a push-off velocity away from the surface, while the mid-air case reverses the current
    /// scale and strengthens it.
    /// </summary>
    private void SwitchGravityForPlayer(int player)
    {
        if (null != switchers[player]){
            Rigidbody2D switcherBody = switchers[player].GetComponent<Rigidbody2D>();
            if (isSwitcherOnGround[player]){
                switcherBody.velocity = new Vector2(0f, ySpeedAfterJump);
                switcherBody.gravityScale = -gravityScale;
            }
            else if (isSwitcherOnCeiling[player]){
                switcherBody.velocity = new Vector2(0f, -ySpeedAfterJump);
                switcherBody.gravityScale = gravityScale;
            }
            else{
                switcherBody.gravityScale *= -gravityMultiplierForMidAirSwitch;
                switcherBody.velocity = Vector2.zero;
            }

            // Both flags are cleared so the switcher counts as airborne until the next landing
            // contact sets one of them again.
            isSwitcherOnGround[player] = isSwitcherOnCeiling[player] = false;

            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioSwitch);
            UpdateSwitchButtonForPlayer(player);
        }
    }

    /// <summary>
    /// Called by each switcher's trigger contact; contacts with anything other than the ground, the
    /// ceiling or an obstacle are ignored.
    /// </summary>
    public void OnSwitcherEnteredCollisionWith(Collider2D switcher, Collider2D otherCollider)
    {
        if (otherCollider == ground)
        {
            OnSwitcherLanded(switcher, true);
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioLanding);
        }
        else if (otherCollider == ceiling)
        {
            OnSwitcherLanded(switcher, false);
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioLanding);
        }
        else if (IsColliderAnObstacle(otherCollider)){
            KillSwitcher(switcher);
            if (AreAllSwitchersDead()){
                EndRound();
            }
        }
    }

    /// <summary>
    /// Linear scan of both lanes; the null checks cover the window between round scheduling and
    /// round start.
    /// </summary>
    private bool IsColliderAnObstacle(Collider2D collider)
    {
        if (null != obstaclesBelow){
            foreach (Collider2D obstacleBelow in obstaclesBelow){
                if (obstacleBelow == collider){
                    return true;
                }
            }
        }
        if (null != obstaclesAbove){
            foreach (Collider2D obstacleAbove in obstaclesAbove){
                if (obstacleAbove == collider){
                    return true;
                }
            }
        }
        return false;
    }

    private void KillSwitcher(Collider2D switcher)
    {
        // A second obstacle contact for a switcher already removed from the array gives -1 and
        // does nothing.
        int idx = Array.IndexOf(switchers, switcher);
        if (idx != -1){
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioSwitcherDeath);
            Destroy(switcher.gameObject);
            // A null entry marks the player as dead for AreAllSwitchersDead, scoring, landing and
            // button updates.
            switchers[idx] = null;
            switchButtons[idx].gameObject.SetActive(false);
        }
    }

    private bool AreAllSwitchersDead()
    {
        for (int i = 0; i < numPlayers; i++){
            if (null != switchers[i]){
                return false;
            }
        }
        return true;
    }

    protected override void Update()
    {
        base.Update();
        if (IsGameInteractable()){
            LoopObstaclesIfNeeded();
            CheckIfObstaclesMovedPastSwitchers();
            MakeObstaclesDenserAndFaster();
        }
    }

    /// <summary>
    /// The lower lane moves left and is recycled once past x -2, while the upper lane moves right
    /// and is recycled once past x 3.
    /// </summary>
    private void LoopObstaclesIfNeeded()
    {
        for (int i = 0; i < MAX_OBSTACLES; i++){
            if (obstaclesBelow[i].transform.position.x < -2f){
                LoopObstacleBelow(i);
            }
            if (obstaclesAbove[i].transform.position.x > 3f){
                LoopObstacleAbove(i);
            }
        }
    }

    private void CreateObstacles()
    {
        obstaclesBelow = new Collider2D[MAX_OBSTACLES];
        obstaclesAbove = new Collider2D[MAX_OBSTACLES];
        for (int i = 0; i < MAX_OBSTACLES; i++){
            // Obstacles are parked at x -1000 or 1000, each at a different height, so on the first
            // interactable Update every one of them is recycled in index order into a chain.
            obstaclesBelow[i] = GameObject.Instantiate(prefabObstacleBelow.gameObject, new Vector3(-1000f, 100f * i, 0f), Quaternion.identity).GetComponent(typeof(Collider2D)) as Collider2D;
            obstaclesAbove[i] = GameObject.Instantiate(prefabObstacleAbove.gameObject, new Vector3(1000f, 100f * i, 0f), Quaternion.identity).GetComponent(typeof(Collider2D)) as Collider2D;
        }
        minXDistanceBtwObstacles = initialMinXDistanceBtwObstacles;
    }

    private void LoopObstacleBelow(int obstacle)
    {
        int prevObst = obstacle - 1;
        if (prevObst < 0) prevObst = MAX_OBSTACLES - 1;

        // Each recycled obstacle goes a random gap beyond its predecessor but never below x 2. On
        // the first pass, obstacle 0 follows obstacle 15, which is still parked at -1000, so it is
        // clamped to 2, and obstacle 1 then lands at 2 plus a gap between 1 and 3.
        float newX = obstaclesBelow[prevObst].transform.position.x + UnityEngine.Random.Range(minXDistanceBtwObstacles, maxXDistanceBtwObstacles);
        if (newX < 2) newX = 2f;

        float newY = ground.transform.position.y + 0.1f;

        obstaclesBelow[obstacle].transform.position = new Vector3(newX, newY, 0f);
        // The rotation is reset to the prefab's rotation.
        obstaclesBelow[obstacle].transform.localRotation = prefabObstacleBelow.transform.localRotation;
    }

    private void LoopObstacleAbove(int obstacle)
    {
        int prevObst = obstacle - 1;
        if (prevObst < 0) prevObst = MAX_OBSTACLES - 1;

        // Mirror of the lower lane: the obstacle is placed a gap to the left of its predecessor
        // and never right of x -3.
        float newX = obstaclesAbove[prevObst].transform.position.x - UnityEngine.Random.Range(minXDistanceBtwObstacles, maxXDistanceBtwObstacles);
        if (newX > -3) newX = -3f;

        float newY = ceiling.transform.position.y - 0.1f;

        obstaclesAbove[obstacle].transform.position = new Vector3(newX, newY, 0f);
        obstaclesAbove[obstacle].transform.localRotation = prefabObstacleAbove.transform.localRotation;
    }

    private void StopObstaclesMovement()
    {
        if (null != obstaclesBelow){
            foreach (Collider2D obstacle in obstaclesBelow){
                obstacle.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            }
        }
        if (null != obstaclesAbove){
            foreach (Collider2D obstacle in obstaclesAbove){
                obstacle.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            }
        }
    }

    private void ResumeObstaclesMovement()
    {
        if (null != obstaclesBelow){
            foreach (Collider2D obstacle in obstaclesBelow){
                obstacle.GetComponent<Rigidbody2D>().velocity = new Vector2(-obstaclesSpeed, 0f);
            }
        }
        if (null != obstaclesAbove){
            foreach (Collider2D obstacle in obstaclesAbove){
                obstacle.GetComponent<Rigidbody2D>().velocity = new Vector2(obstaclesSpeed, 0f);
            }
        }
    }

    /// <summary>
    /// A point is earned when an obstacle's x crosses a living switcher's x in its direction of
    /// travel since the last check; for example, a lower obstacle at 0.05, then at -0.02, scores
    /// for a switcher at x 0. Recycling jumps run against that direction, so they never score.
    /// </summary>
    private void CheckIfObstaclesMovedPastSwitchers()
    {
        for (int obs = 0; obs < MAX_OBSTACLES; obs++){
            for (int switcher = 0; switcher < numPlayers; switcher++){
                if (null != switchers[switcher]){
                    float switcherXPos = switchers[switcher].transform.position.x;

                    if (obstaclesBelowXPosInPrevUpdate[obs] > switcherXPos){
                        if (obstaclesBelow[obs].transform.position.x < switcherXPos){
                            Earn1Point(switcher);
                        }
                    }
                    if (obstaclesAboveXPosInPrevUpdate[obs] < switcherXPos){
                        if (obstaclesAbove[obs].transform.position.x > switcherXPos){
                            Earn1Point(switcher);
                        }
                    }
                }
            }
            // Positions are stored for every obstacle, even when no switcher is alive.
            obstaclesBelowXPosInPrevUpdate[obs] = obstaclesBelow[obs].transform.position.x;
            obstaclesAboveXPosInPrevUpdate[obs] = obstaclesAbove[obs].transform.position.x;
        }
    }

    private void MakeObstaclesDenserAndFaster()
    {
        // With the defaults, the minimum gap falls by 0.01 a second to 0.1, and the speed grows by
        // 5% a second, reaching the 4.0 cap on the 29th step (1.05^29 ≈ 4.12).
        if (Time.time - timestapLastObstaclesDensityUpdate > 1f){
            minXDistanceBtwObstacles = Mathf.Max(finalMinXDistanceBtwObstacles, minXDistanceBtwObstacles - decreaseMinXDistanceBtwObstaclesPerSec);
            maxXDistanceBtwObstacles = Mathf.Max(finalMaxXDistanceBtwObstacles, maxXDistanceBtwObstacles - decreaseMaxXDistanceBtwObstaclesPerSec);
            AccelerateObstacles();
            timestapLastObstaclesDensityUpdate = Time.time;
        }
    }

    private void ResetObstaclesDensityAndSpeed()
    {
        minXDistanceBtwObstacles = initialMinXDistanceBtwObstacles;
        maxXDistanceBtwObstacles = initialMaxXDistanceBtwObstacles;
        obstaclesSpeed = initialObstaclesSpeed;
    }

    private void AccelerateObstacles()
    {
        float oldSpeed = obstaclesSpeed;
        // Velocities are rewritten only when the speed actually rose, so once it is capped the
        // obstacles are left alone.
        obstaclesSpeed = Mathf.Min(finalObstaclesSpeed, multiplyObstaclesSpeedPerSecBy * obstaclesSpeed);

        if (obstaclesSpeed > oldSpeed) {
            if (null != obstaclesBelow){
                foreach (Collider2D obstacle in obstaclesBelow){
                    obstacle.GetComponent<Rigidbody2D>().velocity = new Vector2(-obstaclesSpeed, 0f);
                }
            }
            if (null != obstaclesAbove){
                foreach (Collider2D obstacle in obstaclesAbove){
                    obstacle.GetComponent<Rigidbody2D>().velocity = new Vector2(obstaclesSpeed, 0f);
                }
            }
        }
    }

    private void OnSwitcherLanded(Collider2D switcher, bool isOnGround)
    {
        int idx = Array.IndexOf(switchers, switcher);
        if (idx != -1)
        {
            Rigidbody2D switcherBody = switcher.GetComponent<Rigidbody2D>();
            // Zero gravity and zero y velocity keep the switcher resting on the surface until the
            // next switch.
            switcherBody.gravityScale = 0;
            switcherBody.velocity = new Vector2(switcherBody.velocity.x, 0f);

            if (isOnGround){
                isSwitcherOnGround[idx] = true;
                // Snaps the switcher flush onto the surface: a ground at y -1 with height 0.2 and
                // a switcher of height 0.1 give y -1 + 0.1 + 0.05 = -0.85.
                switcher.transform.position = new Vector2(switcher.transform.position.x, ground.transform.position.y + ground.bounds.size.y * 0.5f + switcher.bounds.size.y * 0.5f);
            }
            else {
                isSwitcherOnCeiling[idx] = true;
                switcher.transform.position = new Vector2(switcher.transform.position.x, ceiling.transform.position.y - ceiling.bounds.size.y * 0.5f - switcher.bounds.size.y * 0.5f);
            }

            UpdateSwitchButtonForPlayer(idx);
        }
    }

    /// <summary>
    /// The button is unflipped on the ground and flipped on the ceiling; in mid-air it is flipped
    /// only while the switcher moves upward.
    /// </summary>
    private void UpdateSwitchButtonForPlayer(int player)
    {
        Collider2D switcher = switchers[player];
        if (null != switcher)
        {
            SpriteRenderer switchButton = switchButtons[player];
            if (isSwitcherOnGround[player]) {
                switchButton.flipY = false;
            }
            else if (isSwitcherOnCeiling[player]) {
                switchButton.flipY = true;
            }
            else {
                switchButton.flipY = switcher.GetComponent<Rigidbody2D>().velocity.y > 0;
            }
        }
    }
}
