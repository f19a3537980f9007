/*
 * Runs a same-screen multiplayer tapping game in which insects tinted in player colors crawl in
 * from the edge of a rectangular field, and players smash them for points. Insects and corpses are
 * fixed pools created once in OnAwake and reused by switching their GameObjects on and off, so
 * spawning, smashing and decay only activate, deactivate or recolor existing objects. Each
 * scheduled round hides both pools and resets the spawn pause and insect speed. While the game is
 * interactable, Update spawns insects at a shrinking interval, moves them and fades corpses. A tap
 * deactivates the insects under it, leaves a corpse for each, and credits the owner when that
 * player is in play.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Smasher;

public class GameSmasher : GameSameScreenMultiplayerScored
{

	// Prefabs:
	// -------------------------------
	public Insect prefabInsect;
	public SpriteRenderer prefabCorpse;

	// Gameobjects:
	// ---------------------------------
	private SpriteRenderer[] corpses;
	private Insect[] insects;

	// Timings:
	// ------------------------------
	private float timestampLastInsectShown;

	// Incoming insects credits:
	// -------------------------
	private int nextInsectOwner;

	// Corpses:
	// -----------------------------
	private float[] timestampsCorpsesShown;
	/// <summary>
	/// Ring index into corpses and timestampsCorpsesShown; once all maxCorpses slots have been used
	/// it wraps and reuses the oldest corpse, even if that corpse is still fading.
	/// </summary>
	private int nextCorpseToShowIndex;

	// Sounds:
	// ----------------------------
	public AudioClip audioSmash;

	// Settings:
	// ------------------------------
	public int maxInsects = 15;
	public int maxCorpses = 30;

	/// <summary>
	/// The field is centered on the origin, spanning x from -fieldWidth/2 to fieldWidth/2 and y
	/// from -fieldHeight/2 to fieldHeight/2; spawning, aiming and the out-of-field test all use
	/// these bounds.
	/// </summary>
	public float fieldWidth = 3f, fieldHeight = 4f;

	/// <summary>
	/// With the defaults the pause shrinks from 0.30 s by 0.002 s for every second of play and
	/// reaches the 0.2 s floor after 50 s.
	/// </summary>
	public float initPauseBtwNewInsects = 0.30f, decreasePauseBtwNewInsectsPerSecBy = 0.002f;
	public float minPauseBtwNewInsects = 0.2f;
	private float curPauseBtwNewInsects = 0.3f;

	/// <summary>
	/// The average speed grows without a cap: 1 unit per second at round start and 2 after 100 s
	/// with the defaults. Insects already running keep the speed they got at spawn.
	/// </summary>
	public float initNewAvgInsectSpeed = 1f, increaseNewAvgInsectSpeedPerSecBy = 0.01f;
	public float newInsectSpeedVariationPlusMinus = 0.2f;
	private float curNewAvgInsectSpeed = 1f;

	public float corpseDecayDurationSec = 20f;

	// -------------------------------
	// -------------------------------

	protected override void OnAwake()
	{
		base.OnAwake();

		CreateInsects();
		CreateCorpses();
	}

	private void CreateInsects()
	{
		insects = new Insect[maxInsects];
		for (int i = 0; i < maxInsects; i++)
		{
			insects[i] = Instantiate(prefabInsect.gameObject).GetComponent<Insect>();
			insects[i].gameObject.SetActive(false);
		}

		nextInsectOwner = 0;
	}

	private void CreateCorpses()
	{
		corpses = new SpriteRenderer[maxCorpses];
		for (int i = 0; i < maxCorpses; i++)
		{
			corpses[i] = Instantiate(prefabCorpse.gameObject).GetComponent<SpriteRenderer>();
			corpses[i].gameObject.SetActive(false);
		}

		timestampsCorpsesShown = new float[maxCorpses];
	}

	protected override void OnNewRoundScheduled()
	{
		HideAllInsectsAndCorpses();

		curPauseBtwNewInsects = initPauseBtwNewInsects;
		timestampLastInsectShown = 0; // It will show a new insect immediately at game start
		curNewAvgInsectSpeed = initNewAvgInsectSpeed;
	}

	private void HideAllInsectsAndCorpses()
	{
		foreach (Insect insect in insects)
		{
			insect.gameObject.SetActive(false);
		}

		foreach (SpriteRenderer corpse in corpses)
		{
			corpse.gameObject.SetActive(false);
		}

		nextCorpseToShowIndex = 0;
	}


	// Game state:
	// ------------------------

	protected override void OnRoundStarted()
	{

	}

	protected override void OnRoundEnded()
	{

	}

	// Gestures:
	// ----------------------------

	protected override void HandleOnTouchDownEvent(Vector3 tapPos)
	{
		// A tap can cover several overlapping insects; every insect whose sprite is among the hit
		// sprites is smashed.
		List<SpriteRenderer> touchedSprites = GFXUtils.GetSpritesAtTapPos(GetComponent<Camera>(), tapPos);

		foreach (var touchedSprite in touchedSprites)
		{
			foreach (var insect in insects)
			{
				if (insect.GetComponent<SpriteRenderer>() == touchedSprite)
				{
					SmashInsect(insect);
				}
			}
		}

	}

	private void SmashInsect(Insect insect)
	{
		insect.gameObject.SetActive(false);

		ShowCorpseForPlayerAt(insect.owner, insect.transform.position);

		AudioUtils.PlaySound(GetComponent<AudioSource>(), audioSmash);

		if (insect.owner < numPlayers) // insect.owner is picked among all player colors, not only among those in play
		{
			Earn1Point(insect.owner);
		}
	}

	private void ShowCorpseForPlayerAt(int player, Vector3 pos)
	{
		SpriteRenderer corpse = ShowNextAvailableCorpse();
		corpse.transform.position = pos;
		corpse.color = PlayersColors.GetColorOfPlayerWithAlpha(player, prefabCorpse.color.a);
	}

	private SpriteRenderer ShowNextAvailableCorpse()
	{
		SpriteRenderer corpse = corpses[nextCorpseToShowIndex];
		corpse.gameObject.SetActive(true);

		timestampsCorpsesShown[nextCorpseToShowIndex] = Time.time;

		nextCorpseToShowIndex++;
		nextCorpseToShowIndex %= corpses.Length;

		return corpse;
	}

	// Game loop:
	// -------------------------------------

	protected override void Update()
	{
		base.Update();

		if (IsGameInteractable())
		{
			curPauseBtwNewInsects = Mathf.Max(minPauseBtwNewInsects, curPauseBtwNewInsects - Time.deltaTime * decreasePauseBtwNewInsectsPerSecBy);

			curNewAvgInsectSpeed += increaseNewAvgInsectSpeedPerSecBy * Time.deltaTime;

			// The timestamp is updated even when SendNewInsectRunning finds no free insect, so a
			// full pool delays the next attempt by a whole pause.
			if (Time.time - timestampLastInsectShown > curPauseBtwNewInsects)
			{
				timestampLastInsectShown = Time.time;

				SendNewInsectRunning();
			}

			UpdateInsects();

			UpdateCorpses();
		}
	}

	private void SendNewInsectRunning()
	{
		// null means every pooled insect is on the field, and the spawn is skipped.
		Insect insect = GetAHiddenInsect();
		if (null == insect)
		{
			return;
		}

		insect.gameObject.SetActive(true);
		insect.owner = GetRandomInsectOwner();
		insect.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(insect.owner, prefabInsect.GetComponent<SpriteRenderer>().color.a);

		PlaceInsectAtRandomStartPoint(insect);
		SetRandomVelocityForInsect(insect);
	}

	private Insect GetAHiddenInsect()
	{
		foreach (Insect insect in insects)
		{
			if (!insect.gameObject.activeSelf)
			{
				return insect;
			}
		}

		return null;
	}

	private int GetRandomInsectOwner()
	{
		return Random.Range(0, MAX_PLAYERS); // Random.Range() returns an Int in range [min, max)
	}

	private int GetNextCycledInsectOwner()
	{
		int owner = nextInsectOwner;

		nextInsectOwner++;
		nextInsectOwner %= MAX_PLAYERS;

		return owner;
	}
	
	private void PlaceInsectAtRandomStartPoint(Insect insect)
	{
		PlaceInsectAtRandomPointOnFieldPerimeter(insect);
	}

	private void PlaceInsectAtRandomPointOnFieldPerimeter(Insect insect)
	{
		// A random distance along the perimeter, walked clockwise from the top-left corner: top,
		// right, bottom, then left edge. Example with a 3 by 4 field: perimeter 14, pos 5 passes
		// the top edge (5 - 3 = 2) and lands on the right edge at (1.5, 0).
		float perimeterLength = 2f * (fieldWidth + fieldHeight);
		float pos = Random.Range(0, perimeterLength);

		if (pos < fieldWidth)
		{
			// On top edge:
			insect.transform.position = new Vector3(pos - fieldWidth * 0.5f, fieldHeight * 0.5f, 0);
			return;
		}
		pos -= fieldWidth;

		if (pos < fieldHeight)
		{
			// On right edge:
			insect.transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.5f - pos, 0);
			return;
		}
		pos -= fieldHeight;

		if (pos < fieldWidth)
		{
			// On bottom edge:
			insect.transform.position = new Vector3(fieldWidth * 0.5f - pos, -fieldHeight * 0.5f, 0);
			return;
		}
		pos -= fieldWidth;

		// On left edge:
		insect.transform.position = new Vector3(-fieldWidth * 0.5f, pos - fieldHeight * 0.5f, 0);
	}

	private void SetRandomVelocityForInsect(Insect insect)
	{
		Vector3 direction = GetRandomDirectionForInsect(insect);
		float speed = GetRandomSpeedForNewInsect();

		int insectIndex = System.Array.IndexOf(insects, insect);
		insects[insectIndex].curVelocity = direction * speed;
	}

	private Vector3 GetRandomDirectionForInsect(Insect insect)
	{
		return GetDirectionToRandomDotOnFieldFrom(insect.transform.position);
	}

	private Vector3 GetDirectionToRandomDotOnFieldFrom(Vector3 pos)
	{
		// The target is a random point inside the field, so the straight path from a perimeter
		// spawn crosses the field before leaving it.
		float randomX = Random.Range(0, fieldWidth) - fieldWidth * 0.5f;
		float randomY = Random.Range(0, fieldHeight) - fieldHeight * 0.5f;
		Vector3 randomDotPos = new Vector3(randomX, randomY, 0);

		return (randomDotPos - pos).normalized;
	}

	private float GetRandomSpeedForNewInsect()
	{
		// With the defaults at round start the factor lies between 0.8 and 1.2, giving speeds of
		// 0.8 to 1.2 units per second.
		return curNewAvgInsectSpeed * (1f + Random.Range(-newInsectSpeedVariationPlusMinus, newInsectSpeedVariationPlusMinus));
	}

	private void UpdateInsects()
	{
		for (int i = 0; i < insects.Length; i++)
		{
			Insect insect = insects[i];

			if (insect.gameObject.activeSelf)
			{
				// The bounds test is strict, so a spawn point exactly on the perimeter counts as
				// inside; because the test runs before moving, an insect is hidden on the frame
				// after it crosses an edge.
				if (IsOutsideField(insect.transform.position))
				{
					insect.gameObject.SetActive(false);
				}
				else
				{
					insect.transform.Translate(insects[i].curVelocity * Time.deltaTime);
				}
			}
		}
	}

	private bool IsOutsideField(Vector3 pos)
	{
		return pos.x < -fieldWidth * 0.5f || pos.x > fieldWidth * 0.5f ||
			   pos.y < -fieldHeight * 0.5f || pos.y > fieldHeight * 0.5f;
	}

	private void UpdateCorpses()
	{
		for (int i = 0; i < corpses.Length; i++)
		{
			SpriteRenderer corpse = corpses[i];

			if (corpse.gameObject.activeSelf)
			{
				if (Time.time - timestampsCorpsesShown[i] >= corpseDecayDurationSec)
				{
					corpse.gameObject.SetActive(false);
				}
				else
				{
					float prevAlpha = corpse.color.a;
					// Time that was left before this frame, so moving alpha toward 0 by deltaTime
					// over it keeps the fade linear. Example with a 20 s decay and 0.5 s frames:
					// at elapsed 0.5 remaining is 20, t is 0.025 and alpha becomes ×0.975; at
					// elapsed 1.0 remaining is 19.5 and alpha becomes ×0.95 of the start.
					float remainingSimulationDuration = corpseDecayDurationSec - (Time.time - timestampsCorpsesShown[i] - Time.deltaTime);
					float t = Time.deltaTime / remainingSimulationDuration;
					float newAlpha = Mathf.Lerp(prevAlpha, 0, t);
					corpse.color = new Color(corpse.color.r, corpse.color.g, corpse.color.b, newAlpha);
				}
			}
		}
	}

}
