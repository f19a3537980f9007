/*
 * Runs a same-screen multiplayer endless runner: each player has a runner and an on-screen jump
 * button, obstacles slide left along the ground, and a player scores each time an obstacle passes
 * their runner's x position. Scheduling a round removes obstacles and rebuilds the runners frozen
 * in place. Starting it spawns MAX_OBSTACLES obstacles, restores gravity and the initial spacing
 * and speed, and sets them moving, and ending it freezes everything again. Each Runner component
 * forwards its trigger contacts to OnRunnerEnteredCollisionWith, which handles landing on the
 * ground and death on an obstacle, and ends the round once no runner is left. Dead runners stay as
 * null entries in runners, and the loops that touch runners skip them.
 */
using UnityEngine;
  
using Runners;

public class GameRunners : GameSameScreenMultiplayerScored
{

	// Prefabs:
	// -----------------------------------
	public Collider2D[] prefabRunnersPool = new Collider2D[MAX_PLAYERS];
	public SpriteRenderer prefabJumpButton;
	public Collider2D ground;

	// Set or generated programatically
	// ---------------------------------------
	private Collider2D[] runners;
	/// <summary>
	/// One button per player, indexed like runners; a button is hidden when its runner dies and
	/// shown again when a round is scheduled.
	/// </summary>
	private SpriteRenderer[] jumpButtons;

	// Settings:
	// --------------------------------------
	[CanBeNegative]
	[CanBeZero]
	public float leftmostRunnerXPos = -1f;

	[CanBeNegative]
	[CanBeZero]
	public float desiredDistanceBtwRunners = 0.25f, maxRightmostRunnerXPos = -0.5f;

	/// <summary>
	/// A ground jump starts at ySpeedAfterJump, and the n-th mid-air jump since then gets
	/// ySpeedAfterJump minus n times yPowerLossPerMidAirJump, floored at 0. gravity is the
	/// gravityScale used while a runner is airborne.
	/// </summary>
	public float ySpeedAfterJump = 5f, yPowerLossPerMidAirJump = 1f, gravity = 1f;

	/// <summary>
	/// Bounds of the random gap when a looped obstacle is placed after its predecessor. Both shrink
	/// once per second, and with the defaults min goes from 1 to 0.1 in 90 steps and max from 3 to
	/// 1 in 200 steps.
	/// </summary>
	public float initialMinXDistanceBtwObstacles = 1f, decreaseMinXDistanceBtwObstaclesPerSec = 0.01f;
	public float finalMinXDistanceBtwObstacles = 0.1f;
	private float minXDistanceBtwObstacles = 1f;

	public float initialMaxXDistanceBtwObstacles = 3f, decreaseMaxXDistanceBtwObstaclesPerSec = 0.01f;
	public float finalMaxXDistanceBtwObstacles = 1f;
	private float maxXDistanceBtwObstacles = 3f;

	/// <summary>
	/// Speed is multiplied once per second, so with the defaults it goes 1, 1.05, 1.1025 and so on
	/// until it is capped at 4 on the 29th step.
	/// </summary>
	public float initialObstaclesSpeed = 1f, multiplyObstaclesSpeedPerSecBy = 1.05f;
	public float finalObstaclesSpeed = 4f;
	private float obstaclesSpeed = 1f;

	// Obstacles:
	// ----------------------------
	public Collider2D prefabObstacle;
	private Collider2D[] obstacles;
	const int MAX_OBSTACLES = 16;
    /// <summary>
    /// x of each obstacle at the end of the previous Update, so that a crossing of a runner's x
    /// between two frames can be detected.
    /// </summary>
    private float[] obstaclesXPosInPrevUpdate = new float[MAX_OBSTACLES];

	/// Sounds:
	// --------------------------------------
	public AudioClip audioRunnerDeath, audioJump, audioMidAirJump, audioLanding;

	// Runners state:
	// -----------------------------------
	private bool[] isRunnerOnGround;
	private int[] numMidAirJumpsPerformedByRunner;

	// Timings:
	// -------------------------------------
	private float timestapLastObstaclesDensityUpdate;

	// --------------------------------------
	// --------------------------------------


