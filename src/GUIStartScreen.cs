using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using I2.Loc;

public class GUIStartScreen : CheckedMonoBehaviour
{
	public void OnClosePressed()
	{
		Application.Quit();
	}

	public void OnRateGamePressed()
	{
		WebLinks.RateGame();
	}

	private AsyncOperation loadingLevelProgress = null;

	public void LoadScene(string sceneName)
	{
		if( loadingLevelProgress == null )
		{
			loadingLevelProgress = SceneManager.LoadSceneAsync(sceneName);
			imgSceneLoadingPanel.gameObject.SetActive(true);
			imgSceneLoadingPanel.color = GUITheme.CurrentTheme.cameraBackgroundColor;
			imgSceneLoadingProgressBarBg.color = GUITheme.CurrentTheme.dialogColor;
			imgSceneLoadingProgressBarFill.color = GUITheme.CurrentTheme.fontColor;
			UpdateSceneLoadingPanel(0);
		}
	}

	public void OnDownloadStringsPressed()
	{
		WebLinks.DownloadStringsFile();
	}

	public void OnUploadStringsPressed()
	{
		WebLinks.SendCorrectedStringsFile();
	}

	public void OnMoreGamesPressed()
	{
		WebLinks.OpenMoreGames();
	}

	private void UpdateSceneLoadingPanel(float progress)
	{
		txtSceneLoadingMsg.text = ScriptLocalization.Get("LOADING").Replace("$PERCENT", "" + Mathf.RoundToInt(progress * 100));

		float maxOffsetToStop = imgSceneLoadingProgressBarBg.rectTransform.rect.width - (imgSceneLoadingProgressBarFill.rectTransform.offsetMin.x * 2);
		float newOffsetMaxX = maxOffsetToStop * progress;
		float stopFromScreenX = maxOffsetToStop - newOffsetMaxX;
		imgSceneLoadingProgressBarFill.rectTransform.offsetMax = new Vector2(-stopFromScreenX, imgSceneLoadingProgressBarFill.rectTransform.offsetMax.y);
	}

	protected override void OnAwake()
	{
		base.OnAwake();

		WebLinks.Update(this);

		panelSettings.SetActive(false);

		CloseAllSettingsPanels();
		UpdateToggleButtons();
		ApplyCurrentGUITheme();

		InterstitialAds.ShowSometimes();
	}

	public void Start()
	{
		ShowNumPlayersPanelAtLaunch();
	}

	public void OpenResolutionPanel()
	{
		panelResolution.SetActive(true);
		panelResolution.GetComponent<Image>().color = GUITheme.CurrentTheme.cameraBackgroundColor;

		HideTooBigResolutions();
	}

	public void SetResolution(string resolution)
	{
		int width = 320;
		int height = 480;
		ParseResolution(ref width, ref height, resolution);
		Screen.SetResolution(width, height, false);

		CloseAllSettingsPanels();
	}

	private void ParseResolution(ref int width, ref int height, string resolution)
	{
		int index = resolution.IndexOf('x');
		width = int.Parse(resolution.Substring(0, index));
		height = int.Parse(resolution.Substring(index + 1, resolution.Length - index - 1));
	}

	private void HideTooBigResolutions()
	{
		int currentWidth = Screen.currentResolution.width;
		int currentHeight = Screen.currentResolution.height;

		Button[] buttons = panelResolution.GetComponentsInChildren<Button>(true);
		for(int i = 0; i < buttons.Length; i++)
		{
			string resolution = buttons[i].name.Split(new string[] { "ButtonResolution" }, System.StringSplitOptions.RemoveEmptyEntries)[0];
			int width = 320;
			int height = 480;
			ParseResolution(ref width, ref height, resolution);

			if(width > currentWidth || height > currentHeight)
			{
				buttons[i].gameObject.SetActive(false);
			}
		}
	}

	private static bool hasSetNumPlayersAfterLaunch = false;

	private void ShowNumPlayersPanelAtLaunch()
	{
		if(!hasSetNumPlayersAfterLaunch)
		{
			OpenSettings();
			OpenNumPlayersPanel();
		}
	}

	public void OnSettingsPressed()
	{
		OpenSettings();
	}
	
	private void OpenSettings()
	{
		panelSettings.SetActive(true);
	}
	
	public void CloseSettings()
	{
		CloseAllSettingsPanels();
		panelSettings.SetActive(false);
	}
	
	private void UpdateToggleButtons()
	{
		UpdateNumPlayersBtn();
		UpdateSoundBtn();
		UpdateTimerBtn();
	}

	public Image btnImgNumPlayers;
	public Sprite[] sprNumPlayers = new Sprite[6];

