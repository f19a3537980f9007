/*
 * Runs a platform game in which each player's jumper rides one of eight descending platforms and
 * jumps to a higher one when that player's button is tapped. Jumper forwards its trigger contacts
 * to GameJumpers, which tells death in lava apart from landing on a platform. A landed jumper is
 * made kinematic and parented to its platform; a jump unparents it and hands it back to physics.
 * Platforms that sink below the lava are moved to the top of the chain and give a point to every
 * living player, and the descent speed grows each second. The round ends when all jumpers are
 * dead.
 */
using UnityEngine;

namespace Jumpers {
	/// <summary>
	/// BindToGame must run before any trigger fires, because game is used without a check.
	/// </summary>
	public class Jumper: CheckedMonoBehaviour {

		private GameJumpers game;

		public void BindToGame (GameJumpers game) {
			this.game = game;
		}

		public void OnTriggerEnter2D (Collider2D otherCollider) {
			game.OnJumperEnteredCollisionWith(this.GetComponent(typeof(Collider2D)) as Collider2D, otherCollider);
		}

	}
}

public class GameJumpers : GameSameScreenMultiplayerScored {

	public Collider2D prefabJumper;
	public SpriteRenderer prefabJumpButton;
	private Collider2D[] jumpers;
	private SpriteRenderer[] jumpButtons;
			
	public AudioClip audioJumperDeath;
	public AudioClip audioJump;
	public AudioClip audioLanding;

	public float fieldWidth = 2.0f;
	public float ySpeedAfterJump = 5.0f;
	public float gravity = 1.0f;

	public BoxCollider2D prefabPlatform;
	public float minYDistanceBtwPlatforms = 0.3f;
	public float maxYDistanceBtwPlatforms = 1.0f;
	public float minPlatformsXSpeed = 1.0f;
	public float maxPlatformsYSpeed = 2.0f;
	private float platformsDescendSpeed = 1.0f;
	public float initialPlaftomsDescendSpeed = 2.0f;
	public float acceleratePlatformsDescendPerSec = 0.05f;

	private BoxCollider2D[] platforms;
	private const int MAX_PLATFORMS = 8;
	/// <summary>
	/// For each player, the platform their jumper stands on; null while airborne, which blocks
	/// jumping.
	/// </summary>
	private BoxCollider2D[] parentPlatformsOfJumpers;

	public Collider2D lava;

	public float cantLandOnPlatformsAboveY = 2.0f;

	private float timestapLastDescentAccelerated;

	protected override void OnAwake() {
		base.OnAwake();

		CreateJumpButtons();

		parentPlatformsOfJumpers = new BoxCollider2D[numPlayers];
	}

	#region Jump Buttons

	private void CreateJumpButtons() {
		jumpButtons = new SpriteRenderer[numPlayers];

		var jumpButtonPositions = CalculateJumpButtonsPositons();

		for (var player=0; player < numPlayers; player++) {
			var jumpButton = Instantiate(prefabJumpButton.gameObject, jumpButtonPositions[player], prefabJumpButton.transform.localRotation).GetComponent<SpriteRenderer>();
			jumpButton.color = PlayersColors.GetColorOfPlayerWithAlpha(player, prefabJumpButton.color.a);
			jumpButtons[player] = jumpButton;
		}
	}

