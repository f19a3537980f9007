/*
 * Plays whole rounds of the Bingo, Reaction, Zoo, Math and Racing minigames by tapping sprites or
 * invoking buttons. Private fields are read through Scene.Field to find the right target.
 * StartRound loads a scene, runs one frame, clicks StartNewRound and returns the game script.
 * Player 1's score is read from "PlayerScore" and player 2's from "PlayerScore(Clone)", and each
 * test checks the round-end message.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Rounds of the tap-the-right-thing minigames, played through their scenes.</summary>
public class TapGamesTests
{
	static T StartRound<T>(string scene) where T : GameWithRounds
	{
		Scene.Load(scene);
		// One frame lets the scene's start-up code run before the round starts.
		EngineLoop.Frame();
		EngineLoop.Click("StartNewRound");
		return Scene.Script<T>();
	}

	[Fact]
	public void BingoPlayerWhoCrossesOutTheFullCardWins()
	{
		UnityEngine.Random.InitState(4);
		var game = StartRound<GameBingo>("GameBingo");
		var card = Scene.Field<SpriteRenderer[][]>(game, "shapesOfPlayers")[0];
		var shapes = Scene.Field<int[][]>(game, "shapeIndicesOfPlayers")[0];

		// Tapping the first slot that does not hold the wanted shape must leave the score at 0.
		int wrong = Array.FindIndex(shapes, s => s != Scene.Field<int>(game, "correctShapeIndex"));
		Scene.Tap(card[wrong]);
		Assert.Equal("0", Scene.Text("PlayerScore"));
		// Taps the slot holding the current wanted shape, or waits a frame when the card lacks it.
		// Stopping at 60 s of game time ends the loop if the round never closes.
		while (Scene.Text("RoundEndMessage") == "" && Time.time < 60)
		{
			int slot = Array.IndexOf(shapes, Scene.Field<int>(game, "correctShapeIndex"));
			if (slot >= 0) Scene.Tap(card[slot]);
			else EngineLoop.Frame();
		}

		// Crossing out all six shapes gives 6 and ends the round.
		Assert.Equal("6", Scene.Text("PlayerScore"));
		Assert.Equal("0", Scene.Text("PlayerScore(Clone)"));
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ReactionScoresTheOwnerOfTheTappedCopyOfTheCentralShape()
	{
		var game = StartRound<GameReaction>("GameReaction");
		var shapes = Scene.Field<SpriteRenderer[][]>(game, "shapesOfPlayers");
		Scene.Tap(shapes[0][Scene.Field<int>(game, "correctShapeIndex")]);
		// Player 2 taps the shape just after the right one, which is a wrong one. The trace is P1
		// right, P2 wrong, P1 right, P2 right, for a 2:1 score.
		Scene.Tap(shapes[1][(Scene.Field<int>(game, "correctShapeIndex") + 1) % shapes[1].Length]);
		Scene.Tap(shapes[0][Scene.Field<int>(game, "correctShapeIndex")]);
		Scene.Tap(shapes[1][Scene.Field<int>(game, "correctShapeIndex")]);
		Assert.Equal("2", Scene.Text("PlayerScore"));
		Assert.Equal("1", Scene.Text("PlayerScore(Clone)"));

		// Waiting 61 s lets the round's time run out.
		EngineLoop.Wait(61);
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ZooGrabbingAnAnimalEarnsAPointAndAnythingElseCostsOne()
	{
		UnityEngine.Random.InitState(5);
		var game = StartRound<GameZoo>("GameZoo");
		var buttons = Scene.Field<SpriteRenderer[]>(game, "btnGrab");
		void GrabWhenShown(bool animal, int player)
		{
			// Waits until the shown shape is of the wanted kind and nobody has grabbed it yet this
			// turn.
			while (Scene.Field<bool>(game, "isDisplayedShapeAnAnimal") != animal || Scene.Field<bool>(game, "wasShapeGrabbedThisTurn"))
				EngineLoop.Frame();
			Scene.Tap(buttons[player]);
		}

		GrabWhenShown(true, 0);
		GrabWhenShown(true, 0);
		GrabWhenShown(true, 1);
		GrabWhenShown(false, 0);
		// The scores run 1, 2, then player 2 gets 1, then a wrong grab takes player 1 back to 1.
		Assert.Equal("1", Scene.Text("PlayerScore"));
		Assert.Equal("1", Scene.Text("PlayerScore(Clone)"));
		GrabWhenShown(true, 0);

		EngineLoop.Wait(61);
		Assert.Equal("2", Scene.Text("PlayerScore"));
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void MathPlayerWhoPressesAllTheirNumbersInOrderWins()
	{
		var game = StartRound<GameMath>("GameMath");
		var buttons = Scene.Field<Button[][]>(game, "buttonsWithNumbers").SelectMany(row => row).ToList();
		// A button is found by its number text and by the player's colour at numberOpacity alpha.
		Button Find(int player, int number) => buttons.First(b =>
			b.GetComponentInChildren<Text>().text == "" + number
			&& b.GetComponentInChildren<Text>().color == PlayersColors.GetColorOfPlayerWithAlpha(player, game.numberOpacity));

		Find(0, 2).onClick.Invoke();
		Find(1, 1).onClick.Invoke();
		// Player 1 pressing 2 before 1 scores nothing, while player 2's 1 scores.
		Assert.Equal("0", Scene.Text("PlayerScore"));
		Assert.Equal("1", Scene.Text("PlayerScore(Clone)"));
		// Pressing 1 to 18 in order gives 18 points and the win.
		for (int number = 1; number <= 18; number++) Find(0, number).onClick.Invoke();

		Assert.Equal("18", Scene.Text("PlayerScore"));
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void RacingFirstCarAtTheFinishWins()
	{
		var game = StartRound<GameRacing>("GameRacing");
		var pedals = Scene.Field<SpriteRenderer[]>(game, "gasPedals");
		for (int i = 0; i < 65; i++) Scene.Tap(pedals[1]);
		// Sixty-five taps give 21 points, so the score is not a tap count.
		Assert.Equal("21", Scene.Text("PlayerScore(Clone)"));
		while (Scene.Text("RoundEndMessage") == "" && Time.time < 60) Scene.Tap(pedals[0]);

		Assert.Equal("100", Scene.Text("PlayerScore"));
		Assert.Equal("21", Scene.Text("PlayerScore(Clone)"));
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void RacingAloneTheScoreDrainsUntilTheCarFinishes()
	{
		// The player count is set in the hook, after Scene.Load has wiped PlayerPrefs.
		Scene.Load("GameRacing", _ => PlayerPrefs.SetInt("num_players", 1));
		EngineLoop.Frame();
		EngineLoop.Click("StartNewRound");
		EngineLoop.Wait(2);
		// Playing alone, the score has dropped from 100 to 98 after 2 s.
		Assert.Equal("98", Scene.Text("PlayerScore"));

		var pedal = Scene.Field<SpriteRenderer[]>(Scene.Script<GameRacing>(), "gasPedals")[0];
		while (Scene.Text("RoundEndMessage") == "" && Time.time < 100) Scene.Tap(pedal);
		// The score left when the car finishes is reported as a new highscore.
		Assert.Equal("New highscore: 89!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}
}
