/*
 * Runs a same-screen football game where each player, or an AI opponent in single-player mode,
 * guards one or more gates on a rectangular field. OnAwake fixes the player count and builds the
 * gates, borders, area dividers, hidden reflectors and the ball. The gate and area layout for each
 * player count must agree with the matching GetOwnerOfArea method, because a tap places the
 * reflector of whoever owns that area. Collisions reported for the ball are sorted into gate hits,
 * which score or end the round, and reflector hits, which record the last kicker. Each frame the
 * ball speeds up and is recentred if it has left the field.
 */
using System;
using UnityEngine;
using Football;

/// <summary>
/// Logic of game "Football".
/// </summary>
public class GameFootball : GameSameScreenMultiplayerScored
{
    /// <summary>
    /// Field size in world units, centred on the origin; borders, gates, area dividers and tap
    /// ownership are all computed from these two values.
    /// </summary>
    public float fieldWidth = 2f;
    public float fieldHeight = 2.5f;
	/// <summary>
	/// Speed the ball starts each round with; increaseBallSpeedByPerSec is added per second of
	/// play, so with 1 and 0.01 the speed is 1.1 after ten seconds.
	/// </summary>
	public float initialBallSpeed = 1f;
	public float increaseBallSpeedByPerSec = 0.01f;

    /// <summary>
    /// Prefab of football.
    /// </summary>
    public Collider2D prefabBall;

    /// <summary>
    /// Prefab of "hitting" reflector.
    /// </summary>
    public Collider2D prefabReflector;

    /// <summary>
    /// Prefab of gate/goal segment.
    /// </summary>
    public Collider2D prefabGate;

    /// <summary>
    /// Prefab of area border.
    /// </summary>
    public SpriteRenderer prefabAreaBorder;

    /// <summary>
    /// Prefab of field border.
    /// </summary>
    public BoxCollider2D fieldBorder;

    /// <summary>
    /// Instance of the football.
    /// </summary>
    private Collider2D ball;

	/// <summary>
	/// Current ball speed.
	/// </summary>
	private float curBallSpeed;

    /// <summary>
    /// Instances of reflectors of each player.
    /// </summary>
    private Collider2D[] reflectors;

    /// <summary>
    /// Instances of gates of each player.
    /// </summary>
    private Collider2D[] gates;

	/// <summary>
	/// Index of player who has last kicked the ball (or -1).
	/// </summary>
	private int lastPlayerKickingBall = -1;

    /// <summary>
    /// Num of players (incl.AIs).
    /// </summary>
    private int numPlayersIncludingAIs;

	/// <summary>
	/// Sounds.
	/// </summary>
	public AudioClip audioBounce;

	#region Mono

	/// <summary>
	/// Creates the field, the reflectors and the ball.
	/// </summary>
	protected override void OnAwake()
    {
        // The base setup runs first, so numPlayers is read only after it.
        base.OnAwake();

        // A single human gets an AI opponent with its own gate and reflector, so the arrays and
        // layout are sized for two; for example numPlayers 1 gives 2 and numPlayers 4 stays 4.
        this.numPlayersIncludingAIs = (numPlayers == 1 ? 2 : numPlayers);

        // Gates must exist before the reflectors and ball, because the layout step positions
        // gates[i] by index.
        this.CreateField();

		this.CreateReflectors();

		this.CreateBall();
	}

    private void CreateField()
    {
        // Gates are created before the layout step, which only moves and scales them.
        this.CreateGates();

        this.PutFieldBorders();

		// Each branch places gates[0..n-1] and draws dividers for n players; any other count
		// leaves every gate at its prefab position and only logs an error.
		if (numPlayersIncludingAIs == 1)
		{
			this.SetUpFieldFor1Player();
		}
		else if (numPlayersIncludingAIs == 2)
		{
			this.SetUpFieldFor2Players();
		}
		else if (numPlayersIncludingAIs == 3)
		{
			this.SetUpFieldFor3Players();
		}
		else if (numPlayersIncludingAIs == 4)
		{
			this.SetUpFieldFor4Players();
		}
		else if (numPlayersIncludingAIs == 5)
		{
			this.SetUpFieldFor5Players();
		}
		else if (numPlayersIncludingAIs == 6)
		{
			this.SetUpFieldFor6Players();
		}
		else
		{
			Debug.LogError("Unexpected num players including AIs: " + numPlayersIncludingAIs);
		}
    }

