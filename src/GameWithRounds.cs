using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using I2.Loc;

/// <summary>
/// Incluye todo lo que tengan en común los juegos, pero que no es todo lo que necesita funcionar un juego. 
/// Hay juegos que no tienen rondas a diferencia de puzzles, por ejemplo, que no tienen un puntaje ni rondas.
/// </summary>
[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(TouchScreen))]
[RequireComponent(typeof(AudioSource))]
public abstract class GameWithRounds : Game
{
	[AutoLink]
	TouchScreen touchScreen;
	GameObject roundEndDialog, roundStartDialog;
	Text roundEndMessage;
	protected GameState gameState;
	public enum GameState { STARTING, RUNNING, ENDED };

	/// <summary>
	/// O sea: el jugador puede tocar el TouchScreen y hacer algo en el juego?
	/// Por ahora ese es el criterio de aceptación porque estos juegos responden a taps o down events (mantener el dedo apretado),
	/// entonces, si pueden responder, diría que es jugable, con algunas excepciones.
	/// Es virtual porque la RockPaperScissors incluye la sub-ronda completada y las esperando siguiente sub-ronda.
	/// </summary>
	public virtual bool IsGameInteractable()
	{
		// Touch handlers run only while RUNNING.
		return GameState.RUNNING == this.gameState;
	}

	protected override void OnAwake() 
	{
		roundStartDialog = GameObject.Find("RoundStartDialog");
		roundEndDialog = GameObject.Find("RoundEndDialog");
		roundEndMessage = GameObject.Find("RoundEndMessage").GetComponent<Text>();

		// The dialogs are looked up before base.OnAwake because the themed override it calls
		// colours them.
		base.OnAwake();
	}

	/// <summary>
	/// Coloreo de tema
	/// </summary>
	protected override void Start() 
	{
		base.Start();
		// The theme is applied a second time here, after the subclass Start overrides have run.
		this.ApplyCurrentGUITheme();
		this.PrepareToStartNewRound();
		this.InitAdsStub();
	}

	private void InitAdsStub()
	{
		var panel = GameObject.Find("AdsPanel");
		panel.GetComponent<Image>().color = GUITheme.CurrentTheme.dialogColor;
		var adsText = panel.transform.GetChild(0).GetComponent<Text>();
		var instructionsText = GameObject.Find("Instructions").GetComponent<Text>();
		adsText.text = instructionsText.text;
	}

	/// <summary>
	/// Coloreo de tema
	/// </summary>
	protected override void ApplyCurrentGUITheme() 
	{
		base.ApplyCurrentGUITheme();

		// Aplico algunos temas en mano que no estaba programado en GUIMAker
		roundStartDialog.GetComponent<Image>().color = GUITheme.CurrentTheme.dialogColor;
		roundEndDialog.GetComponent<Image>().color = GUITheme.CurrentTheme.dialogColor;
		GameObject.Find ("ButtonStart").				  transform.GetChild(0).GetComponent<Image>().color = GUITheme.CurrentTheme.btnImageColor;
		GameObject.Find ("ButtonLoadRandomMinigame").	  transform.GetChild(0).GetComponent<Image>().color = GUITheme.CurrentTheme.btnImageColor;
		GameObject.Find ("ButtonToMenu").				  transform.GetChild(0).GetComponent<Image>().color = GUITheme.CurrentTheme.btnImageColor;
		GameObject.Find ("ButtonRestart").				  transform.GetChild(0).GetComponent<Image>().color = GUITheme.CurrentTheme.btnImageColor;
	}

	public virtual void PrepareToStartNewRound() 
	{
		this.gameState = GameState.STARTING;
		roundEndDialog.SetActive(false);
		roundStartDialog.SetActive(true);
		AudioUtils.PlaySound(GetComponent<AudioSource>(), Assets.Instance.audioNewRound);
		OnNewRoundScheduled();
	}

	protected override void Update() 
	{
		base.Update();
	}

	/// <summary>
	/// Implements in the subclasses what the game should get ready for before the round starts.
	/// </summary>
	public virtual void StartNewRound() 
	{
		gameState = GameState.RUNNING;

		roundStartDialog.SetActive(false);
		OnRoundStarted();

		// Escucho los eventos del clic
		this.touchScreen.OnTapEvent += this.HandleOnTapEventIfGameInteractable;
		this.touchScreen.OnTouchDownEvent += this.HandleOnTouchDownEventIfGameInteractable;
		AudioUtils.PlaySound(GetComponent<AudioSource>(), Assets.Instance.audioRoundStart);
	}

	protected virtual void EndRound()
	{
		// Guard makes EndRound run only once, so handlers, sounds and highscore updates are not
		// repeated.
		if (this.gameState == GameState.ENDED) return;
		this.gameState = GameState.ENDED;

		// Dejo de escuchar los eventos del touch
		this.touchScreen.OnTapEvent -= this.HandleOnTapEventIfGameInteractable;
		this.touchScreen.OnTouchDownEvent -= this.HandleOnTouchDownEventIfGameInteractable;
		OnRoundEnded();
		ShowRoundEndDialog();
		AudioUtils.PlaySound(GetComponent<AudioSource>(), Assets.Instance.audioRoundEnd);
	}

	private void ShowRoundEndDialog()
	{
		roundEndDialog.SetActive(true);
		// The dialog is shown before the text is set; the message is built once, when the round
		// ends.
		roundEndMessage.text = BuildRoundEndMessage();
	}

	private void HandleOnTapEventIfGameInteractable(Vector3 tapPos) 
	{
		if (this.IsGameInteractable()) {
			this.HandleOnTapEvent(tapPos);
		}
	}

	private void HandleOnTouchDownEventIfGameInteractable(Vector3 tapPos) 
	{
		if (this.IsGameInteractable()) {
			this.HandleOnTouchDownEvent(tapPos);
		}
	}

	protected abstract void OnNewRoundScheduled();
	protected abstract void OnRoundStarted();
	protected abstract void OnRoundEnded();
	protected abstract string BuildRoundEndMessage();

	protected virtual void HandleOnTapEvent(Vector3 tapPos)
	{
		// Can be overridden
	}

	protected virtual void HandleOnTouchDownEvent(Vector3 tapPos)
	{
		// Can be overridden
	}
}