	private void UpdateNumPlayersBtn()
	{
		int numPlayers = PlayerPrefs.GetInt("num_players", 2);
		btnImgNumPlayers.sprite = sprNumPlayers[numPlayers - 1];
	}

	public void OpenNumPlayersPanel()
	{
		CloseAllSettingsPanels();
		panelNumPlayers.SetActive(true);
		panelNumPlayers.GetComponent<Image>().color = GUITheme.CurrentTheme.cameraBackgroundColor;
	}

	public void SetNumPlayers(int numPlayers)
	{
		PlayerPrefs.SetInt("num_players", numPlayers);
		UpdateNumPlayersBtn();

		CloseAllSettingsPanels();
		UpdateTimerBtn();
		
		if(!hasSetNumPlayersAfterLaunch)
		{			
			hasSetNumPlayersAfterLaunch = true;
			CloseSettings();
		}
	}
	
	public Image btnImgSound;
	public Sprite sprSoundOn;
	public Sprite sprSoundOff;
	
	private void UpdateSoundBtn()
	{
		btnImgSound.sprite = MyAudioSettings.IsSoundOn ? sprSoundOn : sprSoundOff;
	}
	
	public void ToggleSound()
	{
		MyAudioSettings.IsSoundOn = !MyAudioSettings.IsSoundOn;
		UpdateSoundBtn();
	}

	private void ApplyCurrentGUITheme()
	{
		GetComponent<Camera>().backgroundColor = GUITheme.CurrentTheme.cameraBackgroundColor;

		foreach(Image btnImg in themedButtonImages)
		{
			btnImg.color = GUITheme.CurrentTheme.btnImageColor;
		}

		panelSettings.GetComponent<Image>().color = GUITheme.CurrentTheme.cameraBackgroundColor;

		GameObject adsPanel = GameObject.Find("AdsPanel");

		adsPanel.GetComponent<Image>().color = GUITheme.CurrentTheme.dialogColor;

		GUITheme.ApplyToResources();
	}
	
	public void ToggleGUITheme()
	{
		GUITheme.ToggleTheme();
		ApplyCurrentGUITheme();
	}
	
	public GameObject panelLanguages;
	public GameObject panelTranslators;
	public GameObject panelPlayersColors;
	public GameObject panelNumPlayers;
	public GameObject panelResolution;
	
	public void OpenLanguagesPanel()
	{
		CloseAllSettingsPanels();
		panelLanguages.GetComponent<Image>().color = GUITheme.CurrentTheme.cameraBackgroundColor;
		panelLanguages.SetActive(true);
		panelTranslators.GetComponent<Image>().color = GUITheme.CurrentTheme.cameraBackgroundColor;
	}
	
	public void OnLanguageSelected()
	{
		CloseAllSettingsPanels();
	}
	
	public void CloseAllSettingsPanels()
	{
		panelLanguages.SetActive(false);
		panelTranslators.SetActive(false);
		panelNumPlayers.SetActive(false);
		panelPlayersColors.SetActive(false);
		
		colorPicker.onValueChanged.RemoveListener(SetColorForSelectedPlayer);
		
		imgSceneLoadingPanel.gameObject.SetActive(false);
		
		panelResolution.SetActive(false);
	}
	
	public Image[] btnImgPlayerPortrait = new Image[12];
	public Image[] imgPlayerPortraitSelectionMark = new Image[12];
	public HSVPicker colorPicker;
	
	public void OpenPlayersColorsPanel()
	{
		CloseAllSettingsPanels();
		panelPlayersColors.GetComponent<Image>().color = GUITheme.CurrentTheme.cameraBackgroundColor;
		panelPlayersColors.GetComponentInChildren<ScrollRect>().horizontalNormalizedPosition = 0;

		SetColorsForPlayerPortraits();
		
		panelPlayersColors.SetActive(true);
		SelectPlayerForSettingColor(0);
		colorPicker.onValueChanged.AddListener(SetColorForSelectedPlayer);
	}
	
	private void SetColorsForPlayerPortraits()
	{
		for(int i = 0; i < btnImgPlayerPortrait.Length; i++)
		{
			btnImgPlayerPortrait[i].color = PlayersColors.GetColorOfPlayer(i);
		}
	}
	
	private int playerForWhomIsSettingColor = 0;
	
	public void SelectPlayerForSettingColor(int player)
	{
		playerForWhomIsSettingColor = player;
		colorPicker.AssignColor(PlayersColors.GetColorOfPlayer(player));
		colorPicker.UpdateInputs();
		ShowMarkOnlyAtSelectedPlayerInColorPicker();
	}

	private void ShowMarkOnlyAtSelectedPlayerInColorPicker()
	{
		for(int i = 0; i < imgPlayerPortraitSelectionMark.Length; i++)
		{
			imgPlayerPortraitSelectionMark[i].gameObject.SetActive(i == playerForWhomIsSettingColor);
		}
	}
	