	private void CreateGates()
	{
		// One gate per player index; the index also selects the player colour and is what
		// GetOwnerOfGate returns.
		this.gates = new Collider2D[this.numPlayersIncludingAIs];

		for (int i = 0; i < numPlayersIncludingAIs; ++i)
		{
			gates[i] = GameObject.Instantiate(prefabGate.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;
			// The player colour is applied with the prefab sprite's own alpha, so gate
			// transparency is set on the prefab.
			gates[i].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabGate.GetComponent<SpriteRenderer>().color.a);
		}
	}

    private void PutFieldBorders()
    {
		// Four borders are placed on the edges at plus and minus half the width and height; each
		// is stretched to 1.5 times the edge it covers so the corners overlap and leave no gap for
		// the ball.
		var border = GameObject.Instantiate(this.fieldBorder.gameObject,
            new Vector3(0, fieldHeight * 0.5f, 0), Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.1f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

		var border2 = GameObject.Instantiate(this.fieldBorder.gameObject,
            new Vector3(0, -fieldHeight * 0.5f, 0), Quaternion.identity);
        border2.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.1f, 1);
        border2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

        var border3 = GameObject.Instantiate(this.fieldBorder.gameObject,
            new Vector3(-fieldWidth * 0.5f, 0, 0), Quaternion.identity);
        border3.transform.localScale = new Vector3(0.1f, fieldHeight * 1.5f, 1);
        border3.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;

        var border4 = GameObject.Instantiate(this.fieldBorder.gameObject,
            new Vector3(fieldWidth * 0.5f, 0, 0), Quaternion.identity);
        border4.transform.localScale = new Vector3(0.1f, fieldHeight * 1.5f, 1);
        border4.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
    }

