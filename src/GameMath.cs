/*
 * Runs a grid game in which each round scatters every player's numbers, starting at 1, across a
 * grid of UI buttons coloured by owner, and a correct press is the owner's next number in
 * sequence. OnAwake builds the grid once and sizes the per-player state. OnNewRoundScheduled
 * reshuffles numbers onto the same buttons and clears progress. Clicks reach
 * OnButtonWithNumberPressed, which scores the owner and ends the round when a player finishes.
 * With one player, a shrinking bar shows a turn timer, and a timeout or a wrong press ends the
 * round.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

public class GameMath : GameSameScreenMultiplayerScored {
	public int buttonRows = 6;
	public int buttonColumns = 6;

	public Canvas canvas;
	public Button prefabButtonWithNumber;
	private Button[][] buttonsWithNumbers;

	private struct ColoredNumber {
		public int owner;
		public int number;
		public ColoredNumber (int owner, int number) {
			this.owner = owner;
			this.number = number;
		}
	}
	/// <summary>
	/// Same [row][column] layout as buttonsWithNumbers, so the same indices give a button and the
	/// value it shows.
	/// </summary>
	private ColoredNumber[][] coloredNumbersOnButtons;

	public float numberOpacity = 1;

	private int numButtons;
	private int numNumbers;

	/// <summary>
	/// Highest number each player has pressed in order so far; 0 means none yet, so the first valid
	/// press is 1.
	/// </summary>
	private int[] lastNumberPressedByPlayer;

	private float turnDurationLimitSec = 2.0f;
	public float initialTurnDurationLimitSec = 2.0f;
	public float shortenTurnDurationLimitBySecPerTurn = 0.01f;
	public float minimalTurnDurationLimitSec = 0.3f;
	public SpriteRenderer turnProgressBar;
	private float turnProgressBarXScaleAtTurnStart;
	private float timestampTurnStarted;

	public AudioClip audioWrong;

	protected override void OnNewRoundScheduled() {
		DistributeNumbersAcrossButtons();

		for (var i=0; i < numPlayers; i++) {
			lastNumberPressedByPlayer[i] = 0;
		}

		turnProgressBar.gameObject.SetActive(false);
	}

	protected override void OnRoundStarted() {
		if (numPlayers == 1) {
			turnDurationLimitSec = initialTurnDurationLimitSec;
			turnProgressBar.gameObject.SetActive(true);
			// Reset1PlayerTurnTimer also shortens the limit, so the first turn already runs for
			// one step less, e.g. 2.0 - 0.01 = 1.99 s.
			Reset1PlayerTurnTimer();
		}
	}

	protected override void OnRoundEnded() {
		if (numPlayers == 1) {
			turnProgressBar.gameObject.SetActive(false);
		}
	}

	protected override void OnAwake() {
		base.OnAwake();

		numButtons = buttonRows * buttonColumns;
		// This only logs errors; a 6x6 grid has 36 buttons, which divides by 2, 3 and 4, so
		// nothing is logged.
		CheckIfNumButtonsValid();
		// Integer division. If the grid does not divide evenly, the leftover buttons get owner 0
		// and number 0 each round.
		numNumbers = numButtons / numPlayers;

		lastNumberPressedByPlayer = new int[numPlayers];

		CreateButtonsWithNumbers();

		SetScoreForVictoryWithoutTimer(numNumbers);

		if (numPlayers == 1) {
			// The bar's scale as placed in the scene is taken as its full width;
			// Update1PlayerTimerBar scales relative to it.
			turnProgressBarXScaleAtTurnStart = turnProgressBar.transform.localScale.x;
			turnProgressBar.color = GFXUtils.ColorWithMultAlpha(GUITheme.CurrentTheme.gameObjectPrimaryColor, turnProgressBar.color.a);
		} else {
			turnProgressBar.gameObject.SetActive(false);
		}
	}

	private void CreateButtonsWithNumbers() {
		var buttonSize = prefabButtonWithNumber.GetComponent<RectTransform>().rect;
		var buttonWidth = buttonSize.width;
		var buttonHeight = buttonSize.height;

		// Centres the grid on x: with 6 columns of width 100 the first button is at -250 and the
		// last at +250; rows start 20 units above centre and go down.
		var firstButtonLeft = -(buttonColumns - 1)*0.5f*buttonWidth;
		var firstButtonTop = 20f + (buttonRows - 1)*0.5f*buttonHeight;

		buttonsWithNumbers = new Button[buttonRows][];
		coloredNumbersOnButtons = new ColoredNumber[buttonRows][];

		for (var row=0; row < buttonRows; row++) {
			buttonsWithNumbers[row] = new Button[buttonColumns];
			coloredNumbersOnButtons[row] = new ColoredNumber[buttonColumns];

			for (var column=0; column < buttonColumns; column++) {
				var posX = firstButtonLeft + column*buttonWidth;
				var posY = firstButtonTop - row*buttonHeight;

				var buttonWithNumber = Instantiate(prefabButtonWithNumber.gameObject, new Vector3(posX, posY, 0.0f), Quaternion.identity).GetComponent<Button>();
				// With worldPositionStays false, the position given to Instantiate acts as the
				// local position under the canvas.
				buttonWithNumber.transform.SetParent(canvas.transform, false);
				// Moves each button to the front of the canvas child list, so canvas elements
				// listed after it draw on top.
				buttonWithNumber.transform.SetAsFirstSibling();

				AddListenerToButton(buttonWithNumber, row, column);

				buttonsWithNumbers[row][column] = buttonWithNumber;
			}
		}
	}

	private void DistributeNumbersAcrossButtons () {
		// Pairs a random remaining number with a random remaining button ID until the numbers run
		// out; with 36 buttons and 5 players that is 7 numbers each and 1 leftover ID.
		var allNumbers = GetListOfNumbersAccendingFrom0ToX(numButtons);
		var allColoredNumbers = CreateListOfColoredNumbers(numButtons);

		while (allColoredNumbers.Count != 0) {
			var randomColoredNumberIndex = UnityEngine.Random.Range(0, allColoredNumbers.Count);
			var randomButtonIndex = UnityEngine.Random.Range(0, allNumbers.Count);

			var coloredNumbertoPutOnButton = allColoredNumbers[randomColoredNumberIndex];
			var buttonIdToPutColoredNumberOn = allNumbers[randomButtonIndex];

			allColoredNumbers.RemoveAt(randomColoredNumberIndex);
			allNumbers.RemoveAt(randomButtonIndex);

			AssignColoredNumberToButtonID(coloredNumbertoPutOnButton, buttonIdToPutColoredNumberOn);
		}

		foreach (var leftoverButtonID in allNumbers) {
			// A blank (0, 0) can never equal last + 1, because progress is never negative, so
			// pressing it counts as wrong.
			AssignColoredNumberToButtonID(new ColoredNumber(0, 0), leftoverButtonID);
		}
	}

	private void CheckIfNumButtonsValid () {
		for (var p=2; p <= 4; p++) {
			if (numButtons % p != 0) {
				Debug.LogError("Some buttons can't be filled with colored numbers! Number of buttons (" + buttonRows + "*" + buttonColumns + "=" + numButtons + ") doesn't divide by possibleNumPlayers (" + p + ")");
			}
		}
	}

	private List<int> GetListOfNumbersAccendingFrom0ToX(int x) {
		var list = new List<int>(x);
		for (var i=0; i < x; i++) {
			list.Add(i);
		}
		return list;
	}

	private List<ColoredNumber> CreateListOfColoredNumbers (int count) {
		var list = new List<ColoredNumber>(count);

		var numNumbersPerPlayer = count/numPlayers;

		for (var player=0; player < numPlayers; player++) {
			for (var number=0; number < numNumbersPerPlayer; number++) {
				var adjustedNumber = number + 1;
				list.Add(new ColoredNumber(player, adjustedNumber));
			}
		}

		return list;
	}

	private void AssignColoredNumberToButtonID (ColoredNumber coloredNumber, int buttonID) {
		// Turns a flat ID into grid indices; with 6 columns, ID 14 gives row 2, column 2.
		var row = buttonID / buttonColumns;
		var column = buttonID % buttonColumns;

		coloredNumbersOnButtons[row][column] = coloredNumber;

		var numberText = buttonsWithNumbers[row][column].transform.GetComponentInChildren<Text>();
		numberText.color = PlayersColors.GetColorOfPlayerWithAlpha(coloredNumber.owner, numberOpacity);
		numberText.text = "" + coloredNumber.number;
	}
		
	private void AddListenerToButton (Button button, int row, int column) {
		// Passing row and column as parameters gives each lambda its own copies; capturing the for
		// loop variables directly would share one variable across all buttons.
		button.onClick.AddListener(() => OnButtonWithNumberPressed(row, column));
	}

	public void OnButtonWithNumberPressed (int row, int column) {
		
		if (!IsGameInteractable()) {
			return;
		}
		
		var coloredNumberOnButton = coloredNumbersOnButtons[row][column];

		// The point goes to the number's owner, whoever tapped it, because only the owner's
		// progress is checked.
		if (coloredNumberOnButton.number == lastNumberPressedByPlayer[coloredNumberOnButton.owner] + 1) {
			Earn1Point(coloredNumberOnButton.owner);
			lastNumberPressedByPlayer[coloredNumberOnButton.owner] = coloredNumberOnButton.number;
			if (coloredNumberOnButton.number == numNumbers) {
				EndRound();
			}

			if (numPlayers == 1) {
				Reset1PlayerTurnTimer();
			}
		} else {
			// With more than one player, a wrong press only plays the sound.
			AudioUtils.PlaySound(this.GetComponent<AudioSource>(), audioWrong);

			if (numPlayers == 1) {
				EndRound();
			}
		}
	}

	#region 1 Player Mode

	private void Reset1PlayerTurnTimer() {
		timestampTurnStarted = Time.time;
		// The limit drops one step per reset but not below minimalTurnDurationLimitSec; with the
		// defaults 2.0 and 0.01 it reaches 0.3 after about 170 resets.
		turnDurationLimitSec = Mathf.Max(minimalTurnDurationLimitSec, turnDurationLimitSec - shortenTurnDurationLimitBySecPerTurn);
		Update1PlayerTimerBar();
	}

	protected override void Update() {
		base.Update();

		if (numPlayers == 1) {
			if (IsGameInteractable()) {
				Update1PlayerTurnTimer();
			}
		}
	}

	private void Update1PlayerTurnTimer() {
		var turnDuration = Time.time - timestampTurnStarted;
		if (turnDuration > turnDurationLimitSec) {
			EndRound();
		} else {
			Update1PlayerTimerBar();
		}
	}

	private void Update1PlayerTimerBar() {
		var turnDuration = Time.time - timestampTurnStarted;
		// Fraction of the turn left: with a limit of 1.5 s and 0.5 s elapsed, the bar is 0.667 of
		// its start width.
		var turnProgressBarXScale = (turnDurationLimitSec - turnDuration)/turnDurationLimitSec;
		var newScale = turnProgressBarXScaleAtTurnStart * turnProgressBarXScale;
		turnProgressBar.transform.localScale = new Vector3(newScale, turnProgressBar.transform.localScale.y, 1);
	}

	#endregion 1 Player Mode
}