	/// <summary>
	/// Fixed screen spots for one to six players; any other count logs an error and leaves each
	/// entry at the zero vector.
	/// </summary>
	private Vector3[] CalculateJumpButtonsPositons() {
		var positions = new Vector3[numPlayers];

		if (numPlayers == 1) {
			positions[0] = new Vector3(0f, -1.2f, 1f);
		} else if (numPlayers == 2) {
			positions[0] = new Vector3(-0.9f, -1.2f, 1f);
			positions[1] = new Vector3(0.9f, -1.2f, 1f);
		} else if (numPlayers == 3) {
			positions[0] = new Vector3(-0.9f, -1.2f, 1f);
			positions[1] = new Vector3(0f, -1.2f, 1f);
			positions[2] = new Vector3(0.9f, -1.2f, 1f);
		} else if (numPlayers == 4) {
			positions[0] = new Vector3(-0.9f, -1.2f, 1f);
			positions[1] = new Vector3(0f, -1.2f, 1f);
			positions[2] = new Vector3(0.9f, -1.2f, 1f);
			positions[3] = new Vector3(0.9f, 1.75f, 1f);
		} else if (numPlayers == 5) {
			positions[0] = new Vector3(-0.9f, -1.2f, 1f);
			positions[1] = new Vector3(0f, -1.2f, 1f);
			positions[2] = new Vector3(0.9f, -1.2f, 1f);
			positions[3] = new Vector3(0.9f, 1.75f, 1f);
			positions[4] = new Vector3(-0.9f, -0.5f, 1f);
		} else if (numPlayers == 6) {
			positions[0] = new Vector3(-0.9f, -1.2f, 1f);
			positions[1] = new Vector3(0f, -1.2f, 1f);
			positions[2] = new Vector3(0.9f, -1.2f, 1f);
			positions[3] = new Vector3(0.9f, 1.6f, 1f);
			positions[4] = new Vector3(-0.9f, -0.5f, 1f);
			positions[5] = new Vector3(0.9f, -0.5f, 1f);
		} else {
			Debug.LogError("Unexpected number of players: " + numPlayers);
		}

		return positions;
	}

	private void ShowAllJumpButtons() {
		foreach (var jumpButton in jumpButtons) {
			jumpButton.gameObject.SetActive(true);
		}
	}

	#endregion Jump Buttons
	#region Jumpers

	private void CreateJumpers() {
		// Destroys jumpers left from the previous round; slots of killed jumpers are already null.
		CleanUpJumpers();

		jumpers = new Collider2D[numPlayers];
		// Splits the prefab platform width into one centred slot per player: width 1.2 with 3
		// players gives slots of 0.4 at x -0.4, 0 and 0.4.
		var prefabPlatformSizeByNumPlayers = prefabPlatform.size.x/numPlayers;

		for (int player=0; player < numPlayers; player++) {
			var xOffsetForJumperBasedOnPlayerId = -(numPlayers - 1)*prefabPlatformSizeByNumPlayers*0.5f + prefabPlatformSizeByNumPlayers*player;
			var initialPosForPlayer = new Vector3(xOffsetForJumperBasedOnPlayerId, 0.0f, 0.0f);
			
			jumpers[player] = Instantiate(prefabJumper.gameObject, initialPosForPlayer, prefabJumper.transform.localRotation).GetComponent(typeof(Collider2D)) as Collider2D;
			jumpers[player].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(player, prefabJumper.GetComponent<SpriteRenderer>().color.a);
			jumpers[player].gameObject.AddComponent<Jumpers.Jumper>().BindToGame(this);
		}
	}

	private void CleanUpJumpers () {
		if (null != jumpers) {
			for (var i=0; i < jumpers.Length; i++) {
				if (null != jumpers[i]) {
					Destroy(jumpers[i].gameObject);
				}
			}
		}
		jumpers = null;
	}

	#endregion Jumpers
	#region Event Handlers

	protected override void OnNewRoundScheduled() {
		// Jumpers must exist before CreatePlatforms, which places the first platform from
		// jumpers[0] and lands every jumper on it.
		CreateJumpers();
		FreezeJumpers();

		CreatePlatforms();
		// LoopPlatform gives platforms speeds as they are created; stopping them keeps everything
		// still until the round starts.
		StopPlatformsMovement();
		ResetPlatformsDescentSpeed();
		ShowAllJumpButtons();
	}