	protected override void OnAwake()
	{
		base.OnAwake();

		if (prefabRunnersPool.Length < MAX_PLAYERS)
		{
			Debug.LogError("prefabRunnersPool.Length=" + prefabRunnersPool.Length + "!, must be at least " + MAX_PLAYERS);
		}

		CreateJumpButtons();
		// Sized by numPlayers and indexed like runners and jumpButtons.
		isRunnerOnGround = new bool[numPlayers];
		numMidAirJumpsPerformedByRunner = new int[numPlayers];
	}

	protected override void ApplyCurrentGUITheme()
	{
		base.ApplyCurrentGUITheme();

		ground.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
	}

	private void CreateJumpButtons()
	{
		jumpButtons = new SpriteRenderer[numPlayers];

		Vector3[] jumpButtonsPositions = CalculateJumpButtonsPositons();

		for (int player = 0; player < numPlayers; player++)
		{
			jumpButtons[player] = Instantiate(prefabJumpButton.gameObject, jumpButtonsPositions[player], prefabJumpButton.transform.localRotation).GetComponent<SpriteRenderer>();
			jumpButtons[player].color = PlayersColors.GetColorOfPlayerWithAlpha(player, prefabJumpButton.color.a);
		}
	}

	/// <summary>
	/// Fixed layouts for 1 to 6 players; any other count logs an error and leaves every position at
	/// Vector3.zero.
	/// </summary>
	private Vector3[] CalculateJumpButtonsPositons()
	{
		Vector3[] jumpButtonsPositions = new Vector3[numPlayers];

		if (numPlayers == 1)
		{
			jumpButtonsPositions[0] = (new Vector3(0, -1.2f, 1));
		}
		else if (numPlayers == 2)
		{
			jumpButtonsPositions[0] = (new Vector3(-.9f, -1.2f, 1));
			jumpButtonsPositions[1] = (new Vector3(.9f, -1.2f, 1));
		}
		else if (numPlayers == 3)
		{
			jumpButtonsPositions[0] = (new Vector3(-.9f, -1.2f, 1));
			jumpButtonsPositions[1] = (new Vector3(0, -1.2f, 1));
			jumpButtonsPositions[2] = (new Vector3(.9f, -1.2f, 1));
		}
		else if (numPlayers == 4)
		{
			jumpButtonsPositions[0] = (new Vector3(-.9f, -1.2f, 1));
			jumpButtonsPositions[1] = (new Vector3(0, -1.2f, 1));
			jumpButtonsPositions[2] = (new Vector3(.9f, -1.2f, 1));
			jumpButtonsPositions[3] = (new Vector3(.9f, 1.5f, 0));
		}
		else if (numPlayers == 5)
		{
			jumpButtonsPositions[0] = (new Vector3(-.9f, -1.2f, 1));
			jumpButtonsPositions[1] = (new Vector3(0, -1.2f, 1));
			jumpButtonsPositions[2] = (new Vector3(.9f, -1.2f, 1));
			jumpButtonsPositions[3] = (new Vector3(.9f, 1.5f, 0));
			jumpButtonsPositions[4] = (new Vector3(.9f, 0.3f, 0));
		}
		else if (numPlayers == 6)
		{
			jumpButtonsPositions[0] = (new Vector3(-.9f, -1.2f, 1));
			jumpButtonsPositions[1] = (new Vector3(0, -1.2f, 1));
			jumpButtonsPositions[2] = (new Vector3(.9f, -1.2f, 1));
			jumpButtonsPositions[3] = (new Vector3(.9f, 1.5f, 0));
			jumpButtonsPositions[4] = (new Vector3(.9f, .75f, 0));
			jumpButtonsPositions[5] = (new Vector3(.9f, .0f, 0));
		}
		else
		{
			Debug.LogError("Unexpected number of players: " + numPlayers);
		}

		return jumpButtonsPositions;
	}

	private void ShowAllJumpButtons()
	{
		foreach (SpriteRenderer jumpButton in jumpButtons)
		{
			jumpButton.gameObject.SetActive(true);
		}
	}
	

	// Runners:
	// --------------------------------------

