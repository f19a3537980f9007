/*
 * A memory game in which an instructor sprite walks a random path over a grid of tiles, and each
 * player must then repeat it by tapping their own four-button pad. OnAwake builds the field,
 * instructor, dancers and pads once. Each round starts from an empty sequence, and each instructor
 * pass plays the whole path with the ShowSequenceStepsByInstructor coroutine before handing
 * control to the dancers. Taps go through OnSpriteTapped to MoveDancerInDirectionForPlayer, which
 * checks the move against correctSequence at that player's index. The first player to finish
 * triggers a replay with one more step. A wrong move ends the round with one player, or eliminates
 * that player when there are several; once every player is out, the same sequence is replayed.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class GameDancers : GameSameScreenMultiplayerScored
{
    /// <summary>
    /// rows and columns are forced odd and at least 3 by EnsureFieldSizeIsAppropriate before the
    /// grid is built, so the field always has a center tile.
    /// </summary>
    public int rows = 5;
    public int columns = 5;
    /// <summary>
    /// World distance between tile centers; it is also the length of one step and the scale for the
    /// dancers' start offsets.
    /// </summary>
    public float distanceBtwTiles = 0.25f;
    public float fieldYCenter = 0.1f;
    /// <summary>
    /// Waited before each instructor move and once more after the last one.
    /// </summary>
    public float instructorPauseBtwMovesSec = 1.0f;

	public SpriteRenderer prefabDirectionalButton;
    public SpriteRenderer prefabInstructor;
    private SpriteRenderer instructor;
	public SpriteRenderer prefabDancer;
    private SpriteRenderer[] dancers;
    public SpriteRenderer prefabTile;
    /// <summary>
    /// Indexed [row][column], where row 0 is the topmost row.
    /// </summary>
    private SpriteRenderer[][] tiles;
    private Vector3[] defaultPosOfDancer;
	private Vector3 defaultPosOfInstructor;
	/// <summary>
	/// Grid cell of the instructor, with rows counting downward; it is used only to keep new random
	/// steps inside the field.
	/// </summary>
	private int curInstructorRow;
	private int curInstructorColumn;
    public SpriteRenderer field;
	private SpriteRenderer[][] directionalButtons;
    private GameObject[] directionalPads;
    public AudioClip audioInstructorMove;

    /// <summary>
    /// The order matters: a value's integer is its button's index in a pad, and button b is rotated
    /// 90*b degrees from pointing right, so RIGHT, UP, LEFT and DOWN land at 0, 90, 180 and 270
    /// degrees. NUM_OF is the count of directions.
    /// </summary>
    private enum Direction
    {
        RIGHT,
        UP,
        LEFT,
        DOWN,
        NUM_OF
    };

    /// <summary>
    /// The path that every pass of the instructor replays from the start; it is cleared when a new
    /// round is scheduled.
    /// </summary>
    List<Direction> correctSequence = new List<Direction>();
    /// <summary>
    /// For each player, the index in correctSequence of the next expected move; it goes back to 0
    /// whenever that player's dancer is hidden.
    /// </summary>
    int[] curIndexOfDancerInSequence;
    /// <summary>
    /// True after a round start or a completed sequence, so the next instructor pass appends a
    /// step. False after all players have failed, so the same path is replayed.
    /// </summary>
    bool willAddAStepToSequence;

    protected override void OnAwake()
    {
        base.OnAwake();

        // Sized after base.OnAwake, which the later Create calls also rely on for numPlayers.
        curIndexOfDancerInSequence = new int[numPlayers];

        CreateField();
        CreateInstructor();
        CreateDancers();        
        CreateDirectionalButtons();        
    }

    void CreateField()
    {
        // Must run before any offsets are computed, because it can change rows and columns.
        EnsureFieldSizeIsAppropriate();

        // The tint is set on the prefab itself, so every instantiated tile inherits it.
        prefabTile.color = GUITheme.CurrentTheme.cameraBackgroundColor;
        tiles = new SpriteRenderer[rows][];
        // Example with columns 5, rows 5, spacing 0.25 and fieldYCenter 0.1: leftmost x is -0.5
        // and topmost y is 0.6, so the tiles span x -0.5..0.5 and y 0.6..-0.4.
        float leftmostTileX = -distanceBtwTiles * (columns - 1) * 0.5f;
        float topmostTileY = fieldYCenter + distanceBtwTiles * (rows - 1) * 0.5f;
        for (int y = 0; y < rows; y++)
        {
            tiles[y] = new SpriteRenderer[columns];
            for (int x = 0; x < columns; x++)
            {
                float cx = leftmostTileX + distanceBtwTiles * x;
                float cy = topmostTileY - distanceBtwTiles * y;
                tiles[y][x] = Object.Instantiate(prefabTile.gameObject, new Vector3(cx, cy, 0.0f), Quaternion.identity).GetComponent<SpriteRenderer>();
            }
        }

        field.color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    void EnsureFieldSizeIsAppropriate()
    {
        // Parity is fixed before the minimum. For example, 2 becomes 3, 4 becomes 5, and 0 becomes
        // 1 and then 3.
        if (rows % 2 == 0)
        {
            rows++;
            Debug.Log("Num rows in the field should be odd to have a center tile, increasing rows to " + rows);
        }
        if (columns % 2 == 0)
        {
            columns++;
            Debug.Log("Num columns in the field should be odd to have a center tile, increasing columns to " + columns);
        }
        if (rows < 3)
        {
            rows = 3;
            Debug.Log("Need at least 3 rows to be able to move around the field, inreasing rows to 3");
        }
        if (columns < 3)
        {
            columns = 3;
            Debug.Log("Need at least 3 columns to be able to move around the field, inreasing columns to 3");
        }
    }

	void CreateInstructor()
	{
		GameObject instructorObject = Object.Instantiate(prefabInstructor.gameObject);
		instructor = instructorObject.GetComponent<SpriteRenderer>();
		instructor.color = GUITheme.CurrentTheme.fontColor;
		// Because rows and columns are odd, (0, fieldYCenter) is exactly the center tile's
		// position computed in CreateField.
		defaultPosOfInstructor = new Vector3(0.0f, fieldYCenter, 0.0f);
	}

    void CreateDancers()
    {
		dancers = new SpriteRenderer[numPlayers];
        for (int i = 0; i < numPlayers; i++)
		{
			dancers[i] = Object.Instantiate(prefabDancer.gameObject).GetComponent<SpriteRenderer>();
			// Alpha comes from the prefab, so only the hue differs per player.
			dancers[i].color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabDancer.color.a);
		}

		SetDefaultDancersPostions();
    }

    /// <summary>
    /// Offsets are given in tile units and then scaled. With two players, player 0 gets (-0.2, 0.2)
    /// * 0.25 = (-0.05, 0.05), plus (0, 0.1), which is (-0.05, 0.15). A single player stands at the
    /// field center.
    /// </summary>
    void SetDefaultDancersPostions()
    {
		defaultPosOfDancer = new Vector3[numPlayers];
        if (numPlayers == 1)
        {
            defaultPosOfDancer[0] = Vector3.zero;
        }
        else // assuming numPlayers <= 6
        {            
            defaultPosOfDancer[0] = new Vector3(-0.2f,   0.2f, 0.0f);
        }

        if (numPlayers > 1)
        {
            defaultPosOfDancer[1] = new Vector3( 0.2f,  -0.2f, 0.0f);
        }
        if (numPlayers > 2)
        {
            defaultPosOfDancer[2] = new Vector3( 0.2f,   0.2f, 0.0f);
        }
        if (numPlayers > 3)
        {
            defaultPosOfDancer[3] = new Vector3(-0.2f,  -0.2f, 0.0f);
        }
        if (numPlayers > 4)
        {
            defaultPosOfDancer[4] = new Vector3(-0.2f,   0.0f, 0.0f);
        }
        if (numPlayers > 5)
        {
            defaultPosOfDancer[5] = new Vector3( 0.2f,   0.0f, 0.0f);
        }
        if (numPlayers > 6)
        {
            Debug.LogError("Unhandled numPlayers: " + numPlayers);
        }

        // Entries that no branch above set stay at zero and so end up at the field center.
        for (int i = 0; i < numPlayers; i++)
        {
            defaultPosOfDancer[i] *= distanceBtwTiles;
            defaultPosOfDancer[i] += new Vector3(0.0f, fieldYCenter, 0.0f);
        }
    }

	void CreateDirectionalButtons()
	{
        directionalButtons = new SpriteRenderer[numPlayers][];
        directionalPads = new GameObject[numPlayers];
        for (int playerIdx=0; playerIdx<numPlayers; playerIdx++)
        {
            // Each pad object parents one player's four buttons, so moving or hiding the pad moves
            // or hides all of them.
            directionalPads[playerIdx] = new GameObject("Pad");
            directionalButtons[playerIdx] = new SpriteRenderer[(int)Direction.NUM_OF];
            for (int b=0; b<(int)Direction.NUM_OF; b++)
			{
                // Order is essential here: the button starts at the origin, is shifted 0.3 to the
                // right, and is rotated about the world origin by 90*b. This works only because
                // the new pad still sits at the origin, which leaves each button 0.3 from its
                // pad's center in direction b.
                SpriteRenderer button = Object.Instantiate(prefabDirectionalButton.gameObject, Vector3.zero, prefabDirectionalButton.transform.localRotation).GetComponent<SpriteRenderer>();
                directionalButtons[playerIdx][b] = button;
				button.color = PlayersColors.GetColorOfPlayerWithAlpha(playerIdx, prefabDirectionalButton.color.a);
				button.transform.parent = directionalPads[playerIdx].transform;
				button.transform.Translate(new Vector3(0.3f, 0.0f, 0.0f), Space.World);
				button.transform.RotateAround(Vector3.zero, Vector3.forward, 90*b);
			}
		}

		// Pads are positioned only after their buttons are arranged around the origin.
		PlaceDirectionalButtons();
	}

    void PlaceDirectionalButtons()
    {
        // Fixed layouts for one to six players, with the first four pads in the corners and the
        // fifth and sixth at the bottom and top. For any other count, the error is logged and the
        // pads stay at the origin.
        if (numPlayers == 1)
        {
            directionalPads[0].transform.position = new Vector3(0.0f, -1.0f, 0.0f);
        }
        else if (numPlayers == 2)
        {
            directionalPads[0].transform.position = new Vector3(-0.7f, -1.0f, 0.0f);
            directionalPads[1].transform.position = new Vector3( 0.7f, -1.0f, 0.0f);
        }
        else if (numPlayers == 3)
        {
            directionalPads[0].transform.position = new Vector3(-0.7f, -1.0f, 0.0f);
            directionalPads[1].transform.position = new Vector3( 0.7f, -1.0f, 0.0f);
            directionalPads[2].transform.position = new Vector3( 0.7f,  1.0f, 0.0f);
        }
        else if (numPlayers == 4)
        {
            directionalPads[0].transform.position = new Vector3(-0.7f, -1.0f, 0.0f);
            directionalPads[1].transform.position = new Vector3( 0.7f, -1.0f, 0.0f);
            directionalPads[2].transform.position = new Vector3( 0.7f,  1.0f, 0.0f);
            directionalPads[3].transform.position = new Vector3(-0.7f,  1.0f, 0.0f);
        }
        else if (numPlayers == 5)
        {
            directionalPads[0].transform.position = new Vector3(-0.7f, -0.7f, 0.0f);
            directionalPads[1].transform.position = new Vector3( 0.7f, -0.7f, 0.0f);
            directionalPads[2].transform.position = new Vector3( 0.7f,  0.7f, 0.0f);
            directionalPads[3].transform.position = new Vector3(-0.7f,  0.7f, 0.0f);
            directionalPads[4].transform.position = new Vector3( 0.0f, -1.15f, 0.0f);
        }
        else if (numPlayers == 6)
        {
            directionalPads[0].transform.position = new Vector3(-0.7f, -0.7f, 0.0f);
            directionalPads[1].transform.position = new Vector3( 0.7f, -0.7f, 0.0f);
            directionalPads[2].transform.position = new Vector3( 0.7f,  0.7f, 0.0f);
            directionalPads[3].transform.position = new Vector3(-0.7f,  0.7f, 0.0f);
            directionalPads[4].transform.position = new Vector3( 0.0f, -1.15f, 0.0f);
            directionalPads[5].transform.position = new Vector3( 0.0f,  1.15f, 0.0f);
        }
        else
        {
            Debug.LogError("Unhandled numPlayers: " + numPlayers);
        }

        // The pads have no rotation, so this local translate shifts them up by fieldYCenter in
        // world space. For example, (-0.7, -1.0) becomes (-0.7, -0.9) when fieldYCenter is 0.1.
        foreach (GameObject directionalPad in directionalPads)
        {
            directionalPad.transform.Translate(0.0f, fieldYCenter, 0.0f);
        }
    }

    protected override void OnNewRoundScheduled()
    {
        // Clearing the sequence means each round's first instructor pass shows exactly one step.
        correctSequence.Clear();
        HideInstructor();
        HideAllDancersAndButtons();
    }

    private void HideInstructor()
    {
        instructor.gameObject.SetActive(false);
    }

    void HideAllDancersAndButtons()
    {
        for (int playerIdx = 0; playerIdx < numPlayers; playerIdx++)
        {
            HideDancerAndButtonsForPlayer(playerIdx);
        }
    }

    void HideDancerAndButtonsForPlayer(int player)
    {
        dancers[player].gameObject.SetActive(false);
        directionalPads[player].SetActive(false);
        // Hiding a player also resets their progress, so they start from the first step when shown
        // again.
        curIndexOfDancerInSequence[player] = 0;
    }

    void ShowAllDancersAndButtons()
    {
        for (int playerIdx = 0; playerIdx < numPlayers; playerIdx++)
        {
            ShowDancerAndButtonsForPlayer(playerIdx);
        }
    }

    void ShowDancerAndButtonsForPlayer(int player)
    {
        dancers[player].gameObject.SetActive(true);
        directionalPads[player].SetActive(true);
    }

    /// <summary>
    /// Only the pads are hidden, so dancers stay visible during the delay before the instructor
    /// replays.
    /// </summary>
    private void HideAllButtons()
    {
        foreach (GameObject pad in directionalPads)
        {
            pad.SetActive(false);
        }
    }

    protected override void OnRoundStarted()
    {
        willAddAStepToSequence = true;

        // Centers the instructor before the first step is chosen. StartShowingSequenceByInstructor
        // picks a new step before re-centering the sprite, so the step is picked from the
        // instructor's current cell.
        PlaceInstructorAtDefaultPosition();
        StartShowingSequenceByInstructor();
    }

    void StartShowingSequenceByInstructor()
    {
        HideAllDancersAndButtons();

        // The new step is chosen from the cell where the previous pass ended, which is the end of
        // the existing path. This keeps the whole path inside the field when it is replayed from
        // the center.
        if (willAddAStepToSequence)
        {
            correctSequence.Add(GetNewRandomDirectionForInstructor());
        }

        PlaceInstructorAtDefaultPosition();
        ShowInstructor();
        StartCoroutine(ShowSequenceStepsByInstructor());
    }

	void PlaceInstructorAtDefaultPosition()
	{
		instructor.transform.position = defaultPosOfInstructor;
		curInstructorRow = (rows - 1) / 2;
		curInstructorColumn = (columns - 1) / 2;
	}

	void ShowInstructor()
	{
		instructor.gameObject.SetActive(true);
	}

    Direction GetNewRandomDirectionForInstructor()
    {
        return GetDirectionNotLeavingTableForInstructor();
    }

    /// <summary>
    /// Collects only the directions whose neighbor cell exists. On a grid of at least 3x3 every
    /// cell has at least two, so the list is never empty. Random.Range with ints excludes the upper
    /// bound, so each candidate is equally likely.
    /// </summary>
    Direction GetDirectionNotLeavingTableForInstructor()
    {
        var directions = new List<Direction>();

        if (curInstructorRow > 0)
        {
            directions.Add(Direction.UP);
        }
        if (curInstructorRow < rows - 1)
        {
            directions.Add(Direction.DOWN);
        }
        if (curInstructorColumn > 0)
        {
            directions.Add(Direction.LEFT);
        }
        if (curInstructorColumn < columns - 1)
        {
            directions.Add(Direction.RIGHT);
        }

        return directions[Random.Range(0, directions.Count)];
    }

    /// <summary>
    /// Plays the full path from the center on every pass. For example, three steps take four pauses
    /// in total, one before each move and one at the end, before the dancers get control.
    /// </summary>
    IEnumerator ShowSequenceStepsByInstructor()
	{
		for (int step = 0; step < correctSequence.Count; step++)
		{
            yield return new WaitForSeconds(instructorPauseBtwMovesSec);

			MoveInstructorInDirection(correctSequence[step]);

            var audioSource = GetComponent<AudioSource>();
            AudioUtils.PlaySound(audioSource, audioInstructorMove);
        }

        yield return new WaitForSeconds(instructorPauseBtwMovesSec);
        StartRepeatingSequenceByDancers();
    }

    /// <summary>
    /// The sprite and the grid coordinates are updated together, so the next random step is chosen
    /// from the instructor's real cell.
    /// </summary>
    void MoveInstructorInDirection(Direction direction)
    {
        MakeStepInDirectionFor(direction, instructor);
        UpdateCoordsOfInstructorAfterMovingInDirection(direction);
    }

    void UpdateCoordsOfInstructorAfterMovingInDirection(Direction direction)
    {
        if (direction == Direction.RIGHT)
        {
            curInstructorColumn++;
        }
        else if (direction == Direction.UP)
        {
            curInstructorRow--;
        }
        else if (direction == Direction.LEFT)
        {
            curInstructorColumn--;
        }
        else if (direction == Direction.DOWN)
        {
            curInstructorRow++;
        }
        else
        {
            Debug.LogError("Unhandled direction: " + direction);
        }
    }

	/// <summary>
	/// Moves one tile in the actor's local space; dancers get no bounds check, unlike the
	/// instructor's choice of steps.
	/// </summary>
	void MakeStepInDirectionFor(Direction direction, SpriteRenderer actor)
	{
		if (direction == Direction.LEFT)
			actor.transform.Translate(new Vector3(-distanceBtwTiles, 0.0f, 0.0f));
		else if (direction == Direction.RIGHT)
			actor.transform.Translate(new Vector3(distanceBtwTiles, 0.0f, 0.0f));
		else if (direction == Direction.UP)
			actor.transform.Translate(new Vector3(0.0f, distanceBtwTiles, 0.0f));
		else if (direction == Direction.DOWN)
			actor.transform.Translate(new Vector3(0.0f, -distanceBtwTiles, 0.0f));
		else
		{
			Debug.LogError("Unhandled direction: " + direction);
		}
	}

	/// <summary>
	/// Progress indices were already reset by HideAllDancersAndButtons at the start of this pass,
	/// so every dancer restarts at step 0 from their start position.
	/// </summary>
	void StartRepeatingSequenceByDancers()
	{
		HideInstructor();
		ShowAllDancersAndButtons();
		PlaceAllDancersAtDefaultPositions();
	}

	void PlaceAllDancersAtDefaultPositions()
	{
        for (int playerIdx = 0; playerIdx < numPlayers; playerIdx++)
        {
            dancers[playerIdx].transform.position = defaultPosOfDancer[playerIdx];
        }
    }

    protected override void OnRoundEnded()
    {
        HideInstructor();
        HideAllDancersAndButtons();
    }

    protected override void HandleOnTouchDownEvent(Vector3 tapPos)
    {
        // Taps on nothing, or on an inactive sprite such as a hidden pad's button, are ignored
        // before the interactability check.
        SpriteRenderer s = GFXUtils.GetFrontmostSpriteAtTapPos(GetComponent<Camera>(), tapPos);
        if (null == s || !s.gameObject.activeSelf)
        {
            return;
        }

        if (IsGameInteractable())
        {
            OnSpriteTapped(s);
        }
    }

    /// <summary>
    /// Searches every pad for the tapped button; the index b maps back to Direction through the
    /// creation order.
    /// </summary>
    void OnSpriteTapped(SpriteRenderer s)
    {
        for (int playerIdx = 0; playerIdx < numPlayers; playerIdx++)
        {
            for (int b = 0; b < (int)Direction.NUM_OF; b++)
            {
                if (directionalButtons[playerIdx][b] == s)
                {
                    MoveDancerInDirectionForPlayer((Direction)b, playerIdx);
                    return;
                }
            }
        }
    }

    void MoveDancerInDirectionForPlayer(Direction direction, int player)
    {
        // The dancer moves before the check, so a wrong step is still shown on screen.
        MakeStepInDirectionFor(direction, dancers[player]);
        if (correctSequence[curIndexOfDancerInSequence[player]] == direction)
        {
            OnCorrectMoveByPlayer(player);
        }
        else
        {
            OnWrongMoveByPlayer(player);
        }
    }

    void OnCorrectMoveByPlayer(int player)
    {
        Earn1Point(player);
        // Pre-increment: with a 3-step sequence, the third correct tap raises the index to 3 and
        // completes the sequence.
        if (++curIndexOfDancerInSequence[player] >= correctSequence.Count)
        {
            OnSequenceCompletedByPlayer(player);
        }
    }

    /// <summary>
    /// The first player to finish starts the next pass for everyone; the other players' progress is
    /// reset when that pass hides all dancers.
    /// </summary>
    void OnSequenceCompletedByPlayer(int player)
    {
        HideAllButtons();
        willAddAStepToSequence = true;
        StartCoroutine(StartShowingSequenceByInstructorAfterDelay());
    }

    /// <summary>
    /// With several players, the mistaken player is removed until the next pass. When nobody is
    /// left, the same path is replayed without a new step.
    /// </summary>
    void OnWrongMoveByPlayer(int player)
    {
        AudioUtils.PlaySound(GetComponent<AudioSource>(), Assets.Instance.audioPlayerFail);
        if (numPlayers == 1)
        {
            EndRound();
        }
        else
        {
            HideDancerAndButtonsForPlayer(player);
            if (AreAllDancersHidden())
            {
                willAddAStepToSequence = false;
                StartCoroutine(StartShowingSequenceByInstructorAfterDelay());
            }
        }
    }

    /// <summary>
    /// A fixed one-second gap before the instructor pass starts again.
    /// </summary>
    IEnumerator StartShowingSequenceByInstructorAfterDelay()
    {
        yield return new WaitForSeconds(1.0f);
        StartShowingSequenceByInstructor();
    }

    bool AreAllDancersHidden()
    {
        foreach (SpriteRenderer dancer in dancers)
        {
            if (dancer.gameObject.activeSelf)
            {
                return false;
            }
        }
        return true;
    }
}
