using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public abstract class GameSameScreenMultiplayerTeamed : GameWithRounds
{
	// Ahora que es un PlayerType[], la magia es que todos parten siendo disabled, y este default setting
	// es para poner pre-ordenados los equipos, así sólo hay que cambiar el PlayerType de los humanos y AI
	protected const int MAX_PLAYERS = 12;
	protected PlayerType[] typeOfPlayer = new PlayerType[MAX_PLAYERS];

	protected int numParticipatingPlayers;

	public enum PlayerType
	{
		DISABLED,		// No participa del juego
		HUMAN,			// Jugador humano
		AI_EASY,		// Game's AI
		AI_MEDIUM,		// Game's AI
		AI_HARD,		// Game's AI
		NUM_OF
	}

	protected const int MAX_TEAMS = 6;
	protected int[] teamOfPlayer = new int[MAX_PLAYERS];
	public Sprite[] sprTeamSymbol = new Sprite[MAX_TEAMS];
	Image[] imgPlayerType, imgPlayerTeam;
	Text[] txtPlayerType, txtPlayerTeam;

	protected override void OnAwake() 
	{
		base.OnAwake();
		this.SetDefaultTeamsAndPlayersStatus();
		this.PopulateStartRoundDialog();
	}

	private void SetDefaultTeamsAndPlayersStatus()
	{
		// Fills humans on team 0 and an equal number of easy AIs on team 1; a saved count above 6
		// would index past the 12 slots.
		int numPlayers = PlayerPrefs.GetInt("num_players", 2);
		for (int i = 0; i < numPlayers; i++) {
			typeOfPlayer[i] = PlayerType.HUMAN;
			teamOfPlayer[i] = 0;
			// Each human gets an AI partner at the offset slot, e.g. with 2 humans, slots 2 and 3
			// become AI.
			typeOfPlayer[i+numPlayers] = PlayerType.AI_EASY;
			teamOfPlayer[i+numPlayers] = 1;
		}
		CalculateNumParticipatingPlayers();
	}

	/// <summary>
	/// Coloreo de tema
	/// </summary>
	protected override void Start() 
	{
		base.Start();
	}	

	/// <summary>
	/// Coloreo de tema
	/// </summary>
	protected override void ApplyCurrentGUITheme() 
	{
		base.ApplyCurrentGUITheme();
	}

	public sealed override void PrepareToStartNewRound() 
	{
		base.PrepareToStartNewRound();
	}

	private void PopulateStartRoundDialog()
	{
		txtPlayerType  = new Text[MAX_PLAYERS];
		imgPlayerType  = new Image[MAX_PLAYERS];
		txtPlayerTeam  = new Text[MAX_PLAYERS];
		imgPlayerTeam  = new Image[MAX_PLAYERS];

		// All 12 rows are wired up whether or not they take part, so the scene needs every
		// numbered label and image.
		for (int i = 0; i < MAX_PLAYERS; i++) {
			txtPlayerType[i] = GameObject.Find("LabelPlayerType"+i).GetComponent<Text>();
			imgPlayerType[i] = GameObject.Find("ImagePlayerType"+i).GetComponent<Image>();
			imgPlayerType[i].color = PlayersColors.GetColorOfPlayer(i);

			txtPlayerTeam[i] = GameObject.Find("LabelPlayerTeam"+i).GetComponent<Text>();
			imgPlayerTeam[i] = GameObject.Find("ImagePlayerTeam"+i).GetComponent<Image>();
			imgPlayerTeam[i].color = PlayersColors.GetColorOfPlayer(i);

			UpdateDisplayedTypeOfPlayer(i);
			UpdateDisplayedTeamOfPlayer(i);
		}

		// Deja la scrollbar arriba del todo para que aparezca P1 o P2 según sea el caso (hay un transparente arriba para ese efecto)
		imgPlayerType[0].GetComponentInParent<ScrollRect>().verticalNormalizedPosition = 1;
	}

	protected override void Update() 
	{
		base.Update();
	}

	/// <summary>
	/// Implements in the subclasses what the game should get ready for before the round starts.
	/// </summary>
	public sealed override void StartNewRound() 
	{
		base.StartNewRound();
	}

	protected sealed override void EndRound()
	{
		base.EndRound ();
	}

	protected override string BuildRoundEndMessage()
	{
		var bestTeam      = GetWinningTeam();
		var bestTeamMates = GetPlayersInTeam(bestTeam);
		// Winners are listed from the teams with no score check here; a team with no active
		// players gives an empty list.
		return BuildMultiplayerVictoryMessageSeveralWinners(bestTeamMates);
	}

	protected List<int> GetPlayersInTeam(int team)
	{
		var teamMates = new List<int>();
		for (int i = 0; i < MAX_PLAYERS; i++) {
			if (typeOfPlayer[i] != PlayerType.DISABLED && teamOfPlayer[i] == team)
			{
				teamMates.Add(i);
			}
		}
		return teamMates;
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

	protected abstract int GetWinningTeam();

	private void CalculateNumParticipatingPlayers()
	{
		numParticipatingPlayers = 0;
		foreach (var playerType in typeOfPlayer)
		{
			if (playerType != PlayerType.DISABLED)
			{
				numParticipatingPlayers++;
			}
		}
	}

	protected bool IsPlayerAI(int player)
	{
		PlayerType playerType = this.typeOfPlayer[player];
		return playerType == PlayerType.AI_EASY || playerType == PlayerType.AI_MEDIUM || playerType == PlayerType.AI_HARD;
	}

	public void CycleTypeOfPlayer(int player)
	{
		// Cycles HUMAN, the AI levels and DISABLED in order; NUM_OF is never reached, so it only
		// marks the count.
		typeOfPlayer[player] = (PlayerType)(((int)typeOfPlayer[player] + 1) % (int)PlayerType.NUM_OF);
		UpdateDisplayedTypeOfPlayer(player);
		CalculateNumParticipatingPlayers();
	}

	private void UpdateDisplayedTypeOfPlayer(int player)
	{
		var playerType = typeOfPlayer[player];
		txtPlayerType[player].text = BuildLabelForPlayerType(playerType);
		// The sprite list must be in enum order, one per type up to NUM_OF.
		imgPlayerType[player].sprite = Assets.Instance.sprPlayerTypes[(int)playerType];

		// Si está desactivado, ocultar el equipo también.
		txtPlayerTeam[player].transform.parent.gameObject.SetActive(! (PlayerType.DISABLED == playerType));
		imgPlayerTeam[player].transform.parent.gameObject.SetActive(! (PlayerType.DISABLED == playerType));
	}

	public void CycleTeamOfPlayer(int player)
	{
		teamOfPlayer[player] += 1;
		// Teams wrap from 6 back to 1 when shown.
		teamOfPlayer[player] %= MAX_TEAMS;
		UpdateDisplayedTeamOfPlayer(player);
	}

	private void UpdateDisplayedTeamOfPlayer(int player)
	{
		txtPlayerTeam[player].text = ScriptLocalization.Get("PLAYER_TEAM").Replace("$TEAM_NUMBER", "" + (teamOfPlayer[player] + 1));
		imgPlayerTeam[player].sprite = this.sprTeamSymbol[teamOfPlayer[player]];
	}

	string BuildLabelForPlayerType(PlayerType playerType)
	{
		// The localization key is taken from the enum name, e.g. "PLAYER_AI_EASY", so renaming a
		// value needs a new key.
		return ScriptLocalization.Get("PLAYER_" + playerType.ToString());
	}
}