	private void FreezeJumpers() {
		foreach (var jumper in jumpers) {
			if (null != jumper) {
				jumper.GetComponent<Rigidbody2D>().gravityScale = 0f;
				jumper.GetComponent<Rigidbody2D>().velocity = Vector3.zero;
			}
		}
	}

	private void UnfreezeJumpers() {
		foreach (var jumper in jumpers) {
			if (null != jumper) {
				// A jumper standing on a platform is kinematic, so gravity acts on it only after a
				// jump.
				jumper.GetComponent<Rigidbody2D>().gravityScale = gravity;
			}
		}
	}

	protected override void OnRoundStarted() {
		UnfreezeJumpers();

		ResumePlatformsMovement();
	}

	protected override void OnRoundEnded() {
		FreezeJumpers();

		StopPlatformsMovement();
	}

	protected override void HandleOnTouchDownEvent (Vector3 tapPos) {
		 // Only a tap whose frontmost sprite is a jump button triggers a jump, at most one per
		 // tap.
		 var pressedButton = GFXUtils.GetFrontmostSpriteAtTapPos(this.GetComponent<Camera>(), tapPos);
		
		for (var player=0; player < numPlayers; player++) {
			if (jumpButtons[player] == pressedButton) {
				TryPerformJumpForPlayer(player);
				break;
			}
		}
	}

	private void TryPerformJumpForPlayer (int player) {
		// Jumps only for a live jumper standing on a platform, so there is no second jump in the
		// air.
		if (null != jumpers[player] && null != parentPlatformsOfJumpers[player]) {
			PerformJumpForPlayer(player);
		}
	}

	private void PerformJumpForPlayer(int player) {
		var jumperBody = jumpers[player].GetComponent<Rigidbody2D>();
		// Unparenting stops the jumper moving with the platform, and clearing isKinematic lets the
		// upward velocity and gravity act.
		jumperBody.transform.parent = null;
		jumperBody.isKinematic = false;
		jumperBody.velocity = new Vector2(0, ySpeedAfterJump);

		AudioUtils.PlaySound(this.GetComponent<AudioSource>(), audioJump);

		parentPlatformsOfJumpers[player] = null;
	}

	public void OnJumperEnteredCollisionWith (Collider2D jumper, Collider2D otherCollider) {

		// Lava is checked first, so it kills a jumper whether it is standing or airborne.
		if (otherCollider == lava) {
			KillJumper(jumper);

			if (AreAllJumpersDead()) {
				EndRound();
			}

		} else if (!jumper.GetComponent<Rigidbody2D>().isKinematic) { // If not landed on any platform
			if (jumper.transform.position.y < cantLandOnPlatformsAboveY) { // If still in valid for landing zone
				if (jumper.GetComponent<Rigidbody2D>().velocity.y < 0.0f) { // If moving downwards
					// If we've landed on a platform from above
					if (jumper.transform.position.y > otherCollider.transform.position.y && -1 != System.Array.IndexOf(platforms, otherCollider)) { // And indeed it's the platform: so let's find out which player has dropped on it

						OnJumperLandedOnPlatform(jumper, otherCollider as BoxCollider2D);

						AudioUtils.PlaySound(this.GetComponent<AudioSource>(), audioLanding);
					}
				}
			}
		}
	}

	private void KillJumper (Collider2D jumper) {
		// Let's find out the player who's died
		var playerDiedId = System.Array.IndexOf(jumpers, jumper);

		// -1 means the collider is not one of the current jumpers, and nothing is done.
		if (-1 != playerDiedId) {
			AudioUtils.PlaySound(this.GetComponent<AudioSource>(), audioJumperDeath);

			Destroy(jumper.gameObject);
			// A null slot is how AreAllJumpersDead, Earn1PointForAllAlivePlayers and
			// TryPerformJumpForPlayer recognise a dead player.
			jumpers[playerDiedId] = null;

			// Stays hidden until ShowAllJumpButtons runs when the next round is scheduled.
			jumpButtons[playerDiedId].gameObject.SetActive(false);
		}
	}

