/*
 * Runs a same-screen bingo round in which each player gets a row of shapes and a target shape is
 * shown in the top area. Each round draws a random subset of the pool, and every card is filled
 * from that subset without repeats. Tapping an uncrossed card shape that matches the target earns
 * the card's owner a point and crosses it out. Every turn has a time limit that shrinks per turn
 * down to a floor, and a bar driven from Update shows the time left. Both the target and the
 * stored card indices point into the same per-round subset, so they must be rebuilt together.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameBingo : GameSameScreenMultiplayerScored {
	public SpriteRenderer topArea;
	/// <summary>
	/// Instance of the current target shown in the top area; SwitchShape destroys it and spawns a
	/// replacement.
	/// </summary>
	SpriteRenderer shapeToMatch;
	/// <summary>
	/// Index into prefabsShapes of the current target, compared against the values in
	/// shapeIndicesOfPlayers.
	/// </summary>
	int correctShapeIndex;
	public SpriteRenderer turnProgressBar;
	/// <summary>
	/// Full bar width captured once in OnAwake; the bar is scaled down from this value as turn time
	/// runs out.
	/// </summary>
	float turnProgressBarXScaleAtTurnStart;
	float timestampTurnStarted;
	/// <summary>
	/// The per-round subset is shapesPerCard * 2 entries, so with the default 6 it asks for 12
	/// prefabs from this pool.
	/// </summary>
	public SpriteRenderer[] prefabsShapesPool = new SpriteRenderer[12];
	/// <summary>
	/// This round's subset of the pool; card cells and the target both index into it.
	/// </summary>
	SpriteRenderer[] prefabsShapes;
	/// <summary>
	/// Indexed [player][slot], parallel to shapeIndicesOfPlayers and crossesOverShapesOfPlayers.
	/// </summary>
	SpriteRenderer[][] shapesOfPlayers;
	int[][] shapeIndicesOfPlayers;
	/// <summary>
	/// A null entry means the slot is not yet crossed out.
	/// </summary>
	SpriteRenderer[][] crossesOverShapesOfPlayers;
	public SpriteRenderer prefabCrossedOut;
	public AudioClip audioIncorrect;
	public AudioClip audioTimeout;
	
	[CanBeNegative][CanBeZero]
	public float fieldWidth = 2.2f;
	[CanBeNegative][CanBeZero]
	public float fieldHeight = 1.5f;
	[CanBeNegative][CanBeZero]
	public float fieldYCenter = -0.3f;
	
	/// <summary>
	/// Current limit: reset when a new round is scheduled and reduced every turn in
	/// ResetTurnProgress.
	/// </summary>
	float turnDurationLimitSec = 2;
	public float initialTurnDurationLimitSec = 2;
	public float shortenTurnDurationLimitBySecPerTurn = 0.01f;
	public float minimalTurnDurationLimitSec = 0.3f;
	
	public float initialTurnDurationLimit1Player = 1.0f;
	public int shapesPerCard = 6;
	public float shapeOpacity = 0.8f;
	
	
	/// <summary>NOTE: On Android, this is called before Start</summary>
	protected override void OnAwake() {
		base.OnAwake();
		
		// Each correct tap earns one point, so a fully crossed card is worth exactly shapesPerCard
		// points.
		this.SetScoreForVictoryWithoutTimer(this.shapesPerCard);
		
		// Read before any turn rescales the bar, so it holds the prefab's full width.
		this.turnProgressBarXScaleAtTurnStart = this.turnProgressBar.transform.localScale.x;
	}
	
	/// <summary>
	/// Applies the current GUI theme.
	/// </summary>
	protected override void ApplyCurrentGUITheme() {
		base.ApplyCurrentGUITheme();
		
		this.topArea.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
		this.turnProgressBar.color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
	}
	
	/// <summary>
	/// Generates cards of all players.
	/// </summary>
	void CreateCards() {
		// Destroys the previous card instances before the arrays are reallocated.
		this.CleanUpCards();
		
		this.shapesOfPlayers = new SpriteRenderer[this.numPlayers][];
		this.shapeIndicesOfPlayers = new int[this.numPlayers][];
		this.crossesOverShapesOfPlayers = new SpriteRenderer[this.numPlayers][];
		for (int p = 0; p < this.numPlayers; p++) {
			this.CreateCardForPlayer(p);
		}
	}
	
	/// <summary>
	/// Args: player in 0 <= x < numPlayers.
	/// </summary>
	void CreateCardForPlayer(int player) {
		this.shapesOfPlayers[player] = new SpriteRenderer[this.shapesPerCard];
		this.shapeIndicesOfPlayers[player] = new int[this.shapesPerCard];
		
		this.crossesOverShapesOfPlayers[player] = new SpriteRenderer[this.shapesPerCard];
		
		// Example: width 2.2 over 6 shapes gives cells about 0.367 wide; height 1.5 over 2 players
		// gives rows 0.75 high.
		float cellWidth = this.fieldWidth / this.shapesPerCard;
		float cellHeight = this.fieldHeight / this.numPlayers;
		// With the defaults and 2 players, player 0 sits at y = -0.3 + 0.75 - 0.375 = 0.075 and
		// player 1 at -0.675, so player 0 is on top.
		float cellY = this.fieldYCenter + this.fieldHeight * 0.5f - (player + 0.5f) * cellHeight;
		// Working copy, so removing each drawn prefab keeps a card free of repeats; each card uses
		// half of the subset.
		var prefabsShapesClone = new List<SpriteRenderer>(this.prefabsShapes);
		for (int ix = 0; ix < this.shapesPerCard; ix++) {
			int randomSpriteIndex = Random.Range(0, prefabsShapesClone.Count);
			SpriteRenderer spriteToSpawn = prefabsShapesClone[randomSpriteIndex];
			prefabsShapesClone.RemoveAt(randomSpriteIndex);
			
			// Example: slot 0 sits at -1.1 + 0.5 * 0.367 ≈ -0.917.
			float cellX = -this.fieldWidth * 0.5f + (ix + 0.5f) * cellWidth;
			
			SpriteRenderer shape = Instantiate(spriteToSpawn.gameObject
				, new Vector3(cellX, cellY, 0)
				, Quaternion.identity).GetComponent(typeof(SpriteRenderer)) as SpriteRenderer;
			shape.color = PlayersColors.GetColorOfPlayerWithAlpha(player, this.shapeOpacity);
			
			this.shapesOfPlayers[player][ix] = shape;
			// Stores the index in prefabsShapes rather than in the shrinking clone, so it can be
			// compared with correctShapeIndex.
			this.shapeIndicesOfPlayers[player][ix] = System.Array.IndexOf(this.prefabsShapes, spriteToSpawn);
			this.crossesOverShapesOfPlayers[player][ix] = null;
		}
	}
	
	/// <summary>
	/// On the first call the arrays are still null and nothing is destroyed; every call ends with
	/// all three arrays set to null.
	/// </summary>
	void CleanUpCards() {
		if (null != this.shapesOfPlayers) {
			for (int p = 0; p < this.shapesOfPlayers.Length; p++) {
				for (int ix = 0; ix < this.shapesOfPlayers[p].Length; ix++) {
					Destroy(this.shapesOfPlayers[p][ix].gameObject);
					
					if (null != this.crossesOverShapesOfPlayers[p][ix]) {
						Destroy(this.crossesOverShapesOfPlayers[p][ix].gameObject);
					}
				}
			}
		}
		this.shapesOfPlayers = null;
		this.shapeIndicesOfPlayers = null;
		this.crossesOverShapesOfPlayers = null;
	}
	
	protected override void OnNewRoundScheduled() {
		// A new subset every round, so the cards and the targets of this round come from the same
		// set.
		this.prefabsShapes = RandomnessUtils.CreateRandomShallowSubsetOfSet<SpriteRenderer>(
			this.prefabsShapesPool, this.shapesPerCard * 2);
		
		this.CreateCards();
		
		this.turnProgressBar.gameObject.SetActive(false);
		
		// Single player starts from its own limit; multiplayer starts from
		// initialTurnDurationLimitSec.
		if (this.numPlayers == 1) {
			this.turnDurationLimitSec = this.initialTurnDurationLimit1Player;
		} else {
			this.turnDurationLimitSec = this.initialTurnDurationLimitSec;
		}
	}
	
	protected override void OnRoundStarted() {
		this.turnProgressBar.gameObject.SetActive(true);
		
		this.SwitchShape();
	}
	
	protected override void OnRoundEnded() {
		this.turnProgressBar.gameObject.SetActive(false);
	}
	
	protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
		// Taps on empty space or on inactive sprites are ignored.
		SpriteRenderer frontmostSprite = GFXUtils.GetFrontmostSpriteAtTapPos(this.GetComponent<Camera>(), tapPos);
		
		if (null == frontmostSprite || !frontmostSprite.gameObject.activeSelf) {
			return;
		}
		
		this.ProcessTapOnSprite(frontmostSprite);
	}
	
	/// <summary>
	/// Only card shapes match; taps on the target or on cross sprites fall through without effect.
	/// </summary>
	void ProcessTapOnSprite(SpriteRenderer s) {
		for (int p = 0; p < this.numPlayers; p++) {
			for (int ix = 0; ix < this.shapesPerCard; ix++) {
				if (this.shapesOfPlayers[p][ix] == s) {
					this.OnShapeTapped(ix, p);
					return;
				}
			}
		}
	}
	
	void OnShapeTapped(int cardSlot, int shapeOwner) {
		// Matches only if the slot holds the target and is not yet crossed, so tapping an already
		// crossed match counts as incorrect.
		if (this.shapeIndicesOfPlayers[shapeOwner][cardSlot] == this.correctShapeIndex 
			&& null == this.crossesOverShapesOfPlayers[shapeOwner][cardSlot]) 
		{
			this.Earn1Point(shapeOwner);
			this.CrossOutShape(cardSlot, shapeOwner);
			
			if (this.AreAllShapesOfPlayerCrossed(shapeOwner)) {
				// Go to next round and slow down round timer
				
				if (this.numPlayers == 1) {
					// The limit is set from the score before SwitchShape runs, because SwitchShape
					// then subtracts one more per-turn step.
					this.SlowDownTurnsTimerAtSingleplayerCardReset();
					this.ResetCards();
					this.SwitchShape();
				} else {
					this.EndRound();
				}
			} else {
				// Go to next turn
				
				this.SwitchShape();
			}
		} else {
			AudioUtils.PlaySound(this.GetComponent<AudioSource>(), this.audioIncorrect);
			// In single player any wrong tap loses the round; in multiplayer it only plays the
			// sound.
			if (this.numPlayers == 1) {
				this.EndRound();
			}
		}
	}
	
	void CrossOutShape(int cardSlot, int player) {
		// Offsets the cross by -1 on z relative to the shape.
		Vector3 atPos = this.shapesOfPlayers[player][cardSlot].transform.position + new Vector3(0, 0, -1);
		
		this.crossesOverShapesOfPlayers[player][cardSlot] = Instantiate(this.prefabCrossedOut.gameObject
			, atPos
			, this.prefabCrossedOut.transform.localRotation).GetComponent(typeof(SpriteRenderer)) as SpriteRenderer;
	}
	
	bool AreAllShapesOfPlayerCrossed(int player) {
		for (int ix = 0; ix < this.shapesPerCard; ix++) {
			if (null == this.crossesOverShapesOfPlayers[player][ix]) {
				return false;
			}
		}
		return true;
	}
	
	protected override void Update() {
		base.Update();
		
		// The turn timer advances only while the game is interactable.
		if (this.IsGameInteractable()) {
			this.UpdateTurnProgress();
		}
	}
	
	/// <summary>
	/// Checks if turn has expired.
	/// If yes, notify self.
	/// </summary>
	void UpdateTurnProgress() {
		float timePassedSinceTurnStartedSec = Time.time - this.timestampTurnStarted;
		
		if (timePassedSinceTurnStartedSec > this.turnDurationLimitSec) {
			// Switch to next turn
			
			AudioUtils.PlaySound(this.GetComponent<AudioSource>(), this.audioTimeout);
			
			// In single player a timeout loses only if the target was still matchable; if no open
			// slot holds it, play simply moves to a new shape.
			if (this.numPlayers == 1 && this.CanDisplayedShapeBeMatched()) {
				// End game (player lost)
				
				this.EndRound();
			} else {
				// Switch to next shape
				
				this.SwitchShape();
			}
		} else {
			this.UpdateTurnProgressBar();
		}
	}
	
	/// <summary>
	/// Call on Turn change to reset progress bar scale.
	/// </summary>
	void UpdateTurnProgressBar() {
		float timePassedSinceTurnStartedSec = Time.time - this.timestampTurnStarted;
		float timeLeftToThinkSec = this.turnDurationLimitSec - timePassedSinceTurnStartedSec;
		// Example: start scale 1, limit 2 s and 0.5 s passed gives 1 * 1.5 / 2 = 0.75.
		float turnProgressBarXScale = this.turnProgressBarXScaleAtTurnStart * timeLeftToThinkSec / this.turnDurationLimitSec;
		this.turnProgressBar.transform.localScale = new Vector3(
			turnProgressBarXScale
			, this.turnProgressBar.transform.localScale.y, 1.0f);
	}
	
	
	/// <summary>
	/// Sets shape to match to a random index in prefabsShapes[], different from the previous one.
	/// </summary>
	void SwitchShape() {
		int previousCorrectShapeIndex = this.correctShapeIndex;
		// Rerolls until the index differs from the previous one, so prefabsShapes needs at least
		// two entries or the loop never exits.
		while (this.correctShapeIndex == previousCorrectShapeIndex) {
			// ensure it's not same as last time
			this.correctShapeIndex = Random.Range(0, this.prefabsShapes.Length);
		}
		
		// Only one target instance exists at a time.
		if (null != this.shapeToMatch) {
			// destroy any previous instance
			Destroy(this.shapeToMatch.gameObject);
			this.shapeToMatch = null;
		}
		
		this.shapeToMatch = Instantiate(this.prefabsShapes[this.correctShapeIndex].gameObject
			, this.topArea.transform.position
			, Quaternion.identity).GetComponent(typeof(SpriteRenderer)) as SpriteRenderer;
		
		// Uses the theme font color rather than a player color, so the target carries no player's
		// color.
		shapeToMatch.color = GUITheme.CurrentTheme.fontColor;
		
		this.ResetTurnProgress();
	}
	
	void ResetTurnProgress() {
		this.timestampTurnStarted = Time.time;
		
		// Runs on every turn, including the first of a round; example: 2 → 1.99 → 1.98, never
		// below minimalTurnDurationLimitSec.
		this.turnDurationLimitSec = Mathf.Max(this.minimalTurnDurationLimitSec, 
			this.turnDurationLimitSec - this.shortenTurnDurationLimitBySecPerTurn);
		
		this.UpdateTurnProgressBar();
	}
	
	void SlowDownTurnsTimerAtSingleplayerCardReset() {
		// Derived from the score rather than the current limit. Example: initial 1.0, score 6,
		// step 0.01 gives 0.94, and SwitchShape then lowers it to 0.93.
		this.turnDurationLimitSec = Mathf.Max(this.minimalTurnDurationLimitSec, 
			this.initialTurnDurationLimit1Player - this.playersScore[0] * this.shortenTurnDurationLimitBySecPerTurn);
	}

	/// <summary>
	/// Checked on timeout: true if any uncrossed slot on any card holds the target.
	/// </summary>
	bool CanDisplayedShapeBeMatched() {
		for (int p = 0; p < this.numPlayers; p++) {
			for (int ix = 0; ix < this.shapesPerCard; ix++) {
				if (this.shapeIndicesOfPlayers[p][ix] == this.correctShapeIndex 
					&& null == this.crossesOverShapesOfPlayers[p][ix])
				{
					return true;
				}
			}
		}
		return false;
	}
	
	void ResetCards() {
		this.CreateCards();
	}
}
