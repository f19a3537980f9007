using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// A round of each runner and flyer minigame, played through its scene with two players, on the
/// ground, ceiling, lava and bars as the scene list lays them out.
/// </summary>
public class RunnersAndFlyersTests
{
	static void WaitUntil(Func<bool> condition)
	{
		for (int i = 0; i < 600 && !condition(); i++) EngineLoop.Frame();
	}

	/// <summary>Loads the game's scene with Random seeded and starts a round.</summary>
	static T Start<T>(int seed) where T : GameSameScreenMultiplayerScored
	{
		Scene.Load(typeof(T).Name);
		UnityEngine.Random.InitState(seed);
		T game = Scene.Script<T>();
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");
		return game;
	}

	static void AssertRoundEnd(string score1, string score2)
	{
		Assert.Equal(score1, Scene.Text("PlayerScore"));
		Assert.Equal(score2, Scene.Text("PlayerScore(Clone)"));
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void FlappersBirdKeptUpByFlapsScoresOnPassingTubesAndTheRoundEndsWhenTheLastBirdFalls()
	{
		Start<GameFlappers>(11);
		EngineLoop.Wait(0.6f);
		for (int i = 0; i < 3; i++)
		{
			Scene.TapView(-0.9f, -1.3f);
			EngineLoop.Wait(1.2f);
		}

		EngineLoop.Wait(3);
		AssertRoundEnd("1", "0");
	}

	[Fact]
	public void RunnersJumpOverAnObstacleScoresAndARunnerLeftOnTheGroundDies()
	{
		var game = Start<GameRunners>(1);
		var obstacles = Scene.Field<Collider2D[]>(game, "obstacles");
		WaitUntil(() => obstacles.Any(o => o.transform.position.x > -1 && o.transform.position.x < -0.5f));
		Scene.TapView(-0.9f, -1.2f);

		EngineLoop.Wait(4);
		AssertRoundEnd("1", "0");
	}

	[Fact]
	public void SwitchersFlipBetweenGroundAndCeilingPastObstaclesOnBothRows()
	{
		var game = Start<GameSwitchers>(1);
		var below = Scene.Field<Collider2D[]>(game, "obstaclesBelow");
		var above = Scene.Field<Collider2D[]>(game, "obstaclesAbove");
		// Player 1 starts on the ground, player 2 on the ceiling; player 1 flips up over the first
		// obstacle below, then down under the first one above, which then hits player 2.
		WaitUntil(() => below.Any(o => o.transform.position.x > 0.2f && o.transform.position.x < 0.4f));
		Scene.TapView(0, -1.3f);
		WaitUntil(() => above.Any(o => o.transform.position.x > -0.6f && o.transform.position.x < -0.4f));
		Scene.TapView(0, -1.3f);

		EngineLoop.Wait(3);
		AssertRoundEnd("2", "1");
	}

	[Fact]
	public void FloatersFlapBothGlidersOfAPlayerAndABarOnEitherKnocksOutThePlayer()
	{
		var game = Start<GameFloaters>(3);
		var upper = Scene.Field<Collider2D[]>(game, "upperFloaters");
		var lower = Scene.Field<Collider2D[]>(game, "lowerFloaters");
		var bar = UnityEngine.Object.FindObjectsOfType<Collider2D>().Where(c => c.name == "prefabLine(Clone)").ElementAt(2);
		for (int i = 0; i < 5; i++)
		{
			Scene.TapView(-0.9f, -1.3f);
			EngineLoop.Wait(0.4f);
			// Player 2 does not flap: its upper glider meets the third bar of the opening run,
			// when the second bar alone has passed it.
			if (i == 0) upper[1].transform.position = bar.transform.position;
		}
		Assert.InRange(upper[0].transform.position.y, 0.5f, 1.5f);
		Assert.InRange(lower[0].transform.position.y, -1.5f, -0.5f);

		lower[0].transform.position = bar.transform.position;
		EngineLoop.Frame();
		AssertRoundEnd("2", "1");
	}

	[Fact]
	public void JumpersLivingOnesScoreForEachPlatformSunkBelowTheLava()
	{
		var game = Start<GameJumpers>(1);
		var jumpers = Scene.Field<Collider2D[]>(game, "jumpers");
		Scene.TapView(-0.9f, -1.2f);
		EngineLoop.Wait(0.6f);
		// A platform comes under player 1 on its way down; player 2 rides the first one into the
		// lava.
		Scene.Field<BoxCollider2D[]>(game, "platforms")[1].transform.position = jumpers[0].transform.position + new Vector3(0, -0.15f, 0);

		EngineLoop.Wait(2);
		AssertRoundEnd("3", "0");
	}

	[Fact]
	public void TunnelRunnersTurnPickCoinsWorthThreeInTheirColourAndDieOnWalls()
	{
		var runners = Scene.Field<Collider2D[]>(Start<GameTunnel>(1), "runners");
		for (int i = 0; i < 6; i++)
		{
			EngineLoop.Wait(0.5f - 4 * EngineLoop.FrameSeconds);
			Scene.TapView(-0.9f, -1.2f);
			Scene.TapView(0.9f, -1.2f);
		}
		// The first two coins come into the runners' paths: the first is in player 1's colour, the
		// second is not in player 2's.
		var coins = UnityEngine.Object.FindObjectsOfType<Collider2D>().Where(c => c.name == "prefabCoin(Clone)").ToArray();
		coins[0].transform.position = runners[0].transform.position;
		coins[1].transform.position = runners[1].transform.position;

		EngineLoop.Wait(3);
		AssertRoundEnd("3", "1");
	}
}