	private void CreateRunners()
	{
		CleanUpRunners();

		runners = new Collider2D[numPlayers];


		float distanceBtwRunners = 0;
		if (numPlayers > 1)
		{
			// Spacing shrinks to fit the span from leftmostRunnerXPos to maxRightmostRunnerXPos.
			// With the defaults and 4 players: min(0.25, 0.5 / 3) ≈ 0.167, so runners sit at -1,
			// -0.833, -0.667 and -0.5.
			distanceBtwRunners = Mathf.Min(desiredDistanceBtwRunners, (maxRightmostRunnerXPos - leftmostRunnerXPos) / (numPlayers - 1));
		}

		Collider2D[] runnersSkins = RandomnessUtils.CreateRandomShallowSubsetOfSet(prefabRunnersPool, numPlayers);
		for (int player = 0; player < numPlayers; player++)
		{
			float xPos = leftmostRunnerXPos + distanceBtwRunners * player;
			Vector3 pos = new Vector3(xPos, 0, 0);
			runners[player] = Instantiate(runnersSkins[player].gameObject, pos, runnersSkins[player].transform.localRotation).GetComponent(typeof(Collider2D)) as Collider2D;
			
			runners[player].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(player, runnersSkins[player].GetComponent<SpriteRenderer>().color.a);

			// The Runner sends its trigger contacts back to this game, so BindToGame must run
			// before the runner can touch anything.
			runners[player].gameObject.AddComponent<Runners.Runner>().BindToGame(this);
		}

	}

	private void CleanUpRunners()
	{
		if (runners != null)
		{
			foreach (Collider2D runner in runners)
			{
				if (null != runner)
				{
					Destroy(runner.gameObject);
				}
			}
		}

		runners = null;
	}

	protected override void OnNewRoundScheduled()
	{
		// Obstacles stay null from here until OnRoundStarted creates them, which is why stopping
		// and resuming obstacle movement check for null.
		CleanUpObstacles();
        CreateRunners();
        FreezeRunners();
		StopObstaclesMovement();
		ShowAllJumpButtons();
	}

	private void FreezeRunners()
	{
		foreach (Collider2D runner in runners)
		{
			if (null != runner)
			{
				runner.GetComponent<Rigidbody2D>().gravityScale = 0;
				runner.GetComponent<Rigidbody2D>().velocity = Vector3.zero;
			}
		}
	}

	private void UnfreezeRunners()
	{
		foreach (Collider2D runner in runners)
		{
			if (null != runner)
			{
				runner.GetComponent<Rigidbody2D>().gravityScale = gravity;
			}
		}
	}

	protected override void OnRoundStarted()
	{
		CreateObstacles();
		UnfreezeRunners();
		// Reset comes before ResumeObstaclesMovement so the new obstacles move at
		// initialObstaclesSpeed rather than at the previous round's speed.
		ResetObstaclesDensityAndSpeed();
		ResumeObstaclesMovement();
	}

	protected override void OnRoundEnded()
	{
		FreezeRunners();
		StopObstaclesMovement();
	}

	protected override void HandleOnTouchDownEvent(Vector3 tapPos)
	{
		// Only the frontmost sprite counts, so one tap makes at most one player jump.
		SpriteRenderer spriteRenderer = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);

