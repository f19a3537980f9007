using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using I2.Loc;

/// <summary>
/// Para los juegos multijugador-misma-pantalla en los cuales tienen una puntuación de victoria
/// mayor que 0.
/// </summary>
public abstract class GameSameScreenMultiplayerScored : GameWithRounds
{
	/// <summary>
	/// Scores, displays and player colours are sized by numPlayers, which is clamped to this limit.
	/// </summary>
	protected const int MAX_PLAYERS = 6;
    protected int[] playersScore;
    Text scoreDisplayPlayer1;
	protected Text[] scoreDisplays;

	protected int numPlayers        = 2;
	/// <summary>
	/// The duration in seconds of the round
	/// </summary>
	public float roundDurationSec   = 60;
	Text limitMessage;
	Image limitImage;
	/// <summary>
	/// Cada jugador guarda el mayor puntaje al jugar en 1player.
	/// Aunque para simplificar a que todos tengan 1 highscore solamente, y que todos 
	/// los jugadores vean el mismo highscore... Total, parece imposible que los 
	/// jugadores quieran estar compitiendo por cuál es su máximo puntaje. Sólo
	/// tiene sentido tener un solo máximo puntaje.
	/// </summary>
	protected int highscore1Player;

	protected float roundStartedAt;

	/// <summary>
	/// Determines whether the game will use a round timer as winning condition (which is default).
	/// If true, the timer is set to roundDurationSec secs and the winner of the round is the 
	/// player with the highest score at the end of the round. If false, the first player whose score
	/// reaches scoreForVictoryWithoutTimer for victory.
	/// </summary>
	protected bool isTimerOn = true;
	public const bool IS_TIMER_ON_BY_DEFAULT = true;
	public int scoreForVictoryWithoutTimer = 100;
	bool isVictoryScoreAchievedInThisTick;

	/// <summary>
	/// Modify your player score here
	/// </summary>
	protected void Earn1Point(int player)
	{
		this.EarnPoints(1, player);
	}

	/// <summary>
	/// Gana la cantidad de puntos especificada. Si el número es negativo, pierde puntos.
	/// </summary>
	protected void EarnPoints(int numPoints, int player) 
	{
		// Scores never go below 0; a loss of points from 0 still plays the fail sound.
		this.SetScore(Mathf.Max(0, this.playersScore[player] + numPoints), player);
		// Zero points counts as a loss and plays the fail sound.
		if (numPoints > 0) 
		{
			this.PlayScoreEarnedSound(player);
		}
		else 
		{
			AudioUtils.PlaySound(GetComponent<AudioSource>(), Assets.Instance.audioPlayerFail);
		}
	}

	protected void PlayScoreEarnedSound(int player)
	{
		var sounds = Assets.Instance.audioPlayerSuccess[player].variants;
		AudioUtils.PlaySound(GetComponent<AudioSource>(), sounds[Random.Range(0, sounds.Length)]);
	}

	/// <summary>
	/// Changes the score of one player and warns the game that a player's score changed.
	/// </summary>
	protected void SetScore(int score, int player) 
	{
		this.playersScore[player] = score;
		UpdateScoreDisplay();

		// Chequea si llegó al score para triunfar, si no está activado el Timer
		if (this.numPlayers > 1 && ! this.isTimerOn && ! this.isVictoryScoreAchievedInThisTick) {
			this.CheckIfAnyPlayerGotWinningScore();
		}
	}

	void CheckIfAnyPlayerGotWinningScore()
	{
		for (var i = 0; i < this.numPlayers; i++) {
			if (this.playersScore[i] >= this.scoreForVictoryWithoutTimer) {
				// One score at or above the target is enough; the winner is found later from the
				// highest score.
				this.isVictoryScoreAchievedInThisTick = true;
				break;
			}
		}
	}

