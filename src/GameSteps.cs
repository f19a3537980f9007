/*
 * A same-screen multiplayer game where each player taps their own colored button to move their
 * stepper up one lane, earning a point per step, while this object's camera scrolls upward through
 * its Rigidbody2D and speeds up. Lanes form a fixed ring of MAX_LANES rows whose pits and borders
 * are reused: when a lane falls far enough below the camera, it moves to just above the previous
 * lane and its pits are rerolled with a slowly rising chance. Pits open and close on a timer. A
 * stepper dies on touching an open pit or the police collider, and the round ends when every
 * stepper is dead. Objects are built once in OnAwake and reset by OnNewRoundScheduled before each
 * round.
 */
using System;
using UnityEngine;
using Steppers;
[RequireComponent(typeof(Rigidbody2D))]
public class GameSteps : GameSameScreenMultiplayerScored
{
	public Collider2D prefabStepper;
	public SpriteRenderer prefabMoveButton;

	public float distanceBtwSteppers = 0.3f;

	private Collider2D[] steppers;
	private SpriteRenderer[] moveButtons;
	/// <summary>
	/// X position of each player's column, shared by that player's stepper and by that player's
	/// pits on every lane.
	/// </summary>
	private float[] stepperXPos;

	public AudioClip audioStepperDeath;

	public const int MAX_LANES = 20;
	public float loopLanesAtYDistFromCamera = 2f;
	public float yDistanceBtwLanes = 0.4f;
	/// <summary>
	/// Indexed by lane slot, not by height: after looping, slot i sits one spacing above slot i-1,
	/// with slot 0 following slot MAX_LANES-1.
	/// </summary>
	private float[] laneYPos;

	public SpriteRenderer prefabLaneBorder;
	private SpriteRenderer[] bordersOfLanes;
	

	public Collider2D prefabPit;
	public Sprite spriteOpenPit, spriteClosedPit;
	public float initialProbabilityOfPit = 0.3f;
	public float increaseProbabilityOfPitPerLane = 0.02f;
	public float finalProbabilityOfPit = 0.8f;
	public float secBtwPitTogglesState = 1f;
	private class Pit
	{
		public bool isOpen, isHidden;
		public Collider2D collider;
		public SpriteRenderer sprite;
		public float timestampLastStateToggle;
	}
	/// <summary>
	/// Indexed [lane][player]; CreateLanes fills every slot, and a pit is hidden rather than
	/// removed when a lane has none for that player.
	/// </summary>
	private Pit[][] pitsOnLanes;
	private float probabilityOfPit;


	public Collider2D police;



	private float cameraYSpeed = 0.1f, timestapLastCameraAccelerated;
	public float initialCameraYSpeed = 0.1f;
	public float accelerateCameraPerSec = 0.01f;



	protected override void OnAwake ()
	{
		base.OnAwake ();
		stepperXPos = new float [numPlayers];
		for (int i=0; i<numPlayers ; i++) {
			// Centers the columns on x=0, e.g. 3 players with 0.3 spacing give -0.3, 0 and 0.3.
			stepperXPos [i] = -(numPlayers - 1) * distanceBtwSteppers * 0.5f + distanceBtwSteppers * i;
		}
		CreateMoveButtons ();
		CreateLanes ();
	}

	private void CreateMoveButtons ()
	{
		moveButtons = new SpriteRenderer [numPlayers];
		Vector3[] moveButtonPos = CalculateMoveButtonsPositons ();
		for (int p = 0; p < numPlayers; p++) {
			moveButtons [p] = Instantiate (prefabMoveButton.gameObject, moveButtonPos [p], prefabMoveButton.transform.localRotation).GetComponent<SpriteRenderer> ();
			moveButtons [p].color = PlayersColors.GetColorOfPlayerWithAlpha (p, prefabMoveButton.color.a);
			moveButtons [p].transform.parent = transform;
		}
	}

