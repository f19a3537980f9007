/*
 * Drives the StartScreen scene by calling its button handlers by name through EngineLoop.Click. It
 * then checks the panels, sprites, PlayerPrefs keys, colours, scene loads, opened URLs and ads
 * that follow. Load sets the config text in Scene.Load's hook, after static fields are reset and
 * before the scene starts, so every lookup answers at once from that text. Each load wipes
 * PlayerPrefs, so every test starts as a first launch.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The start screen's settings and buttons, through the StartScreen scene as the program loads it.</summary>
public class StartScreenTests
{
	/// <summary>The StartScreen scene with no config to download (every lookup gets its default).</summary>
	static GUIStartScreen Load(string configText = "")
	{
		// Setting these before Scene.Load would not last, because FreshLaunch restores every
		// static field to its launch value.
		Scene.Load("StartScreen", _ => { ConfigLoader.configText = configText; ConfigLoader.hasLoaded = true; });
		return Scene.Script<GUIStartScreen>();
	}

	[Fact]
	public void FirstLaunchAsksForThePlayersAndOnePlayerHidesTheTimer()
	{
		GUIStartScreen screen = Load();
		// After one frame of scene start-up, the settings and player-count panels are open, since
		// no "num_players" is saved yet.
		EngineLoop.Frame();
		Assert.True(screen.panelSettings.activeSelf && screen.panelNumPlayers.activeSelf);

		EngineLoop.Click("SetNumPlayers", "1");
		Assert.Equal(1, PlayerPrefs.GetInt("num_players"));
		// The sprite index is the player count minus one, so one player uses sprite 0.
		Assert.Same(screen.sprNumPlayers[0], screen.btnImgNumPlayers.sprite);
		// With one player the panel closes and the timer's button and line are hidden.
		Assert.False(screen.panelSettings.activeSelf || screen.btnTimer.activeSelf || screen.lineTimer.activeSelf);

		EngineLoop.Click("OnSettingsPressed");
		EngineLoop.Click("OpenNumPlayersPanel");
		EngineLoop.Click("SetNumPlayers", "3");
		Assert.Same(screen.sprNumPlayers[2], screen.btnImgNumPlayers.sprite);
		// Three players bring the timer widgets back. Picking a count from the open settings
		// closes only the count panel.
		Assert.True(screen.panelSettings.activeSelf && screen.btnTimer.activeSelf && screen.lineTimer.activeSelf);
		Assert.False(screen.panelNumPlayers.activeSelf);
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void SoundAndTimerFlipAndAreSavedAndNoSoundPlaysWhileOff()
	{
		GUIStartScreen screen = Load();
		AudioSource source = Scene.Script<PersistentMusicPlayer>().GetComponent<AudioSource>();
		AudioClip clip = new AudioClip { name = "beep" };

		EngineLoop.Click("ToggleSound");
		EngineLoop.Click("ToggleTimer");
		// Sound is off, so this play must leave no log line with "beep".
		AudioUtils.PlaySound(source, clip);
		// The defaults passed here are the opposite of the expected values, so the checks pass
		// only if the toggles wrote to PlayerPrefs.
		Assert.Equal(0, PlayerPrefs.GetInt("sound", 1));
		Assert.Equal(0, PlayerPrefs.GetInt("timer", 1));
		Assert.Same(screen.sprSoundOff, screen.btnImgSound.sprite);
		Assert.Same(screen.sprTimerOff, screen.btnImgTimer.sprite);
		Assert.DoesNotContain(EngineLoop.LogLines, l => l.Contains("beep"));

		EngineLoop.Click("ToggleSound");
		EngineLoop.Click("ToggleTimer");
		AudioUtils.PlaySound(source, clip);
		Assert.Equal(1, PlayerPrefs.GetInt("sound", 0));
		Assert.Equal(1, PlayerPrefs.GetInt("timer", 0));
		Assert.Same(screen.sprTimerOn, screen.btnImgTimer.sprite);
		Assert.Contains("Sound: beep plays once on PersistentMusicPlayer", EngineLoop.LogLines);
	}

	[Fact]
	public void ThemeMovesToTheNextAndRecoloursCameraPanelsAndWidgets()
	{
		GUIStartScreen screen = Load();
		// The button is inactive, yet it must still take the theme's pressed colour.
		Button hiddenButton = new GameObject("HiddenButton", typeof(Button)).GetComponent<Button>();
		hiddenButton.gameObject.SetActive(false);
		GUITheme.Theme dark = GUITheme.Instance.themes[1];

		// The first toggle moves from theme 0 to theme 1, and the second toggle goes back to 0.
		EngineLoop.Click("ToggleGUITheme");
		Assert.Equal(1, PlayerPrefs.GetInt("gui_theme_id"));
		Assert.Equal(dark.cameraBackgroundColor, screen.GetComponent<Camera>().backgroundColor);
		Assert.Equal(dark.cameraBackgroundColor, screen.panelSettings.GetComponent<Image>().color);
		Assert.Equal(dark.fontColor, screen.txtSceneLoadingMsg.color);
		Assert.Equal(dark.btnPressedColor, hiddenButton.colors.pressedColor);

		EngineLoop.Click("ToggleGUITheme");
		Assert.Equal(0, PlayerPrefs.GetInt("gui_theme_id"));
		Assert.Equal(GUITheme.Instance.themes[0].fontColor, screen.txtSceneLoadingMsg.color);
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void BackClosesTheResolutionOrLanguagesPanelThenTheSettingsThenQuits()
	{
		GUIStartScreen screen = Load();
		EngineLoop.Frame();
		EngineLoop.Click("OpenLanguagesPanel");
		Assert.True(screen.panelLanguages.activeSelf);
		Assert.False(screen.panelNumPlayers.activeSelf);
		EngineLoop.Click("OnLanguageSelected");
		Assert.False(screen.panelLanguages.activeSelf);

		EngineLoop.Click("OpenResolutionPanel");
		// Escape first closes an open resolution or languages panel and leaves settings open. The
		// next Escape closes settings, and one more requests quit.
		EngineLoop.Key(KeyCode.Escape);
		Assert.False(screen.panelResolution.activeSelf);
		Assert.True(screen.panelSettings.activeSelf);
		EngineLoop.Click("OpenLanguagesPanel");
		EngineLoop.Key(KeyCode.Escape);
		Assert.False(screen.panelLanguages.activeSelf);
		Assert.True(screen.panelSettings.activeSelf);
		EngineLoop.Key(KeyCode.Escape);
		Assert.False(screen.panelSettings.activeSelf || EngineLoop.QuitRequested);
		EngineLoop.Key(KeyCode.Escape);
		Assert.True(EngineLoop.QuitRequested);
	}

	[Fact]
	public void PickedColourBecomesTheSelectedPlayersColourUntilReset()
	{
		GUIStartScreen screen = Load();
		// Index 2 is player 3, and its default colour is kept for the reset check.
		Color defaultOfPlayer3 = PlayersColors.GetColorOfPlayer(2);
		EngineLoop.Click("OpenPlayersColorsPanel");
		// Portrait 11 must exist and show player 12's colour.
		Assert.Equal(PlayersColors.GetColorOfPlayer(11), screen.btnImgPlayerPortrait[11].color);
		EngineLoop.Click("SelectPlayerForSettingColor", "2");
		Assert.True(screen.imgPlayerPortraitSelectionMark[2].gameObject.activeSelf);
		Assert.False(screen.imgPlayerPortraitSelectionMark[0].gameObject.activeSelf);

		EngineLoop.Click("PickColor", "1,0,0");
		Assert.Equal(new Color(1, 0, 0), screen.btnImgPlayerPortrait[2].color);
		Assert.Equal(new Color(1, 0, 0), PlayersColors.GetColorOfPlayer(2));
		// A default of -1 proves that each channel was written under its own "player_2_color_"
		// key.
		Assert.Equal(new[] { 1f, 0f, 0f }, new[] { "r", "g", "b" }.Select(c => PlayerPrefs.GetFloat("player_2_color_" + c, -1)));

		// The reset restores the defaults in both the portraits and the prefs, and moves the
		// selection mark back to player 1.
		EngineLoop.Click("ResetPlayersColorsToDefaults");
		Assert.Equal(defaultOfPlayer3, screen.btnImgPlayerPortrait[2].color);
		Assert.Equal(defaultOfPlayer3.g, PlayerPrefs.GetFloat("player_2_color_g"));
		Assert.True(screen.imgPlayerPortraitSelectionMark[0].gameObject.activeSelf);
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void ResolutionsTooBigForTheDisplayAreHiddenAndAChosenOneIsSet()
	{
		GUIStartScreen screen = Load();
		// The buttons' names carry width x height. Under the test's display size, 640x960 fits and
		// 1080x1920 must be hidden.
		GameObject[] buttons = { new GameObject("ButtonResolution640x960", typeof(Button)), new GameObject("ButtonResolution1080x1920", typeof(Button)) };
		foreach (GameObject b in buttons) b.transform.SetParent(screen.panelResolution.transform, false);

		EngineLoop.Click("OpenResolutionPanel");
		Assert.True(screen.panelResolution.activeSelf && buttons[0].activeSelf);
		Assert.False(buttons[1].activeSelf);

		EngineLoop.Click("SetResolution", "640x960");
		Assert.Equal((640, 960), (Screen.width, Screen.height));
		Assert.False(screen.panelResolution.activeSelf);
	}

	[Fact]
	public void LoadingPanelShowsThePercentThenTheMinigameRunsAndARandomOneLoads()
	{
		GUIStartScreen screen = Load();
		EngineLoop.Click("SetNumPlayers", "2");
		EngineLoop.Click("LoadScene", "GameFastTappers");
		Assert.True(screen.imgSceneLoadingPanel.gameObject.activeSelf);
		// Before any frame runs the message reads 0%; after one frame it reads 30%.
		Assert.Equal("Loading... 0%", Scene.Text("txtSceneLoadingMsg"));
		EngineLoop.Frame();
		Assert.Equal("Loading... 30%", Scene.Text("txtSceneLoadingMsg"));
		EngineLoop.Wait(0.5f);
		Assert.Equal("GameFastTappers", SceneManager.GetActiveScene().name);
		Assert.NotNull(Scene.Script<GameFastTappers>());

		// Every name the button can draw is a scene of the build.
		foreach (string name in Scene.Field<string[]>(screen, "MINIGAME_SCENES_IN_RANDOM_SELECTION"))
			Assert.NotNull(SceneManager.LoadSceneAsync(name));
		// Loading StartScreen again brings the test back to the start screen before the random
		// pick.
		Load();
		EngineLoop.Click("LoadRandomMinigame");
		EngineLoop.Wait(0.5f);
		Assert.StartsWith("Game", SceneManager.GetActiveScene().name);
	}

	[Fact]
	public void LinksOpenTheConfigsUrlsOrTheDefaults()
	{
		Load("MORE_GAMES_URL = \"https://more.test/\"\nDOWNLOAD_STRINGS_FILE_URL = \"https://strings.test/csv\"\n");
		EngineLoop.Click("OnRateGamePressed");
		EngineLoop.Click("OnMoreGamesPressed");
		EngineLoop.Click("OnDownloadStringsPressed");
		EngineLoop.Click("OnUploadStringsPressed");

		// The rate link is built from the app's package name, and upload has no config entry, so
		// its default is expected.
		Assert.Equal(new[] { "market://details?id=com.DefaultCompany.Games", "https://more.test/", "https://strings.test/csv", "https://games.example/strings-corrections" },
			EngineLoop.LogLines.Where(l => l.StartsWith("URL opened: ")).Select(l => l.Substring(12)));
	}

	[Fact]
	public void NoInterstitialInTheFirstThreeMinutesThenOneWhenTheStartScreenOpens()
	{
		Load();
		EngineLoop.Click("SetNumPlayers", "2");
		EngineLoop.Click("LoadScene", "GameFastTappers");
		// More than three minutes in a minigame with no interstitial.
		EngineLoop.Wait(181);
		Assert.DoesNotContain(EngineLoop.LogLines, l => l.StartsWith("Ad: interstitial"));

		EngineLoop.Key(KeyCode.Escape);
		EngineLoop.Wait(0.5f);
		Assert.Equal("StartScreen", SceneManager.GetActiveScene().name);
		// Escape returns to StartScreen, and this arrival shows exactly one interstitial.
		Assert.Single(EngineLoop.LogLines, l => l.StartsWith("Ad: interstitial"));
	}
}
