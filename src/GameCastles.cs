/*
 * Runs a same-screen castle conquest game. A pool of castle objects, created once, is scattered at
 * random inside a rectangular field each round, joined to nearby castles by roads and given out
 * one per player seat, with AI seats filling places humans don't take. A human taps a road of
 * their own castle to send part of its population along it as an army, and AI seats do the same on
 * a timer, picking a neighbour by weighted chance. Owned castles grow once a second, and trigger
 * callbacks settle armies meeting castles or other armies by subtracting sizes. Every army removal
 * re-checks whether the round should end, and human scores rise for each capture and fall for each
 * castle lost.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class GameCastles : GameSameScreenMultiplayerScored {

	/// <summary>
	/// Templates cloned with Instantiate; castles and armies are later found by comparing
	/// Collider2D references, and every road clone gets one arrow clone as its first child.
	/// </summary>
	public Collider2D prefabCastle;
	public Collider2D prefabArmy;
	public Collider2D prefabRoad;
	public SpriteRenderer prefabArrow;

	/// <summary>
	/// Alpha multipliers applied to theme colours for neutral castles and for roads as they are
	/// built or made neutral.
	/// </summary>
	public float castleOpacity = 1;
	public float roadOpacity = 0.5f;
	
	/// <summary>
	/// The castle count is min(maxCastlesOnMap, desiredCastlesPerPlayerOnMap × seats); with 4 seats
	/// the defaults give min(10, 12) = 10.
	/// </summary>
	public int	desiredCastlesPerPlayerOnMap = 3;
	public int	maxCastlesOnMap = 10;
	/// <summary>
	/// Field size and vertical centre in world units; the field is centred on x = 0, castles are
	/// placed inside it and armies outside it are removed.
	/// </summary>
	public float fieldWidth = 2;
	public float fieldHeight = 2.2f;
	public float fieldYCenter = 0.1f;
	public float minDistanceBtwCastles = 0.5f;
	/// <summary>
	/// Side length of a castle at population 1; the scale is population times this, so population
	/// 0.5 draws at half size.
	/// </summary>
	public float castleScaleForMaxPopulation = 1;
    /// <summary>
    /// Squared form of minDistanceBtwCastles, recomputed in OnAwake so the spacing test can compare
    /// against sqrMagnitude without a square root; 0.5 gives 0.25.
    /// </summary>
    private float minSqDistanceBtwCastles = 0.5f * 0.5f;
	/// <summary>
	/// Number of neighbours each castle tries to reach when roads are built; links made later by
	/// other castles can push a castle above it.
	/// </summary>
	public int	minRoadsAroundCastle = 3;
	public float roadWidth = 0.1f;
	
	/// <summary>
	/// Every write through SetCastlePopulation clamps population to [minCastlePopulation,
	/// maxCastlePopulation].
	/// </summary>
	public float initialCastlesPopulation = 0.5f;
	public float maxCastlePopulation = 1;
	public float minCastlePopulation = 0.1f;
	public float growCastlesPopulationPerSecBy = 0.05f;

	public float armyScaleForMaxSize = 1;
	public float armySpeed = 1;
	public float minArmySize = 0.1f;

	/// <summary>
	/// Fraction of a castle's population moved into each new army; it also sets the sending
	/// threshold minCastlePopulation / share, which is 0.2 with the defaults.
	/// </summary>
	public float shareOfCastlePopulationInNewArmy = 0.5f;

	/// <summary>
	/// Per-castle state: owner is a seat index or NO_OWNER, connectedRoads holds only the road
	/// halves that start at this castle, and connectedCastles lists the castle at the other end of
	/// each link, on both sides.
	/// </summary>
	private class Castle {

		public Collider2D 					castleCollider;
		public int 							owner;				public const int NO_OWNER = -1;
		public float 						population;
		public List<Collider2D>				connectedRoads		= new List<Collider2D>();
		public List<Castle> 			connectedCastles	= new List<Castle>();


		public Castle(Collider2D castleCollider, int owner, float population) {
			this.castleCollider = castleCollider;
			this.owner = owner;
			this.population = population;
		}

	}

	/// <summary>
	/// Allocated once in CreateCastles and reused every round, so castles.Length equals numCastles.
	/// </summary>
	private Castle[]	castles;
	private int 		numCastles;

	/// <summary>
	/// Field edges in world units, set from the public field settings by CalcualteFieldExtends.
	/// </summary>
	private float 		fieldLeft;
	private float 		fieldRight;
	private float 		fieldTop;
	private float 		fieldBottom;


	
	/// <summary>
	/// A moving army; size is filled in afterwards by SetArmySize, and castleWhichSentIt lets the
	/// first trigger with the sending castle be ignored.
	/// </summary>
	private class Army {
		
		public Collider2D 			armyCollider;
		public int 					owner;
		public float 				size;
		
		public Castle				castleWhichSentIt;


		public Army(Collider2D armyCollider, Castle castleWhichSentIt) {
			this.armyCollider = armyCollider;
			this.owner = castleWhichSentIt.owner;
			this.castleWhichSentIt = castleWhichSentIt;
		}

	}
	
	/// <summary>
	/// Live armies only; KillArmy removes entries, and membership here is what marks an army as not
	/// yet settled in a battle.
	/// </summary>
	private List<Army> 	armies = new List<Army>();

	public AudioClip	audioArmySent;
	public AudioClip	audioBattle;
	public AudioClip	audioCantCreateArmy;

	//AI
	private bool[]	isPlayerAI;
    /// <summary>
    /// Seat count used by every player loop; seats at or above numPlayers are flagged AI, but only
    /// seats below this count ever take part.
    /// </summary>
    private int     numPlayersIncludingAIs;
    private float 	timestampAILastUpdated;

    public bool     includeAIPlayersInMultiplayer;

	/// <summary>
	/// Seconds between AI decision passes.
	/// </summary>
	public float	updateAIEverySec = 0.3f;

	/// <summary>
	/// Chance per AI pass that a castle able to send an army does so while still below maximum
	/// population.
	/// </summary>
	public float 	probabilityToSendArmyAtUpdate = 0.2f;

	/// <summary>
	/// Relative weights, by the owner of a neighbour, used when an AI chooses which connected
	/// castle to send toward.
	/// </summary>
	public float	aiTargetEmptyCastlesPriority = 10;
	public float	aiTargetHumanCastlesPriority = 5;
	public float	aiTargetHostileAiCastlesPriority = 2;
	public float	aiTargetOwnCastlesPriority = 1;


	/// <summary>
	/// Order matters: the squared spacing and field edges must be set before any placement, and
	/// InitAI must run before CreateCastles because the castle count uses numPlayersIncludingAIs.
	/// </summary>
	protected override void OnAwake() {
		base.OnAwake();

        minSqDistanceBtwCastles = minDistanceBtwCastles * minDistanceBtwCastles;

        CalcualteFieldExtends();

		InitAI();

		CreateCastles();
	}

	/// <summary>
	/// With one human every other seat up to MAX_PLAYERS is AI; in multiplayer AI seats are added
	/// only when includeAIPlayersInMultiplayer is set.
	/// </summary>
	private void InitAI() {
		isPlayerAI = new bool[MAX_PLAYERS];
		if(numPlayers == 1) {
			numPlayersIncludingAIs = MAX_PLAYERS;
		}
		else {
            if(includeAIPlayersInMultiplayer) {
			    numPlayersIncludingAIs = MAX_PLAYERS;
            }
            else {
                numPlayersIncludingAIs = numPlayers;
            }
		}
		// Seats past the humans are flagged AI even when unused; loops stop at
		// numPlayersIncludingAIs, so unused flags are never read.
		for(int i = numPlayers; i < MAX_PLAYERS; i++) {
			isPlayerAI[i] = true;
		}


	}

	private void CreateCastles() {
		// Example: 2 seats with the defaults give min(10, 6) = 6 castles.
		numCastles = Mathf.Min(maxCastlesOnMap, desiredCastlesPerPlayerOnMap * numPlayersIncludingAIs);
		castles = new Castle[numCastles];
		for(int i = 0; i < numCastles; i++) {
			// Castles start neutral with population 0; ResetCastles gives them real values each
			// round.
			Collider2D prefabCastleClone = Instantiate(prefabCastle.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;
			castles[i] = new Castle(prefabCastleClone, Castle.NO_OWNER, 0);
		}
	}

    /// <summary>
    /// Per round: remove leftover armies, rebuild the map, then give each seat a starting castle;
    /// assignment must follow road building because it avoids neighbouring starts.
    /// </summary>
    protected override void OnNewRoundScheduled() {
		CleanUpArmies();

		MakeNewMap();

        AssignPlayersToCastles();
	}

	protected override void OnRoundStarted() {
	}

	/// <summary>
	/// Armies stop moving but stay on screen until CleanUpArmies runs when the next round is
	/// scheduled.
	/// </summary>
	protected override void OnRoundEnded() {
		//Stop armies
		FreezeArmies();
	}
	
	/// <summary>
	/// Destroys each army's GameObject and empties the list so no army from the last round collides
	/// with the new map.
	/// </summary>
	private void CleanUpArmies() {
		foreach(Army army in armies) {
			Destroy(army.armyCollider.gameObject);
			army.armyCollider = null;
		}
		armies.Clear();
	}
	
	private void MakeNewMap() {
		ResetCastles();

		PlaceCastlesRandomly();

		ConnectCastlesWithRoads();

		// The victory score is set to the number of castles on the map.
		SetScoreForVictoryWithoutTimer(castles.Length);
	}

	/// <summary>
	/// Owner is reset before roads are destroyed, so the recolouring in SetCastleOwner touches only
	/// roads about to go; neighbour lists are cleared later by CleanUpRoads.
	/// </summary>
	private void ResetCastles() {
		foreach(Castle castle in castles) {
			SetCastleOwner(castle, Castle.NO_OWNER);
			SetCastlePopulation(castle, initialCastlesPopulation);
			CleanUpRoadsAroundCastle(castle);
		}
	}
	
	/// <summary>
	/// Recolours a castle and its outgoing roads to match the owner. Every road must have its arrow
	/// as child 0, as PlaceRoadNearCastleConnectingToCastle sets up; arrows show only for human
	/// owners, whose roads are the only ones that answer taps.
	/// </summary>
	private void SetCastleOwner(Castle castle, int newOwner) {
		castle.owner = newOwner;
		if(newOwner == Castle.NO_OWNER) {
			castle.castleCollider.GetComponent<SpriteRenderer>().color = GFXUtils.ColorWithMultAlpha(GUITheme.CurrentTheme.gameObjectPrimaryColor, castleOpacity);
			foreach(Collider2D road in castle.connectedRoads) {
				road.GetComponent<SpriteRenderer>().color = GFXUtils.ColorWithMultAlpha(GUITheme.CurrentTheme.gameObjectSecondaryColor, roadOpacity);
				//Hide arrow if any
				GameObject arrowGameObject = road.transform.GetChild(0).gameObject;
				arrowGameObject.SetActive(false);
			}
        }
		else {
			// Owned colours keep the alpha of the prefab sprites instead of castleOpacity or
			// roadOpacity.
			castle.castleCollider.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(newOwner, prefabCastle.GetComponent<SpriteRenderer>().color.a);
			foreach(Collider2D road in castle.connectedRoads) {
				road.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(newOwner, prefabRoad.GetComponent<SpriteRenderer>().color.a);
				GameObject arrowGameObject = road.transform.GetChild(0).gameObject;
				arrowGameObject.SetActive(!isPlayerAI[newOwner]);
			}
        }
	}
	
	private void SetCastlePopulation(Castle castle, float newPopulation) {
		// Clamp first: with the defaults 1.2 becomes 1 and 0.05 becomes 0.1, and the sprite side
		// follows the clamped value.
		newPopulation = Mathf.Max(minCastlePopulation, Mathf.Min(maxCastlePopulation, newPopulation));

		castle.population = newPopulation;
		
		float newSideLength = newPopulation * castleScaleForMaxPopulation;
		castle.castleCollider.transform.localScale = new Vector3(newSideLength, newSideLength, 1);
	}

	private void CleanUpRoadsAroundCastle(Castle castle) {
		foreach(Collider2D road in castle.connectedRoads) {
			Destroy(road.gameObject);
		}
		castle.connectedRoads.Clear();
	}
	

	/// <summary>
	/// Only logs on failure; the round build carries on either way.
	/// </summary>
	private void PlaceCastlesRandomly() {
		if(!TryPlaceCastlesManyTimes()) {
			Debug.LogError("Failed to place castles! Try decreasing the number of castles or the required distance between them!");
		}
	}

	private bool TryPlaceCastlesManyTimes() {
		// Up to 100 full attempts; each restarts every castle, so one castle boxed in by earlier
		// ones doesn't end map building.
		for(int i = 0; i < 100; i++) {
			if(TryPlaceCastles()) {
				Debug.Log("Placed castles after " + (i+1) + " attempts");
				return true;
			}
		}
		return false;
	}
	
	private bool TryPlaceCastles() {
		// All castles are moved out first, then placed in index order; each castle is only checked
		// against lower indices, which were placed in this attempt.
		PlaceAllCastlesFarOutsideField();
		for(int i = 0; i < numCastles; i++) {
			if(!TryPlaceCastleManyTimesNotTooCloseToOtherCastles(i)) {
				return false;
			}
		}
		return true;
	}

	private void PlaceAllCastlesFarOutsideField() {
		for(int i = 0; i < numCastles; i++) {
			//place each to prevent clumping in the same point, since they are very far away
			castles[i].castleCollider.transform.position = new Vector3(fieldWidth * 1000 * (i + 1), 0, 0);
		}
	}

	private bool TryPlaceCastleManyTimesNotTooCloseToOtherCastles(int castleIndex) {
		// Up to 1000 random spots for one castle before the whole attempt is given up.
		for(int i = 0; i < 1000; i++) {
			if(TryPlaceCastleNotTooCloseToAlreadyPlacedCastles(castleIndex)) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The spot is uniform over the field rectangle, so a castle's centre can lie right on an edge.
	/// </summary>
	private bool TryPlaceCastleNotTooCloseToAlreadyPlacedCastles(int castleIndex) {
		//place inside field
		float randomX = UnityEngine.Random.Range(fieldLeft, fieldRight);
		float randomY = UnityEngine.Random.Range(fieldBottom, fieldTop);
		castles[castleIndex].castleCollider.transform.position = new Vector3(randomX, randomY, 0);
		// This returns true when the new spot is at least
		// minDistanceBtwCastles from every castle placed before it, which is what counts as
		// success for the caller.
		return IsCastleNotTooCloseToAlreadyPlacedCastles(castleIndex);
	}

	private bool IsCastleNotTooCloseToAlreadyPlacedCastles(int castleIndex) {
		for(int i = 0; i < castleIndex; i++) {
			// Squared distances avoid a square root: castles 0.4 apart give 0.16 < 0.25 and are
			// rejected with the default spacing.
			if((castles[i].castleCollider.transform.position - castles[castleIndex].castleCollider.transform.position).sqrMagnitude < minSqDistanceBtwCastles) {
				return false;
			}
		}
		return true;
	}
	
	/// <summary>
	/// Castles are handled in index order, and links made for earlier castles count toward later
	/// castles' quota.
	/// </summary>
	private void ConnectCastlesWithRoads() {
		CleanUpRoads();

		for(int i = 0; i < numCastles; i++) {
			CreateRoadsAroundCastle(castles[i]);
		}
	}
	
	private void CleanUpRoads() {
		foreach(Castle castle in castles) {
			foreach(Collider2D road in castle.connectedRoads) {
				Destroy(road.gameObject);
			}
			castle.connectedRoads.Clear();
			// Neighbour lists are cleared as well as roads, so the next build starts every castle
			// at zero links.
			castle.connectedCastles.Clear();
		}
	}
	
	private void CreateRoadsAroundCastle(Castle castle) {
		// With minRoadsAroundCastle 3, a castle that already got two links from earlier castles
		// asks for one more; one with three or more asks for none.
		int numToConnect = minRoadsAroundCastle - castle.connectedCastles.Count;

		if(numToConnect > 0) {
			ConnectCastleToXNearestUnconnectedCastles(castle, numToConnect);
		}
	}

	private void ConnectCastleToXNearestUnconnectedCastles(Castle castle, int numToConnect) {
		int numConnected = 0;
		// Sorting a copy of all castles by squared distance from the host gives candidates nearest
		// first.
		List<Castle> sortedCastles = new List<Castle>(castles);
		sortedCastles.Sort(new CompareCastlesByDistanceFromCastle(castle));

		//start from i = 1, since the nearest castle will be the host castle itself
		for(int i = 1; i < sortedCastles.Count; i++) {
			//try next castle
			if(!castle.connectedCastles.Contains(sortedCastles[i])) {
				// Once the quota is met the loop keeps walking but adds nothing; a blocked road
				// doesn't count, so the next nearest is tried, and if all fail the castle ends
				// with fewer links.
				if(numConnected < numToConnect) {
					if(ConnectCastles(castle, sortedCastles[i])) {
						numConnected++;
					}
				}
			}
		}
	}

	/// <summary>
	/// Orders castles by squared distance from one fixed castle, which gives the same order as true
	/// distance.
	/// </summary>
	private class CompareCastlesByDistanceFromCastle : Comparer<Castle> {
		
		private Castle castleToMeasureDistanceFrom;
		
		public CompareCastlesByDistanceFromCastle(Castle castleToMeasureDistanceFrom) {
			this.castleToMeasureDistanceFrom = castleToMeasureDistanceFrom;
		}


		public override int Compare(Castle castle1, Castle castle2) {
			Vector3 diff1 = castle1.castleCollider.transform.position - castleToMeasureDistanceFrom.castleCollider.transform.position;
			Vector3 diff2 = castle2.castleCollider.transform.position - castleToMeasureDistanceFrom.castleCollider.transform.position;
			float sqDist1 = diff1.sqrMagnitude;
			float sqDist2 = diff2.sqrMagnitude;
			return Comparer<float>.Default.Compare(sqDist1, sqDist2);
		}
		
	}

	/// <summary>
	/// Builds one road half from each end; if either half's bounds touch a castle other than its
	/// own host, both halves are removed and nothing is linked. On success each castle is added to
	/// the other's neighbour list.
	/// </summary>
	private bool ConnectCastles(Castle c1, Castle c2) {
		Collider2D road1 = PlaceRoadNearCastleConnectingToCastle(c1, c2);
		Collider2D road2 = PlaceRoadNearCastleConnectingToCastle(c2, c1);

		if(IsRoadOverappingWithCastlesExcept(road1, c1) || IsRoadOverappingWithCastlesExcept(road2, c2)) {
			//failed to place road since it overlapps with other castles
			RemoveRoadsConnectingCastles(road1, road2, c1, c2);
			return false;
		}

		c1.connectedCastles.Add(c2);
		c2.connectedCastles.Add(c1);
		return true;
	}
	
	/// <summary>
	/// Each half is half the centre-to-centre length and centred a quarter of the way out, so it
	/// runs from the host centre to the midpoint: castles at (0,0) and (1,0) give a 0.5-long road
	/// centred at (0.25,0). Scaling divides the wanted size by the clone's bounds, reading x as
	/// length and y as width.
	/// </summary>
	private Collider2D PlaceRoadNearCastleConnectingToCastle(Castle hostCastle, Castle targetCastle) {
		Vector3 vectorFromHostToTarget = targetCastle.castleCollider.transform.position - hostCastle.castleCollider.transform.position;

		Collider2D road = Instantiate(prefabRoad.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;

		//change the length of the road to ensure it connects the 2 castles
		float desiredLength = vectorFromHostToTarget.magnitude * 0.5f;
		float prefabLength = road.bounds.size.x;
		float lengthMult = desiredLength / prefabLength;
		float desiredWidth = roadWidth;
		float prefabWidth = road.bounds.size.y;
		float widthMult = desiredWidth / prefabWidth;
		road.transform.localScale = new Vector3(road.transform.localScale.x * lengthMult, road.transform.localScale.y * widthMult, 1);

		Vector3 desiredPosition = hostCastle.castleCollider.transform.position + 0.25f * vectorFromHostToTarget;
		
		// Rotating the x axis onto the host-to-target vector lays the road's length along the
		// link.
		Quaternion desiredRotation = Quaternion.FromToRotation(Vector3.right, vectorFromHostToTarget);
		
		//create direction arrow
		SpriteRenderer arrow = Instantiate(prefabArrow.gameObject).GetComponent<SpriteRenderer>();
		arrow.color = GFXUtils.ColorWithMultAlpha(GUITheme.CurrentTheme.cameraBackgroundColor, prefabArrow.color.a);
		// Parenting makes the arrow follow the road's later move and rotation and become child 0,
		// where SetCastleOwner finds it; it stays hidden until then.
		arrow.transform.parent = road.transform;
		arrow.gameObject.SetActive(false);
		
		road.transform.position = desiredPosition;
		road.transform.localRotation = desiredRotation;

		road.GetComponent<SpriteRenderer>().color = GFXUtils.ColorWithMultAlpha(GUITheme.CurrentTheme.gameObjectSecondaryColor, roadOpacity);
		
		hostCastle.connectedRoads.Add(road);

		return road;
	}

	/// <summary>
	/// Uses axis-aligned SpriteRenderer bounds, so a diagonal road is tested by its enclosing box
	/// against every castle but its host.
	/// </summary>
	private bool IsRoadOverappingWithCastlesExcept(Collider2D road, Castle exceptCastle) {
		foreach(Castle castle in castles) {
			if(castle != exceptCastle) {
				if(castle.castleCollider.GetComponent<SpriteRenderer>().bounds.Intersects(road.GetComponent<SpriteRenderer>().bounds)) {
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Each road sits only in its host's list; List.Remove changes nothing for an item that isn't
	/// there, so removing both from both lists is enough.
	/// </summary>
	private void RemoveRoadsConnectingCastles(Collider2D road1, Collider2D road2, Castle castle1, Castle castle2) {

		castle1.connectedRoads.Remove(road1);
		castle1.connectedRoads.Remove(road2);
		castle2.connectedRoads.Remove(road1);
		castle2.connectedRoads.Remove(road2);

		Destroy(road1.gameObject);
		Destroy(road2.gameObject);
	}

	/// <summary>
	/// Seat i gets a random castle from the candidates; castles with extra links are dropped first,
	/// and after each pick its neighbours are dropped while enough remain for the seats still
	/// waiting.
	/// </summary>
	private void AssignPlayersToCastles() {
		List<Castle> availableCastles = new List<Castle>(castles);

		RemoveCastlesWithTooManyConnectionsFromListOfAvailable(ref availableCastles);

		for(int i = 0; i < numPlayersIncludingAIs; i++) {
			//assign random castle
			int indexOfCastleToAssign = UnityEngine.Random.Range(0, availableCastles.Count);
			Castle castleToAssign = availableCastles[indexOfCastleToAssign];
			SetCastleOwner(castleToAssign, i);
            if(!isPlayerAI[i]) {
			    // Humans start with a score of 1 for their starting castle; AI seats are not
			    // scored.
			    SetScore(1, i);
            }

			availableCastles.RemoveAt(indexOfCastleToAssign);

			//remove connected castles if there are still enough available castles for other players without castles
			int numPlayersStillWithoutACastle = numPlayersIncludingAIs - i - 1;
			RemoveConnectedCastlesFromListOfAvailableIfStillEnoughForOtherPlayers(ref availableCastles, castleToAssign, numPlayersStillWithoutACastle);
		}
	}

	private void RemoveCastlesWithTooManyConnectionsFromListOfAvailable(ref List<Castle> availableCastles) {
		//remove castles with too many connections since those will provide unfair advantage to other players by having 1 of armies go around the castle in any direction attacking or defending it
		for(int i = 0; i < availableCastles.Count; i++) {
			// Both checks are per item: removal stops once candidates fall to the seat count, so
			// with 10 castles and 4 seats at most 6 are removed and extra-linked castles can
			// remain.
			if(availableCastles[i].connectedCastles.Count > minRoadsAroundCastle && availableCastles.Count > numPlayersIncludingAIs) {
				availableCastles.RemoveAt(i);
				i--; //since list shifted, we must stay at the same i on next iteration =)
			}
		}
	}

	private void RemoveConnectedCastlesFromListOfAvailableIfStillEnoughForOtherPlayers(ref List<Castle> availableCastles, Castle castle, int numPlayersStillWithoutACastle) {
        // The count check runs before each removal, so 5 candidates with 3 seats waiting allow at
        // most 2 neighbours to be removed.
        var connecteCastlesCopy = new List<Castle>(castle.connectedCastles);

        foreach (var connecteCastle in connecteCastlesCopy) {
			if(availableCastles.Count > numPlayersStillWithoutACastle) {
				availableCastles.Remove(connecteCastle);
			}
		}
	}

	/// <summary>
	/// Every active collider under the tap is handled, so one tap where roads of two human castles
	/// overlap sends an army from each.
	/// </summary>
	protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
		// Needs a Camera on this same GameObject to turn screen into world coordinates.
		Vector3 tapPosInWorld = GetComponent<Camera>().ScreenToWorldPoint(tapPos);
		Collider2D[] overlapping = Physics2D.OverlapPointAll(new Vector2(tapPosInWorld.x, tapPosInWorld.y));
		foreach(Collider2D collider in overlapping) {
			if(null != collider && collider.gameObject.activeSelf) {
				OnColliderTapped(collider);
			}
		}
	}


	/// <summary>
	/// Only roads count: the collider is matched against outgoing roads of human-owned castles, and
	/// the army heads for the tapped road's centre, which lies on the line to the neighbour.
	/// </summary>
	private void OnColliderTapped(Collider2D collider) {
		foreach(Castle castle in castles) {
			if(castle.owner != Castle.NO_OWNER && !isPlayerAI[castle.owner]) {
				int indexOfSender = castle.connectedRoads.IndexOf(collider);
				if(indexOfSender != -1) {
					SendArmyFromCastleAtTarget(castle, collider.transform.position);
				}
			}
		}
	}

	/// <summary>
	/// Both human taps and AI decisions come through here; a castle below the threshold only plays
	/// the refusal sound.
	/// </summary>
	private void SendArmyFromCastleAtTarget(Castle castle, Vector3 target) {
		if(CanCastleSendArmies(castle)) {
			DoSendArmyFromCastleAtTarget(castle, target);
			AudioUtils.PlaySound(GetComponent<AudioSource>(), audioArmySent);
		}
		else {
			AudioUtils.PlaySound(GetComponent<AudioSource>(), audioCantCreateArmy);
		}
	}

	private bool CanCastleSendArmies(Castle castle) {
		// With the defaults 0.1 / 0.5 = 0.2, so the new army, population × share, is never below
		// minCastlePopulation.
		float populationRequiredForNewArmy = minCastlePopulation / shareOfCastlePopulationInNewArmy;
		return castle.population >= populationRequiredForNewArmy;
	}

	private void DoSendArmyFromCastleAtTarget(Castle castle, Vector3 target) {
		// The army spawns on the sender's centre and so overlaps it at once;
		// ProcessCollisionOfArmyWithCastle skips the sending castle for that reason.
		Collider2D armyClone = Instantiate(prefabArmy.gameObject, castle.castleCollider.transform.position, Quaternion.identity).GetComponent(typeof(Collider2D)) as Collider2D;
		armyClone.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(castle.owner, prefabArmy.GetComponent<SpriteRenderer>().color.a);
		armyClone.gameObject.AddComponent<Castles.ArmyCollisionTrigger>().BindToGame(this);

		StartMovingArmyFromTo(armyClone, castle.castleCollider.transform.position, target);
		
		// The army is listed before its size is set, and its size comes from the population before
		// subtraction: population 0.6 gives an army of 0.3 and leaves 0.3.
		Army army = new Army(armyClone, castle);

		armies.Add(army);


		float armySize = castle.population * shareOfCastlePopulationInNewArmy;

		//remove army size from castle
		SetCastlePopulation(castle, castle.population - armySize);

		//set the size of the new army
		SetArmySize(army, armySize);
	}

	private void StartMovingArmyFromTo(Collider2D army, Vector3 src, Vector3 dest) {
		// Rotating a speed-long x vector onto the travel direction gives a velocity of magnitude
		// armySpeed toward dest.
		Vector3 rightVelocity = new Vector3(armySpeed, 0, 0);

		Quaternion desiredRotation = Quaternion.FromToRotation(Vector3.right, dest - src);

		Vector3 velocity = desiredRotation * rightVelocity;

		army.GetComponent<Rigidbody2D>().velocity = velocity;
	}

	private void SetArmySize(Army army, float size) {
		// Only a lower bound is applied; army size has no upper limit and its scale grows linearly
		// with size.
		size = Mathf.Max(minArmySize, size);
		
		army.size = size;
		
		float newSideLength = armyScaleForMaxSize * size;
		army.armyCollider.transform.localScale = new Vector3(newSideLength, newSideLength, 1);
	}

	/// <summary>
	/// Growth, AI and the out-of-field sweep run only while IsGameInteractable is true.
	/// </summary>
	protected override void Update() {
		base.Update();

		if(IsGameInteractable()) {
			GrowCastles();
			UpdateAIs();
			DestroyAnyBuggedArmiesOutsideField();
		}
	}
	
	/// <summary>
	/// Time of the last growth tick; starting at 0 means the first tick comes once Time.time passes
	/// 1 second.
	/// </summary>
	private float timestapLastTimeCastlesGrew = 0;

	private void GrowCastles() {
		const float GROW_CASTLES_EVERY_SEC = 1;
		// Ticks when strictly more than a second has passed, checked once per frame, so each tick
		// adds growCastlesPopulationPerSecBy regardless of the exact gap; neutral castles never
		// grow.
		if(Time.time - timestapLastTimeCastlesGrew > GROW_CASTLES_EVERY_SEC) { //this stuff doesn't need to be updated every frame
			foreach(Castle castle in castles) {
				if(castle.owner != Castle.NO_OWNER) {
					float populationInOneSec = Mathf.Min(maxCastlePopulation, castle.population + growCastlesPopulationPerSecBy);
					SetCastlePopulation(castle, populationInOneSec);
				}
			}
			timestapLastTimeCastlesGrew = Time.time;
		}
	}

	/// <summary>
	/// Castle hits are checked first, then army against army. armyA is null when that army was
	/// already removed from the list; the castle branch then skips, and the army branch returns
	/// inside CollisionBtwArmiesWasAlreadyProcessed because the list never holds null.
	/// </summary>
	public void OnArmyEnteredCollisionWith(Collider2D armyCollider, Collider2D otherCollider) {
		Army armyA = GetArmyWithCollider(armyCollider);

		Castle castle = GetCastleWithCollider(otherCollider);
		if(null != castle && null != armyA) {
			ProcessCollisionOfArmyWithCastle(armyA, castle);
			return;
		}

		Army armyB = GetArmyWithCollider(otherCollider);
		if(null != armyB) {
			ProcessCollisionOfArmies(armyA, armyB);
			return;
		}

	}

	/// <summary>
	/// Linear search by reference; roads and other colliders give null.
	/// </summary>
	private Castle GetCastleWithCollider(Collider2D collider) {
		foreach(Castle castle in castles) {
			if(castle.castleCollider == collider) {
				return castle;
			}
		}
		return null;
	}

	private Army GetArmyWithCollider(Collider2D collider) {
		foreach(Army army in armies) {
			if(army.armyCollider == collider) {
				return army;
			}
		}
		return null;
	}

	/// <summary>
	/// Same owner joins; a strictly larger army captures and keeps the difference; otherwise the
	/// castle loses the army's size. Army 0.3 against castle 0.3 is a defence leaving 0, clamped to
	/// 0.1, with the owner unchanged.
	/// </summary>
	private void ProcessCollisionOfArmyWithCastle(Army army, Castle castle) {
		if(army.castleWhichSentIt == castle) {
			//Ignore army which emerged inside its owner castle
			return;
		}
		
		if(army.owner == castle.owner) {
			//Join castle
			SetCastlePopulation(castle, castle.population + army.size);
			KillArmy(army);
		}
		else if(army.size > castle.population) {
			//Army attacks castle - earn points
			if(!isPlayerAI[army.owner]) {
				Earn1Point(army.owner);
			}
            //Check if not neutral castle
			if(castle.owner != Castle.NO_OWNER && !isPlayerAI[castle.owner]) {
				// Only human victims lose a point, so taking a neutral or AI castle costs nobody
				// anything.
				EarnPoints(-1, castle.owner);
			}
			
			//Overtake castle
			SetCastlePopulation(castle, army.size - castle.population);
			SetCastleOwner(castle, army.owner);
			
			KillArmy(army);
		}
		else {
			//Attack with castle
			SetCastlePopulation(castle, castle.population - army.size);
			KillArmy(army);
			AudioUtils.PlaySound(GetComponent<AudioSource>(), audioBattle);
		}
	}

	/// <summary>
	/// Equal sizes destroy both; otherwise the larger keeps the difference, clamped to minArmySize:
	/// 0.5 against 0.3 leaves 0.2, while 0.35 against 0.3 leaves 0.1.
	/// </summary>
	private void ProcessCollisionOfArmies(Army army1, Army army2) {
		if(CollisionBtwArmiesWasAlreadyProcessed(army1, army2)) {
			return;
		}
		

		if(army1.owner == army2.owner) {
			//Armies of same team. Ignore them - they simply pass through each other.
			return;
		}
		
		//Armies from different teams - battle!
		if(army1.size > army2.size) {
			SetArmySize(army1, army1.size - army2.size);
			KillArmy(army2);
		}
		else if(army1.size < army2.size) {
			SetArmySize(army2, army2.size - army1.size);
			KillArmy(army1);
		}
		else {
			KillArmy(army1);
			KillArmy(army2);
		}

		AudioUtils.PlaySound(GetComponent<AudioSource>(), audioBattle);
	}

	private bool CollisionBtwArmiesWasAlreadyProcessed(Army army1, Army army2) {
		//Typically, two armies collide 2 times. Use 2nd collision to make sure each one is not destroyed twice or that any actions happens 2x
		return !armies.Contains(army1) || !armies.Contains(army2);
	}

	/// <summary>
	/// Every removal re-checks the round end, whether from joining, capture, defence, battle or the
	/// out-of-field sweep.
	/// </summary>
	private void KillArmy(Army army) {
		Destroy(army.armyCollider.gameObject);
		armies.Remove(army);
		CheckForRoundEndCondition();
	}

	private void CheckForRoundEndCondition() {
        // Ends when exactly one human holds anything and no AI does, or when no human holds
        // anything; with two humans and no AIs the round ends once only one of them is left.
        if(IsJustOneHumanPlayerAndNoAIsWithCastlesOrArmies() || AreAllHumanPlayersWithoutCastlesOrArmies()) {
			EndRound();
		}
	}
	
	private void FreezeArmies() {
		foreach(Army army in armies) {
			army.armyCollider.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
		}
	}

    /// <summary>
    /// Counts seats, not castles: a seat counts if it owns any castle or any army.
    /// </summary>
    private bool IsJustOneHumanPlayerAndNoAIsWithCastlesOrArmies() {
        var numCastlesOwnedByPlayers = GetNumCastlesOwnedByPlayers();
        var numArmiesOwnedByPlayers = GetNumArmiesOwnedByPlayers();
        int numPlayersWithCastelsOrArmies = 0;
        int numAIsWithCastlesOrArmies = 0;
        for(int i = 0; i < numPlayersIncludingAIs; i++) {
            if(numCastlesOwnedByPlayers[i] > 0 ||
               numArmiesOwnedByPlayers[i] > 0) {
                if(isPlayerAI[i]) {
                    numAIsWithCastlesOrArmies++;
                }
                else {
                    numPlayersWithCastelsOrArmies++;
                }
            }
        }

        if(numPlayersWithCastelsOrArmies == 1 && numAIsWithCastlesOrArmies == 0) {
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Same test as above but ignores armies, so a seat holding only armies in flight does not
    /// count.
    /// </summary>
    private bool IsJustOneHumanPlayerAndNoAIsWithCastles() {
        var numCastlesOwnedByPlayers = GetNumCastlesOwnedByPlayers();
        int numPlayersWithCastels = 0;
        int numAIsWithCastles = 0;
        for(int i = 0; i < numPlayersIncludingAIs; i++) {
            if(numCastlesOwnedByPlayers[i] > 0)
            {
                if(isPlayerAI[i]) {
                    numAIsWithCastles++;
                }
                else {
                    numPlayersWithCastels++;
                }
            }
        }

        if(numPlayersWithCastels == 1 && numAIsWithCastles == 0) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Arrays are indexed by seat and sized to numPlayersIncludingAIs, so every owner stored on a
    /// castle or army must be below that size.
    /// </summary>
    private int[] GetNumCastlesOwnedByPlayers() {
        var numCastlesOwnedByPlayers = new int[numPlayersIncludingAIs];
        foreach(Castle castle in castles) {
            if(castle.owner != Castle.NO_OWNER) {
                numCastlesOwnedByPlayers[castle.owner]++;
            }
        }
        return numCastlesOwnedByPlayers;
    }

    private int[] GetNumArmiesOwnedByPlayers() {
        var numArmiesOwnedByPlayers = new int[numPlayersIncludingAIs];
        foreach(Army army in armies) {
            if(army.owner != Castle.NO_OWNER) {
                numArmiesOwnedByPlayers[army.owner]++;
            }
        }
        return numArmiesOwnedByPlayers;
    }

	/// <summary>
	/// Both must hold: a human with no castles but an army still marching keeps the round going.
	/// </summary>
	private bool AreAllHumanPlayersWithoutCastlesOrArmies() {
		return AreAllHumanPlayersWithoutCastles() && AreAllHumanPlayersWithoutArmies();
	}
	
	private bool AreAllHumanPlayersWithoutCastles() {
        var numCastlesOwnedByPlayers = GetNumCastlesOwnedByPlayers();
        for(int i = 0; i < numPlayersIncludingAIs; i++) {
            if(!isPlayerAI[i] && numCastlesOwnedByPlayers[i] > 0) {
				return false;
			}
		}
		return true;
	}
	
	private bool AreAllHumanPlayersWithoutArmies() {
        var numArmiesOwnedByPlayers = GetNumArmiesOwnedByPlayers();
        for(int i = 0; i < numPlayersIncludingAIs; i++) {
            if(!isPlayerAI[i] && numArmiesOwnedByPlayers[i] > 0) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Runs when more than updateAIEverySec has passed, at most once per frame.
	/// </summary>
	private void UpdateAIs() {
		if(Time.time - timestampAILastUpdated > updateAIEverySec) {
			//update once in a while - it needs processing power
			DoUpdateAIs();
			timestampAILastUpdated = Time.time;
		}
	}

	private void DoUpdateAIs() {
		for(int i = 0; i < numPlayersIncludingAIs; i++) {
			if(isPlayerAI[i]) {
				UpdateAIForPlayer(i);
			}
		}
	}

	/// <summary>
	/// A castle at maximum population always sends when able; otherwise each eligible castle sends
	/// with probabilityToSendArmyAtUpdate per pass, 0.2 by default.
	/// </summary>
	private void UpdateAIForPlayer(int player) {
		// The local list shadows the castles field within this method.
		List<Castle> castles = GetCastlesOfPlayer(player);
		foreach(Castle castle in castles) {
            if(CanCastleSendArmies(castle) && 
				((castle.population >= maxCastlePopulation) || UnityEngine.Random.Range(0f, 1f) < probabilityToSendArmyAtUpdate)) {
				SendAIArmyFromCastleAtRandomDirection(castle);
			}
		}
	}

	/// <summary>
	/// Aims at the centre of a neighbour picked by weight.
	/// </summary>
	private void SendAIArmyFromCastleAtRandomDirection(Castle castle) {
		Castle target = GetMostValuableTargetToAttackAtFromCastle(castle);
		SendArmyFromCastleAtTarget(castle, target.castleCollider.transform.position);
	}

	private List<Castle> GetCastlesOfPlayer(int player) {
		List<Castle> castlesOfPlayer = new List<Castle>();
		foreach(Castle castle in castles) {
			if(player == castle.owner) {
				castlesOfPlayer.Add(castle);
			}
		}
		return castlesOfPlayer;
	}

	/// <summary>
	/// Each neighbour is weighted by its owner, checked in this order: neutral 10, human 5, other
	/// AI 2, same AI 1 by default; MathUtils then normalizes the weights and draws one index.
	/// </summary>
	private Castle GetMostValuableTargetToAttackAtFromCastle(Castle castle) {
		float[] priorityList = new float[castle.connectedCastles.Count];
		for(int i = 0; i < castle.connectedCastles.Count; i++) {
			Castle connectedCastle = castle.connectedCastles[i];
			if(connectedCastle.owner == Castle.NO_OWNER) {
				priorityList[i] = aiTargetEmptyCastlesPriority;
			}
			else if(!isPlayerAI[connectedCastle.owner]) {
				priorityList[i] = aiTargetHumanCastlesPriority;
			}
			else if(connectedCastle.owner != castle.owner) {
				priorityList[i] = aiTargetHostileAiCastlesPriority;
			}
			else {
				priorityList[i] = aiTargetOwnCastlesPriority;
			}
		}
		MathUtils.NormalizeProbabilities(priorityList);
		int randomIndexFromPriorities = MathUtils.GetRandomIntFromDistribution(priorityList);
		return castle.connectedCastles[randomIndexFromPriorities];
	}


	/// <summary>
	/// KillArmy removes from the list, so after a removal the index stays put and the bound
	/// shrinks: with 3 armies where index 1 is outside, index 1 is checked again with the former
	/// index 2 and the loop stops at 2.
	/// </summary>
	private void DestroyAnyBuggedArmiesOutsideField() {
		int numArmies = armies.Count;
		int i = 0;
		while(i < numArmies) {
			Army army = armies[i];
			if(IsPointInsideField(army.armyCollider.transform.position)) {
				i++;
			}
			else {
				//This army somehow is outside the field, it's a bug, so destroy it
				KillArmy(army);
				numArmies--;
			}
		}
	}

	/// <summary>
	/// The defaults give left -1, right 1, top 1.2 and bottom -1.0.
	/// </summary>
	private void CalcualteFieldExtends() {
		fieldLeft = -fieldWidth * 0.5f;
		fieldRight = fieldWidth * 0.5f;
		fieldTop = fieldYCenter + fieldHeight * 0.5f;
		fieldBottom = fieldYCenter - fieldHeight * 0.5f;
	}
	
	/// <summary>
	/// Edges are inclusive, so a position exactly on a border counts as inside.
	/// </summary>
	private bool IsPointInsideField(Vector3 pos) {
		return pos.x >= fieldLeft && pos.x <= fieldRight && pos.y <= fieldTop && pos.y >= fieldBottom;
	}
	

}