	/// <summary>
	/// Fixed layouts for 1 to 6 players with buttons at the top (y=1.3) or bottom (y=-1.3); any
	/// other count logs an error and leaves every position at the zero vector.
	/// </summary>
	private Vector3[] CalculateMoveButtonsPositons ()
	{
		Vector3[] moveButtonPos = new Vector3[numPlayers];
		if (numPlayers == 1) {
			moveButtonPos [0] = new Vector3 (0f, -1.3f, 1f);
		} else if (numPlayers == 2) {
			moveButtonPos [0] = new Vector3 (-0.9f, -1.3f, 1f);
			moveButtonPos [1] = new Vector3 (0.9f, -1.3f, 1f);
		} else if (numPlayers == 3) {
			moveButtonPos [0] = new Vector3 (-0.9f, -1.3f, 1f);
			moveButtonPos [1] = new Vector3 (0.9f, 1.3f, 1f);
			moveButtonPos [2] = new Vector3 (0.9f, -1.3f, 1f);
		} else if (numPlayers == 4) {
			moveButtonPos [0] = new Vector3 (-0.9f, -1.3f, 1f);
			moveButtonPos [1] = new Vector3 (-0.9f, 1.3f, 1f);
			moveButtonPos [2] = new Vector3 (0.9f, -1.3f, 1f);
			moveButtonPos [3] = new Vector3 (0.9f, 1.3f, 1f);
		} else if (numPlayers == 5) {
			moveButtonPos [0] = new Vector3 (-0.9f, -1.3f, 1f);
			moveButtonPos [1] = new Vector3 (-0.9f, 1.3f, 1f);
			moveButtonPos [2] = new Vector3 (0f, -1.3f, 1f);
			moveButtonPos [3] = new Vector3 (0.9f, 1.3f, 1f);
			moveButtonPos [4] = new Vector3 (0.9f, -1.3f, 1f);
		} else if (numPlayers == 6) {
			moveButtonPos [0] = new Vector3 (-0.9f, -1.3f, 1f);
			moveButtonPos [1] = new Vector3 (-0.9f, 1.3f, 1f);
			moveButtonPos [2] = new Vector3 (-0.3f, -1.3f, 1f);
			moveButtonPos [3] = new Vector3 (0.3f, -1.3f, 1f);
			moveButtonPos [4] = new Vector3 (0.9f, -1.3f, 1f);
			moveButtonPos [5] = new Vector3 (0.9f, 1.3f, 1f);
		} else {
			Debug.LogError ("Unexpected number of players: " + numPlayers);
		}
		return moveButtonPos;
	}
	
	private void ShowAllMoveButtons ()
	{
		foreach (SpriteRenderer moveButton in moveButtons) {
			moveButton.gameObject.SetActive (true);
		}
	}

	private void CreateSteppers ()
	{
		// Steppers left from the previous round are destroyed before new ones are made.
		Unity3dUtils.DestroyAndNullifyArray (ref steppers);
		steppers = new Collider2D [numPlayers];
		for (int i=0; i<numPlayers; i++) {
			Vector3 steppersPos = new Vector3 (stepperXPos [i], 0f, 0f);
			GameObject stepperObj = Instantiate (prefabStepper.gameObject, steppersPos, prefabStepper.transform.localRotation);
			stepperObj.GetComponent<SpriteRenderer> ().color = PlayersColors.GetColorOfPlayerWithAlpha (i, prefabStepper.GetComponent<SpriteRenderer> ().color.a);
			// The Stepper component passes its trigger entries back to
			// OnStepperEnteredCollisionWith.
			stepperObj.AddComponent<Stepper> ().BindToGame (this);
			
			steppers [i] = stepperObj.GetComponent (typeof(Collider2D)) as Collider2D;
		}
	}

	/// <summary>
	/// The camera goes back to the origin and stays still until OnRoundStarted resumes it; buttons
	/// hidden for players who died last round are shown again.
	/// </summary>
	protected override void OnNewRoundScheduled ()
	{
		CreateSteppers ();
		ResetLanes ();
		
		ResetCameraSpeedAndPos ();
		StopCameraMovement ();
		ShowAllMoveButtons ();
	}

	protected override void OnRoundStarted ()
	{
		ResumeCameraMovement ();
	}

	protected override void OnRoundEnded ()
	{
		StopCameraMovement ();
	}


	protected override void HandleOnTouchDownEvent (Vector3 tapPos)
	{
		// Only a tap whose frontmost sprite is one of the move buttons moves a stepper; other taps
		// are ignored.
		SpriteRenderer moveButtonTouched = GFXUtils.GetFrontmostSpriteAtTapPos (GetComponent<Camera> (), tapPos);
		for (int p = 0; p < numPlayers; p++) {
			if (moveButtons [p] == moveButtonTouched) {
				MoveStepperForPlayer (p);
				break;
			}
		}
	}

	private void MoveStepperForPlayer (int player)
	{
		// A dead player's entry is null, so a late tap on their button does nothing.
		if (null != steppers [player]) {
			// Exactly one lane spacing, which lines the stepper up with the lanes because
			// ResetLanes places lane 0 one spacing above the start height of 0.
			steppers [player].transform.Translate (new Vector3 (0f, yDistanceBtwLanes, 0f));
			
			Earn1Point (player);
		}
	}
	