    private void SetUpFieldFor1Player()
    {
        // Gate 0 is half the field width, centred on the bottom edge; the divider at y 0 matches
        // GetOwnerOfAreaOn1PlayerFieldAt.
        this.gates[0].transform.position = new Vector3(0, -fieldHeight * 0.5f, 0);
		this.gates[0].transform.localScale = new Vector3(fieldWidth * 0.5f, 0.2f, 1);

        var areaBorder = GameObject.Instantiate(this.prefabAreaBorder.gameObject, Vector3.zero, Quaternion.identity);
		areaBorder.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        areaBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    private void SetUpFieldFor2Players()
    {
        // Player 0 defends the bottom edge and player 1 the top; the divider at y 0 splits the
        // field the same way as GetOwnerOfAreaOn2PlayersFieldAt.
        this.gates[0].transform.position = new Vector3(0, -fieldHeight * 0.5f, 0);
		this.gates[0].transform.localScale = new Vector3(fieldWidth * 0.5f, 0.2f, 1);

		this.gates[1].transform.position = new Vector3(0, fieldHeight * 0.5f, 0);
		this.gates[1].transform.localScale = new Vector3(fieldWidth * 0.5f, 0.2f, 1);

        var areaBorder = GameObject.Instantiate(this.prefabAreaBorder.gameObject, Vector3.zero, Quaternion.identity);
		areaBorder.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        areaBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    private void SetUpFieldFor3Players()
    {
		// Gates on horizontal edges are scaled on x and gates on vertical edges are scaled on y,
		// both by this half-width value.
		float smallGateWidth = fieldWidth * 0.5f;

        this.gates[0].transform.position = new Vector3(0, -fieldHeight * 0.5f, 0);
		this.gates[0].transform.localScale = new Vector3(smallGateWidth, 0.2f, 1);

		// Side gates sit at 0.167 of the height, the middle of the upper region that runs from
		// -0.167 to 0.5 of the height.
		this.gates[1].transform.position = new Vector3(-fieldWidth * 0.5f, fieldHeight * 0.167f, 0);
		this.gates[1].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		this.gates[2].transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.167f, 0);
		this.gates[2].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		// The horizontal divider at -0.167 of the height separates player 0's bottom strip; the
		// threshold in GetOwnerOfAreaOn3PlayersFieldAt must stay equal to it.
		var areaBorder = GameObject.Instantiate(this.prefabAreaBorder.gameObject, new Vector3(0, -fieldHeight*0.167f, 0), Quaternion.identity);
		areaBorder.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        areaBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

		var areaBorder2 = GameObject.Instantiate(this.prefabAreaBorder.gameObject, new Vector3(0, fieldHeight*0.167f, 0), Quaternion.identity);
		// The vertical divider covers the upper two thirds, roughly -0.167 to 0.5 of the height,
		// splitting it between players 1 (left) and 2 (right).
		areaBorder2.transform.localScale = new Vector3(0.05f, fieldHeight * 0.667f * 1.5f, 1);
		areaBorder2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    private void SetUpFieldFor4Players()
    {
		float smallGateWidth = fieldWidth * 0.5f;

        this.gates[0].transform.position = new Vector3(0, -fieldHeight * 0.5f, 0);
		this.gates[0].transform.localScale = new Vector3(smallGateWidth, 0.2f, 1);

		this.gates[1].transform.position = new Vector3(0, fieldHeight * 0.5f, 0);
		this.gates[1].transform.localScale = new Vector3(smallGateWidth, 0.2f, 1);

		this.gates[2].transform.position = new Vector3(-fieldWidth * 0.5f, 0, 0);
		this.gates[2].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		this.gates[3].transform.position = new Vector3(fieldWidth * 0.5f, 0, 0);
		this.gates[3].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		// The two diagonals cut the field into four triangles: bottom 0, top 1, left 2 and right
		// 3.
		float diagonal = Mathf.Sqrt(fieldWidth*fieldWidth+fieldHeight*fieldHeight);
		// Angle of the main diagonal to the x axis; with width 2 and height 2.5 it is atan(1.25),
		// about 51.3 degrees. The second divider uses the negative angle.
		float diagonalToHorAngle = Mathf.Rad2Deg * Mathf.Atan(fieldHeight / fieldWidth);

		var areaBorder = GameObject.Instantiate(this.prefabAreaBorder.gameObject, Vector3.zero,
			Quaternion.AngleAxis(diagonalToHorAngle, Vector3.forward));
		areaBorder.transform.localScale = new Vector3(diagonal * 1.5f, 0.05f, 1);
        areaBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

		var areaBorder2 = GameObject.Instantiate(this.prefabAreaBorder.gameObject, Vector3.zero,
			Quaternion.AngleAxis(-diagonalToHorAngle, Vector3.forward));
		areaBorder2.transform.localScale = new Vector3(diagonal * 1.5f, 0.05f, 1);
        areaBorder2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    private void SetUpFieldFor5Players()
    {
		float smallGateWidth = fieldWidth * 0.5f;

        // Player 0 has the top gate, players 1 and 2 the side gates in the middle band, and
        // players 3 and 4 each half of the bottom edge.
        this.gates[0].transform.position = new Vector3(0, fieldHeight * 0.5f, 0);
		this.gates[0].transform.localScale = new Vector3(smallGateWidth, 0.2f, 1);

		// Side gates sit at 0.1 of the height, the centre of the middle band from -0.1 to 0.3 of
		// the height.
		this.gates[1].transform.position = new Vector3(-fieldWidth * 0.5f, fieldHeight * 0.1f, 0);
		this.gates[1].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		this.gates[2].transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.1f, 0);
		this.gates[2].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		// Bottom gates are centred at a quarter of the width on each side, so the two half-width
		// gates together span the whole bottom edge.
		this.gates[3].transform.position = new Vector3(-fieldWidth * 0.25f, -fieldHeight * 0.5f, 0);
		this.gates[3].transform.localScale = new Vector3(smallGateWidth, 0.2f, 1);

		this.gates[4].transform.position = new Vector3(fieldWidth * 0.25f, -fieldHeight * 0.5f, 0);
		this.gates[4].transform.localScale = new Vector3(smallGateWidth, 0.2f, 1);

		var areaBorder = GameObject.Instantiate(this.prefabAreaBorder.gameObject, new Vector3(0, fieldHeight * 0.3f, 0), Quaternion.identity);
		areaBorder.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        areaBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

		var areaBorder2 = GameObject.Instantiate(this.prefabAreaBorder.gameObject, new Vector3(0, -fieldHeight * 0.1f, 0), Quaternion.identity);
		areaBorder2.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        areaBorder2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

		var areaBorder3 = GameObject.Instantiate(this.prefabAreaBorder.gameObject, new Vector3(0, -fieldHeight * 0.1f, 0), Quaternion.identity);
		// The vertical divider runs from the bottom edge up to the 0.3 line: length 0.8 of the
		// height, centred at -0.1, with the same 1.5 overshoot as the borders.
		areaBorder3.transform.localScale = new Vector3(0.05f, fieldHeight * 0.8f * 1.5f, 1);
		areaBorder3.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

    }

    private void SetUpFieldFor6Players()
    {
		float smallGateWidth = fieldWidth * 0.5f;

		// Three gates per side, centred on the bands above 0.167, between plus and minus 0.167,
		// and below -0.167 of the height; indices 0 to 2 are on the left and 3 to 5 on the right,
		// as in GetOwnerOfAreaOn6PlayersFieldAt.
		this.gates[0].transform.position = new Vector3(-fieldWidth * 0.5f, fieldHeight * 0.33f, 0);
		this.gates[0].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		this.gates[1].transform.position = new Vector3(-fieldWidth * 0.5f, 0, 0);
		this.gates[1].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		this.gates[2].transform.position = new Vector3(-fieldWidth * 0.5f, -fieldHeight * 0.33f, 0);
		this.gates[2].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		this.gates[3].transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.33f, 0);
		this.gates[3].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		this.gates[4].transform.position = new Vector3(fieldWidth * 0.5f, 0, 0);
		this.gates[4].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		this.gates[5].transform.position = new Vector3(fieldWidth * 0.5f, -fieldHeight * 0.33f, 0);
		this.gates[5].transform.localScale = new Vector3(0.2f, smallGateWidth, 1);

		var areaBorder = GameObject.Instantiate(this.prefabAreaBorder.gameObject, new Vector3(0, fieldHeight * 0.167f, 0), Quaternion.identity);
		areaBorder.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        areaBorder.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

		var areaBorder2 = GameObject.Instantiate(this.prefabAreaBorder.gameObject, new Vector3(0, -fieldHeight * 0.167f, 0), Quaternion.identity);
		areaBorder2.transform.localScale = new Vector3(fieldWidth * 1.5f, 0.05f, 1);
        areaBorder2.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

		var areaBorder3 = GameObject.Instantiate(this.prefabAreaBorder.gameObject, new Vector3(0, 0, 0), Quaternion.identity);
		// The vertical divider spans the full height and splits every band into left and right.
		areaBorder3.transform.localScale = new Vector3(0.05f, fieldHeight * 1 * 1.5f, 1);
		areaBorder3.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

	private void CreateReflectors()
	{
		this.reflectors = new Collider2D[this.numPlayersIncludingAIs];

		for (int i = 0; i < this.numPlayersIncludingAIs; ++i)
		{
			// Reflector i belongs to player i; it is tinted like the gates and stays inactive
			// until that player taps inside their area.
			reflectors[i] = GameObject.Instantiate(prefabReflector.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;
			reflectors[i].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabReflector.GetComponent<SpriteRenderer>().color.a);
			reflectors[i].gameObject.SetActive(false);
		}
	}

	private void CreateBall()
	{
		// The single ball is created at the centre and bound to this game through the Ball
		// component it gets.
		ball = GameObject.Instantiate(prefabBall.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;
		ball.transform.position = Vector3.zero;
		ball.gameObject.AddComponent<Ball>().BindToGame(this);
	}
	#endregion

	#region Game logic

	/// <summary>
	/// Called when new round/level has been scheduled for starting after some delay.
	/// </summary>
	protected override void OnNewRoundScheduled()
    {
		// Reflectors from the previous round are hidden so no player starts with one in place.
		this.HideAllReflectors();

		this.ResetBall();
    }

	private void ResetBall()
	{
		// Clearing the last kicker means no one scores from a goal until a reflector touches the
		// ball again.
		this.lastPlayerKickingBall = -1;

		this.ball.transform.position = Vector3.zero;
		// Restores the neutral colour after a reflector tinted the ball in the last round.
		this.ball.GetComponent<SpriteRenderer>().color = prefabBall.GetComponent<SpriteRenderer>().color;
	}

	private void HideAllReflectors()
	{
		foreach (Collider2D reflector in this.reflectors)
		{
			reflector.gameObject.SetActive(false);
		}
	}

    /// <summary>
    /// Called when new round/level has started.
    /// </summary>
    protected override void OnRoundStarted ()
    {
		// The ball is reset when the round is scheduled and only starts moving here, after the
		// delay.
		SendBallInRandomDirection();
	}

	/// <summary>
	/// Called when round has ended.
	/// </summary>
	protected override void OnRoundEnded()
    {
		// Stops the ball; AccelerateBall keeps scaling a zero velocity, which stays zero, until
		// SendBallInRandomDirection gives it a direction again.
		this.FreezeBall();
    }

    /// <summary>
	/// Called when mouse's button has been pressed down/touch has been started.
	/// </summary>
	/// <param name="tapPos">position of tap on the screen.</param>
	protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
		// The Camera on this same object converts the screen tap into field coordinates.
		Vector3 worldPos = this.GetComponent<Camera>().ScreenToWorldPoint(tapPos);

		int ownerOfArea = this.GetOwnerOfAreaAt(worldPos);

		if (ownerOfArea != -1)
		{
			// In single-player mode only area 0 is the human's; taps in the AI's area are ignored.
			// With several players, any tap moves the reflector of that area's owner.
			if (numPlayers > 1 || ownerOfArea == 0)
			{
				this.PlaceReflectorOfPlayerAt(ownerOfArea, worldPos);
			}
		}
	}

	private int GetOwnerOfAreaAt(Vector3 worldPos)
	{
        // Taps outside the field belong to no one, which also protects the per-layout methods from
        // out-of-range points.
        if (this.IsOutsideField(worldPos))
        {
			return -1;
        }

		// Dispatches on the same count as CreateField, so each area split matches the dividers
		// drawn for that layout.
		if (this.numPlayersIncludingAIs == 1)
		{
			return this.GetOwnerOfAreaOn1PlayerFieldAt(worldPos);
		}
		else if (this.numPlayersIncludingAIs == 2)
		{
			return this.GetOwnerOfAreaOn2PlayersFieldAt(worldPos);
		}
		else if (this.numPlayersIncludingAIs == 3)
		{
			return this.GetOwnerOfAreaOn3PlayersFieldAt(worldPos);
		}
		else if (this.numPlayersIncludingAIs == 4)
		{
			return this.GetOwnerOfAreaOn4PlayersFieldAt(worldPos);
		}
		else if (this.numPlayersIncludingAIs == 5)
		{
			return this.GetOwnerOfAreaOn5PlayersFieldAt(worldPos);
		}
		else if (this.numPlayersIncludingAIs == 6)
		{
			return this.GetOwnerOfAreaOn6PlayersFieldAt(worldPos);
		}
		else
		{
			Debug.LogError("Unexpected num players including AIs: " + numPlayersIncludingAIs);
			return -1;
		}
	}

    private bool IsOutsideField(Vector3 worldPos)
    {
        // Points exactly on an edge count as inside.
        return worldPos.x < -fieldWidth * 0.5f || worldPos.x > fieldWidth * 0.5f || worldPos.y < -fieldHeight * 0.5f || worldPos.y > fieldHeight * 0.5f;
    }

    private int GetOwnerOfAreaOn1PlayerFieldAt(Vector3 worldPos)
    {
        // Points on y 0 go to player 1.
        return (worldPos.y < 0 ? 0 : 1);
    }

    private int GetOwnerOfAreaOn2PlayersFieldAt(Vector3 worldPos)
    {
        return (worldPos.y < 0 ? 0 : 1);
    }

	/// <summary>
	/// Gets the owner of area on 3 players file at the given point.
	/// </summary>
	/// <returns>Player index.</returns>
	private int GetOwnerOfAreaOn3PlayersFieldAt(Vector3 worldPos)
	{
		// Below the divider at -0.167 of the height is player 0's strip; above it x 0 goes to
		// player 2.
		if (worldPos.y < -fieldHeight * 0.167f)
		{
			return 0;
		}

		return (worldPos.x < 0 ? 1 : 2);
	}

	/// <summary>
	/// Gets the owner of area on 4 players file at the given point.
	/// </summary>
	/// <returns>Player index.</returns>
	private int GetOwnerOfAreaOn4PlayersFieldAt(Vector3 worldPos)
	{
		// Compares the slope from the centre to the point with the slope of the diagonal. With
		// width 2 and height 2.5 the tangent is 1.25: point (-0.5, -0.2) has slope 0.4, below
		// 1.25, so it is player 2's left triangle; point (-0.2, -0.5) has slope 2.5, so it is
		// player 0's bottom triangle.
		float diagonalTangens = fieldHeight / fieldWidth;

		if (worldPos.y < 0) // below Y axis
		{
			if (worldPos.x < 0) // left of the Y axis
			{
				if (worldPos.y / worldPos.x < diagonalTangens)
				{
					return 2;
				}

				return 0;
			}

			// Handled apart so the divisions below never divide by zero.
			if (worldPos.x == 0)
			{
				return 0;
			}

			// right of the Y axis

			if (-worldPos.y / worldPos.x < diagonalTangens)
			{
				return 3;
			}

			return 0;
		}

		if (worldPos.y == 0)
		{
			if (worldPos.x < 0)
			{
				return 2;
			}

			// The exact centre is on both diagonals and belongs to no one, so the tap is ignored.
			if (worldPos.x == 0)
			{
				return -1;
			}

			return 3;
		}

		// above X axis
		// worldPos.y > 0

		if (worldPos.x < 0) // left of the Y axis
		{
			// For x < 0 and y > 0, -y / x is again the positive slope; below the tangent means
			// nearer the left edge.
			if (-worldPos.y / worldPos.x < diagonalTangens)
			{
				return 2;
			}

			return 1;
		}

		if (worldPos.x == 0)
		{
			return 1;
		}

		// right of the Y axis

		if (worldPos.y / worldPos.x < diagonalTangens)
		{
			return 3;
		}

		return 1;
	}

	/// <summary>
	/// Gets the owner of area on 5 players file at the given point.
	/// </summary>
	/// <returns>Player index.</returns>
	private int GetOwnerOfAreaOn5PlayersFieldAt(Vector3 worldPos)
	{
		// Bands are tested from the top: above 0.3 is player 0, down to -0.1 the middle pair,
		// below that the bottom pair, split at x 0.
		if (worldPos.y > fieldHeight * 0.3f)
		{
			return 0;
		}

		if (worldPos.y > -fieldHeight * 0.1f)
		{
			return (worldPos.x < 0 ? 1 : 2);
		}

		return (worldPos.x < 0 ? 3 : 4);
	}

    /// <summary>
    /// Gets the owner of area on 6 players file at the given point.
    /// </summary>
    /// <returns>Player index.</returns>
    private int GetOwnerOfAreaOn6PlayersFieldAt(Vector3 worldPos)
    {
        // Bands split at plus and minus 0.167 of the height; left indices 0 to 2 run top to
        // bottom, right indices 3 to 5 likewise.
        if (worldPos.y > fieldHeight * 0.167f)
        {
            return (worldPos.x < 0 ? 0 : 3);
        }

		if (worldPos.y > -fieldHeight * 0.167f)
		{
			return (worldPos.x < 0 ? 1 : 4);
		}

		return (worldPos.x < 0 ? 2 : 5);
    }

	private void PlaceReflectorOfPlayerAt(int player, Vector3 worldPos)
	{
		// A player has one reflector, so each new tap moves it; z is set to 0 so it lies in the
		// physics plane with the ball.
		reflectors[player].transform.position = new Vector3(worldPos.x, worldPos.y, 0);
		reflectors[player].gameObject.SetActive(true);
	}

	/// <summary>
	/// Update is called every frame, if the MonoBehaviour is enabled.
	/// </summary>
	protected override void Update ()
    {
		base.Update();

		// Runs every frame, including between rounds, so curBallSpeed keeps growing until the next
		// SendBallInRandomDirection resets it.
		this.AccelerateBall();

        this.PutBuggedBallFromOutsideFieldBackIntoCenter();
	}

	private void SendBallInRandomDirection()
	{
        // Speed restarts from the initial value each round and later goals do not change it.
        this.curBallSpeed = initialBallSpeed;

		Vector2 ballDir = MathUtils.GetRandom2DDirection();

		// The random direction is scaled by initialBallSpeed, so AccelerateBall can keep the
		// direction and change only the length.
		this.ball.GetComponent<Rigidbody2D>().velocity = ballDir * initialBallSpeed;
	}

    private void AccelerateBall()
	{
        // Per-frame increase scaled by frame time, so the growth per second does not depend on
        // frame rate.
        this.curBallSpeed += Time.deltaTime * increaseBallSpeedByPerSec;
        // Normalising keeps whatever direction the physics bounces produced and only resets the
        // speed magnitude.
        this.ball.GetComponent<Rigidbody2D>().velocity =
            this.ball.GetComponent<Rigidbody2D>().velocity.normalized * this.curBallSpeed;
	}

	/// <summary>
	/// Called by collider when ball enters into collision state with another collider (and not handled by the engine).
	/// </summary>
	public void OnBallEnteredCollisionWith(Collider2D otherCollider)
	{
		// Gates are tested first; any other collider, whether border, reflector or another gate,
		// plays the bounce sound.
		int ownerOfGate = GetOwnerOfGate(otherCollider);

		if (ownerOfGate != -1)
		{
			OnBallEnteredGateOfPlayer(ownerOfGate);
		}
		else
		{
			AudioUtils.PlaySound(GetComponent<AudioSource>(), this.audioBounce);

			int ownerOfReflector = GetOwnerOfReflector(otherCollider);

			if (ownerOfReflector != -1)
			{
				// The last reflector touched decides who scores, and the ball takes that player's
				// colour with the prefab's alpha.
				this.lastPlayerKickingBall = ownerOfReflector;
				this.ball.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(ownerOfReflector, prefabBall.GetComponent<SpriteRenderer>().color.a);
			}
		}
	}

	/// <summary>
	/// Gets the owner of reflector (index of player), or -1 if it is not a reflector object.
	/// </summary>
	/// <returns>Index of player.</returns>
	private int GetOwnerOfReflector(Collider2D reflector)
	{
		// Compares by reference against this game's own instances, so colliders from elsewhere
		// give -1.
		for (int i = 0; i < this.numPlayersIncludingAIs; ++i)
		{
			if (reflectors[i] == reflector)
			{
				return i;
			}
		}

		return -1;
	}

	/// <summary>
	/// Gets the owner of gate (index of player), or -1 if it is not a GAME OVER gate.
	/// </summary>
	/// <returns>Index of player.</returns>
	private int GetOwnerOfGate(Collider2D gate)
	{
		for (int i = 0; i < this.numPlayersIncludingAIs; ++i)
		{
			if (gates[i] == gate)
			{
				return i;
			}
		}

		return -1;
	}

	private void OnBallEnteredGateOfPlayer(int ownerOfGate)
	{
		// With one human, index 0 is the player and index 1 is the AI.
		if (numPlayers == 1)
		{
			// if single player, then AI (opponent of player 0):

			if (lastPlayerKickingBall == 0 && ownerOfGate != 0)
			{
				// player earns points if he hits the ball and it enters the AI's gate:
				this.Earn1Point(0);
			}
			else
			{
				AudioUtils.PlaySound(GetComponent<AudioSource>(), this.audioBounce);

				// player loses after first goal into his own gate:
				if (ownerOfGate == 0)
				{
					// Any goal in player 0's own gate ends the round, whoever touched the ball
					// last.
					this.EndRound();
				}
			}
		}
		else // multiplayer
		{
			// The last kicker scores when the ball enters any other player's gate; an own goal or
			// a goal with no kicker only bounces, and the gate's owner loses nothing.
			if (this.lastPlayerKickingBall != -1 && this.lastPlayerKickingBall != ownerOfGate)
			{
				Earn1Point(this.lastPlayerKickingBall);
			}
			else
			{
				AudioUtils.PlaySound(GetComponent<AudioSource>(), this.audioBounce);
			}
		}
	}

	/// <summary>
	/// Freezes the ball (sets velosity to zero).
	/// </summary>
	private void FreezeBall()
	{
		// AccelerateBall rescales the normalised velocity each frame, and a zero vector normalises
		// to zero, so the ball stays still.
		this.ball.GetComponent<Rigidbody2D>().velocity = Vector3.zero;
	}

    /// <summary>
    /// If ball is outside the field it may cause bugs: it goes through the field border.
    /// Here the workaround happens: bugged ball is resetted.
    /// </summary>
    private void PutBuggedBallFromOutsideFieldBackIntoCenter()
    {
        // Uses the same inclusive bounds as tap handling; the last kicker and ball colour are
        // kept, so the next goal can still score for them.
        if (this.IsOutsideField(this.ball.transform.position))
        {
            this.ball.GetComponent<Rigidbody2D>().MovePosition(Vector3.zero);
        }
    }
    #endregion
}
