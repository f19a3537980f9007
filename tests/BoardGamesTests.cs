/*
 * Plays the board minigames (maze, second maze, jigsaw, polygons, bombs, rows) through their
 * scenes with seeded random draws and simulated taps, then checks the score labels and the
 * round-end message. StartRound writes the player count into player prefs inside the load
 * callback, seeds Unity's random generator, waits a second and clicks the start button; each test
 * then taps, waits and asserts. Loops that play until the round ends also stop at 60 seconds of
 * scene time, and that cap is asserted afterwards, so a round that never ends fails instead of
 * hanging. Every test ends by checking that the scene logged no exceptions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Rounds of the board minigames, played through their scenes as the program loads them.</summary>
public class BoardGamesTests
{
	/// <summary>Loads the scene, seeds the draws of its first round, and starts the round.</summary>
	static void StartRound(string scene, int seed, int numPlayers = 2)
	{
		Scene.Load(scene, _ => PlayerPrefs.SetInt("num_players", numPlayers));
		// The seed is set after the scene has loaded and before the start click. That fixes the
		// draws of the first round, which the exact expected scores in the tests depend on.
		UnityEngine.Random.InitState(seed);
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");
	}

	/// <summary>
	/// An empty round-end message means the round is still running; the play loops poll this after
	/// each batch of taps.
	/// </summary>
	static bool RoundEnded => Scene.Text("RoundEndMessage") != "";

	/// <summary>
	/// Sums the absolute differences of red, green and blue and ignores alpha. For example, (0.2,
	/// 0.6, 1) against (0.2, 0.6, 1.00005) differs by 5e-5, which is under 1e-4, so the two count
	/// as the same hue.
	/// </summary>
	static bool SameHue(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 1e-4f;

	[Fact]
	public void MiceSentOnByTheirButtonsEatCornUntilTheCatEatsThem()
	{
		StartRound("GameMaze", 3);
		// Both players' buttons are tapped every quarter second until the round ends or 60 s of
		// scene time have passed.
		while (!RoundEnded && Time.timeSinceLevelLoad < 60)
		{
			Scene.TapView(-0.8f, -1.3f);   // player 1's button
			Scene.TapView(0.8f, -1.3f);  // player 2's button
			EngineLoop.Wait(0.25f);
		}

		Assert.True(Time.timeSinceLevelLoad < 60);
		// The first score label is named PlayerScore and belongs to player 1; player 2's label is
		// a clone, so its name carries the (Clone) suffix.
		Assert.Equal("2", Scene.Text("PlayerScore"));
		Assert.Equal("3", Scene.Text("PlayerScore(Clone)"));
		// Player 2 ends with 3 against player 1's 2, so the message names player 2.
		Assert.Contains(">2</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	/// <summary>A visible fish on a tile of the player's territory (the floor in the player's colour), of the given colour.</summary>
	static Vector3 FishInTerritory(int player, int fishColour) =>
		Object.FindObjectsOfType<SpriteRenderer>().Where(s => s.name == "prefabFish(Clone)")
			.First(s => SameHue(s.transform.parent.GetComponent<SpriteRenderer>().color, PlayersColors.GetColorOfPlayer(player))
				&& SameHue(s.color, PlayersColors.GetColorOfPlayer(fishColour)))
			.transform.position;

	[Fact]
	public void CatsSentToFishInTheirTerritoryScoreThreeForTheirColourElseOne()
	{
		StartRound("GameMaze2", 2);
		// Each player taps a fish of player 1's colour on their own floor. First throws if no such
		// fish exists, so the seed must place one in each territory. Player 1 then scores 3 for
		// its own colour, and player 2 scores 1.
		Scene.Tap(FishInTerritory(0, 0));
		Scene.Tap(FishInTerritory(1, 0));
		EngineLoop.Wait(5);
		Assert.Equal("3", Scene.Text("PlayerScore"));
		Assert.Equal("1", Scene.Text("PlayerScore(Clone)"));

		// 5 + 56 = 61 s, which is past the end of the round.
		EngineLoop.Wait(56);
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ALonePlayersCatStarvesWithoutFish()
	{
		// With one player and seed 1, the round ends by itself within 20 s and shows score 0.
		StartRound("GameMaze2", 1, 1);
		EngineLoop.Wait(20);
		Assert.Equal("Your score: 0", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void TurnedTilesGlueOnMatchingEdgesUntilNoMatchIsLeft()
	{
		StartRound("GameJigsawPuzzle", 1);
		while (!RoundEnded && Time.timeSinceLevelLoad < 60)
		{
			// Taps a 6×6 grid whose centres are 0.2 apart, starting at (-0.5, 0.6); for example,
			// row 2, column 3 lands at (0.1, 0.2).
			for (int row = 0; row < 6; row++)
				for (int column = 0; column < 6; column++)
					Scene.Tap(new Vector3(-0.5f + 0.2f * column, 0.6f - 0.2f * row));
			EngineLoop.Wait(0.3f);
		}

		Assert.True(Time.timeSinceLevelLoad < 60);
		Assert.Equal("5", Scene.Text("PlayerScore"));
		Assert.Equal("3", Scene.Text("PlayerScore(Clone)"));
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));

		// The timer ends the next round while a tile turns; the round after starts with every tile at rest.
		var tiles = Scene.Field<object[][]>(Scene.Script<GameJigsawPuzzle>(), "tiles").SelectMany(r => r).Select(t => Scene.Field<Collider2D>(t, "collider").transform);
		EngineLoop.Click("PrepareToStartNewRound");
		EngineLoop.Click("StartNewRound");
		// The tap comes 59.9 s into the new round and turns the top-left tile. The timer expires
		// during the following 0.2 s wait, so the round ends while at least one tile is still
		// rotated.
		EngineLoop.Wait(59.9f);
		Scene.Tap(new Vector3(-0.5f, 0.6f));
		EngineLoop.Wait(0.2f);
		Assert.True(RoundEnded);
		Assert.Contains(tiles, t => t.localRotation != Quaternion.identity);
		EngineLoop.Click("PrepareToStartNewRound");
		// Preparing the next round must put every tile back to the identity rotation.
		Assert.All(tiles, t => Assert.Equal(Quaternion.identity, t.localRotation));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void TiltsMergeEqualShapesUntilTheLargestIsMade()
	{
		Scene.Load("GamePolygons");
		GamePolygons game = Scene.Script<GamePolygons>();
		// Indexed by tilt % 4, so the taps go left, down, right, up and then repeat from left.
		SpriteRenderer[] buttons = { game.btnLeft, game.btnDown, game.btnRight, game.btnUp };
		UnityEngine.Random.InitState(1);
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");

		// Taps go 0.1 s apart, and each tilt gets one wait before the next button.
		for (int tilt = 0; !RoundEnded && Time.timeSinceLevelLoad < 60; tilt++)
		{
			Scene.Tap(buttons[tilt % 4]);
			EngineLoop.Wait(0.1f);
		}

		Assert.True(Time.timeSinceLevelLoad < 60);
		// Player 1's 88 against player 2's 64 decides the winner.
		Assert.Equal("88", Scene.Text("PlayerScore"));
		Assert.Equal("64", Scene.Text("PlayerScore(Clone)"));
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	/// <summary>Screen points of the hidden numbers or bombs on screen, in the top or bottom half.</summary>
	static List<Vector3> Hidden(string prefab, bool top) =>
		Resources.FindObjectsOfTypeAll<SpriteRenderer>()
			.Where(s => s.name.StartsWith(prefab) && s.name.EndsWith("(Clone)") && !s.gameObject.activeSelf)
			.Select(s => Camera.main.WorldToScreenPoint(s.transform.position))
			.Where(p => p.x > 0 && p.x < Screen.width && p.y > Screen.height * 0.5f + 15 == top).ToList();

	/// <summary>
	/// Taps at most count of the matching hidden objects. Take stops early if fewer exist, so a
	/// short list taps fewer without failing.
	/// </summary>
	static void TapHidden(string prefab, bool top, int count)
	{
		// Hidden is evaluated once, before the first tap, so objects revealed by these taps do not
		// change the list being walked.
		foreach (Vector3 p in Hidden(prefab, top).Take(count)) EngineLoop.Tap(p.x, p.y);
	}

	[Fact]
	public void NumbersScoreForTheTerritorysOwnerAndBombsCostTen()
	{
		StartRound("GameBombs", 1);
		// Twelve hidden numbers in the top half are tapped first, then one bomb there; player 2 is
		// left at 2.
		TapHidden("prefabsNumbers", true, 12);   // player 2 owns the top half
		TapHidden("prefabBomb", true, 1);
		Assert.Equal("2", Scene.Text("PlayerScore(Clone)"));

		TapHidden("prefabsNumbers", false, 13);
		// The round survives thirteen numbers in the bottom half, and the bomb tapped next ends
		// it.
		Assert.False(RoundEnded);
		TapHidden("prefabBomb", false, 1);
		Assert.Equal("3", Scene.Text("PlayerScore"));
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ABombEndsTheRoundOfALonePlayer()
	{
		StartRound("GameBombs", 1, 1);
		TapHidden("prefabsNumbers", true, 1);
		TapHidden("prefabBomb", true, 1);
		// For a lone player, one number followed by a bomb ends the round with a highscore of 1.
		Assert.Equal("New highscore: 1!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	/// <summary>
	/// Uses the same grid geometry as the jigsaw taps: column × 0.2 to the right and row × 0.2 down
	/// from (-0.5, 0.6).
	/// </summary>
	static void TapTile(int row, int column) => Scene.Tap(new Vector3(-0.5f + 0.2f * column, 0.6f - 0.2f * row));

	[Fact]
	public void LinesOfThreeScoreUntilTheGridIsFull()
	{
		StartRound("GameRows", 1);
		TapTile(0, 0);
		// Waiting out player 2's turn hands the next tap back to player 1, which sets up the
		// alternation described below.
		EngineLoop.Wait(2.1f);   // player 2's turn times out
		// Row by row, players alternate: player 1 fills columns 1, 3, 5 and player 2 the rest.
		for (int tile = 1; tile < 36; tile++) TapTile(tile / 6, tile % 6);

		// Player 1 finishes with 12 lines and player 2 with 11 once the grid is full.
		Assert.Equal("12", Scene.Text("PlayerScore"));
		Assert.Equal("11", Scene.Text("PlayerScore(Clone)"));
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ThreeComputerPlayersTakeTurnsWithALonePlayer()
	{
		StartRound("GameRows", 1, 1);
		while (!RoundEnded && Time.timeSinceLevelLoad < 60)
		{
			// All 36 tiles are tapped on each pass, and passes repeat every 0.3 s until the round
			// ends.
			for (int tile = 0; tile < 36; tile++) TapTile(tile / 6, tile % 6);
			EngineLoop.Wait(0.3f);
		}

		// Thirty-six pieces on the board means every tile of the 6×6 grid was filled.
		Assert.Equal(36, Object.FindObjectsOfType<SpriteRenderer>().Count(s => s.name.StartsWith("prefabsPiecesPool")));
		Assert.Equal("New highscore: 2!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}
}