	protected override void OnAwake() 
	{
		this.scoreDisplayPlayer1 = GameObject.Find ("PlayerScore").GetComponent<Text>();
		limitImage               = GameObject.Find ("LimitImage").GetComponent<Image>();
		limitMessage             = GameObject.Find ("LimitMessage").GetComponent<Text>();
		// The saved count is clamped to 1..6, so a bad value cannot overflow the score arrays.
		this.numPlayers          = PlayerPrefs.GetInt("num_players", 2);
		this.numPlayers          = Mathf.Max(1, Mathf.Min(this.numPlayers, MAX_PLAYERS));

		// The widget fields above must be set before base.OnAwake, which calls the themed
		// ApplyCurrentGUITheme override using limitImage.
		base.OnAwake();

		// A single player always has no timer or victory target and sees the saved highscore for
		// this scene instead.
		if (this.numPlayers == 1)
		{
			this.UpdateHighscoreDisplay();
		}
		else 
		{
			// A saved value of 0 turns the timer off; a missing key keeps it on.
			this.isTimerOn = PlayerPrefs.GetInt("timer", 1) != 0;
			limitImage.sprite = this.isTimerOn ? Assets.Instance.sprTimer : Assets.Instance.sprScoreForVictory;

			// Show score for victory instead of a timer
			if ( ! this.isTimerOn) {
				limitMessage.text = "" + this.scoreForVictoryWithoutTimer;
			}
		}

		BuildScoreDisplays();
	}

	void UpdateHighscoreDisplay()
	{
		highscore1Player = PlayerPrefs.GetInt("highscore_1_player_" + SceneManager.GetActiveScene().name, 0);
		limitImage.sprite = Assets.Instance.sprHighscore;
		limitMessage.text = ""+highscore1Player;
	}

	void BuildScoreDisplays()
	{
		this.scoreDisplays = new Text[this.numPlayers];
		this.scoreDisplays[0] = this.scoreDisplayPlayer1;
		for (int i = 1; i < this.numPlayers; i++) 
		{
			// Extra score labels are clones of player 1's label, each shifted 38 units further
			// right, so player 3 sits 76 units over.
			var scoreDisplayPlayerExtra = Object.Instantiate(this.scoreDisplayPlayer1.gameObject, GameObject.Find("CanvasScored").transform).GetComponent<Text>();
			scoreDisplayPlayerExtra.rectTransform.localPosition = new Vector2(
				scoreDisplayPlayerExtra.rectTransform.localPosition.x + 38 * i, 
				scoreDisplayPlayerExtra.rectTransform.localPosition.y
			);
			this.scoreDisplays[i] = scoreDisplayPlayerExtra;
		}
	}

	protected override void Start() 
	{
		base.Start();

		// Es la que hace la magia
		this.SetScoreDisplayColors();
	}

	protected override void ApplyCurrentGUITheme() 
	{
		base.ApplyCurrentGUITheme();

		// Esta no está en el tema de GUIMaker. Aplicando en mano
		this.limitImage.color = GUITheme.CurrentTheme.fontColor;
	}

	private void SetScoreDisplayColors()
	{
		for (var i = 0; i < this.numPlayers; i++) {
			this.scoreDisplays[i].color = PlayersColors.GetColorOfPlayer(i);
		}
	}

	/// <summary>
	/// A fresh score array is made every round, so scores never carry over between rounds.
	/// </summary>
	public sealed override void PrepareToStartNewRound() 
	{
		this.playersScore = new int[this.numPlayers];
		UpdateScoreDisplay();

		if (this.numPlayers == 1)
		{
			this.UpdateHighscoreDisplay();
		}

		base.PrepareToStartNewRound();
	}

	protected override void Update() 
	{
		base.Update();

		// Actualizar timer en juegos multijugador
		if (this.numPlayers > 1) {
			if (isTimerOn) {
				UpdateTimer();

				// Check whether the round had ended.
				if (this.gameState == GameState.RUNNING && Time.time - roundStartedAt >= roundDurationSec) 
				{
					EndRound();
				}
			} else {
				if (this.isVictoryScoreAchievedInThisTick) {
					this.EndRound();
				}
			}
		}
	}

	void UpdateTimer()
	{
		if (this.numPlayers > 1 && this.isTimerOn) {
			limitMessage.text = ""+Mathf.CeilToInt(GetSecsLeftTillRoundEnd());
		}
	}

	protected void SetScoreForVictoryWithoutTimer(int score) 
	{
		// Has no effect in single player or when the timer is on, where no target score is used.
		if (this.numPlayers > 1 && ! this.isTimerOn) {
			this.scoreForVictoryWithoutTimer = score;
			this.limitMessage.text = "" + this.scoreForVictoryWithoutTimer;
		}
	}