	private void SetColorForSelectedPlayer(Color color)
	{
		PlayersColors.SetColorOfPlayer(playerForWhomIsSettingColor, color);
		btnImgPlayerPortrait[playerForWhomIsSettingColor].color = color;
	}
	
	public void ResetPlayersColorsToDefaults()
	{
		PlayersColors.ResetToDefaults();
		SetColorsForPlayerPortraits();
		SelectPlayerForSettingColor(0);
	}
	
	public void ToggleTimer()
	{
		bool enabledTimer = (0 != PlayerPrefs.GetInt("timer", 1));
		enabledTimer = !enabledTimer;
		
		PlayerPrefs.SetInt("timer", enabledTimer ? 1 : 0);
		UpdateTimerBtn();
	}
	
	public GameObject btnTimer;
	public GameObject lineTimer;
	public Sprite sprTimerOn;
	public Sprite sprTimerOff;
	public Image btnImgTimer;
	
	private void UpdateTimerBtn()
	{
		int numPlayers = PlayerPrefs.GetInt("num_players", 2);
		
		if(numPlayers == 1)
		{
			btnTimer.SetActive(false);
			lineTimer.SetActive(false);
		}
		else
		{
			btnTimer.SetActive(true);
			bool enabledTimer = (0 != PlayerPrefs.GetInt("timer", 1));
			btnImgTimer.sprite = enabledTimer ? sprTimerOn : sprTimerOff;
			lineTimer.SetActive(true);
		}
	}
	
	public Image[] themedButtonImages;
	public GameObject panelSettings;
	public Image imgSceneLoadingPanel;
	public Image imgSceneLoadingProgressBarBg;
	public Image imgSceneLoadingProgressBarFill;
	public Text txtSceneLoadingMsg;

	protected virtual void Update () 
	{	
		if(Input.GetKeyDown(KeyCode.Escape))
		{
			OnBackPressed();
			return;
		}

		if(loadingLevelProgress != null)
		{
			UpdateSceneLoadingPanel(loadingLevelProgress.progress);
		}
	}
	
	private void OnBackPressed()
	{
		if(panelLanguages.activeSelf ||
		   panelPlayersColors.activeSelf ||
		   panelResolution.activeSelf ||
		   panelNumPlayers.activeSelf)
		{
			CloseAllSettingsPanels();
		}
		else if(panelSettings.activeSelf)
		{
			CloseSettings();
		}
		else
		{
			OnClosePressed();
		}
	}

    private static string[] MINIGAME_SCENES_IN_RANDOM_SELECTION = new string[]{
        "GameBingo",
        "GameBombs",
		"GameCastles",
        "GameChameleons",
        "GameConveyer",
        "GameCrossing",
        "GameCrossing2",
        "GameDancers",
        "GameDodgers",
        "GameFlappers",
        "GameFootball",
        "GameHunt",
		"GameJigsawPuzzle",
        "GameJumpers",
        "GameMath",
        "GameMaze",
        "GameMaze2",
        "GamePairs",
		"GameParticleCannon",
        "GamePolygons",
        "GameRacing",
        "GameReaction",
        "GameRecallShapes",
        "GameRows",
        "GameRunners",
        "GameSmasher",
        "GameTunnel",
        "GameZoo"
    };

    private static string[] MINIGAME_SCENES_IN_RANDOM_SELECTION_IOS = new string[]{
        "GameBingo",
        "GameCastles",
        "GameChameleons",
        "GameConveyer",
        "GameDancers",
        "GameDodgers",
        "GameFootball",
        "GameHunt",
		"GameJigsawPuzzle",
        "GameJumpers",
        "GameMath",
        "GameMaze",
        "GameMaze2",
        "GameParticleCannon",
        "GamePolygons",
        "GameRacing",
        "GameReaction",
        "GameRecallShapes",
        "GameRows",
        "GameSmasher",
        "GameZoo"
    };

    public static string GetSceneNameOfARandomMinigame()
	{
#if UNITY_IOS && !UNITY_EDITOR
		string[] minigameScenesArray = MINIGAME_SCENES_IN_RANDOM_SELECTION_IOS;
#else
		string[] minigameScenesArray = MINIGAME_SCENES_IN_RANDOM_SELECTION;
#endif

		string currentScene = SceneManager.GetActiveScene().name;
		string randomGameScene = currentScene;

		if(minigameScenesArray.Length > 1)
		{
			while(randomGameScene == currentScene)
			{
				randomGameScene = minigameScenesArray[Random.Range(0, minigameScenesArray.Length)];
			}
		}

		return randomGameScene;
	}

	public void LoadRandomMinigame()
    {
		LoadScene(GetSceneNameOfARandomMinigame());
    }
}
