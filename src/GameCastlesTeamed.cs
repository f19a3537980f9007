/*
 * Runs a same-screen team game in Unity where castles scattered on a rectangular field are linked
 * by roads and send armies at each other until one team remains. Each round start clears the old
 * map, spawns castles and spaces them randomly, joins each castle to its nearest neighbours with
 * pairs of half roads, then gives every enabled player one starting castle. Human taps on their
 * own roads and a timed, weighted AI choice of neighbours both launch armies that take a share of
 * the sender's population and fly straight at the target. Collision callbacks resolve armies
 * against castles and against other armies, and every army removal rechecks whether only one team
 * still owns castles or armies, which ends the round.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

// A game with castles that send out armies, that try to destroy other castles and other armies.
public class GameCastlesTeamed : GameSameScreenMultiplayerTeamed
{
    /// <summary>
    /// Castle clones must have a SpriteRenderer child at index 0 for the team symbol, and army
    /// clones need a Rigidbody2D. The alpha of the road, castle and army prefab sprites is reused
    /// for owned objects.
    /// </summary>
    public Collider2D prefabCastle;
    public Collider2D prefabArmy;
    public Collider2D prefabRoad;
    public SpriteRenderer prefabArrow;

    /// <summary>
    /// These opacities only multiply the neutral theme colors; owned castles and roads take the
    /// alpha of their prefab's sprite instead.
    /// </summary>
    public float castleOpacity = 1f;
    public float roadOpacity = 0.5f;

    /// <summary>
    /// The castle count is players times this value, capped by maxCastlesOnMap: 4 players give 12
    /// castles, while 6 players give 15 rather than 18.
    /// </summary>
    public int desiredCastlesPerPlayerOnMap = 3;
    public int maxCastlesOnMap = 15;

    /// <summary>
    /// Holds every castle of the current map and has numCastles entries. It is null after
    /// CleanUpMap until CreateCastles refills it.
    /// </summary>
    private Castle[] castles;

    private int numCastles;

    /// <summary>
    /// Holds live armies only. KillArmy removes entries, and membership in this list is how a
    /// second report of an already handled collision is detected.
    /// </summary>
    private List<Army> armies = new List<Army>();

    /// <summary>
    /// Field size and vertical center are in world units. CalcualteFieldExtends turns them into the
    /// four edges once in OnAwake, so changing them afterwards does not move the edges.
    /// </summary>
    public float fieldWidth = 2.0f;
    public float fieldHeight = 2.2f;
    public float fieldYCenter = 0.1f;

    public float minDistanceBtwCastles = 0.5f;
    public float castleScaleForMaxPopulation = 1f;

    /// <summary>
    /// Overwritten in OnAwake from minDistanceBtwCastles so spacing checks can compare squared
    /// lengths without a square root; a distance of 0.5 becomes 0.25.
    /// </summary>
    private float minSqDistanceBtwCastles = 0.25f;

    /// <summary>
    /// This is a target link count. A castle can end up with more links because neighbours also
    /// connect to it, or with fewer when candidate roads are rejected for overlapping castles.
    /// </summary>
    public int minRoadsAroundCastle = 3;
    public float roadWidth = 0.1f;

    /// <summary>
    /// SetCastlePopulation clamps every population into the range from min to max, and the castle's
    /// visual scale is population times castleScaleForMaxPopulation.
    /// </summary>
    public float initialCastlesPopulation = 0.5f;
    public float maxCastlePopulation = 1f;
    public float minCastlePopulation = 0.1f;

    /// <summary>
    /// Added once per whole second to each owned castle; the amount is not scaled by frame time.
    /// </summary>
    public float growCastlesPopulationPerSecBy = 0.05f;

    public float armyScaleForMaxSize = 1f;
    public float armySpeed = 1f;
    public float minArmySize = 0.1f;

    /// <summary>
    /// The fraction of population moved into a new army. Together with minCastlePopulation it sets
    /// the sending threshold in CanCastleSendArmies.
    /// </summary>
    public float shareOfCastlePopulationInNewArmy = 0.5f;

    /// <summary>
    /// The AI acts at most once per interval. At each pass, an AI castle that is able to send fires
    /// with this probability, or always when it is full.
    /// </summary>
    public float updateAIEverySec = 0.3f;
    public float probabilityToSendArmyAtUpdate = 0.2f;

    /// <summary>
    /// These are relative weights for the AI's choice among connected castles; a larger value makes
    /// that kind of neighbour a likelier target.
    /// </summary>
    public float aiTargetEmptyCastlesPriority = 10f;
    public float aiTargetHostileAiCastlesPriority = 3f;
    public float aiTargetOwnCastlesPriority = 1f;
    public float aiTargetAlliedCastlesPriority = 0.5f;
    public float[] aiTargetHumanCastlesPriority = new float[] { 2f, 4f, 6f };

    public AudioClip audioArmySent;
    public AudioClip audioBattle;
    public AudioClip audioCantCreateArmy;

    /// <summary>
    /// Time.time of the last AI pass and of the last growth tick. Both start at zero, so the first
    /// pass comes once the interval has elapsed since startup.
    /// </summary>
    private float timestampAILastUpdated;
    private float timestapLastTimeCastlesGrew;

    // Field edges:

    private float fieldLeft;
    private float fieldRight;
    private float fieldTop;
    private float fieldBottom;

    // Setup

    protected override void OnAwake()
    {
        base.OnAwake();

        minSqDistanceBtwCastles = minDistanceBtwCastles * minDistanceBtwCastles;

        // The edges are computed here once; random castle placement and IsPointInsideField both
        // rely on them.
        CalcualteFieldExtends();
    }

    private void CreateCastles()
    {
        numCastles = Mathf.Min(maxCastlesOnMap, numParticipatingPlayers * desiredCastlesPerPlayerOnMap);
        castles = new Castle[numCastles];

        for (int i = 0; i < numCastles; i++)
        {
            Collider2D castleCol = Instantiate(prefabCastle.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;

            // Each castle starts with NO_OWNER and zero population. The two setters below then
            // apply the neutral look and clamp the population to initialCastlesPopulation within
            // the allowed range.
            Castle castle = new Castle(castleCol, Castle.NO_OWNER, 0f);
            // The team symbol is the castle's first child. It starts in the background color and
            // stays hidden until an owner is set.
            castle.teamSymbol = castleCol.transform.GetChild(0).GetComponent<SpriteRenderer>();
            castle.teamSymbol.color = GUITheme.CurrentTheme.cameraBackgroundColor;

            castles[i] = castle;

            // No roads exist yet, so here SetCastleOwner only colors the castle and hides its
            // symbol.
            SetCastleOwner(castle, Castle.NO_OWNER);
            SetCastlePopulation(castle, initialCastlesPopulation);
        }
    }

    // Rounds

    protected override void OnNewRoundScheduled()
    {

    }

    protected override void OnRoundStarted()
    {
        // The map must exist before assignment, because assignment reads each castle's
        // connectedCastles.
        MakeNewMap();

        AssignPlayersToCastles();
    }

    protected override void OnRoundEnded()
    {
        // This only stops movement. The armies stay in the list and on screen until the next map's
        // CleanUpMap destroys them.
        FreezeArmies();
    }

    private void CleanUpArmies()
    {
        // The list is cleared after the loop, because a foreach cannot remove entries while it
        // iterates.
        foreach(Army army in armies)
        {
            Destroy(army.armyCollider.gameObject);
            army.armyCollider = null;
        }

        armies.Clear();
    }

    // Map

    private void MakeNewMap()
    {
        // Order matters here: the old castles and armies go first, and the castles must be
        // positioned before roads can be measured between them.
        CleanUpMap();

        CreateCastles();
        PlaceCastlesRandomly();

        ConnectCastlesWithRoads();
    }

    private void CleanUpMap()
    {
        // castles is null before the first round, so there is nothing to tear down then.
        if ( castles != null )
        {
            foreach(Castle castle in castles)
            {
                // Roads go before their castle. Each arrow is a child of its road and is destroyed
                // with it.
                CleanUpRoadsAroundCastle(castle);
                Destroy(castle.castleCollider.gameObject);
            }
        }

        castles = null;

        CleanUpArmies();
    }

    private void SetCastleOwner(Castle castle, int newOwner)
    {
        castle.owner = newOwner;

        if ( Castle.NO_OWNER == newOwner )
        {
            castle.castleCollider.GetComponent<SpriteRenderer>().color = GFXUtils.ColorWithMultAlpha(GUITheme.CurrentTheme.gameObjectPrimaryColor, castleOpacity);

            castle.teamSymbol.gameObject.SetActive(false);

            foreach(Collider2D road in castle.connectedRoads)
            {
                road.GetComponent<SpriteRenderer>().color = GFXUtils.ColorWithMultAlpha(GUITheme.CurrentTheme.gameObjectSecondaryColor, roadOpacity);

                GameObject arrow = road.transform.GetChild(0).gameObject;
                arrow.SetActive(false);
            }
        }
        else
        {
            // Owned castles and roads use the player's color with the prefab sprite's alpha.
            castle.castleCollider.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(newOwner, prefabCastle.GetComponent<SpriteRenderer>().color.a);

            castle.teamSymbol.gameObject.SetActive(true);
            // The symbol sprite is chosen by the owner's team, so allied castles share a symbol.
            castle.teamSymbol.sprite = sprTeamSymbol[ teamOfPlayer[ castle.owner ] ];

            foreach(Collider2D road in castle.connectedRoads)
            {
                road.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(newOwner, prefabRoad.GetComponent<SpriteRenderer>().color.a);

                GameObject arrow = road.transform.GetChild(0).gameObject;
                // Arrows show only on human-owned roads. They mark the roads that OnColliderTapped
                // accepts; AI-owned roads never show arrows.
                arrow.SetActive(typeOfPlayer[newOwner] == PlayerType.HUMAN);
            }
        }
    }

    private void SetCastlePopulation(Castle castle, float newPopulation)
    {
        // The value is clamped into the range from minCastlePopulation to maxCastlePopulation.
        // With the defaults, 1.3 becomes 1, and 0 or a negative value becomes 0.1, so callers can
        // pass raw sums and differences.
        newPopulation = Mathf.Max(minCastlePopulation, Mathf.Min(maxCastlePopulation, newPopulation));

        castle.population = newPopulation;

        // We scale the castle according to population:

        float scale = newPopulation * castleScaleForMaxPopulation;
        // On-screen castle size follows population. During map creation every castle is at
        // initialCastlesPopulation, and that sprite size is what the road overlap test measures.
        castle.castleCollider.transform.localScale = new Vector3(scale, scale, 1f);
    }

    private void CleanUpRoadsAroundCastle(Castle castle)
    {
        foreach(Collider2D road in castle.connectedRoads)
        {
            Destroy(road.gameObject);
        }

        castle.connectedRoads.Clear();
    }

    private void PlaceCastlesRandomly()
    {
        // Often the first random placement will not be OK, which means that the castles
        // are not equally distributed, so we give it a try a couple of times:

        bool isOK = TryPlaceCastlesManyTimes();

        // After 100 failed full attempts the castles stay where the last attempt left them; only
        // an error is logged.
        if (! isOK)
        {
            Debug.LogError("Failed to place castles! Try decreasing the number of castles or the required distance between them!");
        }
    }

    private bool TryPlaceCastlesManyTimes()
    {
        // Each full attempt restarts from scratch. One castle that cannot find a spot in 1000
        // tries discards the whole attempt.
        for (int i = 0; i < 100; i++)
        {
            bool is_ok = TryPlaceCastles();

            if ( is_ok )
            {
                Debug.Log("Placed castles after " + (i + 1 ) + " attempts" );
                return true;
            }
        }
        return false;
    }

    private bool TryPlaceCastles()
    {
        // Moving every castle away first means positions from a failed attempt do not remain on
        // the field. The spacing check only looks at castles already placed in this attempt,
        // meaning the lower indices.
        PlaceAllCastlesFarOutsideField();

        for (int i = 0; i < numCastles; i++)
        {
            bool is_ok = TryPlaceCastleManyTimesNotTooCloseToOtherCastles(i);

            if ( ! is_ok )
            {
                return false;
            }
        }
        return true;
    }

    private void PlaceAllCastlesFarOutsideField()
    {
        for (int i = 0; i < numCastles; i++)
        {
            // The spots are distinct: with a width of 2 they are x = 2000, 4000, 6000 and so on.
            castles[i].castleCollider.transform.position = new Vector3(fieldWidth * 1000f * (i + 1), 0, 0);
        }
    }

    private bool TryPlaceCastleManyTimesNotTooCloseToOtherCastles(int castleIndex)
    {
        for (int i = 0; i < 1000; i++)
        {
            bool is_ok = TryPlaceCastleNotTooCloseToAlreadyPlacedCastles(castleIndex);

            if (is_ok)
            {
                return true;
            }
        }
        return false;
    }


    private bool TryPlaceCastleNotTooCloseToAlreadyPlacedCastles(int castleIndex)
    {
        // 1. Randomize new castle position:

        float posx = Random.Range(fieldLeft, fieldRight);
        // The draw is uniform over the field rectangle, so castle centers lie within the edges
        // while their sprites may reach past them.
        float posy = Random.Range(fieldBottom, fieldTop);

        castles[castleIndex].castleCollider.transform.position = new Vector3(posx, posy, 0);

        // 2. Check if it is OK:

        return IsCastleNotTooCloseToAlreadyPlacedCastles(castleIndex);
    }

    private bool IsCastleNotTooCloseToAlreadyPlacedCastles(int castleIndex)
    {
        // Compare the distance of this castle to all the other castle center points:

        for (int i = 0; i < castleIndex; i++)
        {
            // Only castles 0 to castleIndex-1 are compared; the later ones are still parked
            // outside the field.
            Vector3 distance = castles[i].castleCollider.transform.position - castles[castleIndex].castleCollider.transform.position;
            float sqDistance = distance.sqrMagnitude;

            // With a minimum distance of 0.5, a castle 0.4 away (squared 0.16, below 0.25) is
            // rejected, while one exactly 0.5 away (0.25) is accepted.
            if (sqDistance < minSqDistanceBtwCastles)
            {
                return false;
            }
        }

        return true;
    }

    private void ConnectCastlesWithRoads()
    {
        // Both lists are cleared on every castle so that link counts start at zero.
        CleanUpRoads();

        for (int i = 0; i < numCastles; i++)
        {
            CreateRoadsAroundCastle(castles[i]);
        }
    }

    private void CleanUpRoads()
    {
        foreach(Castle castle in castles)
        {
            foreach (Collider2D road in castle.connectedRoads)
            {
                Destroy(road.gameObject);
            }

            castle.connectedRoads.Clear();
            castle.connectedCastles.Clear();
        }
    }

    private void CreateRoadsAroundCastle(Castle castle)
    {
        // Links made earlier from other castles count here, so castles later in the array often
        // need fewer new roads. With a minimum of 3 and two existing links, only one more is
        // attempted.
        int numAlreadyConnected = castle.connectedCastles.Count;
        int numToConnect = minRoadsAroundCastle - numAlreadyConnected;

        if (numToConnect > 0)
        {
            ConnectCastleToXNearestUnconnectedCastles(castle, numToConnect);
        }
    }

    private void ConnectCastleToXNearestUnconnectedCastles(Castle castle, int numToConnect)
    {
        int numConnected = 0;

        List<Castle> sortedCastles = new List<Castle>(castles);
        // Sorting a copy by distance from this castle puts the castle itself first at distance
        // zero, which is why the loop starts at index 1.
        sortedCastles.Sort(new CompareCastlesByDistanceFromCastle(castle));

        for (int i = 1; i < sortedCastles.Count; i++)
        {
            Castle otherCastle = sortedCastles[i];

            // Because of short-circuit order, ConnectCastles, which creates road objects, only
            // runs for unlinked castles while more links are still wanted. A rejected candidate is
            // skipped and the next nearest is tried, so a castle can end with fewer links than
            // requested.
            if (!castle.connectedCastles.Contains(otherCastle) &&
                numConnected < numToConnect &&
                ConnectCastles(castle, otherCastle))
            {
                numConnected++;
            }
        }
    }

    private bool ConnectCastles(Castle c1, Castle c2)
    {
        // A connection is two half roads, one hosted by each castle. Each runs from its castle's
        // center to the midpoint between the two castles.
        Collider2D road1 = PlaceRoadNearCastleConnectingToCastle(c1, c2);
        Collider2D road2 = PlaceRoadNearCastleConnectingToCastle(c2, c1);

        // The pair is kept only if neither half overlaps a castle other than its host; otherwise
        // both halves are destroyed and the castles stay unlinked.
        if (IsRoadOverappingWithCastlesExcept(road1, c1) ||
            IsRoadOverappingWithCastlesExcept(road2, c2))
        {
            RemoveRoadsConnectingCastles(road1, road2, c1, c2);
            return false;
        }

        // The link is recorded on both sides, which is how a castle's count can exceed
        // minRoadsAroundCastle.
        c1.connectedCastles.Add(c2);
        c2.connectedCastles.Add(c1);

        return true;
    }

    private Collider2D PlaceRoadNearCastleConnectingToCastle(Castle hostCastle, Castle targetCastle)
    {
        Vector3 diff = targetCastle.castleCollider.transform.position - hostCastle.castleCollider.transform.position;

        // Create road:

        Collider2D road = Instantiate(prefabRoad.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;

        // Scaling the road:

        float roadScaleX = diff.magnitude * 0.5f / road.bounds.size.x;
        float roadScaleY = roadWidth / road.bounds.size.y;
        road.transform.localScale = new Vector3(road.transform.localScale.x * roadScaleX,
            road.transform.localScale.y * roadScaleY, 1f);

        // Road position:

        float offsetFromCenter = 0.25f;
        // Centered a quarter of the way along, a half-length road spans from the host's center to
        // the midpoint, where it meets its partner road.
        Vector3 roadPos = hostCastle.castleCollider.transform.position + diff * offsetFromCenter;

        // Road rotation
        Quaternion rotation = Quaternion.FromToRotation(Vector3.right, diff);

        // Arrow (child of the road):

        SpriteRenderer arrow = Instantiate(prefabArrow.gameObject).GetComponent<SpriteRenderer>();
        arrow.color = GFXUtils.ColorWithMultAlpha(GUITheme.CurrentTheme.cameraBackgroundColor, prefabArrow.color.a);
        // The arrow becomes the road's first child, which SetCastleOwner fetches with GetChild(0).
        // It stays hidden until a human owns the host.
        arrow.transform.parent = road.transform;
        arrow.gameObject.SetActive(false);

        // Set road's position and rotation:

        road.transform.position = roadPos;
        road.transform.localRotation = rotation;
        road.GetComponent<SpriteRenderer>().color = GFXUtils.ColorWithMultAlpha(GUITheme.CurrentTheme.gameObjectSecondaryColor, roadOpacity);

        // The road is registered with its host only; the partner castle's list never contains it.
        hostCastle.connectedRoads.Add(road);

        return road;
    }

    private bool IsRoadOverappingWithCastlesExcept(Collider2D road, Castle exceptCastle)
    {
        foreach(Castle castle in castles)
        {
            if (castle != exceptCastle)
            {
                // This compares axis-aligned sprite bounds, so a diagonal road is tested using its
                // whole enclosing box.
                if (castle.castleCollider.GetComponent<SpriteRenderer>().bounds.Intersects(road.GetComponent<SpriteRenderer>().bounds))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void RemoveRoadsConnectingCastles(Collider2D road1, Collider2D road2, Castle castle1, Castle castle2)
    {
        // Each road is in its host's list only. List.Remove on the other castle's list finds
        // nothing and leaves that list unchanged.
        castle1.connectedRoads.Remove(road1);
        castle1.connectedRoads.Remove(road2);
        castle2.connectedRoads.Remove(road1);
        castle2.connectedRoads.Remove(road2);

        Destroy(road1.gameObject);
        Destroy(road2.gameObject);
    }

    // Castle assignment:

    private void AssignPlayersToCastles()
    {
        // Working on a copy leaves the castles array unchanged.
        List<Castle> availableCastles = new List<Castle>(castles);

        RemoveCastlesWithTooManyConnectionsFromListOfAvailable(ref availableCastles);

        int numPlayersWithoutACastleYet = numParticipatingPlayers;

        // The loop walks every player slot, skips DISABLED ones, and gives each enabled player one
        // random castle from those still available.
        for (int player = 0; player < MAX_PLAYERS; player++)
        {
            if (PlayerType.DISABLED != typeOfPlayer[player])
            {
                int castleIndex = Random.Range(0, availableCastles.Count);
                Castle castle = availableCastles[castleIndex];

                SetCastleOwner(castle, player);

                availableCastles.RemoveAt(castleIndex);

                numPlayersWithoutACastleYet--;

                // Neighbours of the chosen castle are withdrawn so later players tend not to start
                // next to it, as long as enough castles remain for the players still waiting.
                RemoveConnectedCastlesFromListOfAvailableIfStillEnoughForOtherPlayers(ref availableCastles, castle, numPlayersWithoutACastleYet);
            }
        }
    }

    private void RemoveCastlesWithTooManyConnectionsFromListOfAvailable(ref List<Castle> availableCastles)
    {
        // To avoid endless loop, we need to check that there are more castles on the map than
        // the number of participating players:

        for (int i = 0; i < availableCastles.Count; i++)
        {
            // A castle with more than minRoadsAroundCastle links is withdrawn only while more
            // castles than participating players remain. i-- revisits the index that now holds the
            // next castle. With 12 castles and 4 players, at most 8 can be withdrawn.
            if ((availableCastles[i].connectedCastles.Count > minRoadsAroundCastle) &&
                availableCastles.Count > numParticipatingPlayers)
            {
                availableCastles.RemoveAt(i);
                i--;
            }
        }
    }

    private void RemoveConnectedCastlesFromListOfAvailableIfStillEnoughForOtherPlayers(ref List<Castle> availableCastles, Castle castle, int numPlayersStillWithoutACastle)
    {
        List<Castle> connectedCastlesCopy = new List<Castle>(castle.connectedCastles);

        foreach (Castle connectedCastle in connectedCastlesCopy)
        {
            // Withdrawal stops once the available count equals the number of players still
            // waiting; 5 available and 3 waiting allows at most 2 removals. Neighbours that were
            // already taken or withdrawn are absent, so Remove skips them.
            if (availableCastles.Count > numPlayersStillWithoutACastle)
            {
                availableCastles.Remove(connectedCastle);
            }
        }
    }

    // Touch events:

    protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
        // The Camera is on this same GameObject. Only x and y of the converted point are used, and
        // the point query collects every collider under the tap.
        Vector3 worldPos = GetComponent<Camera>().ScreenToWorldPoint(tapPos);

        Collider2D[] cols = Physics2D.OverlapPointAll(new Vector2(worldPos.x, worldPos.y));

        foreach(Collider2D col in cols)
        {
            if (null != col && col.gameObject.activeSelf)
            {
                OnColliderTapped(col);
            }
        }
    }

    private void OnColliderTapped(Collider2D collider)
    {
        foreach(Castle castle in castles)
        {
            // Only human-owned castles react to taps, so tapping a road hosted by an AI or neutral
            // castle does nothing.
            if (castle.owner != Castle.NO_OWNER && 
                PlayerType.HUMAN == typeOfPlayer[ castle.owner ])
            {
                int index = castle.connectedRoads.IndexOf(collider);

                if (-1 != index)
                {
                    // The army aims at the tapped road's center, a quarter of the way to the
                    // neighbour. That gives the same direction as the neighbour itself, and the
                    // army keeps flying past that point.
                    SendArmyFromCastleAtTarget(castle, collider.transform.position);
                }
            }
        }
    }

    private void SendArmyFromCastleAtTarget(Castle castle, Vector3 target)
    {
        // A refused send only plays a different sound and changes nothing.
        if ( CanCastleSendArmies(castle) )
        {
            DoSendArmyFromCastleAtTarget(castle, target);
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioArmySent);
        }
        else
        {
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioCantCreateArmy);
        }
    }

    private bool CanCastleSendArmies(Castle castle)
    {
        // An army must leave at least minCastlePopulation behind. With 0.1 and a share of 0.5 the
        // threshold is 0.2, so a castle at 0.2 sends 0.1 and keeps 0.1.
        float tempPopulationForNewArmy = minCastlePopulation / shareOfCastlePopulationInNewArmy;

        return ( castle.population >= tempPopulationForNewArmy );
    }

    private void DoSendArmyFromCastleAtTarget(Castle castle, Vector3 target)
    {

        // The army spawns at the castle's center, overlapping its own castle, and
        // ProcessCollisionOfArmyWithCastle ignores that contact.
        Collider2D armyCol = Instantiate(prefabArmy.gameObject, castle.castleCollider.transform.position, Quaternion.identity).GetComponent(typeof(Collider2D)) as Collider2D;
        armyCol.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(castle.owner, prefabArmy.GetComponent<SpriteRenderer>().color.a);

        // The added trigger component reports this army's contacts back to
        // OnArmyEnteredCollisionWith.
        armyCol.gameObject.AddComponent<CastlesTeamed.ArmyCollisionTrigger>().BindToGame(this);

        StartMovingArmyFromTo(armyCol, castle.castleCollider.transform.position, target);

        // The owner is read from the castle now, before any later capture of that castle.
        Army army = new Army(armyCol, castle);
        armies.Add(army);

        // With the default share, a castle at 0.8 gives 0.4 to the army and keeps 0.4.
        float tempPopulationForNewArmy = castle.population * shareOfCastlePopulationInNewArmy;

        SetCastlePopulation(castle, castle.population - tempPopulationForNewArmy);
        SetArmySize(army, tempPopulationForNewArmy);
    }

    private void StartMovingArmyFromTo(Collider2D army, Vector3 src, Vector3 dest)
    {
        // The army moves at the constant speed armySpeed along the direction from src to dest.
        // Nothing slows it, so it moves until a collision, the field-edge check, or FreezeArmies
        // stops it.
        Vector3 force = new Vector3(armySpeed, 0, 0);

        Quaternion rot = Quaternion.FromToRotation(Vector3.right, dest - src);

        force = rot * force;

        army.GetComponent<Rigidbody2D>().velocity = force;
    }

    private void SetArmySize(Army army, float size)
    {
        // The size has a floor of minArmySize and no upper limit, and the visual scale follows it
        // linearly.
        size = Mathf.Max(minArmySize, size);

        army.size = size;

        float scale = armyScaleForMaxSize * size;
        army.armyCollider.transform.localScale = new Vector3(scale, scale, 1f);
    }

    // Updates:

    protected override void Update()
    {
        base.Update();

        // All per-frame game logic pauses while the base class reports the game as not
        // interactable.
        if ( IsGameInteractable() )
        {
            GrowCastles();

            UpdateAIs();

            DestroyAnyBuggedArmiesOutsideField();
        }
    }

    private void GrowCastles()
    {
        // This ticks once per second of game time; a castle at 0.5 reaches 0.55. Neutral castles
        // never grow.
        if (Time.time - timestapLastTimeCastlesGrew > 1f)
        {
            foreach (Castle castle in castles)
            {
                if (Castle.NO_OWNER != castle.owner)
                {
                    float newPopulation = Mathf.Min(maxCastlePopulation, castle.population + growCastlesPopulationPerSecBy);
                    SetCastlePopulation(castle, newPopulation);
                }
            }

            timestapLastTimeCastlesGrew = Time.time;
        }
    }

    public void OnArmyEnteredCollisionWith(Collider2D armyCollider, Collider2D otherCollider)
    {
        // The castle lookup comes first. If the other collider is not a castle it is tried as an
        // army, and any other collider, such as a road, is ignored.
        Army army = GetArmyWithCollider(armyCollider);

        Castle castle = GetCastleWithCollider(otherCollider);
        if (null != castle && null != army)
        {
            ProcessCollisionOfArmyWithCastle(army, castle);
        }
        else
        {
            Army otherArmy = GetArmyWithCollider(otherCollider);
            if (null != otherArmy)
            {
                ProcessCollisionOfArmies(army, otherArmy);
            }
        }
    }

    private Castle GetCastleWithCollider(Collider2D collider)
    {
        foreach(Castle castle in castles)
        {
            if (castle.castleCollider == collider)
            {
                return castle;
            }
        }

        return null;
    }

    private Army GetArmyWithCollider(Collider2D collider)
    {
        foreach (Army army in armies)
        {
            if (army.armyCollider == collider)
            {
                return army;
            }
        }

        return null;
    }

    private void ProcessCollisionOfArmyWithCastle(Army army, Castle castle)
    {
        // Armies spawn overlapping the castle that sent them, so that contact is ignored.
        if (army.castleWhichSentIt == castle)
        {
            return;
        }

        if ((castle.owner != Castle.NO_OWNER) && (teamOfPlayer[ army.owner ] == teamOfPlayer[ castle.owner ] ))
        {
            // An own or allied castle absorbs the army, and the sum is capped at
            // maxCastlePopulation.
            SetCastlePopulation(castle, castle.population + army.size);
            KillArmy(army);
        }
        else
        {
            // A strictly larger army captures the castle and its surplus stays there, e.g. 0.5
            // against 0.3 leaves 0.2. Equal sizes leave the defender in control.
            if (army.size > castle.population)
            {
                SetCastlePopulation(castle, army.size - castle.population);
                // Ownership changes before KillArmy, so the round-end check already counts the
                // captured castle.
                SetCastleOwner(castle, army.owner);
                KillArmy(army);
            }
            else
            {
                // Equal sizes give 0 here, which SetCastlePopulation raises to
                // minCastlePopulation.
                SetCastlePopulation(castle, castle.population - army.size);
                KillArmy(army);
                AudioUtils.PlaySound(GetComponent<AudioSource>(), audioBattle);
            }
        }
    }

    private void ProcessCollisionOfArmies(Army army1, Army army2)
    {
        // An army destroyed by an earlier collision is no longer in the list, so a second report
        // of the same contact is dropped.
        if (CollisionBtwArmiesWasAlreadyProcessed(army1, army2))
        {
            return;
        }

        // Armies of the same team pass through each other without effect.
        if (teamOfPlayer[ army1.owner ] == teamOfPlayer[ army2.owner ] )
        {
            return;
        }

        // The larger army survives with the difference, so 0.4 against 0.1 leaves 0.3, raised to
        // minArmySize if smaller. A tie destroys both.
        if (army1.size > army2.size)
        {
            SetArmySize(army1, army1.size - army2.size);
            KillArmy(army2);
        }
        else
        {
            if (army1.size < army2.size)
            {
                SetArmySize(army2, army2.size - army1.size);
                KillArmy(army1);
            }
            else
            {
                KillArmy(army1);
                KillArmy(army2);
            }
        }

        AudioUtils.PlaySound(GetComponent<AudioSource>(), audioBattle);
    }

    private bool CollisionBtwArmiesWasAlreadyProcessed(Army army1, Army army2)
    {
        return ( ! armies.Contains(army1) || ! armies.Contains(army2) );
    }

    private void KillArmy(Army army)
    {
        Destroy(army.armyCollider.gameObject);
        armies.Remove(army);

        // Only army removals run the round-end check, and every capture is followed by one.
        CheckForRoundEndCondition();
    }

    private void CheckForRoundEndCondition()
    {
        if ( IsOnly1TeamRemaining() )
        {
            EndRound();
        }
    }

    private void FreezeArmies()
    {
        foreach(Army army in armies)
        {
            army.armyCollider.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
        }
    }

    private bool IsOnly1TeamRemaining()
    {
        // Get num castles for each client:

        int[] numCastlesOwned = GetNumCastlesOwnedByPlayers();

        // Get num armies for each client:

        int[] numArmiesOwned = GetNumArmiesOwnedByPlayers();

        // If there only castles or armies owned by a team, return true

        int teamRemaining = -1;

        // teamRemaining stays -1 until a player with castles or armies is found, and the loop
        // returns false at the first such player on a different team. If no player has anything
        // left, the method returns true.
        for (int player = 0; player < MAX_PLAYERS; player++)
        {
            if (numCastlesOwned[player] > 0 || numArmiesOwned[player] > 0)
            {
                if (-1 == teamRemaining)
                {
                    teamRemaining = teamOfPlayer[ player ];
                }
                else
                {
                    if (teamRemaining != teamOfPlayer[ player ] )
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    private int[] GetNumCastlesOwnedByPlayers()
    {
        int[] numCastlesOwned = new int[MAX_PLAYERS];

        foreach(Castle castle in castles)
        {
            if (castle.owner != Castle.NO_OWNER)
            {
                // Counts are indexed by player slot; neutral castles are not counted.
                numCastlesOwned[castle.owner]++;
            }
        }

        return numCastlesOwned;
    }

    private int[] GetNumArmiesOwnedByPlayers()
    {
        int[] numArmiesOwned = new int[MAX_PLAYERS];

        foreach(Army army in armies)
        {
            if ( army.owner != Castle.NO_OWNER )
            {
                numArmiesOwned[army.owner]++;
            }
        }

        return numArmiesOwned;
    }

    private void UpdateAIs()
    {
        // A pass runs every updateAIEverySec; with the default of 0.3 that is roughly three passes
        // per second.
        if (Time.time - timestampAILastUpdated > updateAIEverySec)
        {
            DoUpdateAIs();

            timestampAILastUpdated = Time.time;
        }
    }

    private void DoUpdateAIs()
    {
        for (int i = 0; i < MAX_PLAYERS; i++)
        {
            if (IsPlayerAI(i))
            {
                UpdateAIForPlayer(i);
            }
        }
    }

    private void UpdateAIForPlayer(int player)
    {
        List<Castle> playersCastles = GetCastlesOfPlayer(player);

        foreach (Castle castle in playersCastles)
        {
            if ( CanCastleSendArmies(castle) )
            {
                // A full castle always sends because it cannot grow any further; otherwise sending
                // is left to chance.
                bool isMaximumPopulationReached = ( castle.population >= maxCastlePopulation );

                if (isMaximumPopulationReached || Random.Range(0, 1f) < probabilityToSendArmyAtUpdate)
                {
                    SendAIArmyFromCastleAtRandomDirection(castle);
                }
            }
        }
    }

    private void SendAIArmyFromCastleAtRandomDirection(Castle castle)
    {
        Castle target = GetMostValuableTargetToAttackAtFromCastle(castle);

        // The AI aims at the target castle's center, while humans aim at a road's center; both
        // give the same direction.
        SendArmyFromCastleAtTarget(castle, target.castleCollider.transform.position);
    }

    private List<Castle> GetCastlesOfPlayer(int player)
    {
        List<Castle> castlesOfPlayer = new List<Castle>();

        foreach(Castle castle in castles)
        {
            if (player == castle.owner)
            {
                castlesOfPlayer.Add(castle);
            }
        }

        return castlesOfPlayer;
    }

    private Castle GetMostValuableTargetToAttackAtFromCastle(Castle castle)
    {
        // There is one weight per neighbour, in the same order as connectedCastles, so the drawn
        // index maps straight back to a castle.
        float[] probDistribution = new float[castle.connectedCastles.Count];

        for (int i = 0; i < castle.connectedCastles.Count; i++)
        {
            Castle targetCastle = castle.connectedCastles[i];
            if (targetCastle.owner == Castle.NO_OWNER)
            {
                probDistribution[i] = aiTargetEmptyCastlesPriority;
            }
            else if (targetCastle.owner == castle.owner)
            {
                probDistribution[i] = aiTargetOwnCastlesPriority;
            }
            else if (teamOfPlayer[ targetCastle.owner ] == teamOfPlayer[ castle.owner ] )
            {
                probDistribution[i] = aiTargetAlliedCastlesPriority;
            }
            else
            {
                PlayerType playerType = typeOfPlayer [ targetCastle.owner];
                if (playerType == PlayerType.HUMAN)
                {
                    // The index is the attacking AI's own difficulty counted from AI_EASY.
                    int humanDifficulty = typeOfPlayer [ castle.owner ] - PlayerType.AI_EASY;
                    probDistribution[i] = aiTargetHumanCastlesPriority[humanDifficulty];
                }
                else
                {
                    probDistribution[i] = aiTargetHostileAiCastlesPriority;
                }
            }
        }

        // The weights are passed through MathUtils and one index is drawn. Their relative sizes
        // matter: with the defaults, an empty neighbour (10) weighs over three times as much as a
        // hostile AI one (3).
        MathUtils.NormalizeProbabilities(probDistribution);

        int randomIndex = MathUtils.GetRandomIntFromDistribution(probDistribution);

        return castle.connectedCastles[randomIndex];
    }

    private void DestroyAnyBuggedArmiesOutsideField()
    {
        int numArmies = armies.Count;

        // The index advances only when an army is kept, because KillArmy removes the army and
        // shifts the next one into slot i; numArmies shrinks to match.
        for (int i = 0; i < numArmies; )
        {
            Army army = armies [ i ];

            if (IsPointInsideField(army.armyCollider.transform.position))
            {
                i++;
            }
            else
            {
                KillArmy(army);

                numArmies--;
            }
        }
    }

    private void CalcualteFieldExtends()
    {
        // With the defaults (width 2, height 2.2, center 0.1), left and right are -1 and 1, top is
        // 1.2 and bottom is -1.0.
        fieldLeft = -fieldWidth * 0.5f;
        fieldRight = fieldWidth * 0.5f;
        fieldTop = fieldYCenter + fieldHeight * 0.5f;
        fieldBottom = fieldYCenter - fieldHeight * 0.5f;
    }

    private bool IsPointInsideField(Vector3 pos)
    {
        // The edges are inclusive, so an army exactly on an edge is kept.
        return ( pos.x >= fieldLeft && pos.x <= fieldRight &&
                 pos.y <= fieldTop  && pos.y >= fieldBottom );
    }

    protected override int GetWinningTeam()
    {
        // This is the same scan as IsOnly1TeamRemaining, but it yields the team. It returns -1
        // both when several teams remain and when nobody has anything left.
        int[] numCastlesOwned = GetNumCastlesOwnedByPlayers();
        int[] numArmiesOwned = GetNumArmiesOwnedByPlayers();

        int winningTeam = -1;

        for (int player = 0; player < MAX_PLAYERS; player++)
        {
            if (numCastlesOwned[player] > 0 || numArmiesOwned[ player ] > 0)
            {
                if (-1 == winningTeam)
                {
                    winningTeam = teamOfPlayer[ player ];
                }
                else
                {
                    if (winningTeam != teamOfPlayer[ player ] )
                    {
                        return -1;
                    }
                }
            }
        }

        return winningTeam;
    }

    /// <summary>
    /// Per-castle state: owner is a player index or NO_OWNER, connectedRoads holds the half roads
    /// this castle hosts, and connectedCastles holds linked neighbours, recorded on both sides.
    /// </summary>
    private class Castle
    {
        public Collider2D castleCollider;
        public int owner;

        public const int NO_OWNER = -1;

        public float population;

        public SpriteRenderer teamSymbol;

        public List<Collider2D> connectedRoads = new List<Collider2D>();
        public List<Castle> connectedCastles = new List<Castle>();

        public Castle(Collider2D castleCollider, int owner, float population)
        {
            this.castleCollider = castleCollider;
            this.owner = owner;

            this.population = population;
        }
    }

    /// <summary>
    /// An army's owner is copied from its castle at launch, so later losing that castle does not
    /// change the army's side. The size stays 0 until SetArmySize runs.
    /// </summary>
    private class Army
    {
        public Collider2D armyCollider;
        public int owner;
        public float size;

        public Castle castleWhichSentIt;

        public Army(Collider2D armyCollider, Castle castleWhichSentIt)
        {
            this.armyCollider = armyCollider;

            this.owner = castleWhichSentIt.owner;
            this.castleWhichSentIt = castleWhichSentIt;
        }
    }

    /// <summary>
    /// Orders castles by squared distance from one fixed castle; squared distances keep the same
    /// order as distances without a square root.
    /// </summary>
    private class CompareCastlesByDistanceFromCastle : Comparer<Castle>
    {
        private Castle castleToMeasureDistanceFrom;

        public CompareCastlesByDistanceFromCastle(Castle castleToMeasureDistanceFrom)
        {
            this.castleToMeasureDistanceFrom = castleToMeasureDistanceFrom;
        }

        public override int Compare(Castle castle1, Castle castle2)
        {
            Vector3 diff1 = castle1.castleCollider.transform.position - castleToMeasureDistanceFrom.castleCollider.transform.position;
            Vector3 diff2 = castle2.castleCollider.transform.position - castleToMeasureDistanceFrom.castleCollider.transform.position;

            float sqDist1 = diff1.sqrMagnitude;
            float sqDist2 = diff2.sqrMagnitude;

            return Comparer<float>.Default.Compare(sqDist1, sqDist2);
        }
    }
}
