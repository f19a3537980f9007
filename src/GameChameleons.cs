/*
 * Runs a same-screen chameleon game in which one to six chameleons sit on a bordered field
 * centered at the origin and spin while their tongues rest. A tap thrusts the tongue of the
 * chameleon nearest to it. Insects come from a fixed pool, start on the field perimeter and fly
 * with random turns. A flying insect that touches an extended tongue sticks to it and rides back
 * as the tongue retracts, and it is eaten when it touches a chameleon. Matching colors score more.
 * OnAwake builds everything once, OnNewRoundScheduled resets round state, and Update drives
 * spawning, movement, rotation, retraction and the one-player turn timer.
 */
using System;
using UnityEngine;
using Chameleons;

public class GameChameleons : GameSameScreenMultiplayerScored
{
	/// <summary>
	/// Per-player tongue whose sections are children of the chameleon. While inside the mouth,
	/// every section sits at local zero. fullyStretchedDistBtwSections is the spacing used by the
	/// next thrust and acts as tongue strength: it drops by tongueThrustCost per thrust and refills
	/// while the tongue rests.
	/// </summary>
	private struct Tongue
	{
		public SpriteRenderer[] sections;
		public bool isInsideMouth;
		public float fullyStretchedDistBtwSections;
	}

    public SpriteRenderer prefabChameleon;
    public SpriteRenderer prefabTongueSection;
    public SpriteRenderer fieldBorder;
    /// <summary>
    /// Also used by retraction as one more than the number of gaps between sections, so it must
    /// equal each tongue's section count.
    /// </summary>
    public int numSectionsInTongue = 6;
    /// <summary>
    /// Strength range for the section spacing. Thrusts never go below the minimum, and resting
    /// never restores above the maximum.
    /// </summary>
    public float maxFullyStretchedDistBtwTongueSections = 0.6f;
    public float minFullyStretchedDistBtwTongueSections = 0.2f;
    public float restoreTongueStrengthPerSec = 0.1f;
    public float tongueThrustCost = 0.2f;
    public float chameleonRotationAngleSpeedPerSec = 10.0f;
    public float tongueRetractionSpeedPerSec = 1.0f;
    public float fieldWidth = 2;
    public float fieldHeight = 2.5f;
    public float chameleonDistFromBorder = 0.1f;
    public Insect prefabInsect;
    public float initPauseBtwNewInsects = 0.3f;
    public float decreasePauseBtwNewInsectsPerSecBy = 0.01f;
    public float initNewAvgInsectSpeed = 1.0f;
    public float increaseNewAvgInsectSpeedPerSecBy = 0.01f;
    public float newInsectSpeedVariationPlusMinus = 0.2f;
    public float changeDirectionOfInsectsEverySec = 1.0f;
    /// <summary>
    /// Degrees, applied both ways, so each turn is drawn from [-value, value].
    /// </summary>
    public float insectMaxSingleDistortionAngle = 100;
    public int maxInsects = 15;
    public int scoreForEatingSameColorInsect = 3;
    public int scoreForEatingWrongColorInsect = 1;
    public AudioClip audioTongueThrust;
    public AudioClip audioInsectGlued;
    public SpriteRenderer turnProgressBar;
    public float turnDurationLimitSec = 2.0f;

    private SpriteRenderer[] chameleons;
    private Tongue[] tongues;
    private Insect[] insects;
    /// <summary>
    /// Initial values are overwritten from the init fields in OnNewRoundScheduled.
    /// </summary>
    private float curPauseBtwNewInsects = 0.3f;
    private float curNewAvgInsectSpeed = 1.0f;
    /// <summary>
    /// Reset to zero each round, so the first interactable frame usually spawns an insect right
    /// away.
    /// </summary>
    private float timestampLastInsectShown;
    private int nextInsectOwner;
    private float timestampDirectionOfInsectsChanged;
    /// <summary>
    /// Full bar width captured once in OnAwake. The bar is later scaled as a fraction of this.
    /// </summary>
    private float turnProgressBarXScaleAtTurnStart;
    private float timestampTurnStarted;

    /// <summary>
    /// Chameleons must exist before tongues because tongue sections are parented to them. Insects
    /// are bound to this game so that their triggers reach OnInsectEnteredCollisionWith. The turn
    /// bar is used only with one player.
    /// </summary>
    protected override void OnAwake()
    {
        base.OnAwake();

        PutFieldBorders();
        CreateAndPlaceChameleonsWithTongues();
        CreateInsects();

        if (numPlayers == 1)
        {
            turnProgressBarXScaleAtTurnStart = turnProgressBar.transform.localScale.x;
            // The bar takes player 0's color but keeps its own alpha.
            turnProgressBar.color = PlayersColors.GetColorOfPlayerWithAlpha(0, turnProgressBar.color.a);
        }
        else
        {
            // hide
            turnProgressBar.gameObject.SetActive(false);
        }
    }

