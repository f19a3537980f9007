/*
 * Tests the round lifecycle the minigames share: the start dialog, taps counting only after
 * StartNewRound, a single round end with its dialog, message and sound, and a reset on restart.
 * Other tests cover the timer and score-target limits, one-player highscores, fail and success
 * sounds, leaving a scene with its analytics line, and the teamed start dialog. Sound and
 * analytics checks count or match the engine's log lines by substring, alongside score labels and
 * private dialog fields.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The round frame every minigame shares (Game, GameWithRounds, Scored, Teamed).</summary>
public class RoundFrameTests
{
	/// <summary>
	/// Takes a 0-based player index; P(1) is the coloured "2" that appears in player 2's win
	/// message.
	/// </summary>
	static string P(int player) => PlayersColors.GetPlayerNumberPlus1AsColoredString(player);
	static int Count(string part) => EngineLoop.LogLines.Count(l => l.Contains(part));

	[Fact]
	public void StartDialogThenRoundListensToTapsEndsOnceAndRestartsWithFreshScores()
	{
		Scene.Load("GameFastTappers");
		EngineLoop.Frame();
		var game = Scene.Script<GameFastTappers>();
		var startDialog = Scene.Field<GameObject>(game, "roundStartDialog");
		var endDialog = Scene.Field<GameObject>(game, "roundEndDialog");
		Assert.True(startDialog.activeSelf);
		Assert.False(endDialog.activeSelf);
		// A tap while the start dialog is open scores nothing.
		Scene.TapView(-0.7333f, 0);
		Assert.Equal("0", Scene.Text("PlayerScore"));

		EngineLoop.Click("StartNewRound");
		Assert.False(startDialog.activeSelf);
		Scene.TapView(0.7333f, 0);
		// The tap after 65 s comes after the round end and must not raise player 2's 1. The end
		// sound is logged exactly once.
		EngineLoop.Wait(65);
		Scene.TapView(0.7333f, 0);
		Assert.True(endDialog.activeSelf);
		Assert.Equal("Player " + P(1) + " wins!", Scene.Text("RoundEndMessage"));
		Assert.Equal("1", Scene.Text("PlayerScore(Clone)"));
		Assert.Equal(1, Count("audioRoundEnd"));

		// Preparing a new round reopens the start dialog and zeroes the scores.
		EngineLoop.Click("PrepareToStartNewRound");
		Assert.True(startDialog.activeSelf);
		Assert.False(endDialog.activeSelf);
		Assert.Equal("0", Scene.Text("PlayerScore(Clone)"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ThreePlayersGetShiftedColouredLabelsAndTheTimerGivesSeveralWinnersThenADraw()
	{
		Scene.Load("GameFastTappers", _ => PlayerPrefs.SetInt("num_players", 3));
		EngineLoop.Frame();
		var labels = Scene.Field<Text[]>(Scene.Script<GameFastTappers>(), "scoreDisplays");
		Assert.Equal(new[] { "PlayerScore", "PlayerScore(Clone)", "PlayerScore(Clone)" }, labels.Select(l => l.name));
		// Labels are spaced 38 units apart horizontally, relative to the first: 0, 38, 76.
		Assert.Equal(new[] { 0f, 38f, 76f }, labels.Select(l => l.rectTransform.localPosition.x - labels[0].rectTransform.localPosition.x));
		Assert.Equal(Enumerable.Range(0, 3).Select(PlayersColors.GetColorOfPlayer), labels.Select(l => l.color));
		Assert.Equal("60", Scene.Text("LimitMessage"));

		EngineLoop.Click("StartNewRound");
		Scene.TapView(-0.7333f, 0);
		Scene.TapView(0.7333f, 0);
		EngineLoop.Wait(10);
		// The limit label counts down: 60 − 10 = 50.
		Assert.Equal("50", Scene.Text("LimitMessage"));
		EngineLoop.Wait(49.5f);
		// At 59.5 s the round is still on; at 60.5 s it has ended. Players 1 and 2 are tied at 1
		// and both win, while player 3 at 0 is not listed.
		Assert.Equal("", Scene.Text("RoundEndMessage"));
		EngineLoop.Wait(1);
		Assert.Equal("Players " + P(0) + ", " + P(1) + " win!", Scene.Text("RoundEndMessage"));

		EngineLoop.Click("PrepareToStartNewRound");
		EngineLoop.Click("StartNewRound");
		EngineLoop.Wait(61);
		// No taps in the second round leaves everyone tied at 0, which is a draw.
		Assert.Equal("Draw!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void WithTheTimerOffTheFirstPlayerToReachTheTargetEndsTheRound()
	{
		Scene.Load("GameFastTappers", _ => PlayerPrefs.SetInt("timer", 0));
		EngineLoop.Frame();
		EngineLoop.Click("StartNewRound");
		Scene.TapView(0.7333f, 0);
		// Player 2 taps once and player 1 ninety-nine times. With the timer off, the 70 s wait
		// that follows does not end the round.
		for (int i = 0; i < 99; i++) Scene.TapView(-0.7333f, 0);
		EngineLoop.Wait(70);
		Assert.Equal("100", Scene.Text("LimitMessage"));
		Assert.Equal("", Scene.Text("RoundEndMessage"));

		// Player 1's hundredth tap reaches the target and ends the round.
		Scene.TapView(-0.7333f, 0);
		Assert.Equal("Player " + P(0) + " wins!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void OnePlayerSeesTheHighscoreBeatsAndSavesItThenOnlyGetsTheScore()
	{
		Scene.Load("GameRacing", _ =>
		{
			PlayerPrefs.SetInt("num_players", 1);
			PlayerPrefs.SetInt("highscore_1_player_GameRacing", 50);
		});
		EngineLoop.Frame();
		// With one player, the limit label shows the stored highscore.
		Assert.Equal("50", Scene.Text("LimitMessage"));

		EngineLoop.Click("StartNewRound");
		// After 302 taps, the saved highscore lies between 80 and 95, and the message quotes it.
		for (int i = 0; i < 302; i++) Scene.TapView(0.9f, -1.2f);
		int highscore = PlayerPrefs.GetInt("highscore_1_player_GameRacing");
		Assert.InRange(highscore, 80, 95);
		Assert.Equal("New highscore: " + highscore + "!", Scene.Text("RoundEndMessage"));

		EngineLoop.Click("PrepareToStartNewRound");
		EngineLoop.Click("StartNewRound");
		Assert.Equal("" + highscore, Scene.Text("LimitMessage"));
		// 101 s with no taps ends the round at 0, and the saved highscore stays unchanged.
		EngineLoop.Wait(101);
		Assert.Equal("Your score: 0", Scene.Text("RoundEndMessage"));
		Assert.Equal(highscore, PlayerPrefs.GetInt("highscore_1_player_GameRacing"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ALostPointStopsAtZeroWithTheFailSoundAndAWonPointPlaysThePlayersSound()
	{
		Scene.Load("GameZoo");
		var zoo = Scene.Script<GameZoo>();
		// The public probability is set to 0 before the first frame, so the tap misses. The lost
		// point floors at 0 and the fail sound plays.
		zoo.probabilityOfAnimal = 0;
		EngineLoop.Frame();
		EngineLoop.Click("StartNewRound");
		Scene.TapView(-0.8467f, -1.2f);
		Assert.Equal("0", Scene.Text("PlayerScore"));
		Assert.Equal(1, Count("audioPlayerFail"));

		zoo.probabilityOfAnimal = 1;
		// With probability 1, after 1.1 s the same tap scores, and player 1's success sound plays.
		EngineLoop.Wait(1.1f);
		Scene.TapView(-0.8467f, -1.2f);
		Assert.Equal("1", Scene.Text("PlayerScore"));
		Assert.Equal(1, Count("audioPlayerSuccess1"));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void RateRandomMinigameAndEscapeLeaveWithTheLoadingPanelAndLogTheGameEnd()
	{
		Scene.Load("GameRacing", _ => PlayerPrefs.SetInt("num_players", 3));
		EngineLoop.Wait(1);
		EngineLoop.Click("OnRateGamePressed");
		Assert.Contains("URL opened: market://details?id=com.DefaultCompany.Games", EngineLoop.LogLines);

		UnityEngine.Random.InitState(3);
		// Seed 3 fixes which scene the random pick chooses, which must differ from the current
		// one.
		EngineLoop.Click("LoadRandomMinigame");
		EngineLoop.Wait(0.2f);
		string random = SceneManager.GetActiveScene().name;
		Assert.NotEqual("GameRacing", random);
		Assert.NotNull(Scene.Script<Game>());
		// Single throws unless exactly one gameEnd line exists. The duration must come out between
		// 1 and 1.2 s and is parsed with the invariant culture because the log writes a dot.
		var ended = Regex.Match(EngineLoop.LogLines.Single(l => l.Contains("gameEnd")),
			@"^Analytics event: gameEnd \{scene=GameRacing, lang=en, players=3, duration=([0-9.]+)\}$");
		Assert.InRange(float.Parse(ended.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 1f, 1.2f);

		// Escape shows the loading panel at 0% and, 0.2 s later, the start screen. The random
		// scene's gameEnd line is logged on the way.
		EngineLoop.Key(KeyCode.Escape);
		Assert.True(Scene.Field<Image>(Scene.Script<Game>(), "imgSceneLoadingPanel").gameObject.activeSelf);
		Assert.Equal("Loading... 0%", Scene.Text("LabelLoading"));
		EngineLoop.Wait(0.2f);
		Assert.Equal("StartScreen", SceneManager.GetActiveScene().name);
		Assert.Contains(EngineLoop.LogLines, l => l.StartsWith("Analytics event: gameEnd {scene=" + random + ", lang=en, players=3, duration="));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void TeamedStartDialogFillsTheSeatsCyclesTypeAndTeamAndTheWinningTeamIsListed()
	{
		Scene.Load("GameCastlesTeamed");
		EngineLoop.Frame();
		var game = Scene.Script<GameCastlesTeamed>();
		string Type(int i) => Scene.Text("LabelPlayerType" + i);
		string Team(int i) => Scene.Text("LabelPlayerTeam" + i);
		// Defaults: two humans, two easy computers and eight empty seats. Teams 1, 1, 2, 2 go to
		// the four filled seats, and the empty seats have no team label.
		Assert.Equal(new[] { "Human", "Human", "Computer (easy)", "Computer (easy)" }.Concat(Enumerable.Repeat("Off", 8)),
			Enumerable.Range(0, 12).Select(Type));
		Assert.Equal(new[] { "Team 1", "Team 1", "Team 2", "Team 2" }.Concat(Enumerable.Repeat<string>(null, 8)),
			Enumerable.Range(0, 12).Select(Team));

		var types = new[] { "Computer (easy)", "Computer (medium)", "Computer (hard)", "Off" };
		// Select is lazy, so each click happens as Assert.Equal enumerates. Seat 1 goes from Human
		// through easy, medium and hard to Off, and loses its team label.
		Assert.Equal(types, types.Select(_ => { EngineLoop.Click("CycleTypeOfPlayer", "1"); return Type(1); }));
		Assert.Null(Team(1));
		EngineLoop.Click("CycleTeamOfPlayer", "2");
		Assert.Equal("Team 3", Team(2));
		// Team 3 shows the team symbol sprite at index 2.
		Assert.Equal(game.sprTeamSymbol[2], Scene.Field<Image[]>(game, "imgPlayerTeam")[2].sprite);
		// Four more clicks bring seat 2 back to Team 1.
		for (int i = 0; i < 4; i++) EngineLoop.Click("CycleTeamOfPlayer", "2");
		Assert.Equal("Team 1", Team(2));
		// Following the cycle order above, seat 3 goes from easy to Off, so team 1 (players 1 and
		// 3) is the only team left and wins.
		for (int i = 0; i < 3; i++) EngineLoop.Click("CycleTypeOfPlayer", "3");

		UnityEngine.Random.InitState(1);
		EngineLoop.Click("StartNewRound");
		EngineLoop.Wait(30);
		Assert.Equal("Players " + P(0) + ", " + P(2) + " win!", Scene.Text("RoundEndMessage"));
		Assert.Empty(Scene.Exceptions);
	}
}
