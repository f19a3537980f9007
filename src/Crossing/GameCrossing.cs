/*
 * Runs a same-screen road-crossing round. The object carrying this script is the camera, and its
 * Rigidbody2D pushes it upward at a speed that grows about once a second. A fixed set of lanes and
 * cars is recycled as the camera climbs, so the road never ends. Each player owns one pedestrian
 * and one on-screen button; tapping the button steps that pedestrian one lane up and scores a
 * point. Pedestrians report trigger contacts through Crossing.Pedestrian, which kills them, and
 * the round ends once none is left. Lanes, cars and buttons are built once in OnAwake, while
 * pedestrians are rebuilt every round.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(Rigidbody2D))]
public class GameCrossing : GameSameScreenMultiplayerScored {

	public Collider2D prefabPedestrian;
	public float distanceBtwPedestrians = 0.3f;
	/// <summary>
	/// Each round, pedestrian sprites are picked from a copy of this pool. OnAwake only logs an
	/// error, without stopping, when the pool holds fewer than MAX_PLAYERS entries.
	/// </summary>
	public Sprite[] pedestrianSpritesPool = new Sprite[MAX_PLAYERS];

	public SpriteRenderer prefabMoveButton;

	/// <summary>
	/// Indexed by player. A slot becomes null when that pedestrian dies, which is how
	/// AreAllPedestriansDead and MovePedestrianForPlayer tell living players from dead ones.
	/// </summary>
	Collider2D[] pedestrians;
	SpriteRenderer[] moveButtons;

	public AudioClip audioPedestrianDeath;

	// If we don't limit max number of lanes, lanes far on screen can be skipped by game calcaulations, full-screen Ys might remain empty.
	// Then, as camera moves on, they at some point are suddenly populated as an array of cars passes through the part of the camera view quickly, without the Unity
	// being able to register this fact
	public const int MAX_LANES = 20; 

	/// <summary>
	/// Signed speed per lane: positive moves cars right and negative moves them left. It is also
	/// the velocity that ResumeCarsMovement restores after a pause.
	/// </summary>
	float[] laneXSpeed;
	/// <summary>
	/// World Y of each lane's cars. Lanes stay in ring order going up, with index MAX_LANES-1
	/// followed by index 0, which LoopLane relies on.
	/// </summary>
	float[] laneYPos;
	public float loopLanesAtYDistFromCamera = 2.0f;
	public float yDistanceBtwLanes = 0.4f;

	public SpriteRenderer prefabLaneBorder;
	SpriteRenderer[] bordersOfLanes;

	public Collider2D prefabCar;
	/// <summary>
	/// Per lane, a ring of cars in spawn order. Each car trails the one before it, and car 0 trails
	/// the last car; LoopCarsOnLaneIfNeeded relies on this when it re-spawns a car.
	/// </summary>
	Collider2D[][] carsOnLanes;
	const int MAX_CARS_PER_LANE = 8;
	public float loopCarsAtXDistFromCamera = 1.5f;
	public float minXDistBtwCars = 0.2f, maxXDistBtwCars = 1.0f;
	public float minLaneXSpeed = 1.0f, maxLaneXSpeed = 2.0f;

	/// <summary>
	/// Empty lanes keep their cars deactivated and are skipped when cars are looped.
	/// </summary>
	bool[] isLaneEmpty;
	public float propabilityOfEmptyLane = 0.3f;

	public float initialCameraYSpeed = 0.1f;
	public float accelerateCameraPerSec = 0.01f;

	public Collider2D police;

	/// <summary>
	/// Current upward camera speed. It is kept across a stop so ResumeCameraMovement can restore
	/// it, and only ResetCameraSpeedAndPos puts it back to the initial value.
	/// </summary>
	float cameraYSpeed = 0.1f;

	#region Behaviour

	/// <summary>
	/// Move buttons must exist before any round starts, since ShowAllMoveButtons and the tap
	/// handler index them by player.
	/// </summary>
	protected override void OnAwake()
	{
		base.OnAwake();

		if(pedestrianSpritesPool.Length < MAX_PLAYERS){
			Debug.LogError("pedestrianSpritesPool.Length="+pedestrianSpritesPool.Length+"!, must be at least "+MAX_PLAYERS);
		}

		CreateMoveButtons();

		CreateLanes();
	}

	void CreateMoveButtons()
	{
		moveButtons = new SpriteRenderer[ numPlayers ];

		Vector3[] moveButtonsPositions = CalculateMoveButtonsPositons();

		for(int player=0;player < numPlayers;player++){
			moveButtons[player]= Instantiate( prefabMoveButton.gameObject, moveButtonsPositions[player], prefabMoveButton.transform.localRotation).GetComponent<SpriteRenderer>();
			// Uses the player colour with the prefab's alpha, so button transparency comes from
			// the prefab.
			moveButtons[player].color = PlayersColors.GetColorOfPlayerWithAlpha(player, prefabMoveButton.color.a);
			// Parenting to the camera makes the buttons travel with it as it scrolls up.
			moveButtons[player].transform.parent = transform;
		}
	}

	/// <summary>
	/// Fixed layouts for one to six players, all at z = 1. Any other count logs an error and leaves
	/// every entry at the zero vector.
	/// </summary>
	Vector3[] CalculateMoveButtonsPositons()
	{
		Vector3[] positions = new Vector3[ numPlayers];

		if(numPlayers==1){
			positions[0]= new Vector3(0.0f, -1.2f, 1.0f);
		}else if( numPlayers==2){
			positions[0]= new Vector3(-0.9f,-1.2f,1.0f);
			positions[1]= new Vector3(0.9f, -1.2f, 1.0f);
		}else if(numPlayers==3){
			positions[0]= new Vector3(-0.9f,-1.2f,1.0f);
			positions[1]= new Vector3(0.0f,-1.2f, 1.0f);
			positions[2]= new Vector3(0.9f, -1.2f, 1.0f);
		}else if(numPlayers==4){
			positions[0]= new Vector3(-0.9f,-1.2f,1.0f);
			positions[1]= new Vector3(0.0f,-1.2f, 1.0f);
			positions[2]= new Vector3(0.9f, -1.2f, 1.0f);
			positions[3]= new Vector3(0.9f, 1.75f, 1.0f);
		}else if(numPlayers==5){
			positions[0] = new Vector3(-0.9f,-1.2f,1.0f);
			positions[1] = new Vector3(0.0f,-1.2f, 1.0f);
			positions[2] = new Vector3(0.9f, -1.2f, 1.0f);
			positions[3] = new Vector3(0.9f, 1.75f, 1.0f);
			positions[4] = new Vector3(-0.9f, -0.5f, 1.0f);
		}else if(numPlayers==6){
			positions[0] = new Vector3(-0.9f,-1.2f,1.0f);
			positions[1] = new Vector3(0.0f,-1.2f, 1.0f);
			positions[2] = new Vector3(0.9f, -1.2f, 1.0f);
			positions[3] = new Vector3(0.9f, 1.6f, 1.0f);
			positions[4] = new Vector3(-0.9f, -0.5f, 1.0f);
			positions[5] = new Vector3(0.9f, -0.5f, 1.0f);
		} else {
			Debug.LogError("Unexpected number of players: "+numPlayers);
		}

		return positions;
	}

	void ShowAllMoveButtons()
	{
		foreach(SpriteRenderer moveButton in moveButtons)
			moveButton.gameObject.SetActive(true);
	}

	void CreatePedestrians()
	{
		// Pedestrians are rebuilt every round, so last round's survivors are destroyed first.
		CleanUpPedestrians();

		pedestrians = new Collider2D[ numPlayers ];

		// clone pool
		List<Sprite> clonedPedestrianSpritesPool = new List<Sprite>(pedestrianSpritesPool);

		// Instantiate pedestrians
		for(int player=0;player < numPlayers;player++){
			// Centres the row of pedestrians on x = 0. For 3 players and a spacing of 0.3 the
			// first x is -(2)(0.3)(0.5) = -0.3, giving -0.3, 0 and 0.3. All start at y = 0, one
			// lane step below lane 0.
			float xPos = -(numPlayers-1)*distanceBtwPedestrians*0.5f + distanceBtwPedestrians*player;
			Vector3 pedestrianPos = new Vector3( xPos, 0.0f, 0.0f);

			// Create pedestrian
			GameObject pedestrianGameObj = Instantiate( prefabPedestrian.gameObject, pedestrianPos, prefabPedestrian.transform.localRotation );


			// Give it its color
			pedestrianGameObj.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(player,
				prefabPedestrian.GetComponent<SpriteRenderer>().color.a);

			// Give it its sprite (anim)
			pedestrianGameObj.GetComponent<SpriteRenderer>().sprite = RandomnessUtils.GetAndRemoveRandomElementFromList( ref clonedPedestrianSpritesPool );

			// Random face left or right
			pedestrianGameObj.GetComponent<SpriteRenderer>().flipX = Random.Range(0,2) == 0;

			// Have it report collisions
			var pedScript = pedestrianGameObj.AddComponent<Crossing.Pedestrian>();
			// Gives the Pedestrian the game it forwards trigger contacts to; without the binding
			// the forward call has no target.
			pedScript.BindToGame( this );

			pedestrians[player] = pedestrianGameObj.GetComponent(typeof(Collider2D)) as Collider2D;
		} 
	}

	void CleanUpPedestrians()
	{
		if(null != pedestrians){
			foreach( Collider2D pedestrian in pedestrians ){
				if( null != pedestrian ){
					Destroy( pedestrian.gameObject );
				}
			}
		}

		// Set to null so a later call, or a call before the first round, destroys nothing.
		pedestrians = null;
	}
	#endregion

	#region GameSameScreenMultuiplayerBase Callbacks

	/// <summary>
	/// Order matters. ResetLanes gives the cars of every non-empty lane their velocity, so
	/// StopCarsMovement must follow to freeze the road until OnRoundStarted. In the same way, the
	/// camera is reset and then held still.
	/// </summary>
	protected override void OnNewRoundScheduled ()
	{
		CreatePedestrians();

		ResetLanes();

		StopCarsMovement();

		ResetCameraSpeedAndPos();
		StopCameraMovement();

		ShowAllMoveButtons();
	}

	protected override void OnRoundStarted ()
	{
		ResumeCarsMovement();

		ResumeCameraMovement();
	}

	protected override void OnRoundEnded ()
	{
		StopCarsMovement();

		StopCameraMovement();
	}

	/// <summary>
	/// A tap does something only when its frontmost sprite is one of the move buttons.
	/// </summary>
	protected override void HandleOnTouchDownEvent (Vector3 tapPos)
	{
		SpriteRenderer clickedRenderer = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);

		for(int player=0;player<numPlayers;player++){
			if(moveButtons[player]==clickedRenderer){
				MovePedestrianForPlayer(player);
				break;
			}
		}
	}

	void MovePedestrianForPlayer(int player)
	{
		// A dead player's slot is null, so taps on that button neither move nor score.
		if(null != pedestrians[player]){
			// Steps exactly one lane spacing. From y = 0 with a spacing of 0.4, the pedestrian
			// goes to 0.4, 0.8 and so on, which are the lane Y values set by ResetLanes and
			// LoopLane.
			pedestrians[player].transform.Translate( new Vector3(0.0f, yDistanceBtwLanes, 0.0f) );
			Earn1Point(player);
		}
	}

	/// <summary>
	/// Any trigger contact kills the pedestrian, whatever the other collider is.
	/// </summary>
	public void OnPedestrianEnteredCollisionWith(Collider2D pedestrian, Collider2D otherCollider)
	{
		KillPedestrian(pedestrian);

		if(AreAllPedestriansDead()){
			EndRound();
		}
	}

	void KillPedestrian(Collider2D pedestrian)
	{
		// Returns -1 for a collider already removed, for example a second trigger in the same
		// frame before Destroy takes effect at frame end. The sound and cleanup therefore run once
		// per pedestrian.
		int pedIndex = System.Array.IndexOf( pedestrians, pedestrian );

		if( -1 != pedIndex ){
			AudioUtils.PlaySound( GetComponent<AudioSource>(), audioPedestrianDeath );

			Destroy( pedestrian.gameObject );
			pedestrians[pedIndex] = null;

			// ShowAllMoveButtons turns this button back on at the next round.
			moveButtons[pedIndex].gameObject.SetActive(false);
		}
	}

	bool AreAllPedestriansDead()
	{
		for(int i=0;i<numPlayers;i++){
			if(null != pedestrians[i]){
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Lane and car recycling and camera acceleration run only while the game is interactable.
	/// base.Update runs after them every frame.
	/// </summary>
	protected override void Update ()
	{
		// when game is rendering us but cannot interact w/ us, we should still be scrolling our background, so that it does not look like game crased - we are doing just that :)
		if(IsGameInteractable()){
			LoopLanesIfNeeded();
			LoopCarsIfNeeded();

			AccelerateCamera();
		}

		base.Update();
	}
	#endregion

	#region Conveyer Lane logic

	/// <summary>
	/// Allocates every lane, car and border once. Later rounds reuse them through ResetLanes, which
	/// also gives them their positions.
	/// </summary>
	void CreateLanes()
	{
		laneYPos = new float[ MAX_LANES ];
		laneXSpeed = new float[ MAX_LANES ];

		carsOnLanes = new Collider2D[ MAX_LANES ][];
		bordersOfLanes = new SpriteRenderer[ MAX_LANES ];

		isLaneEmpty = new bool[ MAX_LANES ];

		for(int lane=0;lane<MAX_LANES;lane++){
			// Create cars
			carsOnLanes[lane] = new Collider2D[MAX_CARS_PER_LANE];

			for(int car=0;car<MAX_CARS_PER_LANE;car++){
				// Create car obj
				Collider2D carCollider = Instantiate( prefabCar.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;
				carCollider.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

				// Store reference
				carsOnLanes[lane][car] = carCollider;
			}

			// Create lane border
			SpriteRenderer laneBorder = Instantiate( prefabLaneBorder.gameObject).GetComponent<SpriteRenderer>();
			laneBorder.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

			bordersOfLanes[lane] = laneBorder;
		}
	}

	void ResetLanes()
	{
		for(int lane=0;lane<MAX_LANES;lane++){
			// Lanes start one spacing apart above the pedestrians: with a spacing of 0.4, lane 0
			// is at 0.4 and lane 19 at 8.0.
			laneYPos[lane] = yDistanceBtwLanes * (lane+1);
			PutCarsOnLaneOrMakeLaneEmpty(lane);

			// Border below the lane.
			bordersOfLanes[lane].transform.position = new Vector3(0.0f, laneYPos[lane] - yDistanceBtwLanes*0.5f, 0.0f);
		}
	}

	void PutCarsOnLaneOrMakeLaneEmpty(int lane)
	{
		// A float roll below propabilityOfEmptyLane (0.3 by default) empties the lane, so roughly
		// 30% of lanes are empty.
		if( Random.Range(0.0f,1.0f) < propabilityOfEmptyLane ){
			MakeEmptyLane(lane);
		} else {
			PutCarsOnLane(lane);
		}
	}

	void MakeEmptyLane(int lane)
	{
		isLaneEmpty[lane]=true;

		for(int car=0;car<MAX_CARS_PER_LANE;car++){
			carsOnLanes[lane][car].gameObject.SetActive(false);
		}
	}

	void PutCarsOnLane(int lane)
	{
		isLaneEmpty[lane]=false;

		SetRandomSpeedForLane(lane);
			
		// A positive speed means cars move right; cars start at the right edge and are spaced
		// leftward behind it.
		bool goesFromTheLeftToTheRight = laneXSpeed[lane] > 0.0f;

		// First car on the lane spawns on the left or on the right of the camera view
		float xPos = goesFromTheLeftToTheRight ? loopCarsAtXDistFromCamera : -loopCarsAtXDistFromCamera;

		// Put cars, starting from the leftest car
		for(int car=0;car<MAX_CARS_PER_LANE;car++){
			// Example with rightward traffic, a start of 1.5 and gaps of 0.2 to 1.0: car 0 is at
			// 1.5 and the last car ends 1.4 to 7.0 further left. Car 0 starts exactly at the loop
			// threshold, so it is re-spawned behind the last car as soon as it moves.
			Collider2D carCollider = carsOnLanes[lane][car];

			carCollider.gameObject.SetActive(true);

			// Teleport it to the start position
			carCollider.transform.position = new Vector3(xPos, laneYPos[lane], 0.0f);

			// Move it
			carCollider.GetComponent<Rigidbody2D>().velocity = new Vector2( laneXSpeed[lane], 0.0f);
			carCollider.GetComponent<SpriteRenderer>().flipX = laneXSpeed[lane] < 0.0f;

			// Calc pos for the next car
			float distToTheNextCar = Random.Range(minXDistBtwCars, maxXDistBtwCars); 

			if(goesFromTheLeftToTheRight)
				xPos -= distToTheNextCar;
			else
				xPos += distToTheNextCar;
		}
	}

	/// <summary>
	/// The magnitude is drawn between minLaneXSpeed and maxLaneXSpeed. Random.Range(0,2) then
	/// returns 0 or 1 with equal odds to pick the sign, so default speeds fall in [-2,-1] or [1,2].
	/// </summary>
	void SetRandomSpeedForLane(int lane)
	{
		// Set random speed
		laneXSpeed[lane] = Random.Range( minLaneXSpeed, maxLaneXSpeed);
		// Going to the left?
		if(Random.Range(0,2) == 0){
			laneXSpeed[lane] = -laneXSpeed[lane];
		}
	}
		
	void LoopLanesIfNeeded()
	{
		for(int lane=0;lane<MAX_LANES;lane++){
			// Looping check
			if( transform.position.y - laneYPos[lane] > loopLanesAtYDistFromCamera ){
					LoopLane( lane );
			}
		}
	}

	void LoopLane(int lane)
	{
		// move lane 1 lane higher
		int prevLane = lane-1;
		if(prevLane < 0) prevLane = MAX_LANES-1;
		// Placing the lane one spacing above its ring predecessor keeps the lanes contiguous. Lane
		// 0 goes above lane MAX_LANES-1 (8.0 + 0.4 = 8.4 by default), then lane 1 above lane 0,
		// and so on, as lanes fall behind in index order.
		laneYPos[lane] = laneYPos[prevLane] + yDistanceBtwLanes;
		bordersOfLanes[lane].transform.position = new Vector3(0.0f, laneYPos[lane] - yDistanceBtwLanes*0.5f, 0.0f );


		// Start moving cars from the left (right)

		PutCarsOnLaneOrMakeLaneEmpty( lane );
	}

	void LoopCarsIfNeeded()
	{
		for(int lane=0;lane < MAX_LANES;lane++){
			if(!isLaneEmpty[lane]) LoopCarsOnLaneIfNeeded( lane );
		}
	}

	void LoopCarsOnLaneIfNeeded(int lane)
	{
		bool goesFromTheLeftToTheRight = laneXSpeed[lane] > 0.0f;

		// Move every car
		for(int car=0;car<MAX_CARS_PER_LANE;car++){
			float selfXPos = carsOnLanes[lane][car].transform.position.x;
			// Car 0 takes the last car as its predecessor. The predecessor's x is read now, so if
			// that car was moved earlier in this loop, the new gap is measured from its new place.
			int prevCar = (0 == car ? MAX_CARS_PER_LANE-1 : car-1);
			float prevCarXPos = carsOnLanes[lane][prevCar].transform.position.x;

			// Compares against fixed world X thresholds, which works because the camera moves only
			// along y after being reset to x = 0. A recycled car keeps its velocity and lands a
			// random gap behind its predecessor.
			if(goesFromTheLeftToTheRight && selfXPos > loopCarsAtXDistFromCamera ){
				// Move next to previous car
				float newXPos = prevCarXPos-Random.Range(minXDistBtwCars, maxXDistBtwCars);
				carsOnLanes[lane][car].transform.position = new Vector3(newXPos, laneYPos[lane], 0.0f);
			} else if(!goesFromTheLeftToTheRight && selfXPos < -loopCarsAtXDistFromCamera ){
				// Move next to previous car
				float newXPos = prevCarXPos+Random.Range(minXDistBtwCars, maxXDistBtwCars);
				carsOnLanes[lane][car].transform.position = new Vector3(newXPos, laneYPos[lane], 0.0f);
			}
		}
	}

	/// <summary>
	/// Only velocities are zeroed. laneXSpeed keeps each lane's speed so ResumeCarsMovement can
	/// restore it, and cars of empty lanes are included too.
	/// </summary>
	void StopCarsMovement()
	{
		for(int lane=0;lane<MAX_LANES;lane++){
			for(int car=0;car<MAX_CARS_PER_LANE;car++){
				carsOnLanes[lane][car].GetComponent<Rigidbody2D>().velocity = Vector2.zero;
			}
		}
	}

	void ResumeCarsMovement()
	{
		for(int lane=0;lane<MAX_LANES;lane++){
			for(int car=0;car<MAX_CARS_PER_LANE;car++){
				carsOnLanes[lane][car].GetComponent<Rigidbody2D>().velocity = new Vector2( laneXSpeed[lane], 0.0f);
			}
		}
	}
	#endregion

	#region Camera Conveyer logic
	void StopCameraMovement()
	{
		GetComponent<Rigidbody2D>().velocity = Vector2.zero;
	}

	void ResumeCameraMovement()
	{
		GetComponent<Rigidbody2D>().velocity = new Vector2(0.0f, cameraYSpeed);
	}

	void ResetCameraSpeedAndPos()
	{
		cameraYSpeed = initialCameraYSpeed;

		// Back to y = 0, level with the pedestrians' start, so lanes again begin one spacing above
		// the camera.
		transform.position = new Vector3(0.0f, 0.0f, -10.0f);
	}

	/// <summary>
	/// Not reset between rounds, so the first check of a round can step the speed at once.
	/// </summary>
	float timestapLastCameraAccelerated = 0.0f;
	void AccelerateCamera()
	{
		// ~ per sec

		if(Time.time - timestapLastCameraAccelerated > 1.0f){
			cameraYSpeed += accelerateCameraPerSec;
			timestapLastCameraAccelerated = Time.time;

			GetComponent<Rigidbody2D>().velocity = new Vector2(0.0f, cameraYSpeed);
		}
	}
	#endregion
}

namespace Crossing {
	/// <summary>
	/// Forwards its own trigger contacts to the bound GameCrossing, which decides what a contact
	/// means.
	/// </summary>
	public class Pedestrian : CheckedMonoBehaviour {
		private GameCrossing game;

		public Pedestrian()
		{
		}

		public void BindToGame(GameCrossing game){
			this.game = game;
		}

		public void OnTriggerEnter2D(Collider2D otherCollider)
		{
			game.OnPedestrianEnteredCollisionWith( GetComponent(typeof(Collider2D)) as Collider2D, otherCollider );
		}
	}
}
