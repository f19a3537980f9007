/*
 * Plays the crossing, stepping, dodging, hunting and chameleon minigames through their scenes.
 * Private fields (pedestrians, steppers, humans, birds, bullets, insects) are read by name to
 * check them or move them mid-round. Most tests load the scene, seed Unity's random generator,
 * wait a second and click StartNewRound, then alternate taps and waits and compare the score
 * labels and round-end message with the two winner strings. To force a hit regardless of random
 * positions, some tests move a target straight onto a bullet or a tongue section.
 * AloneACatchRestartsTheTurnTimer runs the same one-player timing check on two scenes, with the
 * scene-specific catch passed in as a delegate.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Rounds of the crossing, stepping, dodging and hunting minigames, each played through its scene
/// as the program loads it, on the scene list's layout.
/// </summary>
public class CrossingAndHuntingTests
{
	/// <summary>
	/// The messages embed each player's colour as a rich-text hex tag, so they only match while
	/// PlayersColors gives these colours to players 0 and 1.
	/// </summary>
	const string Winner1 = "Player <color=#3398FFFF>1</color> wins!", Winner2 = "Player <color=#FF33CCFF>2</color> wins!";

	/// <summary>Loads the scene, seeds the draws the round makes and starts a round.</summary>
	static T LoadScrollingGame<T>(string scene, int seed) where T : GameSameScreenMultiplayerScored
	{
		Scene.Load(scene);
		T game = Scene.Script<T>();
		UnityEngine.Random.InitState(seed);
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");
		return game;
	}

	[Fact]
	public void CrossingStepsEarnPointsAndTheRoundEndsWhenCarAndPoliceHaveKilledEveryone()
	{
		var game = LoadScrollingGame<GameCrossing>("GameCrossing", 1);
		// Keeping the array reference lets the later asserts see its entries change as the round
		// runs.
		var pedestrians = Scene.Field<Collider2D[]>(game, "pedestrians");

		// A tap at the bottom left moves player 1 one step and scores at once.
		Scene.TapView(-0.9f, -1.2f);
		Assert.Equal("1", Scene.Text("PlayerScore"));
		EngineLoop.Wait(2);
		// Two seconds later, player 1's pedestrian is gone and player 2's is still there, so the
		// round goes on.
		Assert.Null(pedestrians[0]);
		Assert.NotNull(pedestrians[1]);
		Assert.Equal("", Scene.Text("RoundEndMessage"));

		// Player 2 never stepped, so after its pedestrian is also gone the round ends with player
		// 2 at 0.
		EngineLoop.Wait(12);
		Assert.Null(pedestrians[1]);
		Assert.Equal("0", Scene.Text("PlayerScore(Clone)"));
		Assert.Equal(Winner1, Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void Crossing2PedestrianRidesWithItsLaneUntilACarOfTheNextLaneKillsIt()
	{
		var game = LoadScrollingGame<GameCrossing2>("GameCrossing2", 5);
		var pedestrians = Scene.Field<Collider2D[]>(game, "pedestrians");
		// The lane speed is read before any taps; player 2's pedestrian is then expected to drift
		// at exactly this rate.
		float lane0Speed = Scene.Field<float[]>(game, "laneXSpeed")[0];

		Scene.TapView(-0.9f, -1.2f);
		Scene.TapView(0.9f, -1.2f);
		float x = pedestrians[1].transform.position.x;
		EngineLoop.Wait(0.5f);
		Assert.Null(pedestrians[0]);
		// The expected x is the start x plus speed × 0.5 s, compared to 2 decimals; for example, a
		// speed of 1.2 gives x + 0.6.
		Assert.Equal(x + lane0Speed * 0.5f, pedestrians[1].transform.position.x, 2);

		// Player 2's next step leads into the next lane, where it is killed within the second.
		// That leaves player 2 at 2 against 1 and ends the round.
		Scene.TapView(0.9f, -1.2f);
		EngineLoop.Wait(1);
		Assert.Equal("1", Scene.Text("PlayerScore"));
		Assert.Equal("2", Scene.Text("PlayerScore(Clone)"));
		Assert.Equal(Winner2, Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void StepsClimbsUntilAnOpenPitAndThePoliceHaveTakenEveryone()
	{
		var game = LoadScrollingGame<GameSteps>("GameSteps", 2);
		var steppers = Scene.Field<Collider2D[]>(game, "steppers");

		// Four taps, 0.3 s apart, give player 1 four steps, and player 1's stepper is gone by the
		// end of them.
		for (int i = 0; i < 4; i++)
		{
			Scene.TapView(-0.9f, -1.3f);
			EngineLoop.Wait(0.3f);
		}
		Assert.Null(steppers[0]);
		Assert.Equal("4", Scene.Text("PlayerScore"));
		Assert.Equal("", Scene.Text("RoundEndMessage"));

		EngineLoop.Wait(15);
		Assert.Equal("0", Scene.Text("PlayerScore(Clone)"));
		Assert.Equal(Winner1, Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void DodgersTouchMovesTheAvatarAndTheLastSurvivorWins()
	{
		Scene.Load("GameDodgers");
		var humans = Scene.Field<Collider2D[]>(Scene.Script<GameDodgers>(), "humans");
		UnityEngine.Random.InitState(1);
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");

		// The tap puts player 1's avatar exactly on the tapped world point, while player 2's
		// avatar stays at its start (0, 0.625).
		Scene.TapView(0.5f, -0.3f);
		Assert.Equal(new Vector3(0.5f, -0.3f, 0), humans[0].transform.position);
		Assert.Equal(new Vector3(0, 0.625f, 0), humans[1].transform.position);

		// After 2 s both players have 1 point and player 2's avatar is inactive; 1.5 s later
		// player 1's is too, with 3 points.
		EngineLoop.Wait(2);
		Assert.Equal("1", Scene.Text("PlayerScore"));
		Assert.Equal("1", Scene.Text("PlayerScore(Clone)"));
		Assert.False(humans[1].gameObject.activeSelf);
		Assert.Equal("", Scene.Text("RoundEndMessage"));

		EngineLoop.Wait(1.5f);
		Assert.False(humans[0].gameObject.activeSelf);
		Assert.Equal("3", Scene.Text("PlayerScore"));
		Assert.Equal("1", Scene.Text("PlayerScore(Clone)"));
		Assert.Equal(Winner1, Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void DodgersNewRoundPutsEveryOneOfFivePlayersBackInPlace()
	{
		// Five players; after the tap, the fifth avatar sits at the tapped point, checked to 4
		// decimals.
		Scene.Load("GameDodgers", _ => PlayerPrefs.SetInt("num_players", 5));
		var humans = Scene.Field<Collider2D[]>(Scene.Script<GameDodgers>(), "humans");
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");
		Scene.TapView(0.2f, 0.1f);
		Assert.Equal(0.2f, humans[4].transform.position.x, 4);
		Assert.Equal(0.1f, humans[4].transform.position.y, 4);

		// 61 s is past the round's time limit, so the round has ended; preparing the next one must
		// put the fifth avatar back at the origin.
		EngineLoop.Wait(61);
		Assert.NotEqual("", Scene.Text("RoundEndMessage"));
		EngineLoop.Click("PrepareToStartNewRound");
		Assert.Equal(Vector3.zero, humans[4].transform.position);
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void HuntBirdOfYourColourGivesThreeAnotherOne()
	{
		Scene.Load("GameHunt");
		var game = Scene.Script<GameHunt>();
		var birds = Scene.Field<Hunt.Bird[]>(game, "birds");
		var bullets = Scene.Field<SpriteRenderer[]>(game, "bullets");
		UnityEngine.Random.InitState(1);
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");
		EngineLoop.Wait(0.5f);

		// Player 1 shoots up from the bottom, player 2 down from the top; a bird of player 1's
		// colour is put in the way of each bullet.
		Scene.TapView(0, -0.5f);
		// A tap in the lower half of the view fires player 1's bullet.
		Assert.True(bullets[0].gameObject.activeSelf);
		// The bird is put 0.1 above the upward bullet, so the bullet reaches it within the next
		// 0.1 s. First throws if no active bird of player 1's colour exists.
		PutInTheWay(birds.First(b => b.gameObject.activeSelf && b.owner == 0), bullets[0], 0.1f);
		EngineLoop.Wait(0.1f);
		Assert.Equal("3", Scene.Text("PlayerScore"));

		Scene.TapView(0, 0.5f);
		// Player 2's bullet travels downward, so the bird goes 0.1 below it; player 2 gets 1 for
		// hitting player 1's colour.
		PutInTheWay(birds.First(b => b.gameObject.activeSelf && b.owner == 0), bullets[1], -0.1f);
		EngineLoop.Wait(0.1f);
		Assert.Equal("1", Scene.Text("PlayerScore(Clone)"));

		// Player 1's 3 against player 2's 1 decides the winner once the timer runs out.
		EngineLoop.Wait(60);
		Assert.Equal(Winner1, Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	/// <summary>
	/// Offsets the target along y only, keeping the shot's x and z.
	/// </summary>
	static void PutInTheWay(Component target, Component shot, float dy) =>
		target.transform.position = shot.transform.position + new Vector3(0, dy, 0);

	[Fact]
	public void ChameleonsEatWhatTheTongueCatchesThreeForYourColourElseOne()
	{
		Scene.Load("GameChameleons");
		var game = Scene.Script<GameChameleons>();
		var insects = Scene.Field<Chameleons.Insect[]>(game, "insects");
		Transform chameleon = Scene.Field<SpriteRenderer[]>(game, "chameleons")[0].transform;
		UnityEngine.Random.InitState(1);
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");
		EngineLoop.Wait(0.35f);

		// A touch near the bottom fires player 1's tongue; an insect of player 2's colour is put on
		// its second section, one of player 1's colour on its fourth.
		Scene.TapView(0.2667f, -1);
		// First throws unless both owners have an active insect; seed 1 fixes which ones are
		// active.
		var other = insects.First(i => i.gameObject.activeSelf && i.owner == 1);
		var own = insects.First(i => i.gameObject.activeSelf && i.owner == 0);
		other.transform.position = chameleon.GetChild(1).position;
		own.transform.position = chameleon.GetChild(3).position;
		// One frame is enough for both insects to be glued to the sections they were placed on,
		// but nothing has been eaten yet.
		EngineLoop.Frame();
		Assert.Equal(chameleon.GetChild(1), other.tongueSectionIsGluedTo.transform);
		Assert.Equal(chameleon.GetChild(3), own.tongueSectionIsGluedTo.transform);
		Assert.Equal("0", Scene.Text("PlayerScore"));

		// The insect on the second section is eaten first, for 1 point; 0.7 s later the one on the
		// fourth section adds 3, for 4.
		EngineLoop.Wait(2.1f);
		Assert.Equal("1", Scene.Text("PlayerScore"));
		EngineLoop.Wait(0.7f);
		Assert.Equal("4", Scene.Text("PlayerScore"));

		EngineLoop.Wait(60);
		Assert.Equal("0", Scene.Text("PlayerScore(Clone)"));
		Assert.Equal(Winner1, Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	/// <summary>
	/// A lone player catches something 1.5 s into the 2 s turn, which restarts the turn: the round
	/// goes on past 2 s and ends later with the new highscore.
	/// </summary>
	static void AloneACatchRestartsTheTurnTimer<T>(string scene, System.Action<T> catchOne) where T : Object
	{
		// One player is set before the scene runs, and the seed is set after it loads, as in the
		// other tests.
		Scene.Load(scene, _ => PlayerPrefs.SetInt("num_players", 1));
		UnityEngine.Random.InitState(1);
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");
		EngineLoop.Wait(1.5f);
		catchOne(Scene.Script<T>());
		// The catch at 1.5 s plus this 1.5 s makes 3 s, past the 2 s turn, yet the round is still
		// running because the catch restarted the turn.
		EngineLoop.Wait(1.5f);
		Assert.NotEqual("0", Scene.Text("PlayerScore"));
		Assert.Equal("", Scene.Text("RoundEndMessage"));

		// Polls once a second for at most 60 s and stops as soon as the round-end message appears.
		for (int t = 0; t < 60 && Scene.Text("RoundEndMessage") == ""; t++) EngineLoop.Wait(1);
		Assert.StartsWith("New highscore: ", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void AloneEachBirdHitOrInsectEatenRestartsTheTurnTimer()
	{
		// A bird is put in the way of the bullet shot up from the bottom.
		AloneACatchRestartsTheTurnTimer<GameHunt>("GameHunt", game =>
		{
			// The tap in the lower half fires the bullet that goes up from the bottom.
			Scene.TapView(0, -0.5f);
			PutInTheWay(Scene.Field<Hunt.Bird[]>(game, "birds").First(b => b.gameObject.activeSelf), Scene.Field<SpriteRenderer[]>(game, "bullets")[0], 0.1f);
		});
		// The tongue catches an insect at the mouth, where the chameleon eats it at once.
		AloneACatchRestartsTheTurnTimer<GameChameleons>("GameChameleons", game =>
		{
			// The tap near the bottom edge fires the tongue, and the insect is moved onto the
			// chameleon's own position.
			Scene.TapView(0, -1);
			Scene.Field<Chameleons.Insect[]>(game, "insects").First(i => i.gameObject.activeSelf).transform.position =
				Scene.Field<SpriteRenderer[]>(game, "chameleons")[0].transform.position;
		});
	}
}
