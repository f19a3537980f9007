using System.Collections;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Rounds of Football, ParticleCannon, Castles and CastlesTeamed, played through their scenes.</summary>
public class BallAndCastleTests
{
	static void WaitForRoundEnd(float maxSeconds)
	{
		for (float t = 0; t < maxSeconds && Scene.Text("RoundEndMessage") == ""; t += 1) EngineLoop.Wait(1);
	}

	/// <summary>The castle owned by a player, one of its roads and the neutral castle it leads to.</summary>
	static (object castle, Collider2D road, object neutral) CastleAndRoadToNeutral(Object game, int player)
	{
		object castle = Scene.Field<object[]>(game, "castles").First(c => Scene.Field<int>(c, "owner") == player);
		IList neighbours = Scene.Field<IList>(castle, "connectedCastles");
		int i = Enumerable.Range(0, neighbours.Count).Last(n => Scene.Field<int>(neighbours[n], "owner") == -1);
		return (castle, Scene.Field<IList>(castle, "connectedRoads")[i] as Collider2D, neighbours[i]);
	}

	/// <summary>
	/// Player 1's full castle sends armies of 0.5 and 0.25 to a neutral castle; the population that
	/// castle has once player 1 takes it.
	/// </summary>
	static float PopulationOfANeutralCastleTakenByTwoArmies(Object game)
	{
		var (home, road, neutral) = CastleAndRoadToNeutral(game, 0);
		// Near the road's far end, clear of the home castle's other roads.
		Vector3 onRoad = road.transform.position + (road.transform.position - Scene.Field<Collider2D>(home, "castleCollider").transform.position) * 0.6f;
		EngineLoop.Wait(10); // the castle grows to its maximum
		Scene.Tap(onRoad);
		Scene.Tap(onRoad);
		Assert.Equal(0.25f, Scene.Field<float>(home, "population"), 2);
		for (int i = 0; i < 300 && Scene.Field<int>(neutral, "owner") != 0; i++) EngineLoop.Frame();
		return Scene.Field<float>(neutral, "population");
	}

	[Fact]
	public void FootballBounceOffAReflectorIntoTheOtherGateScoresAndTheTimerEndsTheRound()
	{
		Scene.Load("GameFootball");
		EngineLoop.Wait(1);
		Random.InitState(28); // the ball starts down, at player 1's own gate
		EngineLoop.Click("StartNewRound");
		Scene.Tap(new Vector3(0.06f, -0.6f)); // player 1's reflector in its way bounces it up into player 2's gate
		EngineLoop.Wait(3);
		Assert.Equal("1", Scene.Text("PlayerScore"));
		Assert.Equal("0", Scene.Text("PlayerScore(Clone)"));

		EngineLoop.Wait(60);
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void FootballSoloPlayerScoresIntoTheComputersGateAndLosesAtTheirOwn()
	{
		Scene.Load("GameFootball", _ => PlayerPrefs.SetInt("num_players", 1));
		EngineLoop.Wait(1);
		Random.InitState(141);
		EngineLoop.Click("StartNewRound");
		Scene.Tap(new Vector3(0, 0.9f)); // the computer's half, on the ball's way: no reflector there in solo play
		Scene.Tap(new Vector3(0, -0.05f));
		EngineLoop.Wait(2);
		Assert.Equal("1", Scene.Text("PlayerScore"));

		var game = Scene.Script<GameFootball>();
		Scene.Field<Collider2D>(game, "ball").transform.position = Scene.Field<Collider2D[]>(game, "gates")[0].transform.position;
		EngineLoop.Frame();
		Assert.Equal("New highscore: 1!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ParticleCannonSoloGivesThreeForTheOwnColourAndEndsAtTheGate()
	{
		Scene.Load("GameParticleCannon", _ => PlayerPrefs.SetInt("num_players", 1));
		EngineLoop.Wait(1);
		Random.InitState(2411); // the first particle, of player 1's colour, heads for the gate's middle
		EngineLoop.Click("StartNewRound");
		Scene.Tap(new Vector3(0.5f, 0));
		EngineLoop.Wait(3);

		Assert.Equal("3", Scene.Text("PlayerScore"));
		Assert.Equal("New highscore: 3!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ParticleCannonMiddleRightBandScoresOneForAnotherColourWithFiveAndSixPlayers()
	{
		foreach (int players in new[] { 5, 6 })
		{
			Scene.Load("GameParticleCannon", _ => PlayerPrefs.SetInt("num_players", players));
			EngineLoop.Wait(1);
			Random.InitState(234); // the first particle, of player 6's colour, crosses the right side at y 0.37
			EngineLoop.Click("StartNewRound");
			Scene.Tap(new Vector3(0.5f, 0.37f)); // player 3's band is drawn up to 2.5 * 0.1667
			EngineLoop.Wait(3);

			var scores = Scene.Field<UnityEngine.UI.Text[]>(Scene.Script<GameParticleCannon>(), "scoreDisplays");
			Assert.Equal(new[] { "0", "0", "1", "0", "0" }, scores.Take(5).Select(t => t.text));
			Assert.Empty(Scene.Exceptions);
		}
	}

	[Fact]
	public void CastlesArmiesWearDownThenCaptureANeutralCastle()
	{
		Scene.Load("GameCastles", _ => Random.InitState(1));
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");
		// The first army wears the castle down to the minimum (0.1), the second keeps its surplus there.
		Assert.Equal(0.15f, PopulationOfANeutralCastleTakenByTwoArmies(Scene.Script<GameCastles>()), 3);
		EngineLoop.Wait(2);

		Assert.Equal("2", Scene.Text("PlayerScore"));
		EngineLoop.Wait(50);
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void CastlesSoloPlayerLosesTheirCastleToTheComputers()
	{
		Scene.Load("GameCastles", _ => { PlayerPrefs.SetInt("num_players", 1); Random.InitState(1); });
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");
		WaitForRoundEnd(600);

		Assert.Equal("0", Scene.Text("PlayerScore"));
		Assert.Equal("Your score: 0", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void CastlesTeamedRoundEndsWithTheLastTeamsPlayersFromTheStartDialog()
	{
		Scene.Load("GameCastlesTeamed", _ => Random.InitState(1));
		EngineLoop.Wait(1);
		EngineLoop.Click("CycleTypeOfPlayer", "2"); // computer (medium)
		for (int i = 0; i < 3; i++) EngineLoop.Click("CycleTypeOfPlayer", "3"); // off
		for (int i = 0; i < 2; i++) EngineLoop.Click("CycleTypeOfPlayer", "4"); // computer (easy)
		EngineLoop.Click("CycleTeamOfPlayer", "4"); // team 2
		EngineLoop.Click("StartNewRound");
		// The computers have worn the castle down to the minimum (0.1): the first army keeps 0.4 there.
		Assert.Equal(0.4f, PopulationOfANeutralCastleTakenByTwoArmies(Scene.Script<GameCastlesTeamed>()), 3);
		WaitForRoundEnd(600);

		Assert.Matches(@"^Players <color=#\w+>3</color>, <color=#\w+>5</color> win!$", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}
}
