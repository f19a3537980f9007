/*
 * Runs a same-screen multiplayer crossing game. Each player taps their own colored button to move
 * their pedestrian up one lane and earn a point, while cars stream sideways along a ring of
 * recycled lanes and the camera rises ever faster. Each pedestrian carries a Pedestrian2 component
 * that reports its trigger contacts back to GameCrossing2. A contact with any non-pedestrian
 * collider kills that pedestrian, and the round ends once all are dead. Lanes and cars are built
 * once in OnAwake and afterwards only repositioned by OnNewRoundScheduled and Update. The arrays
 * pedestrians, lanesOfPedestrians and moveButtons share the player index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Crossing2 {
	/// <summary>
	/// Added to each pedestrian in CreatePedestrians; BindToGame must run before any trigger
	/// contact, since the handler forwards both colliders to the bound game.
	/// </summary>
	public class Pedestrian2 : CheckedMonoBehaviour {
		private GameCrossing2 game;

		public void BindToGame(GameCrossing2 game) {
			this.game = game;
		}

		public void OnTriggerEnter2D(Collider2D otherCollider) {
			game.OnPedestrianEnteredCollisionWith(GetComponent(typeof(Collider2D)) as Collider2D, otherCollider);
		}
	}

}

[RequireComponent(typeof (Rigidbody2D))]
public class GameCrossing2 : GameSameScreenMultiplayerScored {
	public Collider2D prefabPedestrian;
	/// <summary>
	/// Each player draws a distinct sprite from this pool without repetition, so it needs at least
	/// MAX_PLAYERS entries; OnAwake only logs when it is shorter.
	/// </summary>
	public Sprite[] pedestrianSpritesPool = new Sprite[MAX_PLAYERS];
	public SpriteRenderer prefabMoveButton;

	private Collider2D[] pedestrians;
	/// <summary>
	/// Ring index of the lane each pedestrian rides, or -1 before its first move.
	/// </summary>
	private int[] lanesOfPedestrians; 
	private SpriteRenderer[] moveButtons;

	public AudioClip audioPedestrianDeath;

	public float distanceBtwPedestrians = 0.3f;

	/***************** cars ****************************/
	public const int MAX_LANES = 20;
	/// <summary>
	/// Horizontal car speed per lane; it is 0 for empty lanes, and the sign alternates between
	/// neighbouring lanes.
	/// </summary>
	private float[] laneXSpeed;
	private float[] laneYPos;
	public SpriteRenderer prefabLaneBorder;
	private SpriteRenderer[] bordersOfLanes;

	public Collider2D prefabCar;
	/// <summary>
	/// Fixed pool of MAX_CARS_PER_LANE cars per lane, reused rather than destroyed when lanes and
	/// cars wrap.
	/// </summary>
	private Collider2D[][] carsOnLanes;
	private const int MAX_CARS_PER_LANE = 8;
	private bool[] isLaneEmpty;

	public float loopLanesAtYDistFromCamera = 2f; 
	public float yDistanceBtwLanes = 0.4f;
	public float loopCarsAtXDistFromCamera = 1.5f;
	public float minXDistBtwCars = 0.2f;
	public float maxXDistBtwCars = 1f;
	public float minLaneXSpeed = 1f;
	public float maxLaneXSpeed = 2f;

	public float propabilityOfEmptyLane = 0.3f;

	/***************** camera ****************************/
	private float cameraYSpeed = 0.1f;
	public float initialCameraYSpeed = 0.1f;

	private float timestapLastCameraAccelerated;

	public float accelerateCameraPerSec = 0.01f; // every second camera is accelerated with this speed




	protected override void OnAwake() {
		base.OnAwake();
		if(pedestrianSpritesPool.Length < MAX_PLAYERS) {
			Debug.LogError("pedestrianSpritesPool.Length=" + pedestrianSpritesPool.Length + "!, must be at least " + MAX_PLAYERS);
		}
		CreateMoveButtons();
		CreateLanes();
	}

	void CreateMoveButtons() {
		moveButtons = new SpriteRenderer[numPlayers];
		Vector3[] movBtnsPos = CalculateMoveButtonsPositons();
		for(int i = 0; i < numPlayers; i++) {
			// Buttons are parented to this camera object, so they rise with the view.
			moveButtons[i] = Instantiate(prefabMoveButton.gameObject, movBtnsPos[i], prefabMoveButton.transform.localRotation).GetComponent<SpriteRenderer>();
			moveButtons[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabMoveButton.color.a);
			moveButtons[i].transform.parent = transform;	
		}
	}

	/// <summary>
	/// Layouts exist for one to six players; any other count logs an error and leaves every
	/// position at zero.
	/// </summary>
	Vector3[] CalculateMoveButtonsPositons() {
		Vector3[] positions = new Vector3[numPlayers];		
		if(numPlayers == 1) {
			positions[0] = new Vector3(0f, -1.2f, 1);
		}
		else if(numPlayers == 2) {
			positions[0] = new Vector3(-0.9f, -1.2f, 1);
			positions[1] = new Vector3(0.9f, -1.2f, 1);
		}
		else if(numPlayers == 3) {
			positions[0] = new Vector3(-0.9f, -1.2f, 1);
			positions[1] = new Vector3(0f, -1.2f, 1);
			positions[2] = new Vector3(0.9f, -1.2f, 1);
		}
		else if(numPlayers == 4) {
			positions[0] = new Vector3(-0.9f, -1.2f, 1);
			positions[1] = new Vector3(0f, -1.2f, 1);
			positions[2] = new Vector3(0.9f, -1.2f, 1);
			positions[3] = new Vector3(0.9f, 1.75f, 1);
		}
		else if(numPlayers == 5) {
			positions[0] = new Vector3(-0.9f, -1.2f, 1);
			positions[1] = new Vector3(0f, -1.2f, 1);
			positions[2] = new Vector3(0.9f, -1.2f, 1);
			positions[3] = new Vector3(0.9f, 1.75f, 1);
			positions[4] = new Vector3(-0.9f,-0.5f, 1);
		}
		else if(numPlayers == 6) {
			positions[0] = new Vector3(-0.9f, -1.2f, 1);
			positions[1] = new Vector3(0f, -1.2f, 1);
			positions[2] = new Vector3(0.9f, -1.2f, 1);
			positions[3] = new Vector3(0.9f, 1.6f, 1);
			positions[4] = new Vector3(-0.9f,-0.5f, 1);
			positions[5] = new Vector3(0.9f, -0.5f, 1);
		}
		else {
			Debug.LogError("Unexpected number of players: " + numPlayers);
		}
		return positions;
	}

	void ShowAllMoveButtons() {
		foreach(SpriteRenderer moveBtn in moveButtons) {
			moveBtn.gameObject.SetActive(true);
		}
	}

	void CreatePedestrians() {
		CleanUpPedestrians();
		pedestrians = new Collider2D[numPlayers];
		lanesOfPedestrians = new int[numPlayers];

		// Works on a copy so that removing drawn sprites leaves the inspector pool intact for the
		// next round.
		List<Sprite> tempSpritesPool = new List<Sprite>(pedestrianSpritesPool);
		for(int i = 0; i < numPlayers; i++) {
			// Centres the row on x = 0; for example, three players with spacing 0.3 stand at -0.3,
			// 0 and 0.3.
			float xDisplacement = -(numPlayers-1)*distanceBtwPedestrians*0.5f + distanceBtwPedestrians*i;
			Vector3 pedestrianPos = new Vector3(xDisplacement, 0, 0);
			GameObject pedestrianObj = Instantiate(prefabPedestrian.gameObject, pedestrianPos, prefabPedestrian.transform.localRotation);
			pedestrianObj.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabPedestrian.GetComponent<SpriteRenderer>().color.a);
			pedestrianObj.GetComponent<SpriteRenderer>().sprite = RandomnessUtils.GetAndRemoveRandomElementFromList<Sprite>(ref tempSpritesPool);
			// The integer Range excludes its upper bound, so this is a coin flip between 0 and 1.
			pedestrianObj.GetComponent<SpriteRenderer>().flipX = (0 == UnityEngine.Random.Range(0, 2));

			pedestrianObj.AddComponent<Crossing2.Pedestrian2>().BindToGame(this);
			pedestrians[i] = pedestrianObj.GetComponent(typeof(Collider2D)) as Collider2D;
			// With -1, the first move lands on lane 0 through the modulo in
			// AttachPedestrianOfPlayerToNextLane.
			lanesOfPedestrians[i] = -1;
		}
	}

	/// <summary>
	/// Destroys the previous round's pedestrians, including survivors, before new ones are made.
	/// </summary>
	void CleanUpPedestrians() {
		if(null != pedestrians) {
			foreach(Collider2D pedestrian in pedestrians) {
				if(null != pedestrian) {
					Destroy(pedestrian.gameObject);
				}
			}
		}
		pedestrians = null;
	}





	/// <summary>
	/// ResetLanes assigns car velocities through PutCarsOnLane, so StopCarsMovement must follow it
	/// to keep cars frozen until OnRoundStarted.
	/// </summary>
	protected override void OnNewRoundScheduled() {
		CreatePedestrians();
		ResetLanes();
		StopCarsMovement();
		ResetCameraSpeedAndPos();
		StopCameraMovement();
		ShowAllMoveButtons();
	}

	protected override void OnRoundStarted() {
		ResumeCarsMovement();
		ResumeCameraMovement();
	}

	protected override void OnRoundEnded() {
		StopCarsMovement();
		StopCameraMovement();	
	}




	protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
		// The tap counts only if the frontmost sprite under it is one of the move buttons.
		SpriteRenderer moveBtn = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
		for(int i = 0; i < numPlayers; i++) {
			if(moveButtons[i] == moveBtn) {
				MovePedestrianForPlayer(i);
				break;
			}
		}
	}

	void MovePedestrianForPlayer(int player) {
		if(null != pedestrians[player]) {
			// Pedestrians start at y = 0 and lane i sits at (i+1)·yDistanceBtwLanes, so each step
			// puts the pedestrian exactly on the next lane's y; with 0.4, the first tap reaches
			// lane 0 at 0.4.
			pedestrians[player].transform.Translate(new Vector3(0, yDistanceBtwLanes, 0));
			Earn1Point(player);
			AttachPedestrianOfPlayerToNextLane(player);
		}
	}

	void AttachPedestrianOfPlayerToNextLane(int player) {
		// Wraps like the lanes do, so lane 19 is followed by lane 0, which LoopLane has already
		// placed on top.
		lanesOfPedestrians[player] = (lanesOfPedestrians[player] + 1) % MAX_LANES;
		// The pedestrian drifts with its lane's traffic; on an empty lane, speed 0 keeps it still.
		pedestrians[player].GetComponent<Rigidbody2D>().velocity = new Vector2(laneXSpeed[lanesOfPedestrians[player]], 0);
	}

	public void OnPedestrianEnteredCollisionWith(Collider2D pedestrian, Collider2D otherCollider) {
		// Pedestrians overlapping each other are ignored; cars or anything else kill.
		if(!IsColliderAPedestrian(otherCollider)) {
			KillPedestrian(pedestrian);
			if(AreAllPedestriansDead()) {
				EndRound();
			}
		}
	}

	bool IsColliderAPedestrian(Collider2D collider) {
		return -1 != Array.IndexOf<Collider2D>(pedestrians, collider);
	}

	void KillPedestrian(Collider2D pedestrian) {
		// Returns -1 for a pedestrian already nulled out, so a repeated contact does not play the
		// sound or destroy it twice.
		int iPedestrian = Array.IndexOf<Collider2D>(pedestrians, pedestrian);
		if(iPedestrian != -1) {
			AudioUtils.PlaySound(GetComponent<AudioSource>(), audioPedestrianDeath);

			Destroy(pedestrian.gameObject);
			pedestrians[iPedestrian] = null;
			// Hiding the button stops the dead player tapping; MovePedestrianForPlayer also skips
			// null entries.
			moveButtons[iPedestrian].gameObject.SetActive(false);
		}		
	}

	bool AreAllPedestriansDead() {
		for(int i = 0; i < numPlayers; i++) {
			if(null != pedestrians[i]) {
				return false;
			}
		}
		return true;
	}




	protected override void Update() {
		if(IsGameInteractable()) {
			LoopLanesIfNeeded();
			LoopCarsIfNeeded();
			AccelerateCamera();
		}
		base.Update();
	}




	/// <summary>
	/// Cars and borders are instantiated only here; later rounds reuse them.
	/// </summary>
	void CreateLanes() {
		laneYPos = new float[MAX_LANES];
		laneXSpeed = new float[MAX_LANES];


		carsOnLanes = new Collider2D[MAX_LANES][];
		bordersOfLanes = new SpriteRenderer[MAX_LANES];
		isLaneEmpty = new bool[MAX_LANES];
		for(int i = 0; i < MAX_LANES; i++) {
			carsOnLanes[i] = new Collider2D[MAX_CARS_PER_LANE];
			for(int j = 0; j < MAX_CARS_PER_LANE ; j++) {
				Collider2D car = Instantiate(prefabCar.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;
				car.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
				carsOnLanes[i][j] = car;
			}

			SpriteRenderer laneBorder = (Instantiate(prefabLaneBorder.gameObject)).GetComponent<SpriteRenderer>();
			laneBorder.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
			bordersOfLanes[i] = laneBorder;
		}
	}

	void ResetLanes() {
		for(int i = 0; i < MAX_LANES; i++) {
			// Lanes stack from one spacing above the start line, e.g. 0.4 up to 8.0 for 20 lanes;
			// each border sits half a spacing below its lane.
			laneYPos[i] = (i+1) * yDistanceBtwLanes;
			PutCarsOnLaneOrMakeLaneEmpty(i);
			bordersOfLanes[i].transform.position = new Vector3(0f, laneYPos[i]-yDistanceBtwLanes*0.5f, 0f);
		}
	}

	void PutCarsOnLaneOrMakeLaneEmpty(int lane) {
		// With 0.3, roughly three lanes in ten carry no traffic.
		if(UnityEngine.Random.Range(0f,1f) < propabilityOfEmptyLane) {
			MakeEmptyLane(lane);
		}
		else {
			PutCarsOnLane(lane);	
		}
	}

	void MakeEmptyLane(int lane) {
		isLaneEmpty[lane] = true;
		laneXSpeed[lane] = 0f;
		for(int i = 0; i < MAX_CARS_PER_LANE; i++) {
			carsOnLanes[lane][i].gameObject.SetActive(false);
		}
	}

	void PutCarsOnLane(int lane) {
		isLaneEmpty[lane] = false;
		SetRandomSpeedForLane(lane);

		bool isMovingRight = (laneXSpeed[lane] > 0);
		// The first car starts at the edge it drives toward, and the others trail behind it by
		// random gaps; moving right with 1.5, they sit at 1.5, then 1.5 minus 0.2 to 1, and so on.
		float xPos = (isMovingRight) ? loopCarsAtXDistFromCamera : -loopCarsAtXDistFromCamera;
		for(int i = 0; i < MAX_CARS_PER_LANE ; i++) {
			Collider2D car = carsOnLanes[lane][i];

			car.gameObject.SetActive(true);
			car.transform.position = new Vector3(xPos, laneYPos[lane], 0f);
			car.GetComponent<Rigidbody2D>().velocity = new Vector2(laneXSpeed[lane], 0f);
			car.GetComponent<SpriteRenderer>().flipX = (laneXSpeed[lane] < 0);

			float xNextCarOffset = UnityEngine.Random.Range(minXDistBtwCars, maxXDistBtwCars);
			if(isMovingRight) {
				xPos -= xNextCarOffset;
			}
			else {
				xPos += xNextCarOffset;
			}		
		}
	}

	void SetRandomSpeedForLane(int lane) {
		laneXSpeed[lane] = UnityEngine.Random.Range(minLaneXSpeed, maxLaneXSpeed);
		// Traffic direction alternates with the previous ring lane; for lane 0 that is lane 19,
		// whatever speed it last held.
		if(IsXSpeedOfPrevLanePositive(lane)) {
			laneXSpeed[lane] = -laneXSpeed[lane];
		}
	}

	bool IsXSpeedOfPrevLanePositive(int lane) {
		int iPrevLane = lane - 1;
		if(iPrevLane < 0) {
			iPrevLane = MAX_LANES - 1;
		}	
		// The >= makes an empty, zero-speed previous lane count as positive, so the next lane
		// moves left.
		return (laneXSpeed[iPrevLane] >= 0);
	}

	void LoopLanesIfNeeded() {
		for(int i = 0; i < MAX_LANES; i++) {
			// A lane is recycled once it is more than loopLanesAtYDistFromCamera below the camera;
			// with the camera at y 2.5, a lane at 0.4 (2.1 below) loops.
			if(this.transform.position.y - laneYPos[i] > loopLanesAtYDistFromCamera) {
				LoopLane(i);
			}
		}
	}

	void LoopLane(int lane) {
		int iPrevLane = lane - 1;
		if(iPrevLane < 0) {
			iPrevLane = MAX_LANES - 1;
		}
		// Lanes leave the bottom in index order, so the previous index is the topmost lane; when
		// lane 0 loops above lane 19 at 8.0, it moves to 8.4.
		laneYPos[lane] = laneYPos[iPrevLane] + yDistanceBtwLanes;
		bordersOfLanes[lane].transform.position = new Vector3(0f, laneYPos[lane]-yDistanceBtwLanes*0.5f, 0f);
		PutCarsOnLaneOrMakeLaneEmpty(lane);
	}

	void LoopCarsIfNeeded() {
		for(int i = 0; i < MAX_LANES; i++) {
			if(!isLaneEmpty[i]) {
				LoopCarsOnLaneIfNeeded(i);
			}		
		}
	}

	void LoopCarsOnLaneIfNeeded(int lane) {
		bool isMovingRight = (laneXSpeed[lane] > 0);
		for(int i = 0; i < MAX_CARS_PER_LANE ; i++) {
			float myXPos = carsOnLanes[lane][i].transform.position.x;

			// Cars were laid out in index order, each trailing the one before, so a wrapped car
			// rejoins the queue behind its predecessor, with car 0 going behind car 7.
			int iPrevCar = (i == 0) ? (MAX_CARS_PER_LANE - 1) : (i - 1);
			float prevXPos = carsOnLanes[lane][iPrevCar].transform.position.x;
			// Only the edge the traffic moves toward triggers a wrap; the mirrored branch below
			// handles leftward lanes.
			if(isMovingRight && myXPos > loopCarsAtXDistFromCamera) {
				// The wrapped car is set a random gap behind its predecessor.
				float newXPos = prevXPos - UnityEngine.Random.Range(minXDistBtwCars, maxXDistBtwCars);
				carsOnLanes[lane][i].transform.position = new Vector3(newXPos, laneYPos[lane], 0f);
			}
			else if(!isMovingRight && myXPos < -loopCarsAtXDistFromCamera) {
				float newXPos = prevXPos + UnityEngine.Random.Range(minXDistBtwCars, maxXDistBtwCars);
				carsOnLanes[lane][i].transform.position = new Vector3(newXPos, laneYPos[lane], 0f);
			}
		}
	}

	void StopCarsMovement() {
		for(int i = 0; i < MAX_LANES; i++) {
			for(int j = 0; j < MAX_CARS_PER_LANE ; j++) {
				// Positions are kept, so ResumeCarsMovement continues from the same layout.
				carsOnLanes[i][j].GetComponent<Rigidbody2D>().velocity = Vector2.zero;
			}
		}		
	}

	void ResumeCarsMovement() {
		for(int i = 0; i < MAX_LANES; i++) {
			for(int j = 0; j < MAX_CARS_PER_LANE ; j++) {
				// Empty lanes resume at 0, matching their stored speed.
				carsOnLanes[i][j].GetComponent<Rigidbody2D>().velocity = new Vector2(laneXSpeed[i], 0f);
			}
		}				
	}

	void StopCameraMovement() {
		GetComponent<Rigidbody2D>().velocity = Vector2.zero;
	}

	void ResumeCameraMovement() {
		GetComponent<Rigidbody2D>().velocity = new Vector2(0f, cameraYSpeed);
	}

	void ResetCameraSpeedAndPos() {
		cameraYSpeed = initialCameraYSpeed;
		// Returns the camera to the origin, keeping the z offset that places it in front of
		// sprites at z = 0.
		this.transform.position = new Vector3(0f, 0f, -10f);
	}

	void AccelerateCamera() {
		// Speed rises in steps once per second; for example, from 0.1 with 0.01 per step, it is
		// about 0.15 after five seconds.
		if((Time.time - timestapLastCameraAccelerated) > 1f) {
			cameraYSpeed += accelerateCameraPerSec;					
			timestapLastCameraAccelerated = Time.time;
			// The camera is moved by its Rigidbody2D, so the new speed takes effect only when
			// written to the velocity.
			GetComponent<Rigidbody2D>().velocity = new Vector2(0f, cameraYSpeed);
		}
	}
}