	/// <summary>
	/// Each border is a copy of fieldBorder centered on one edge, 0.1 thick and 1.5 times that
	/// side's length, so the lines overhang the corners. For example, with fieldWidth 2 and
	/// fieldHeight 2.5, the top line sits at y 1.25 and is 3 wide.
	/// </summary>
	private void PutFieldBorders()
    {
        SpriteRenderer topLine = Instantiate(fieldBorder.gameObject, new Vector3(0, fieldHeight * 0.5f, 0), Quaternion.identity).GetComponent<SpriteRenderer>();
        topLine.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.1f, 1);
        topLine.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

        SpriteRenderer botLine = Instantiate(fieldBorder.gameObject, new Vector3(0, -fieldHeight * 0.5f, 0), Quaternion.identity).GetComponent<SpriteRenderer>();
        botLine.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.1f, 1);
        botLine.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

        SpriteRenderer leftLine = Instantiate(fieldBorder.gameObject, new Vector3(-fieldWidth * 0.5f, 0, 0), Quaternion.identity).GetComponent<SpriteRenderer>();
        leftLine.transform.localScale = new Vector3(0.1f, fieldHeight * 1.5f, 1);
        leftLine.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

        SpriteRenderer rightLine = Instantiate(fieldBorder.gameObject, new Vector3(fieldWidth * 0.5f, 0, 0), Quaternion.identity).GetComponent<SpriteRenderer>();
        rightLine.transform.localScale = new Vector3(0.1f, fieldHeight * 1.5f, 1);
        rightLine.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
	}

    /// <summary>
    /// Placement runs before CreateTongues. For a player count outside 1 to 6 only an error is
    /// logged, and the chameleons keep the position Instantiate gave them.
    /// </summary>
    private void CreateAndPlaceChameleonsWithTongues()
    {
        CreateChameleons();
        if (numPlayers == 1)
        {
            PlaceChameleonsFor1Player();
        }
        else if (numPlayers == 2)
        {
            PlaceChameleonsFor2Players();
        }
        else if (numPlayers == 3)
        {
            PlaceChameleonsFor3Players();
        }
        else if (numPlayers == 4)
        {
            PlaceChameleonsFor4Players();
        }
        else if (numPlayers == 5)
        {
            PlaceChameleonsFor5Players();
        }
        else if (numPlayers == 6)
        {
            PlaceChameleonsFor6Players();
        }
        else
        {
            Debug.LogError("Unexpected num players: " + numPlayers);
        }
        CreateTongues();
    }

    private void CreateChameleons()
    {
        // Array index is the player index. Tongues, colors and scoring all rely on this.
        chameleons = new SpriteRenderer[numPlayers];
        for (int playerI = 0; playerI < numPlayers; ++playerI)
        {
            chameleons[playerI] = Instantiate(prefabChameleon.gameObject).GetComponent<SpriteRenderer>();
            chameleons[playerI].color = PlayersColors.GetColorOfPlayerWithAlpha(playerI, prefabChameleon.color.a);
        }
    }

    private void PlaceChameleonsFor1Player()
    {
        // The single chameleon sits at the center, and GetDefaultLookDirectionForChameleon gives
        // it +X.
        chameleons[0].transform.position = new Vector3(0, 0, 0);
    }

    private void PlaceChameleonsFor2Players()
    {
        // Player 0 goes at the bottom and player 1 at the top, each inset by
        // chameleonDistFromBorder.
        chameleons[0].transform.position = new Vector3(0, -fieldHeight * 0.5f + chameleonDistFromBorder, 0);
        chameleons[1].transform.position = new Vector3(0, fieldHeight * 0.5f - chameleonDistFromBorder, 0);
    }

    private void PlaceChameleonsFor3Players()
    {
        chameleons[0].transform.position = new Vector3(0, -fieldHeight * 0.5f + chameleonDistFromBorder, 0);
        // The two side chameleons sit a sixth of the field height above center. With fieldWidth 2,
        // fieldHeight 2.5 and inset 0.1, the positions are (0, -1.15), (-0.9, about 0.42) and
        // (0.9, about 0.42).
        chameleons[1].transform.position = new Vector3(-fieldWidth * 0.5f + chameleonDistFromBorder, fieldHeight * 0.167f, 0);
        chameleons[2].transform.position = new Vector3(fieldWidth * 0.5f - chameleonDistFromBorder, fieldHeight * 0.167f, 0);
    }

    private void PlaceChameleonsFor4Players()
    {
        chameleons[0].transform.position = new Vector3(0, -fieldHeight * 0.5f + chameleonDistFromBorder, 0);
        chameleons[1].transform.position = new Vector3(0, fieldHeight * 0.5f - chameleonDistFromBorder, 0);
        chameleons[2].transform.position = new Vector3(-fieldWidth * 0.5f + chameleonDistFromBorder, 0, 0);
        chameleons[3].transform.position = new Vector3(fieldWidth * 0.5f - chameleonDistFromBorder, 0, 0);
    }

    private void PlaceChameleonsFor5Players()
    {
        // Four chameleons go in the inset corners and the fifth at the center.
        chameleons[0].transform.position = new Vector3(-fieldWidth * 0.5f + chameleonDistFromBorder, fieldHeight * 0.5f - chameleonDistFromBorder, 0);
        chameleons[1].transform.position = new Vector3(-fieldWidth * 0.5f + chameleonDistFromBorder, -fieldHeight * 0.5f + chameleonDistFromBorder, 0);
        chameleons[2].transform.position = new Vector3(fieldWidth * 0.5f - chameleonDistFromBorder, fieldHeight * 0.5f - chameleonDistFromBorder, 0);
        chameleons[3].transform.position = new Vector3(fieldWidth * 0.5f - chameleonDistFromBorder, -fieldHeight * 0.5f + chameleonDistFromBorder, 0);
        chameleons[4].transform.position = new Vector3(0, 0, 0);
    }

    private void PlaceChameleonsFor6Players()
    {
        // Three chameleons go down each side: top, middle and bottom.
        chameleons[0].transform.position = new Vector3(-fieldWidth * 0.5f + chameleonDistFromBorder, fieldHeight * 0.5f - chameleonDistFromBorder, 0);
        chameleons[1].transform.position = new Vector3(-fieldWidth * 0.5f + chameleonDistFromBorder, 0, 0);
        chameleons[2].transform.position = new Vector3(-fieldWidth * 0.5f + chameleonDistFromBorder, -fieldHeight * 0.5f + chameleonDistFromBorder, 0);
        chameleons[3].transform.position = new Vector3(fieldWidth * 0.5f - chameleonDistFromBorder, fieldHeight * 0.5f - chameleonDistFromBorder, 0);
        chameleons[4].transform.position = new Vector3(fieldWidth * 0.5f - chameleonDistFromBorder, 0, 0);
        chameleons[5].transform.position = new Vector3(fieldWidth * 0.5f - chameleonDistFromBorder, -fieldHeight * 0.5f + chameleonDistFromBorder, 0);
    }

    /// <summary>
    /// Tongues extend along each chameleon's local +X, so chameleon rotation aims them. The last
    /// section is drawn 1.5 times larger.
    /// </summary>
    private void CreateTongues()
    {
        tongues = new Tongue[numPlayers];
        for (int playerI = 0; playerI < numPlayers; ++playerI)
        {
            tongues[playerI].sections = new SpriteRenderer[numSectionsInTongue];
            for (int sectionI = 0; sectionI < numSectionsInTongue; ++sectionI)
            {
                SpriteRenderer tongueSection = Instantiate(prefabTongueSection.gameObject).GetComponent<SpriteRenderer>();
                tongueSection.color = PlayersColors.GetColorOfPlayerWithAlpha(playerI, prefabTongueSection.color.a);
                // Sections keep their spawn position when parented.
                // PlaceTonguesInsideChameleonsMouths then zeroes their local positions.
                tongueSection.transform.parent = chameleons[playerI].transform;
                // make last tongue section bigger
                if (sectionI == numSectionsInTongue - 1)
                {
                    tongueSection.transform.localScale = 1.5f * tongueSection.transform.localScale;
                }
                tongues[playerI].sections[sectionI] = tongueSection;
            }
        }

        PlaceTonguesInsideChameleonsMouths();
    }

    private void PlaceTonguesInsideChameleonsMouths()
    {
        for (int playerI = 0; playerI < numPlayers; ++playerI)
        {
            PlaceTongueInsideChameleonMouth(playerI);
        }
    }

    /// <summary>
    /// Being inside the mouth is the state that allows rotation, strength recovery and a new
    /// thrust.
    /// </summary>
    private void PlaceTongueInsideChameleonMouth(int player)
    {
        foreach (SpriteRenderer tongueSectionSprite in tongues[player].sections)
        {
            tongueSectionSprite.transform.localPosition = Vector3.zero;
        }
        tongues[player].isInsideMouth = true;
    }

    /// <summary>
    /// Strength is zero until the first call here, which happens in OnNewRoundScheduled.
    /// </summary>
    private void ResetTonguesStrengths()
    {
        for (int playerI = 0; playerI < numPlayers; ++playerI)
        {
            tongues[playerI].fullyStretchedDistBtwSections = maxFullyStretchedDistBtwTongueSections;
        }
    }

    /// <summary>
    /// Pool of maxInsects inactive insects. Being active means being in play. Spawning reuses
    /// inactive ones, and no insect is created or destroyed afterwards.
    /// </summary>
    private void CreateInsects()
    {
        insects = new Insect[maxInsects];
        for (int insectI = 0; insectI < maxInsects; ++insectI)
        {
            insects[insectI] = Instantiate(prefabInsect.gameObject).GetComponent<Insect>();
            insects[insectI].BindToGame(this);
            insects[insectI].gameObject.SetActive(false);
        }
        nextInsectOwner = 0;
    }

    /// <summary>
    /// Returns difficulty to its initial values, clears every insect, re-aims every chameleon and
    /// resets every tongue to full strength inside the mouth.
    /// </summary>
    protected override void OnNewRoundScheduled()
    {
        HideAllInsects();
        curPauseBtwNewInsects = initPauseBtwNewInsects;
        timestampLastInsectShown = 0.0f;
        curNewAvgInsectSpeed = initNewAvgInsectSpeed;

        // hide
        turnProgressBar.gameObject.SetActive(false);

        ResetChameleonsRotation();
        PlaceTonguesInsideChameleonsMouths();
        ResetTonguesStrengths();
    }

    private void HideAllInsects()
    {
        foreach (Insect insect in insects)
        {
            HideInsect(insect);
        }
    }

    private void ResetChameleonsRotation()
    {
        for (int playerI = 0; playerI < numPlayers; ++playerI)
        {
            ResetChameleonRotation(playerI);
        }
    }

    /// <summary>
    /// Tongues point along local +X, so rotating +X onto the look direction aims the tongue. For
    /// example, a chameleon at (0, -1.15) looks along (0, 1.15), which gives a 90 degree turn about
    /// Z.
    /// </summary>
    private void ResetChameleonRotation(int player)
    {
        Vector3 defaultLookDirection = GetDefaultLookDirectionForChameleon(player);
        Quaternion rotation = Quaternion.FromToRotation(Vector3.right, defaultLookDirection);
        SetChameleonRotation(player, rotation);
    }

    private Vector3 GetDefaultLookDirectionForChameleon(int player)
    {
        // consider center of table as default look direction, if possible
        if (chameleons[player].transform.position == Vector3.zero)
        {
            // A chameleon at the origin has no direction to the center, so it gets +X and
            // therefore no rotation.
            return Vector3.right;
        }
        // The negated position points from the chameleon toward the field center.
        return -chameleons[player].transform.position;
    }

    private void SetChameleonRotation(int player, Quaternion rotation)
    {
        chameleons[player].transform.localRotation = rotation;
    }

    /// <summary>
    /// In one-player mode the bar appears and the turn clock starts when the round starts.
    /// </summary>
    protected override void OnRoundStarted()
    {
        if (numPlayers == 1)
        {
            turnProgressBar.gameObject.SetActive(true);
            Reset1PlayerTurnTimer();
        }
    }

    protected override void OnRoundEnded()
    {
        if (numPlayers == 1)
        {
            turnProgressBar.gameObject.SetActive(false);
        }
    }
	
    /// <summary>
    /// The camera is on this GameObject. A tap always selects some chameleon, the nearest one, at
    /// any distance. It is ignored if that tongue is already out.
    /// </summary>
    protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
        Vector3 worldPos = this.GetComponent<Camera>().ScreenToWorldPoint(tapPos);
        int chameleonPlayer = GetOwnerOfClosesChameleonToPos(worldPos);
        ThrustTongueForChameleonIfInsideMouth(chameleonPlayer);
	}

    /// <summary>
    /// Squared distances keep the ordering without square roots. Ties keep the lower index. Reading
    /// chameleons[0] first requires at least one player.
    /// </summary>
    private int GetOwnerOfClosesChameleonToPos(Vector3 pos)
    {
        int ownerPlayer = 0;
        float distToChameleon = (chameleons[0].transform.position - pos).sqrMagnitude;
        for (int playerI = 1; playerI < numPlayers; ++playerI)
        {
            float distToThisChameleon = (chameleons[playerI].transform.position - pos).sqrMagnitude;
            if (distToThisChameleon < distToChameleon)
            {
                ownerPlayer = playerI;
                distToChameleon = distToThisChameleon;
            }
        }
        return ownerPlayer;
    }

    private void ThrustTongueForChameleonIfInsideMouth(int player)
    {
        if (tongues[player].isInsideMouth)
        {
            ThrustTongueForChameleon(player);
        }
    }

    /// <summary>
    /// The thrust uses the current strength before the cost is applied, so the cost only shortens
    /// later thrusts.
    /// </summary>
    private void ThrustTongueForChameleon(int player)
    {
        ThrustTongueForChameleonInstantly(player);
        AudioUtils.PlaySound(this.GetComponent<AudioSource>(), audioTongueThrust);
        ApplyThrustCostToTongueStrengthFor(player);
    }

    private void ApplyThrustCostToTongueStrengthFor(int player)
    {
        // With max 0.6, cost 0.2 and min 0.2, successive quick thrusts use spacings of 0.6, 0.4,
        // 0.2, 0.2 and so on.
        tongues[player].fullyStretchedDistBtwSections = Mathf.Max(minFullyStretchedDistBtwTongueSections, tongues[player].fullyStretchedDistBtwSections - tongueThrustCost);
    }

    /// <summary>
    /// Section i goes to i times the spacing along local +X, so section 0 stays at the mouth. For
    /// example, 6 sections at 0.6 put the tip at 3.0. Extension is instant, while retraction
    /// happens gradually in Update.
    /// </summary>
    private void ThrustTongueForChameleonInstantly(int player)
    {
        for (int sectionI = 0; sectionI < tongues[player].sections.Length; ++sectionI)
        {
            Vector3 tongueSectionLocalPos = sectionI * tongues[player].fullyStretchedDistBtwSections * Vector3.right;
            tongues[player].sections[sectionI].transform.localPosition = tongueSectionLocalPos;
        }
        tongues[player].isInsideMouth = false;
    }

    /// <summary>
    /// Comparisons are strict, so a point exactly on the border counts as inside. Insects spawned
    /// on the perimeter are therefore not hidden on their first update.
    /// </summary>
    private bool IsOutsideField(Vector3 worldPos)
    {
        return worldPos.x < -fieldWidth * 0.5f
            || worldPos.x > fieldWidth * 0.5f
            || worldPos.y < -fieldHeight * 0.5f
            || worldPos.y > fieldHeight * 0.5f;
    }

    /// <summary>
    /// Difficulty rises only while interactable. The spawn pause shrinks linearly to a floor of
    /// zero: 0.3 at 0.01 per second reaches zero after 30 s. The average speed grows without limit.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (IsGameInteractable())
        {
            // update difficulty stats
            curPauseBtwNewInsects = Mathf.Max(0.0f, curPauseBtwNewInsects - Time.deltaTime * decreasePauseBtwNewInsectsPerSecBy);
            curNewAvgInsectSpeed += increaseNewAvgInsectSpeedPerSecBy * Time.deltaTime;

            // new insects
            if (Time.time - timestampLastInsectShown > curPauseBtwNewInsects)
            {
                timestampLastInsectShown = Time.time;
                SendNewInsectFlying();
            }

            UpdateInsects();
            UpdateChameleons();

            if (numPlayers == 1)
            {
                Update1PlayerTurnTimer();
            }
        }
    }

    /// <summary>
    /// When every pooled insect is active, nothing spawns, but the caller has already moved the
    /// timestamp, so the next attempt waits a full pause. Position is set before velocity because
    /// the direction is computed from the spawn point.
    /// </summary>
    private void SendNewInsectFlying()
    {
        Insect insect = GetAHiddenInsect();
        if (null == insect)
        {
            return;
        }
        insect.gameObject.SetActive(true);
        insect.owner = GetNextCycledInsectOwner();
        insect.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(insect.owner, prefabInsect.GetComponent<SpriteRenderer>().color.a);
        // Clears any parent and glue so a reused insect flies freely.
        insect.transform.parent = null;
        insect.tongueSectionIsGluedTo = null;
        PlaceInsectAtRandomPointOnFieldPerimeter(insect);
        SetRandomVelocityForInsect(insect);
    }

    /// <summary>
    /// Returns the first inactive insect in pool order, or null when all maxInsects are in play.
    /// </summary>
    private Insect GetAHiddenInsect()
    {
        foreach (Insect insect in insects)
        {
            if (!insect.gameObject.activeSelf)
            {
                return insect;
            }
        }
        return null;
    }

    /// <summary>
    /// Round-robin owner. With several players it cycles through them: with 3 players, owners go 0,
    /// 1, 2, 0. The counter persists across rounds.
    /// </summary>
    private int GetNextCycledInsectOwner()
    {
        int chosenOwner = nextInsectOwner;
        ++nextInsectOwner;
        if (numPlayers == 1)
        {
            // Alone, the player meets insects of every color, and only those of player 0's color
            // score the higher amount.
            nextInsectOwner %= MAX_PLAYERS; // 6 colors
        }
        else
        {
            nextInsectOwner %= numPlayers;
        }
        return chosenOwner;
    }

    private void PlaceInsectAtRandomStartPoint(Insect insect)
    {
        float randomX = UnityEngine.Random.Range(-fieldWidth * 0.5f, fieldWidth * 0.5f);
        float randomY = UnityEngine.Random.Range(-fieldHeight * 0.5f, fieldHeight * 0.5f);
        insect.transform.position = new Vector3(randomX, randomY, 0);
    }

    /// <summary>
    /// Maps a uniform value along the perimeter clockwise from the top-left corner: top edge left
    /// to right, right edge downward, bottom edge right to left, then left edge upward. With width
    /// 2 and height 2.5 the perimeter is 9. A value of 3.0 lands at (1, 0.25), and a value of 8
    /// lands at (-1, 0.25).
    /// </summary>
    private void PlaceInsectAtRandomPointOnFieldPerimeter(Insect insect)
    {
        float perimeter = 2.0f * (fieldWidth + fieldHeight);
        float spawnPosIndicator = UnityEngine.Random.Range(0.0f, perimeter);
        if (spawnPosIndicator < fieldWidth)
        {
            insect.transform.position = new Vector3(spawnPosIndicator - fieldWidth * 0.5f, fieldHeight * 0.5f, 0);
            return;
        }
        spawnPosIndicator -= fieldWidth;
        if (spawnPosIndicator < fieldHeight)
        {
            insect.transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.5f - spawnPosIndicator, 0);
            return;
        }
        spawnPosIndicator -= fieldHeight;
        if (spawnPosIndicator < fieldWidth)
        {
            insect.transform.position = new Vector3(fieldWidth * 0.5f - spawnPosIndicator, -fieldHeight * 0.5f, 0);
            return;
        }
        spawnPosIndicator -= fieldWidth;
        insect.transform.position = new Vector3(-fieldWidth * 0.5f, spawnPosIndicator - fieldHeight * 0.5f, 0);
    }

    /// <summary>
    /// Aiming at a random point inside the field makes the insect head inward from its perimeter
    /// spawn.
    /// </summary>
    private void SetRandomVelocityForInsect(Insect insect)
    {
        Vector3 randomDirection = GetRandomDirectionForInsect(insect);
        float randomSpeed = GetRandomSpeedForNewInsect();
        int insectIndex = Array.IndexOf(insects, insect);
        insects[insectIndex].curVelocity = randomDirection * randomSpeed;
    }

    private Vector3 GetRandomDirectionForInsect(Insect insect)
    {
        return GetDirectionToRandomDotOnFieldFrom(insect.transform.position);
    }

    private Vector3 GetDirectionToRandomDotOnFieldFrom(Vector3 pos)
    {
        float randomX = UnityEngine.Random.Range(0.0f, fieldWidth) - fieldWidth * 0.5f;
        float randomY = UnityEngine.Random.Range(0.0f, fieldHeight) - fieldHeight * 0.5f;
        Vector3 dotOnField = new Vector3(randomX, randomY, 0);
        return (dotOnField - pos).normalized;
    }

    /// <summary>
    /// Speed is the average times (1 ± variation). For example, an average of 1.0 with variation
    /// 0.2 gives 0.8 to 1.2.
    /// </summary>
    private float GetRandomSpeedForNewInsect()
    {
        return curNewAvgInsectSpeed * (1.0f + UnityEngine.Random.Range(-newInsectSpeedVariationPlusMinus, newInsectSpeedVariationPlusMinus));
    }

    /// <summary>
    /// Glued insects are skipped here because they move with their tongue section as its children.
    /// A flying insect can step past the border in one frame and is hidden on the next.
    /// </summary>
    private void UpdateInsects()
    {
        foreach (Insect insect in insects)
        {
            if (insect.gameObject.activeSelf && null == insect.tongueSectionIsGluedTo)
            {
                if (IsOutsideField(insect.transform.position))
                {
                    HideInsect(insect);
                }
                else
                {
                    insect.transform.Translate(insect.curVelocity * Time.deltaTime);
                }
            }
        }
        DistortInsectsDirectionsSometimes();
    }

    /// <summary>
    /// One shared timer, not reset per round, so all flying insects turn at the same moment every
    /// changeDirectionOfInsectsEverySec seconds.
    /// </summary>
    private void DistortInsectsDirectionsSometimes()
    {
        if (Time.time - timestampDirectionOfInsectsChanged >= changeDirectionOfInsectsEverySec)
        {
            timestampDirectionOfInsectsChanged = Time.time;
            DistortDirectionsOfAllFlyingInsects();
        }
    }

    private void DistortDirectionsOfAllFlyingInsects()
    {
        foreach (Insect insect in insects)
        {
            if (insect.gameObject.activeSelf && null == insect.tongueSectionIsGluedTo)
            {
                DistortDirectionOfInsect(insect);
            }
        }
    }

    /// <summary>
    /// Rotating the velocity about Z changes only its heading and keeps its speed.
    /// </summary>
    private void DistortDirectionOfInsect(Insect insect)
    {
        float distortionDegree = UnityEngine.Random.Range(-insectMaxSingleDistortionAngle, insectMaxSingleDistortionAngle);
        Quaternion distorsionAngleQuaternion = Quaternion.AngleAxis(distortionDegree, Vector3.forward);
        insect.curVelocity = distorsionAngleQuaternion * insect.curVelocity;
    }

    private void UpdateChameleons()
    {
        for (int playerI = 0; playerI < numPlayers; ++playerI)
        {
            UpdateChameleon(playerI);
        }
    }

    /// <summary>
    /// A chameleon can aim and regain strength only while its tongue is home. While the tongue is
    /// out, rotation stops and the tongue only retracts.
    /// </summary>
    private void UpdateChameleon(int player)
    {
        if (tongues[player].isInsideMouth)
        {
            UpdateChameleonRotation(player);
            UpdateTongueStrengthWhileRestingFor(player);
        }
        else
        {
            UpdateChameleonTongueRetraction(player);
        }
    }

    /// <summary>
    /// Even-indexed players turn with a negative angle about Z, and odd-indexed players with a
    /// positive one.
    /// </summary>
    private void UpdateChameleonRotation(int player)
    {
        float angleWithSign = chameleonRotationAngleSpeedPerSec * Time.deltaTime;
        // revert direction for certain chameleons (for fun ;) )
        if (player % 2 == 0)
        {
            angleWithSign = -angleWithSign;
        }
        chameleons[player].transform.Rotate(Vector3.forward, angleWithSign);
    }

    private void UpdateTongueStrengthWhileRestingFor(int player)
    {
        // For example, at 0.1 per second, strength goes from 0.2 back to 0.6 in 4 s of resting.
        float tongueStrengthRestorationAmount = Time.deltaTime * restoreTongueStrengthPerSec;
        // restore tongue strength if able
        tongues[player].fullyStretchedDistBtwSections = Mathf.Min(maxFullyStretchedDistBtwTongueSections, tongues[player].fullyStretchedDistBtwSections + tongueStrengthRestorationAmount);
    }

    /// <summary>
    /// The tip's local X serves as the tongue length. Each frame, section i moves back by the frame
    /// amount times i/(numSectionsInTongue - 1), so the tongue shrinks proportionally and the tip
    /// moves the full amount. Once a frame's amount reaches the remaining length, every section
    /// snaps to the mouth. A 3.0 tongue at 1.0 per second takes about 3 s.
    /// </summary>
    private void UpdateChameleonTongueRetraction(int player)
    {
        int numTongueSections = tongues[player].sections.Length;
        float tongueLongLocalX = tongues[player].sections[numTongueSections - 1].transform.localPosition.x;
        float tongueRetractionAmount = Time.deltaTime * tongueRetractionSpeedPerSec;
        if (tongueRetractionAmount >= tongueLongLocalX)
        {
            PlaceTongueInsideChameleonMouth(player);
        }
        else
        {
            for (int sectionI = 0; sectionI < numTongueSections; ++sectionI)
            {
                // For example, with 6 sections and a frame amount of 0.05, the tip moves 0.05,
                // section 1 moves 0.01 and section 0 does not move.
                float tongueSectionRetractionAmount = tongueRetractionAmount / (numSectionsInTongue - 1) * sectionI;
                tongues[player].sections[sectionI].transform.Translate(tongueSectionRetractionAmount * Vector3.left, Space.Self);
            }
        }
    }

    /// <summary>
    /// Colliders without a SpriteRenderer are ignored. A glued insect is eaten by whichever
    /// chameleon it touches, including another player's. A flying insect reacts only to sections of
    /// tongues that are out, and it ignores chameleon bodies.
    /// </summary>
    public void OnInsectEnteredCollisionWith(Insect insect, Collider2D otherCollider)
    {
        // possible collision targets: chameleons and tongues of all players
        SpriteRenderer otherCollidingSpriteRenderer = otherCollider.GetComponent<SpriteRenderer>();
        if (null != otherCollidingSpriteRenderer)
        {
            for (int playerI = 0; playerI < numPlayers; ++playerI)
            {
                if (null != insect.tongueSectionIsGluedTo)
                {
                    // insect is glued to tongue, only chameleon can eat insect
                    if (chameleons[playerI] == otherCollidingSpriteRenderer)
                    {
                        EatInsectByChameleon(insect, playerI);
                        break;
                    }
                }
                else if (false == tongues[playerI].isInsideMouth)
                {
                    // insect is flying around, chose object to collide with
                    // check all tongue sections
                    foreach (SpriteRenderer tongueSectionSprite in tongues[playerI].sections)
                    {
                        if (tongueSectionSprite == otherCollidingSpriteRenderer)
                        {
                            // check if chameleon is touching insect first (as it could touch multiple tongues)
                            if (Physics2D.IsTouching(insect.GetComponent(typeof(Collider2D)) as Collider2D,
                                                     chameleons[playerI].GetComponent(typeof(Collider2D)) as Collider2D))
                            {
                                EatInsectByChameleon(insect, playerI);
                            }
                            else
                            {
                                // glue insect to tongue
                                GlueInsectToTongueSection(insect, tongueSectionSprite);
                            }
                            // The insect's state has just changed, so checking further sections of
                            // this tongue is stopped.
                            break;
                        }
                    }
                }
            }
        }
    }

    private void EatInsectByChameleon(Insect insect, int player)
    {
        HideInsect(insect);
        // The owner is still readable because HideInsect does not clear it. Eating an insect of
        // the player's own color scores more than eating another color.
        EarnPoints(insect.owner == player ? scoreForEatingSameColorInsect : scoreForEatingWrongColorInsect, player);
        if (numPlayers == 1)
        {
            // In one-player mode, every insect eaten restarts the turn clock.
            Reset1PlayerTurnTimer();
        }
    }

    private void GlueInsectToTongueSection(Insect insect, SpriteRenderer tongueSection)
    {
        insect.tongueSectionIsGluedTo = tongueSection;
        // Parenting makes the insect follow the section as it retracts toward the mouth, where
        // touching the chameleon triggers eating.
        insect.transform.parent = tongueSection.transform;
        AudioUtils.PlaySound(this.GetComponent<AudioSource>(), audioInsectGlued);
    }

    /// <summary>
    /// Returns the insect to the pool in a neutral state, with no parent, no glue and zero
    /// velocity.
    /// </summary>
    private void HideInsect(Insect insect)
    {
        insect.gameObject.SetActive(false);
        insect.transform.parent = null;
        insect.tongueSectionIsGluedTo = null;
        insect.curVelocity = Vector3.zero;
    }

    private void Reset1PlayerTurnTimer()
    {
        timestampTurnStarted = Time.time;
        Update1PlayerTimerBar();
    }

    private void Update1PlayerTurnTimer()
    {
        // The round ends once the time since the last reset, made at round start or on eating,
        // exceeds the limit.
        float turnDuration = Time.time - timestampTurnStarted;
        if (turnDuration > turnDurationLimitSec)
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
        float turnDuration = Time.time - timestampTurnStarted;
        // The bar width is proportional to the time left. For example, with a 2 s limit and 0.5 s
        // elapsed, the bar is 0.75 of its full width.
        float relTimeLeft = (turnDurationLimitSec - turnDuration) / turnDurationLimitSec;
        float scaleX = turnProgressBarXScaleAtTurnStart * relTimeLeft;
        turnProgressBar.transform.localScale = new Vector3(scaleX, turnProgressBar.transform.localScale.y, 1);
    }
}