	private bool AreAllJumpersDead() {
		for (var i=0; i < numPlayers; i++) {
			if (null != jumpers[i]) {
				return false;
			}
		}
		return true;
	}

	protected override void Update() {

		if (IsGameInteractable()) {
			// Runs only while interactable, so no platform loops, bounces or speeds up between
			// rounds.
			LoopPlatformsIfNeeded();
			BouncePlatformsIfNeeded();
			AcceleratePlatformsDescent();
		}

		base.Update();
	}

	private void LoopPlatformsIfNeeded() {
		for (var i=0; i < MAX_PLATFORMS; i++) {
			// A platform more than 0.1 below the lava's position is recycled to the top, and each
			// recycle gives every living player one point.
			if (platforms[i].transform.position.y < lava.transform.position.y - 0.1f) {
				LoopPlatform (i);
				Earn1PointForAllAlivePlayers();
			}
		}
	}

	private void Earn1PointForAllAlivePlayers() {
		for (var player=0; player < numPlayers; player++) {
			if (null != jumpers[player]) {
				Earn1Point(player);
			}
		}
	}

	private void BouncePlatformsIfNeeded() {
		var halfFieldWidth = fieldWidth*0.5f;
		foreach (var platform in platforms) {
			// A direction is reversed only while the platform still moves outward, so a platform
			// past the edge is not flipped every frame on its way back.
			var platformRigidbody = platform.GetComponent<Rigidbody2D>();
			// If platform crossed left border
			if (platform.transform.position.x < -halfFieldWidth) {
				// If platform is moving left
				if (platformRigidbody.velocity.x < 0f) {
					// Let's change direction
					platformRigidbody.velocity = new Vector2(-platformRigidbody.velocity.x, platformRigidbody.velocity.y);
				}
			} else if (platform.transform.position.x > halfFieldWidth) { // If platform crossed right border
				// If platform is moving right
				if (platformRigidbody.velocity.x > 0f) {
					// Let's change direction
					platformRigidbody.velocity = new Vector2(-platformRigidbody.velocity.x, platformRigidbody.velocity.y);
				}
			}
		}
	}

	#endregion Event Handlers
	#region Platforms

	private void CleanUpPlatforms() {
		if (null != platforms) {
			foreach (var platform in platforms) {
				Destroy(platform.gameObject);
			}
		}
		platforms = null;
	}

	private void CreatePlatforms() {
		CleanUpPlatforms();

		platforms = new BoxCollider2D[MAX_PLATFORMS];
		for (var i=0; i < MAX_PLATFORMS; i++) {
			// These far-off starting positions are overwritten at once by
			// Place1PlatformUnderJumpersAndTheRestAbove.
			platforms[i] = Instantiate(prefabPlatform.gameObject, new Vector3(-1000, 100 * i, 0f), Quaternion.identity).GetComponent<BoxCollider2D>();
			platforms[i].GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
		}

		// Let's place first platform right under jumpers
		Place1PlatformUnderJumpersAndTheRestAbove();
	}

	private void Place1PlatformUnderJumpersAndTheRestAbove() {
		// Puts platform 0's centre one jumper half-height plus one platform half-height below
		// jumper 0's centre, so its top meets the jumper's bottom.
		var firstPlatformY = jumpers[0].transform.position.y - jumpers[0].bounds.extents.y - platforms[0].bounds.extents.y;
		platforms[0].transform.position = new Vector3(0f, firstPlatformY, 0f);
		
		// And place the jumpers on top of first platform
		for (var player=0; player < numPlayers; player++) {
			// Each landing snaps the jumper onto platform 0 and sets parentPlatformsOfJumpers, so
			// every player can jump from the start.
			OnJumperLandedOnPlatform(jumpers[player], platforms[0]);
		}

		for (var i=1; i < MAX_PLATFORMS; i++) {
			LoopPlatform (i);
		}
	}

