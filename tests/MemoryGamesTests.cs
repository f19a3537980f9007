/*
 * Plays the memory and sequence minigames, entering each through the start screen as a user would:
 * set the player count, load the scene, then seed with 3 and start the round. Private fields
 * (tiles, shapes used this turn, cards, the correct sequence, insects) are read by name to find
 * the right or wrong object to tap. Each test taps that collider or renderer and checks the score
 * labels, the turn owner or the final message.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Memory and sequence minigames: RecallShapes, Pairs, Dancers, Smasher, Conveyer.</summary>
public class MemoryGamesTests
{
	/// <summary>
	/// The player count goes through the start screen's SetNumPlayers button, not player prefs.
	/// Every test uses seed 3, set after the minigame scene has loaded.
	/// </summary>
	static void StartRound(string scene, int players)
	{
		Scene.Load("StartScreen");
		EngineLoop.Click("SetNumPlayers", "" + players);
		EngineLoop.Click("LoadScene", scene);
		EngineLoop.Wait(0.5f);
		UnityEngine.Random.InitState(3);
		EngineLoop.Click("StartNewRound");
	}

	/// <summary>
	/// Cast&lt;object&gt; on a System.Array yields every element of a rectangular array but only
	/// the rows of a jagged one, which is why the Conveyer test flattens a second time.
	/// </summary>
	static object[] Tiles(object game) => ((System.Array)Scene.Field<object>(game, "tiles")).Cast<object>().ToArray();

	[Fact]
	public void RecallShapesScoresTheRememberedShapeAmongDecoys()
	{
		StartRound("GameRecallShapes", 2);
		var game = Scene.Script<GameRecallShapes>();
		// 2.5 s is past the 2 s memorise period, so the shapes are in place for tapping. Entry 0
		// of the shapes used this turn is the one to recall.
		EngineLoop.Wait(2.5f);
		var correct = Scene.Field<SpriteRenderer[]>(game, "shapesPrefabsUsedThisTurn")[0];
		// Only player 1's tiles are searched, so the score lands on player 1's label.
		var tile = Tiles(game).First(t => Scene.Field<int>(t, "owner") == 0 && Scene.Field<SpriteRenderer>(t, "shapePrefab") == correct);

		Scene.Tap(Scene.Field<Collider2D>(tile, "collider"));
		Assert.Equal("1", Scene.Text("PlayerScore"));

		EngineLoop.Wait(60);
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void RecallShapesAloneEndsAtTheFirstWrongTap()
	{
		StartRound("GameRecallShapes", 1);
		var game = Scene.Script<GameRecallShapes>();
		EngineLoop.Wait(11.5f); // the 10 s to tap count from the end of the 2 s to memorise
		Assert.Equal("", Scene.Text("RoundEndMessage"));
		// Entry 1 is a decoy. Tapping it ends a lone player's round at once, with score 0.
		var decoy = Scene.Field<SpriteRenderer[]>(game, "shapesPrefabsUsedThisTurn")[1];
		var tile = Tiles(game).First(t => Scene.Field<SpriteRenderer>(t, "shapePrefab") == decoy);

		Scene.Tap(Scene.Field<Collider2D>(tile, "collider"));
		Assert.Equal("Your score: 0", Scene.Text("RoundEndMessage"));
	}

	[Fact]
	public void PairsScoresAMatchAndPassesTheTurnOnAMiss()
	{
		StartRound("GamePairs", 2);
		var game = Scene.Script<GamePairs>();
		var cards = Scene.Field<SpriteRenderer[][]>(game, "cards").SelectMany(r => r).ToArray();
		var pictures = Scene.Field<SpriteRenderer[][]>(game, "prefabsOfPicturesOnCards").SelectMany(r => r).ToArray();
		// Searching from index 1 skips card 0 itself, so pair is the other card with card 0's
		// picture. For pictures A, B, A, C, this gives pair 2, other 1 and otherMiss 3.
		int first = 0, pair = System.Array.FindIndex(pictures, 1, p => p == pictures[0]);
		int other = System.Array.FindIndex(pictures, p => p != pictures[0]), otherMiss = System.Array.FindIndex(pictures, p => p != pictures[0] && p != pictures[other]);

		Scene.Tap(cards[first]);
		Scene.Tap(cards[pair]);
		Assert.Equal("1", Scene.Text("PlayerScore"));
		// A match keeps the turn with player 1.
		Assert.Equal(0, Scene.Field<int>(game, "playerMakingTurn"));

		Scene.Tap(cards[other]);
		Scene.Tap(cards[otherMiss]);
		// After a miss and a 1.2 s wait, the turn passes to player 2 and the missed card's picture
		// is hidden again.
		EngineLoop.Wait(1.2f);
		Assert.Equal(1, Scene.Field<int>(game, "playerMakingTurn"));
		Assert.False(Scene.Field<SpriteRenderer[][]>(game, "picturesOnCards").SelectMany(r => r).ToArray()[other].gameObject.activeSelf);

		EngineLoop.Wait(60);
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void DancersScoreARightStepAndKnockOutAWrongOne()
	{
		StartRound("GameDancers", 2);
		var game = Scene.Script<GameDancers>();
		EngineLoop.Wait(2.2f);
		// The first step of the sequence is read through IList, since only its first element is
		// needed as an int.
		int step = (int)((System.Collections.IList)Scene.Field<object>(game, "correctSequence"))[0];
		var buttons = Scene.Field<SpriteRenderer[][]>(game, "directionalButtons");

		// Player 2 taps the direction after the right one, wrapping from 3 to 0; player 2's
		// buttons are then hidden.
		Scene.Tap(buttons[1][(step + 1) % 4]);
		Assert.False(buttons[1][0].gameObject.activeInHierarchy);
		Scene.Tap(buttons[0][step]);
		Assert.Equal("1", Scene.Text("PlayerScore"));

		EngineLoop.Wait(60);
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void SmasherScoresEachInsectForItsColoursPlayer()
	{
		StartRound("GameSmasher", 2);
		var game = Scene.Script<GameSmasher>();
		Smasher.Insect insect = null;
		// Polls up to 300 frames for an active insect of player 1 or 2 near the centre (|x| < 1,
		// |y| < 1.5). If none turns up, insect stays null and the next line throws.
		for (int i = 0; i < 300 && insect == null; i++)
		{
			EngineLoop.Frame();
			insect = Scene.Field<Smasher.Insect[]>(game, "insects").FirstOrDefault(x => x.gameObject.activeSelf && x.owner < 2 && Mathf.Abs(x.transform.position.x) < 1 && Mathf.Abs(x.transform.position.y) < 1.5f);
		}

		int owner = insect.owner;
		Scene.Tap(insect);
		Assert.Equal("1", Scene.Text(owner == 0 ? "PlayerScore" : "PlayerScore(Clone)"));
		Assert.False(insect.gameObject.activeSelf);

		EngineLoop.Wait(60);
		// The displayed player number is owner + 1.
		Assert.Contains(">" + (owner + 1) + "</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ConveyerGivesThreeForTheOwnColourElseOne()
	{
		StartRound("GameConveyer", 2);
		var game = Scene.Script<GameConveyer>();
		var playerShape = Scene.Field<SpriteRenderer[]>(game, "shapesPrefabsOfPlayers")[0];
		// Tiles are flattened over both levels and filtered to those showing player 1's shape,
		// whoever owns them.
		var tiles = Tiles(game).SelectMany(r => ((System.Array)r).Cast<object>()).Where(t => Scene.Field<SpriteRenderer>(t, "prefabShape") == playerShape).ToList();
		var own = tiles.First(t => Scene.Field<int>(t, "owner") == 0);
		var other = tiles.First(t => Scene.Field<int>(t, "owner") != 0);

		Scene.Tap(Scene.Field<Collider2D>(own, "collider"));
		Scene.Tap(Scene.Field<Collider2D>(other, "collider"));
		// Player 1's own tile gives 3 and player 2's tile gives 1, for 4.
		Assert.Equal("4", Scene.Text("PlayerScore"));

		EngineLoop.Wait(60);
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}
}
