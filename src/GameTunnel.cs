/*
 * Runs a same-screen race in which each player's runner climbs diagonally up a scrolling tunnel,
 * and each tap on that player's button flips the runner's sideways direction. Walls, coins and
 * turn buttons are made once in OnAwake and reused. At each round, OnNewRoundScheduled rebuilds
 * the runners and resets the walls, camera and speed, and OnRoundStarted starts the coin timer.
 * While the game is interactable, Update recycles walls that fall behind, spawns and hides pooled
 * coins, lifts the camera at runnerSpeed, moves the runners and checks their hits, then raises the
 * speed. A runner that touches a wall is destroyed, and the round ends once none are left.
 */
using UnityEngine;

public partial class GameTunnel : GameSameScreenMultiplayerScored {

	public Collider2D prefabRunner;
	public SpriteRenderer prefabTurnButton;

	/// <summary>
	/// Indexed by player. An entry becomes null when that runner dies, and every loop over runners
	/// skips null entries.
	/// </summary>
	Collider2D[] runners;
	SpriteRenderer[] turnButtons;
	/// <summary>
	/// False means the runner moves right. A fresh all-false array is made with each new set of
	/// runners.
	/// </summary>
	bool[] isRunnerMovingLeft;

	public AudioClip audioRunnerDeath;

	public float xDistBtwRunnersAtStart = 0.3f;
	[CanBeZero][CanBeNegative]
	public float runnerYPosAtStart = -1;

	/// <summary>
	/// Current climb speed in units per second, shared by the camera and every runner. It is reset
	/// to initialRunnerSpeed each round and raised by GraduallySpeedUpGame.
	/// </summary>
	float runnerSpeed = 1;
	public float initialRunnerSpeed = 0.5f;
	/// <summary>
	/// Growth is linear: with the defaults, the speed goes from 0.5 to 1.0 after 25 seconds of
	/// play.
	/// </summary>
	public float accelerateRunnerPerSec = 0.02f;

	public Collider2D prefabWall;
	public const int MAX_TUNNEL_SECTIONS = 16;

	public float sectionAvgWidth = 2;
	public float sectionAvgHeight = 0.4f;
	public float maxWallXShift = 0.2f;
	public float maxWallYShift = 0.2f;
	/// <summary>
	/// A section is recycled once its left wall is more than this far below the camera.
	/// </summary>
	public float loopSectionsAtYDistFromCamera = 2;
	public float firstSectionInitYPos = 0.5f;

	/// <summary>
	/// A ring of MAX_TUNNEL_SECTIONS sections stacked upward by index. The section before index 0
	/// is the last index.
	/// </summary>
	TunnelSection[] tunnelSections;

	class TunnelSection {
		public float baseYPos;
		public Collider2D leftWall;
		public Collider2D rightWall;
	}

	public Collider2D prefabCoin;
	public const int MAX_COINS = 16;

	public float minSecBeforeSpawnNewCoin = 0.5f;
	public float maxSecBeforeSpawnNewCoin = 2;
	[CanBeZero]
	public float spawnCoinsAtYAboveCamera = 4;
	[CanBeZero]
	public float hideCoinsAtYBelowCamera = 4;
	[CanBeZero]
	public float minCoinDistFromWalls = 0.1f;

	Coin[] coins;

	class Coin {
		public Collider2D collider;
		public SpriteRenderer sprite;
		/// <summary>
		/// Player index whose color the coin shows, or -1 before the coin is first spawned.
		/// </summary>
		public int owner;
	}

	/// <summary>
	/// Together with secToWaitTillNextCoinSpawn, this times coin spawns: a new coin is tried once
	/// that many seconds have passed since this timestamp.
	/// </summary>
	float timestampLastCoinSpawned;
	float secToWaitTillNextCoinSpawn;


	protected override void OnAwake() {
		base.OnAwake();
		CreateTurnButtons();
		CreateTunnelSections();
		CreateCoins();
	}

