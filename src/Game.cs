using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using I2.Loc;

/// <summary>
/// Base for every game scene; on awake it looks up the loading panel, hides it, and applies the
/// colour theme.
/// </summary>
public abstract class Game : CheckedMonoBehaviour
{
	AsyncOperation loadingLevelProgress;
	Image imgSceneLoadingPanel, imgSceneLoadingProgressBarBg, imgSceneLoadingProgressBarFill;
	Text txtSceneLoadingMsg;

	protected override void OnAwake() 
	{
		base.OnAwake();
		this.InitSceneLoadingPanel();
		this.ApplyCurrentGUITheme();
	}

	protected virtual void ApplyCurrentGUITheme()
	{
		GetComponent<Camera>().backgroundColor = GUITheme.CurrentTheme.cameraBackgroundColor;
		GUITheme.ApplyToResources();

		// Aplico algunos temas en mano que no estaba programado en GUIMAker
		GameObject.Find ("ButtonClose").transform.GetChild(0).GetComponent<Image>().color = GUITheme.CurrentTheme.btnImageColor;
		// The loading panel widgets are themed here too, so InitSceneLoadingPanel must run before
		// this method.
		this.imgSceneLoadingPanel.color = GUITheme.CurrentTheme.cameraBackgroundColor;
		this.imgSceneLoadingProgressBarBg.color = GUITheme.CurrentTheme.dialogColor;
		this.imgSceneLoadingProgressBarFill.color = GUITheme.CurrentTheme.fontColor;
	}

	protected virtual void Start() 
	{
	}

	protected virtual void Update() 
	{
		// Escape wins over the progress update for that frame; during a load, LoadScene ignores
		// the repeated request anyway.
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			OnClosePressed();
		}
		else if (this.loadingLevelProgress != null)
		{
			this.UpdateSceneLoadingPanel(this.loadingLevelProgress.progress);
		}
	}

	/// <summary>
	/// Cuando se presiona el botón X o cuando se presiona el botón de atrás del teléfono. Retorna al menú principal
	/// </summary>
	public void OnClosePressed()
	{
		// For use by GamePad controller
		LoadScene("StartScreen");
	}

	protected void LoadScene(string sceneName)
	{
		// Only the first request starts a load; later calls, including Escape presses during
		// loading, are ignored.
		if (this.loadingLevelProgress == null) 
		{
			this.loadingLevelProgress = SceneManager.LoadSceneAsync (sceneName);
			this.imgSceneLoadingPanel.gameObject.SetActive (true);
			// Shows 0% at once instead of waiting for the next Update to read the progress.
			this.UpdateSceneLoadingPanel (0);
		}
	}

	/// <summary>
	/// Cuando se presiona el botón de calificar el juego
	/// </summary>
	public void OnRateGamePressed()
	{
		// For use by GamePad controller
		WebLinks.RateGame();
	}

	private void UpdateSceneLoadingPanel(float progress)
	{
		// Set message
		this.txtSceneLoadingMsg.text = ScriptLocalization.Get("LOADING").Replace("$PERCENT", "" + Mathf.RoundToInt(progress * 100));

		// Set progress visualization
		var progressBarBarWidth = this.imgSceneLoadingProgressBarBg.rectTransform.rect.width - (this.imgSceneLoadingProgressBarFill.rectTransform.offsetMin.x * 2);
		var progressLength      = progressBarBarWidth * progress;
		// Example: usable width 200 and progress 0.25 give a fill length of 50, so the right edge
		// is pulled in by 150.
		var distanceFromRight	= progressBarBarWidth - progressLength;
		this.imgSceneLoadingProgressBarFill.rectTransform.offsetMax = new Vector2(-distanceFromRight, this.imgSceneLoadingProgressBarFill.rectTransform.offsetMax.y);
	}

	private void InitSceneLoadingPanel()
	{
		// Obtento los componentes que controlaría por código en caso de una carga asincrónica
		this.imgSceneLoadingPanel 				 = GameObject.Find ("PanelLoading").GetComponent<Image>();
		this.imgSceneLoadingProgressBarBg 		 = GameObject.Find ("ProgressBarLoadingBg").GetComponent<Image>();
		this.imgSceneLoadingProgressBarFill 	 = GameObject.Find ("ProgressBarLoadingFill").GetComponent<Image>();
		this.txtSceneLoadingMsg              	 = GameObject.Find ("LabelLoading").GetComponent<Text>();

		// Al iniciar, dejo ese panel oculto
		this.imgSceneLoadingPanel.gameObject.SetActive (false);
	}

	public void LoadRandomMinigame()
	{
		LoadScene(GUIStartScreen.GetSceneNameOfARandomMinigame());
	}

	/// <summary>
	/// Runs on every scene unload, so each game end is logged even when leaving through the close
	/// button.
	/// </summary>
	void OnDestroy()
	{
		LogGameEnd();
	}

	private void LogGameEnd()
	{
		string eventName = "gameEnd";
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("scene", SceneManager.GetActiveScene().name);
		eventParams.Add("lang", LocalizationManager.CurrentLanguageCode);
		// This is the stored setting, not the clamped count a subclass uses, so it can be outside
		// the 1..6 range.
		eventParams.Add("players", PlayerPrefs.GetInt("num_players", 2));
		eventParams.Add("duration", Time.timeSinceLevelLoad);
		UnityEngine.Analytics.Analytics.CustomEvent(eventName, eventParams);
	}
}