	private void LoopPlatform (int platform) {	
		// Find previous platform above on which we can put this platform
		var aboovPlatform = platform - 1;
		// Index 0 wraps to the last platform. Since all platforms share one descent speed, the
		// previous index is the highest: platform 0 goes above 7, and later 1 goes above 0.
		if (aboovPlatform < 0) {
			aboovPlatform = platforms.Length - 1;
		}

		var gapY = Random.Range(minYDistanceBtwPlatforms, maxYDistanceBtwPlatforms);
		var newY = platforms[aboovPlatform].transform.position.y + gapY;
		
		var posX = Random.Range(-fieldWidth * 0.5f, fieldWidth * 0.5f); 
		
		platforms[platform].transform.position = new Vector3(posX, newY, 0f);
		platforms[platform].transform.localRotation = Quaternion.identity;

		SetRandomSpeedForPlatform (platform);
	}

	private void SetRandomSpeedForPlatform (int platform) {
		// The horizontal speed is drawn between minPlatformsXSpeed and maxPlatformsYSpeed, and
		// Random.Range(0, 2) returns 0 or 1, which flips the sign half the time.
		float xSpeed = Random.Range(minPlatformsXSpeed, maxPlatformsYSpeed);
		if (Random.Range(0, 2) == 0) {
			xSpeed = -xSpeed;
		}
		// The vertical speed is the shared current descent speed, so a recycled platform falls in
		// step with the others.
		platforms[platform].GetComponent<Rigidbody2D>().velocity = new Vector2(xSpeed, -platformsDescendSpeed);
	}
		
	private void StopPlatformsMovement() {
		if (null != platforms) {
			foreach (var platform in platforms) {
				platform.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
			}
		}
	}

	private void ResumePlatformsMovement() {
		if (null != platforms) {
			for (var platform=0; platform < MAX_PLATFORMS; platform++) {
				// At round start the descent speed is initialPlaftomsDescendSpeed, because
				// scheduling the round reset it.
				SetRandomSpeedForPlatform(platform);
			}
		}
	}

	private void OnJumperLandedOnPlatform (Collider2D jumper, BoxCollider2D platform) {
		var player = System.Array.IndexOf(jumpers, jumper);
		if (-1 == player) {
			return;
		}
		parentPlatformsOfJumpers[player] = platform;

		// Let's make the jumper kynematic again
		jumper.GetComponent<Rigidbody2D>().isKinematic = true;

		// Let's place the jumper on top of the platform
		var jumperX = jumper.transform.position.x;
		// Keeps x and sets y to the platform's centre plus both half-heights, so the jumper's
		// bottom rests on the platform's top.
		var jumperY = platform.transform.position.y + platform.bounds.extents.y + jumper.bounds.extents.y;
		jumper.transform.position = new Vector3(jumperX, jumperY, 0.0f);

		// Let's parent jumper to this platform
		jumper.gameObject.transform.parent = platform.transform;
	}

	#endregion Platforms
	#region Difficulty

	private void ResetPlatformsDescentSpeed() {
		platformsDescendSpeed = initialPlaftomsDescendSpeed;
	}

	private void AcceleratePlatformsDescent() {
		if (Time.time - timestapLastDescentAccelerated > 1.0f) { // 1 sec
			// Each second the descent speed grows by acceleratePlatformsDescendPerSec: starting at
			// 2.0 with 0.05, ten steps give 2.5.
			platformsDescendSpeed += acceleratePlatformsDescendPerSec;
			timestapLastDescentAccelerated = Time.time;

			foreach (var platform in platforms) {
				// Only the vertical velocity changes; each platform keeps its horizontal speed and
				// direction.
				platform.GetComponent<Rigidbody2D>().velocity = new Vector2(platform.GetComponent<Rigidbody2D>().velocity.x, -platformsDescendSpeed);
			}
		}
	}

	#endregion Difficulty
}