	void CreateTurnButtons() {
		turnButtons = new SpriteRenderer[numPlayers];
		Vector3[] positions = CalculateTurnButtonsPositons();
		for (int i = 0; i < numPlayers; i++) {
			turnButtons[i] = Instantiate(prefabTurnButton.gameObject, positions[i], prefabTurnButton.transform.localRotation).GetComponent<SpriteRenderer>();
			turnButtons[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabTurnButton.color.a);
			// The button is parented to this object, which carries the camera, so the buttons
			// scroll with the view. Walls, runners and coins are not parented and stay in world
			// space.
			turnButtons[i].transform.parent = this.transform;
		}
	}

	/// <summary>
	/// Fixed screen spots for one to six players, with the first three along the bottom row. Any
	/// other count logs an error and leaves every position at the origin.
	/// </summary>
	Vector3[] CalculateTurnButtonsPositons() {
		Vector3[] result = new Vector3[numPlayers];
		if(numPlayers == 1) {
			result[0] = new Vector3(0, -1.2f, 1);
		} else if (numPlayers == 2) {
			result[0] = new Vector3(-0.9f, -1.2f, 1);
			result[1] = new Vector3(0.9f, -1.2f, 1);
		} else if (numPlayers == 3) {
			result[0] = new Vector3(-0.9f, -1.2f, 1);
			result[1] = new Vector3(0, -1.2f, 1);
			result[2] = new Vector3(0.9f, -1.2f, 1);
		} else if (numPlayers == 4) {
			result[0] = new Vector3(-0.9f, -1.2f, 1);
			result[1] = new Vector3(0, -1.2f, 1);
			result[2] = new Vector3(0.9f, -1.2f, 1);
			result[3] = new Vector3(0.9f, 1.3f, 1);
		} else if (numPlayers == 5) {
			result[0] = new Vector3(-0.9f, -1.2f, 1);
			result[1] = new Vector3(0, -1.2f, 1);
			result[2] = new Vector3(0.9f, -1.2f, 1);
			result[3] = new Vector3(0.9f, 1.3f, 1);
			result[4] = new Vector3(-0.9f, 1.3f, 1);
		} else if (numPlayers == 6) {
			result[0] = new Vector3(-0.9f, -1.2f, 1);
			result[1] = new Vector3(0, -1.2f, 1);
			result[2] = new Vector3(0.9f, -1.2f, 1);
			result[3] = new Vector3(0.9f, 1.5f, 1);
			result[4] = new Vector3(-0.9f, 1.3f, 1);
			result[5] = new Vector3(0.9f, 0.5f, 1);
		} else {
			Debug.LogError("Unexpected number of players: " + numPlayers);
		}

		return result;
	}

	void CreateTunnelSections() {
		tunnelSections = new TunnelSection[MAX_TUNNEL_SECTIONS];
		for (int i = 0; i < MAX_TUNNEL_SECTIONS; i++) {
			TunnelSection newSection = new TunnelSection();

			// Walls start at the origin; ResetTunnel places them at each new round.
			newSection.leftWall = Instantiate(prefabWall.gameObject, Vector3.zero, prefabWall.transform.localRotation).GetComponent(typeof(Collider2D)) as Collider2D;
			newSection.leftWall.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

			newSection.rightWall = Instantiate(prefabWall.gameObject, Vector3.zero, prefabWall.transform.localRotation).GetComponent(typeof(Collider2D)) as Collider2D;
			newSection.rightWall.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

			tunnelSections[i] = newSection;
		}
	}

	void CreateCoins() {
		coins = new Coin[MAX_COINS];
		for (int i = 0; i < MAX_COINS; i++) {
			Coin newCoin = new Coin();
			newCoin.owner = -1;
			newCoin.sprite = Instantiate(prefabCoin.gameObject).GetComponent<SpriteRenderer>();
			newCoin.collider = newCoin.sprite.GetComponent(typeof(Collider2D)) as Collider2D;
			coins[i] = newCoin;
		}	
	}

	protected override void OnNewRoundScheduled() {
		CreateRunners();
		ResetTunnel();
		ResetCamera();
		runnerSpeed = initialRunnerSpeed;
		// Restores each button's rotation to the prefab's, matching the all-false direction array
		// that CreateRunners just made.
		ShowAllTurnButtons();
		HideAllCoins();
	}