		for (int player = 0; player < numPlayers; player++)
		{
			if (jumpButtons[player] == spriteRenderer)
			{
				TryPerformJumpForPlayer(player);
				break;
			}
		}
	}

	private void TryPerformJumpForPlayer(int player)
	{
		if (null != runners[player])
		{
			if (isRunnerOnGround[player])
			{
				PerformJumpForPlayer(player);
			}
			else
			{
				PerformMidAirJumpForPlayer(player);
			}
		}
	}

	private void PerformJumpForPlayer(int player)
	{
		var runnerRBD = runners[player].GetComponent<Rigidbody2D>();
		runnerRBD.velocity = new Vector2(0, ySpeedAfterJump);
		// Landing sets gravityScale to 0, so a ground jump has to restore it.
		runnerRBD.gravityScale = gravity;

		AudioUtils.PlaySound(GetComponent<AudioSource>(), audioJump);

		numMidAirJumpsPerformedByRunner[player] = 0;
		isRunnerOnGround[player] = false;
	}

	private void PerformMidAirJumpForPlayer(int player)
	{
		numMidAirJumpsPerformedByRunner[player]++;

		// With the defaults the mid-air jumps after a ground jump get 4, 3, 2, 1 and then 0, which
		// only stops the runner's vertical motion.
		float ySpeedForMidAirJump = Mathf.Max(0, ySpeedAfterJump - numMidAirJumpsPerformedByRunner[player] * yPowerLossPerMidAirJump);
		runners[player].GetComponent<Rigidbody2D>().velocity = new Vector2(0, ySpeedForMidAirJump);

		AudioUtils.PlaySound(GetComponent<AudioSource>(), audioMidAirJump);

		isRunnerOnGround[player] = false;
	}

	public void OnRunnerEnteredCollisionWith(Collider2D runner, Collider2D otherCollider)
	{
		if (otherCollider == ground)
		{
			OnRunnerLanded(runner);

			AudioUtils.PlaySound(GetComponent<AudioSource>(), audioLanding);
		}
		else if (IsColliderAnObstacle(otherCollider))
		{
			KillRunner(runner);

			if (AreAllRunnersDead())
			{
				EndRound();
			}
		}
	}

	private bool IsColliderAnObstacle(Collider2D collider)
	{
		if (obstacles != null)
		{
			foreach (var obstacle in obstacles)
			{
				if (obstacle == collider)
				{
					return true;
				}
			}
		}

		return false;
	}

	private void KillRunner(Collider2D runner)
	{
		int runnerIndex = System.Array.IndexOf(runners, runner);
		// IndexOf gives -1 for a runner that is no longer in runners, so a further contact for an
		// already removed runner does nothing.
		if (runnerIndex != -1)
		{
			AudioUtils.PlaySound(GetComponent<AudioSource>(), audioRunnerDeath);

			Destroy(runner.gameObject);
			runners[runnerIndex] = null;
			jumpButtons[runnerIndex].gameObject.SetActive(false);
		}
	}

	private bool AreAllRunnersDead()
	{
		for (int player = 0; player < numPlayers; player++)
		{
			if (null != runners[player])
			{
				return false;
			}
		}

		return true;
	}

	// Game loop:
	// -------------------------------------

	protected override void Update()
	{
		base.Update(); // It might call EndRound() which makes IsGameInteractable() return false

		if (IsGameInteractable())
		{
			// Looping runs before the pass check, so a looped obstacle's recorded previous x is
			// below -2, left of runners placed as the defaults place them, and its jump to x >= 2
			// scores nothing.
			LoopObstaclesIfNeeded();
            CheckIfObstaclesMovedPastRunners();
			MakeObstaclesDenserAndFaster();
		}
	}

	private void LoopObstaclesIfNeeded()
	{
		for (int i = 0; i < MAX_OBSTACLES; i++)
		{
			// New obstacles are created at x = -1000, so all of them are placed on the first
			// interactable Update.
			if (obstacles[i].transform.position.x < -2f)
			{
				LoopObstacle(i);
			}
		}
	}

	private void CleanUpObstacles()
	{
		if (obstacles != null)
		{
			foreach (Collider2D obstacle in obstacles)
			{
                Destroy(obstacle.gameObject);
			}
		}

		obstacles = null;
	}

	private void CreateObstacles()
	{
		obstacles = new Collider2D[MAX_OBSTACLES];
        for (int i = 0; i < MAX_OBSTACLES; i++)
        {
            obstacles[i] = Instantiate(prefabObstacle.gameObject, new Vector3(-1000, 100 * i, 0), Quaternion.identity).GetComponent(typeof(Collider2D)) as Collider2D;
		}

		minXDistanceBtwObstacles = initialMinXDistanceBtwObstacles;
	}

	private void LoopObstacle(int obstacle)
	{
		int prevObstacle = obstacle - 1;
		if (prevObstacle < 0)
		{
			prevObstacle = MAX_OBSTACLES - 1;
		}

		// Obstacles follow their predecessor in index order, with obstacle 0 following the last
		// one. On the first placement obstacle 0 follows an obstacle still at -1000 and is clamped
		// to x = 2; obstacle 1 then lands 1 to 3 units beyond it with the defaults, and so on. No
		// obstacle is ever placed left of x = 2.
		float xPos = obstacles[prevObstacle].transform.position.x + Random.Range(minXDistanceBtwObstacles, maxXDistanceBtwObstacles);
		if (xPos < 2f)
		{
			xPos = 2;
		}
		float yPos = ground.transform.position.y + 0.1f;
		obstacles[obstacle].transform.position = new Vector3(xPos, yPos, 0);
		obstacles[obstacle].transform.localRotation = Quaternion.identity;
	}

	private void StopObstaclesMovement()
	{
		if (obstacles != null)
		{
            for (int i = 0; i < MAX_OBSTACLES; i++)
            {
				obstacles[i].GetComponent<Rigidbody2D>().velocity = Vector2.zero;
			}
		}
	}

	private void ResumeObstaclesMovement()
	{
		if (obstacles != null)
		{
            for (int i = 0; i < MAX_OBSTACLES; i++)
            {
				obstacles[i].GetComponent<Rigidbody2D>().velocity = new Vector2(-obstaclesSpeed, 0);
			}
		}
	}

	private void CheckIfObstaclesMovedPastRunners()
	{
		for (int obstacle = 0; obstacle < MAX_OBSTACLES; obstacle++)
		{
			for (int player = 0; player < numPlayers; player++)
			{
				if (null != runners[player])
				{
                    CheckIfObstacleMovedPastRunner(obstacle, player);
				}
			}

			obstaclesXPosInPrevUpdate[obstacle] = obstacles[obstacle].transform.position.x;
		}
	}

    private void CheckIfObstacleMovedPastRunner(int obstacle, int player)
    {
        float runnerXPos = runners[player].transform.position.x;
        if (obstaclesXPosInPrevUpdate[obstacle] > runnerXPos)
        {
            // A point is scored on the frame the obstacle goes from right of the runner to left of
            // it; being exactly at the runner's x on either frame does not count.
            if (obstacles[obstacle].transform.position.x < runnerXPos)
            {
                Earn1Point(player);
            }
        }
    }

	private void MakeObstaclesDenserAndFaster()
	{
		// The timestamp starts at 0, so the first interactable Update applies a step at once;
		// after that, steps are more than one second apart whatever the frame rate.
		if (Time.time - timestapLastObstaclesDensityUpdate > 1.0f)
		{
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
		float prevObstaclesSpeed = obstaclesSpeed;

		obstaclesSpeed = Mathf.Min(finalObstaclesSpeed, obstaclesSpeed * multiplyObstaclesSpeedPerSecBy);

		// Velocities are only rewritten when the speed actually rose, so once it is capped at
		// finalObstaclesSpeed there are no further writes.
		if (obstaclesSpeed > prevObstaclesSpeed && obstacles != null)
		{
            for (int i = 0; i < MAX_OBSTACLES; i++)
            {
				obstacles[i].GetComponent<Rigidbody2D>().velocity = new Vector2(-obstaclesSpeed, 0);
			}
		}
	}

	private void OnRunnerLanded(Collider2D runner)
	{
		int runnerIndex = System.Array.IndexOf(runners, runner);
		if (runnerIndex != -1)
		{
			isRunnerOnGround[runnerIndex] = true;
			numMidAirJumpsPerformedByRunner[runnerIndex] = 0;

			var runnerRBD = runner.GetComponent<Rigidbody2D>();
			runnerRBD.gravityScale = 0;
			runnerRBD.velocity = new Vector2(runnerRBD.velocity.x, 0);

			// Gravity and vertical velocity are zeroed, and the runner is snapped so that its
			// collider's bottom sits on the ground collider's top: ground y plus half the ground
			// height plus half the runner height.
			runner.transform.position = new Vector2(runner.transform.position.x, ground.transform.position.y + ground.bounds.size.y * 0.5f + runner.bounds.size.y * 0.5f);
		}
	}}

namespace Runners
{
	/// <summary>
	/// Added to each runner when it is created; relays the runner's 2D trigger entries, with its
	/// own collider, to the bound GameRunners.
	/// </summary>
	[RequireComponent(typeof(Collider2D))]
	[RequireComponent(typeof(SpriteRenderer))]
	[RequireComponent(typeof(Rigidbody2D))]
	public class Runner : CheckedMonoBehaviour
	{

		private GameRunners game;

		public void BindToGame(GameRunners game)
		{
			this.game = game;
		}

		public void OnTriggerEnter2D(Collider2D otherCollider)
		{
			game.OnRunnerEnteredCollisionWith(GetComponent(typeof(Collider2D)) as Collider2D, otherCollider);
		}
	}

}