	public void OnStepperEnteredCollisionWith (Collider2D stepper, Collider2D otherCollider)
	{
		// An open pit that appears under a stepper already inside it raises no new trigger entry,
		// so CheckIfOpenPitCollidesWithAStepper covers that case.
		if (police == otherCollider || IsColliderAnOpenPit (otherCollider)) {
			KillStepper (stepper);
		}
	}

	private bool IsColliderAnOpenPit (Collider2D collider)
	{
		for (int lane = 0; lane < MAX_LANES; lane++) {
			for (int p = 0; p < numPlayers; p++) {
				Pit pit = pitsOnLanes [lane] [p];
				if (null != pit) {
					if (collider == pit.collider) {
						if (!pit.isHidden && pit.isOpen) {
							return true;
						}
					}
				}
			}
		}
		return false;
	}

	private void KillStepper (Collider2D stepper)
	{
		// IndexOf gives -1 for a stepper that is already dead, and then only the all-dead check
		// runs.
		int stepperIndex = Array.IndexOf (steppers, stepper);
		if (stepperIndex != -1) {
			AudioUtils.PlaySound (GetComponent<AudioSource> (), audioStepperDeath);
			Destroy (stepper.gameObject);
			steppers [stepperIndex] = null;
			moveButtons [stepperIndex].gameObject.SetActive (false);
		}
		if (AreAllSteppersDead ()) {
			EndRound ();
		}
	}

	private bool AreAllSteppersDead ()
	{
		for (int i = 0; i < numPlayers; i++) {
			if (null != steppers [i]) {
				return false;
			}
		}
		return true;
	}
	


	protected override void Update ()
	{
		// Lane recycling, camera speed-up and pit timers advance only while the game is
		// interactable.
		if (IsGameInteractable ()) {
			LoopLanesIfNeeded ();
			AccelerateCamera ();
			ToggleStatesOfPitsIfNeeded ();
		}
		base.Update ();
	}

	private void CreateLanes ()
	{
		laneYPos = new float [MAX_LANES];
		pitsOnLanes = new Pit [MAX_LANES] [];
		bordersOfLanes = new SpriteRenderer [MAX_LANES];
		for (int lane = 0; lane < MAX_LANES; lane++) {
			pitsOnLanes [lane] = new Pit [numPlayers];
			for (int p = 0; p < numPlayers; p++) {
				Pit pit = new Pit ();
				pit.collider = Instantiate (prefabPit.gameObject).GetComponent (typeof(Collider2D)) as Collider2D;
				pit.sprite = pit.collider.GetComponent<SpriteRenderer> ();
				pit.sprite.color = PlayersColors.GetColorOfPlayerWithAlpha (p, prefabPit.GetComponent<SpriteRenderer> ().color.a);
				pitsOnLanes [lane] [p] = pit;
			}

			SpriteRenderer borderOfLane = Instantiate (prefabLaneBorder.gameObject).GetComponent<SpriteRenderer> ();
			borderOfLane.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
			bordersOfLanes [lane] = borderOfLane;
		}
	}

	private void ResetLanes ()
	{
		probabilityOfPit = initialProbabilityOfPit;
		for (int lane = 0; lane < MAX_LANES; lane++) {
			// E.g. with 0.4 spacing, lane 0 sits at 0.4 and its border at 0.2, halfway between the
			// steppers' start and the first lane.
			laneYPos [lane] = yDistanceBtwLanes * (lane + 1);
			PutPitsOnLane (lane);
			
			bordersOfLanes [lane].transform.position = new Vector3 (0f, laneYPos [lane] - yDistanceBtwLanes * 0.5f, 0f);
		}
	}

	private void PutPitsOnLane (int lane)
	{
		for (int p = 0; p < numPlayers; p++) {
			// Each player's column on a lane rolls on its own, so lanes can hold any mix of pits.
			if (UnityEngine.Random.Range (0f, 1f) < probabilityOfPit) {
				ShowPitInLane (lane, p);
			} else {
				HidePit (lane, p);
			}
		}
	}

	private void HidePit (int lane, int player)
	{
		Pit pit = pitsOnLanes [lane] [player];
		pit.isHidden = true;
		pit.collider.gameObject.SetActive (false);
	}

	private void ShowPitInLane (int lane, int player)
	{
		Pit pit = pitsOnLanes [lane] [player];
		pit.isHidden = false;
		pit.collider.gameObject.SetActive (true);
		pit.collider.transform.position = new Vector2 (stepperXPos [player], laneYPos [lane]);
		
		// Pits always start closed, so a freshly shown pit never runs the collision check.
		SetPitOpenState (lane, player, false);
		// Overrides the timestamp that SetPitOpenState just set, pushing it up to one period into
		// the future so that pits fall out of sync; with a period of 1 s, a pit first opens 1 to 2
		// s after it is shown.
		pit.timestampLastStateToggle = Time.time + UnityEngine.Random.Range (0f, secBtwPitTogglesState);
	}