	void CreateRunners() {
		CleanUpRunners();
		runners = new Collider2D[numPlayers];
		for (int i = 0; i < numPlayers; i++) {
			// Centers the row on x = 0: with 3 players and spacing 0.3, the runners sit at x =
			// -0.3, 0 and 0.3.
			float xPos = -(numPlayers - 1)*xDistBtwRunnersAtStart*0.5f + xDistBtwRunnersAtStart * i;
			Vector3 pos = new Vector3(xPos, runnerYPosAtStart, 0);
			GameObject obj = Instantiate(prefabRunner.gameObject, pos, prefabRunner.transform.localRotation);
			obj.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabRunner.GetComponent<SpriteRenderer>().color.a);
			runners[i] = obj.GetComponent(typeof(Collider2D)) as Collider2D;
		}
		isRunnerMovingLeft = new bool[numPlayers];
	}

	void CleanUpRunners() {
		if(null != runners) {
			foreach (var item in runners) {
				if(null != item) {
					Destroy(item.gameObject);
				}
			}
		}
		runners = null;
	}

	void ResetTunnel() {
		for (int i = 0; i < MAX_TUNNEL_SECTIONS; i++) {
			// Stacks sections upward from firstSectionInitYPos: with the defaults they sit at 0.5,
			// 0.9, 1.3 and so on, up to 6.5 for index 15.
			tunnelSections[i].baseYPos = firstSectionInitYPos + sectionAvgHeight * i;
			PlaceWallsRandomlyForSection(i);
		}
	}

	void PlaceWallsRandomlyForSection(int section) {
		// Each wall is jittered independently around its side. With width 2 and shift 0.2, the
		// left wall lands at x in [-1.2, -0.8] and the right wall in [0.8, 1.2], each within ±0.2
		// of baseYPos.
		float xPos = -sectionAvgWidth*0.5f + Random.Range(-maxWallXShift,maxWallXShift);
		float yPos = tunnelSections[section].baseYPos + Random.Range(-maxWallYShift, maxWallYShift);
		tunnelSections[section].leftWall.transform.position = new Vector2(xPos, yPos);
		xPos = sectionAvgWidth * 0.5f + Random.Range(-maxWallXShift, maxWallXShift);
		yPos = tunnelSections[section].baseYPos + Random.Range(-maxWallYShift, maxWallYShift);
		tunnelSections[section].rightWall.transform.position = new Vector2(xPos, yPos);
	}

	void ResetCamera() {
		// Keeps z so the camera stays at its depth while x and y return to the origin.
		transform.position = new Vector3(0, 0, transform.position.z);
	}

	void ShowAllTurnButtons() {
		foreach (var item in turnButtons) {
			item.gameObject.SetActive(true);
			item.transform.localRotation = prefabTurnButton.transform.localRotation;
		}
	}

	void HideAllCoins() {
		foreach (var coin in coins) {
			coin.collider.gameObject.SetActive(false);
		}
	}

	protected override void OnRoundStarted() {
		StartRunnersMovement();
		timestampLastCoinSpawned = Time.time;
		secToWaitTillNextCoinSpawn = minSecBeforeSpawnNewCoin;
	}

	void StartRunnersMovement() {
		for (int i = 0; i < numPlayers; i++) {
			if(null == runners[i]) {
				continue;
			}
			// Random.Range with ints excludes 2, so each live runner has an even chance to start
			// moving left instead of right.
			if(Random.Range(0,2) == 0) {
				TurnRunnerForPlayer(i);
			}
		}
	}

	protected override void OnRoundEnded() {
	}

	protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
		// At most one runner turns per tap: the one whose player's button is the frontmost sprite
		// under the tap.
		SpriteRenderer frontmostSprite = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
		for (int i = 0; i < numPlayers; i++) {
			if(turnButtons[i] == frontmostSprite) {
				TurnRunnerForPlayer(i);
				break;
			}
		}
	}

	void TurnRunnerForPlayer(int player) {
		if(null != runners[player]) {
			isRunnerMovingLeft[player] = !isRunnerMovingLeft[player];
			// The button tilts to point the way its runner now heads: 45 degrees about
			// Vector3.back for left, -45 for right.
			turnButtons[player].transform.localRotation = Quaternion.AngleAxis(isRunnerMovingLeft[player] ? 45.0f : -45.0f, Vector3.back);
		}
	}

	protected override void Update() {
		if(IsGameInteractable()) {
			// Walls and coins are updated before the camera moves this frame, and runners are
			// moved after it. base.Update runs every frame, interactable or not.
			LoopTunnelSectionsIfNeeded();
			UpdateCoins();

			// Moving this object scrolls the view. Runners rise by the same amount in
			// UpdateRunner, so they hold their height on screen.
			transform.Translate(new Vector3(0, runnerSpeed*Time.deltaTime, 0));
			UpdateRunners();

			GraduallySpeedUpGame();
		}
		base.Update();
	}

	void LoopTunnelSectionsIfNeeded() {
		for (int i = 0; i < MAX_TUNNEL_SECTIONS; i++) {
			// Measured from the left wall's jittered y. With the defaults, the jitter (±0.2) is at
			// most half a section height (0.4), so neighboring sections cannot swap order, and
			// they recycle in index order.
			if(transform.position.y - tunnelSections[i].leftWall.transform.position.y > loopSectionsAtYDistFromCamera) {
				LoopTunnelSection(i);
			}
		}
	}

	void LoopTunnelSection(int section) {
		// When this section is the lowest, the previous index in the ring is the topmost section,
		// so the recycled section goes one height above it. With the defaults, section 0 leaves
		// first and moves from 0.5 to 6.9, just above section 15 at 6.5.
		int prevSectionIndex = section - 1;
		if(prevSectionIndex < 0) {
			prevSectionIndex = MAX_TUNNEL_SECTIONS - 1;
		}
		tunnelSections[section].baseYPos = tunnelSections[prevSectionIndex].baseYPos + sectionAvgHeight;
		PlaceWallsRandomlyForSection(section);
	}

	void UpdateCoins() {
		SpawnNewCoinSometimes();
		HideCoinsFarBehind();
	}

	void SpawnNewCoinSometimes() {
		if(Time.time - timestampLastCoinSpawned >= secToWaitTillNextCoinSpawn) {
			SpawnNewCoin();
			// The timer restarts even when no coin was placed, so a full pool or a failed point
			// search just skips this spawn.
			timestampLastCoinSpawned = Time.time;
			secToWaitTillNextCoinSpawn = Random.Range(minSecBeforeSpawnNewCoin, maxSecBeforeSpawnNewCoin);
		}
	}

	void SpawnNewCoin() {
		int indexOfNewCoin = GetIndexOfAHiddenCoin();
		if(indexOfNewCoin != -1) {
			Vector2 spawnPoint = Vector2.zero;
			if(GenerateSpawnPointForACoin(ref spawnPoint)) {
				Coin newCoin = coins[indexOfNewCoin];
				// Random.Range excludes its upper bound. In a solo game the owner is drawn over
				// MAX_PLAYERS colors, so only some coins carry player 0's color and give the
				// 3-point bonus.
				newCoin.owner = Random.Range(0, numPlayers == 1 ? MAX_PLAYERS : numPlayers);

				newCoin.sprite.color = PlayersColors.GetColorOfPlayerWithAlpha(newCoin.owner, prefabCoin.GetComponent<SpriteRenderer>().color.a);
				newCoin.collider.transform.position = spawnPoint;

				newCoin.collider.gameObject.SetActive(true);
			}
		}
	}

	/// <summary>
	/// Returns the first pooled coin whose object is inactive, or -1 when all MAX_COINS are
	/// showing.
	/// </summary>
	int GetIndexOfAHiddenCoin() {
		for (int i = 0; i < MAX_COINS; i++) {
			if(!coins[i].collider.gameObject.activeSelf) {
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Makes up to 100 independent tries and leaves pos untouched when all of them fail.
	/// </summary>
	bool GenerateSpawnPointForACoin(ref Vector2 pos) {
		for (int i = 0; i < 100; i++) {
			if(TryGenerateSpawnPointForACoin(ref pos)) {
				return true;
			}
		}
		return false;
	}

	void HideCoinsFarBehind() {
		foreach (var coin in coins) {
			if(coin.collider.gameObject.activeSelf) {
				// Coins more than hideCoinsAtYBelowCamera below the camera go back to the pool.
				if(transform.position.y - coin.collider.transform.position.y > hideCoinsAtYBelowCamera) {
					coin.collider.gameObject.SetActive(false);
				}
			}
		}
	}

	void UpdateRunners() {
		for (int i = 0; i < numPlayers; i++) {
			if(null != runners[i]) {
				UpdateRunner(i);
			}
		}
	}

	void UpdateRunner(int player) {
		// Equal x and y steps move the runner at 45 degrees, matching the tilt of its button.
		float moveDist = runnerSpeed*Time.deltaTime;
		float xMove = isRunnerMovingLeft[player] ? -moveDist : moveDist;
		runners[player].transform.Translate(xMove, moveDist, 0);

		// Collider2D.IsTouching reports contacts from the physics engine's last update, so a hit
		// is seen after the physics step that detects it.
		if(IsRunnerCollidingWithAWall(runners[player])) {
			KillRunnerOfPlayer(player);
			// A dead runner collects no coins in the same frame, and the round ends as soon as the
			// last runner dies.
			if(AreAllRunnersDead()) {
				EndRound();
			}
		} else {
			CheckIfPlayerPicksAnyCoins(player);
		}
	}

	bool IsRunnerCollidingWithAWall(Collider2D runner) {
		foreach (var section in tunnelSections) {
			if(runner.IsTouching(section.leftWall) || runner.IsTouching(section.rightWall)) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Nulls the player's slot so other loops skip it, and hides the player's turn button.
	/// </summary>
	void KillRunnerOfPlayer(int player) {
		AudioUtils.PlaySound(GetComponent<AudioSource>(), audioRunnerDeath);
		Destroy(runners[player].gameObject);
		runners[player] = null;
		turnButtons[player].gameObject.SetActive(false);
	}

	bool AreAllRunnersDead() {
		for (int i = 0; i < numPlayers; i++) {
			if(null != runners[i]) {
				return false;
			}
		}
		return true;
	}

	void CheckIfPlayerPicksAnyCoins(int player) {
		foreach (var coin in coins) {
			// Any runner can take any coin. A coin in the runner's own color is worth 3 points and
			// any other color 1, and the coin returns to the pool either way.
			if(coin.collider.gameObject.activeSelf && coin.collider.IsTouching(runners[player])) {
				if(coin.owner == player) {
					EarnPoints(3, player);
				} else {
					Earn1Point(player);
				}
				coin.collider.gameObject.SetActive(false);
			}
		}
	}

	void GraduallySpeedUpGame() {
		runnerSpeed += accelerateRunnerPerSec * Time.deltaTime;
	}

	/// <summary>
	/// One try at a spawn point: spawnCoinsAtYAboveCamera above the camera, at a random x between
	/// the walls of the section at that height and at least minCoinDistFromWalls from each. False
	/// when no section is at that height or the point is too near a wall.
	/// </summary>
	bool TryGenerateSpawnPointForACoin(ref Vector2 pos) {
		float y = transform.position.y + spawnCoinsAtYAboveCamera;
		for (int i = 0; i < MAX_TUNNEL_SECTIONS; i++) {
			TunnelSection section = tunnelSections[i];
			if(y >= section.baseYPos && y < section.baseYPos + sectionAvgHeight) {
				// halfRange spans the widest possible wall spread, 1.2 with the defaults, so x can
				// land anywhere between the outermost wall positions.
				float halfRange = sectionAvgWidth * 0.5f + maxWallXShift;
				float x = Random.Range(-halfRange, halfRange);
				// Rejects points within minCoinDistFromWalls of either wall's collider bounds.
				// With walls ending at -0.9 and 0.9 and a margin of 0.1, x must lie in [-0.8,
				// 0.8].
				if(x - minCoinDistFromWalls < section.leftWall.bounds.max.x || x + minCoinDistFromWalls > section.rightWall.bounds.min.x) {
					return false;
				}
				pos = new Vector2(x, y);
				return true;
			}
		}
		return false;
	}
}
