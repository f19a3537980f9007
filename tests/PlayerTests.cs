/*
 * Checks the fast-tappers round through screen-pixel taps at (50, 240) and (270, 240). With two
 * players, the left tap scores for player 1 and the right tap for player 2. A lone player scores
 * on both halves, and a held mouse button counts as one touch.
 */
using UnityEngine;
using Xunit;

/// <summary>The start program's example, played through the scene list as the program does.</summary>
public class PlayerTests
{
	[Fact]
	public void TwoPlayersTapFastAndPlayerOneWinsAfterTheMinute()
	{
		Scene.Load("StartScreen");
		EngineLoop.Click("SetNumPlayers", "2");
		EngineLoop.Click("LoadScene", "GameFastTappers");
		EngineLoop.Wait(1);
		EngineLoop.Click("StartNewRound");
		EngineLoop.Tap(50, 240);
		EngineLoop.Tap(270, 240);
		EngineLoop.Tap(50, 240);
		// Two taps on the left against one on the right.
		Assert.Equal("2", Scene.Text("PlayerScore"));
		Assert.Equal("1", Scene.Text("PlayerScore(Clone)"));

		// 61 s is past the round's 60 s timer.
		EngineLoop.Wait(61);
		Assert.Contains(">1</color> wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ALonePlayerScoresATapOnEitherHalf()
	{
		Scene.Load("GameFastTappers", _ => PlayerPrefs.SetInt("num_players", 1));
		EngineLoop.Wait(0.5f);
		EngineLoop.Click("StartNewRound");
		EngineLoop.Tap(50, 240);
		EngineLoop.Tap(270, 240);
		Assert.Equal("2", Scene.Text("PlayerScore"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void TheMouseButtonIsOneTouchWhenNoFingerTouches()
	{
		Scene.Load("GameFastTappers");
		EngineLoop.Wait(0.5f);
		EngineLoop.Click("StartNewRound");
		EngineLoop.MouseDown(270, 240);
		EngineLoop.Wait(0.2f);
		// Holding the button for 0.2 s still gives a single point, to player 2 on the right half.
		EngineLoop.MouseUp();

		Assert.Equal("0", Scene.Text("PlayerScore"));
		Assert.Equal("1", Scene.Text("PlayerScore(Clone)"));
	}
}