	private void LoopLanesIfNeeded ()
	{
		for (int lane = 0; lane < MAX_LANES; lane++) {
			if (transform.position.y - laneYPos [lane] > loopLanesAtYDistFromCamera) {
				// The chance rises before the reroll, so the recycled lane already uses the higher
				// value.
				IncreaseProbabilityOfPits ();
				LoopLane (lane);
			}
		}
	}

	private void LoopLane (int lane)
	{
		// Slot 0 wraps to follow slot MAX_LANES-1, e.g. with 0.4 spacing and slot 19 at 8.0, slot
		// 0 moves to 8.4. Slots are checked in ascending order, so a slot looped in the same pass
		// builds on its predecessor's new height.
		int previousLane = lane - 1;
		if (previousLane < 0) {
			previousLane = MAX_LANES - 1;
		}
		laneYPos [lane] = laneYPos [previousLane] + yDistanceBtwLanes;
		bordersOfLanes [lane].transform.position = new Vector3 (0f, laneYPos [lane] - yDistanceBtwLanes * 0.5f, 0f);
		PutPitsOnLane (lane);
	}




	private void StopCameraMovement ()
	{
		GetComponent<Rigidbody2D> ().velocity = Vector2.zero;
	}
	
	private void ResumeCameraMovement ()
	{
		// Uses the current cameraYSpeed, keeping any speed-up until ResetCameraSpeedAndPos
		// restores the initial speed.
		GetComponent<Rigidbody2D> ().velocity = new Vector2 (0f, cameraYSpeed);
	}

	private void ResetCameraSpeedAndPos ()
	{
		cameraYSpeed = initialCameraYSpeed;
		transform.position = new Vector3 (0f, 0f, -10f);
	}

	private void AccelerateCamera ()
	{
		// Speed rises in steps once per second rather than smoothly, e.g. 0.1 with 0.01 per step
		// reaches 0.15 after five steps.
		if (Time.time - timestapLastCameraAccelerated > 1f) {
			cameraYSpeed += accelerateCameraPerSec;
			timestapLastCameraAccelerated = Time.time;
			GetComponent<Rigidbody2D> ().velocity = new Vector2 (0f, cameraYSpeed);
		}
	}



	private void SetPitOpenState (int lane, int player, bool shouldOpen)
	{
		Pit pit = pitsOnLanes [lane] [player];
		pit.isOpen = shouldOpen;
		// Resetting the timestamp here makes each open or closed phase last secBtwPitTogglesState.
		pit.timestampLastStateToggle = Time.time;
		pit.sprite.sprite = shouldOpen ? spriteOpenPit : spriteClosedPit;
		
		if (shouldOpen) {
			// A pit opening under a stepper already inside it kills that stepper at once.
			CheckIfOpenPitCollidesWithAStepper (lane, player);
		}
	}
	private void ToggleStatesOfPitsIfNeeded ()
	{
		for (int lane = 0; lane < MAX_LANES; lane++) {
			for (int p = 0; p < numPlayers; p++) {
				ToggleStateOfPitIfNeeded (lane, p);
			}
		}
	}

	private void ToggleStateOfPitIfNeeded (int lane, int player)
	{
		Pit pit = pitsOnLanes [lane] [player];
		// Hidden pits never toggle, so their stored state stays unchanged until ShowPitInLane
		// resets it.
		if (!pit.isHidden && Time.time - pit.timestampLastStateToggle > secBtwPitTogglesState) {
			SetPitOpenState (lane, player, !pit.isOpen);
		}
	}

	private void CheckIfOpenPitCollidesWithAStepper (int lane, int player)
	{
		Collider2D pit = pitsOnLanes [lane] [player].collider;
		// Only this player's stepper is checked, because the pit sits in that player's column.
		if (null != steppers [player] && pit.IsTouching (steppers [player])) {
			KillStepper (steppers [player]);
		}
	}
	


	
	private void IncreaseProbabilityOfPits ()
	{
		// Capped at finalProbabilityOfPit, e.g. 0.3 rising by 0.02 reaches 0.8 after 25 recycled
		// lanes.
		probabilityOfPit = Mathf.Min (finalProbabilityOfPit, probabilityOfPit + increaseProbabilityOfPitPerLane);
	}
}