	/// <summary>
	/// Returns the number of seconds left for the round to end.
	/// </summary>
	/// <returns>The sec times left.</returns>
	float GetSecsLeftTillRoundEnd()
	{
		// Before the round starts the full duration is shown; once it ends, 0 is shown.
		if (gameState == GameState.STARTING) {
			return roundDurationSec;
		} else if (gameState == GameState.ENDED) {
			return 0;
		} else {
			return roundDurationSec - (Time.time - roundStartedAt);
		}
	}

	/// <summary>
	/// Implements in the subclasses what the game should get ready for before the round starts.
	/// </summary>
	public sealed override void StartNewRound() 
	{
		this.roundStartedAt = Time.time;

		// Call base method
		base.StartNewRound();
	}

	protected sealed override void EndRound()
	{
		base.EndRound ();
		// Cleared after the base call so a later round does not end at once because of the old
		// win.
		this.isVictoryScoreAchievedInThisTick = false;

		if (this.numPlayers == 1) 
		{
			// The highscore is saved only after the end message is built, so the message still
			// compares against the old highscore.
			UpdateHighscore();
		}
	}

	protected sealed override string BuildRoundEndMessage()
	{
		if (this.numPlayers == 1) 
		{
			return Build1PlayerRoundEndMessage();
		}
		else {
			return BuildMultiplayerRoundEndMessage();
		}
	}

	string BuildMultiplayerRoundEndMessage()
	{
		var bestPlayers      = GetPlayersWithMaxScore();
		if (bestPlayers.Count == 1) {
			return BuildMultiplayerVictoryMessage1Winner(bestPlayers[0]);
		} else if (bestPlayers.Count == this.numPlayers) {
			return ScriptLocalization.Get("DRAW");
		} else {
			return BuildMultiplayerVictoryMessageSeveralWinners(bestPlayers);
		}
	}

	string BuildMultiplayerVictoryMessage1Winner(int bestPlayer)
	{
		return ScriptLocalization.Get("VICTORY_1_PLAYER").Replace("$PLAYER_NUMBER", PlayersColors.GetPlayerNumberPlus1AsColoredString(bestPlayer));
	}

	string BuildMultiplayerVictoryMessageSeveralWinners(List<int> bestPlayers)
	{
		var playersText = "";
		for (var i = 0; i < bestPlayers.Count; i++)
		{
			playersText += PlayersColors.GetPlayerNumberPlus1AsColoredString(bestPlayers[i]);
			if (i < bestPlayers.Count - 1) 
			{
				playersText += ", ";
			}
		}
		return ScriptLocalization.Get("VICTORY_MANY_PLAYERS").Replace("$PLAYERS_NUMBERS", playersText);
	}

	/// <summary>
	/// Example: scores 3, 5, 5 give players 1 and 2; with scores all 0, every player is returned.
	/// </summary>
	List<int> GetPlayersWithMaxScore()
	{
		var playersWithMaxScore = new List<int>();
		playersWithMaxScore.Add(0);
		var maxScore = this.playersScore[0];
		for (var i = 1; i < this.numPlayers; i++) {
			if (this.playersScore[i] == maxScore) {
				playersWithMaxScore.Add(i);
			} else if (this.playersScore[i] > maxScore) {
				maxScore = this.playersScore[i];
				playersWithMaxScore.Clear();
				playersWithMaxScore.Add(i);
			}
		}
		return playersWithMaxScore;
	}

	/// <summary>
	/// Should be called after updating the score of the players
	/// </summary>
	void UpdateScoreDisplay()
	{
		// Loops over the score array rather than numPlayers, so each array must match the displays
		// in length.
		for (var i = 0; i < this.playersScore.Length; i++) {
			this.scoreDisplays[i].text = "" + this.playersScore[i];
		}
	}

	string Build1PlayerRoundEndMessage() 
	{
		var message = "";

		// Uses strict greater-than, so matching the highscore is not reported as a new one.
		if (this.playersScore[0] > this.highscore1Player) 
		{
			message = ScriptLocalization.Get("NEW_HIGHSCORE").Replace("$HIGHSCORE", "" + this.playersScore[0]);
		} 
		else 
		{
			message = ScriptLocalization.Get("GAME_END_SCORE").Replace("$SCORE", "" + this.playersScore[0]);
		}

		return message;
	}

	void UpdateHighscore()
	{
		if (this.playersScore[0] > this.highscore1Player) {
			this.highscore1Player = this.playersScore[0];
			PlayerPrefs.SetInt("highscore_1_player_" + SceneManager.GetActiveScene().name, this.highscore1Player);
		}
	}
}
