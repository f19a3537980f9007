/*
 * Runs a same-screen game for one to six players in which a cannon at the bottom centre fires
 * coloured particles upward and each player taps inside their own area to place a reflector.
 * OnAwake builds everything once: the gates, the per-player reflectors and a fixed pool of
 * particles. OnNewRoundScheduled hides them and resets the speed and pause. Update then launches
 * particles from the pool at a shrinking interval and speed that keeps rising. Collision reports
 * coming back through OnParticleEnteredCollisionWith award points for reflector hits, and in
 * single-player a particle entering the gate explodes and ends the round.
 */
using UnityEngine;

using Random = UnityEngine.Random;

public class GameParticleCannon: GameSameScreenMultiplayerScored {
    /// <summary>
    /// Field extents are centred on the origin: with the defaults it spans x in [-1, 1] and y in
    /// [-1.25, 1.25]; layout, area ownership and the off-field cut-off all derive from these two
    /// values.
    /// </summary>
    public float fieldWidth = 2.0f;
    public float fieldHeight = 2.5f;
    public float initialParticleSpeed = 1.0f;
    public float increaseParticleSpeedByPerSec = 0.01f;
    public float initialPauseBtwParticles = 1.0f;
    public float decreasePauseBtwParticlesByPerSec = 0.01f;
    /// <summary>
    /// Lower bound for pauseBtwParticles; with the defaults the pause falls from 1.0 s to 0.3 s
    /// after 70 s of play.
    /// </summary>
    public float minPauseBtwParticles = 0.3f;
    /// <summary>
    /// Size of the particle pool created once in CreateParticles; no particles are instantiated
    /// during play.
    /// </summary>
    public int maxParticles = 10;
    /// <summary>
    /// When true, a reflector keeps only the tapped y and is snapped to a fixed x near its owner's
    /// side; see PlaceReflectorOfPlayerAt.
    /// </summary>
    public bool glueReflectorsToSides = true;
    public float distanceOfReflectorFromBorder = 0.1f;
    /// <summary>
    /// Multiplies the lengths (localScale) of gates and border lines but not their positions.
    /// </summary>
    public float squareScale = 1.5f;
    public float gateThickness = 0.2f;

    public Collider2D prefabParticle;
    /// <summary>
    /// One reflector and one gate per player, indexed by player number; the index is also how a
    /// collider is mapped back to its owner.
    /// </summary>
    private ParticleCannon.Particle[] particles;
    public Collider2D prefabReflector;
    private Collider2D[] reflectors;
    public Collider2D prefabGate;
    private Collider2D[] gates;
    public SpriteRenderer prefabAreaBorder;
    // This is used to draw the edges of the field
    public BoxCollider2D prefabFieldBorder;
    /// <summary>
    /// Launch speed given to newly fired particles only; particles already in flight keep the
    /// velocity they were launched with.
    /// </summary>
    private float particleSpeed;
    private float pauseBtwParticles;
    /// <summary>
    /// Time.time of the last launch, compared against pauseBtwParticles in
    /// RegularlySendNewParticles.
    /// </summary>
    private float timestampLastParticleSent;

    public AudioClip audioBounce;
    public AudioClip audioShot;
    public AudioClip audioExplosion;

    public Sprite[] particleSpritePool;

    public SpriteRenderer prefabExplosion;
    /// <summary>
    /// Only the latest explosion is kept here so OnNewRoundScheduled can destroy it.
    /// </summary>
    private SpriteRenderer explosion;

    /// <summary>
    /// Gates must exist before the field setup indexes them, and the particles are bound to this
    /// game so they can report collisions back.
    /// </summary>
    protected override void OnAwake() {
        base.OnAwake();
        CreateField();
        CreateReflectors();
        CreateParticles();
    }

    /// <summary>
    /// CreateGates runs first because every SetUpFieldFor method writes into gates. With a player
    /// count outside 1 to 6, only an error is logged and the gates stay at their instantiated
    /// position.
    /// </summary>
    private void CreateField() {
        CreateGates();
        PutFieldBorders();
        // Configure Gates and field rendering according to the number of players
        if (numPlayers == 1) {
            SetUpFieldFor1Player();
        } else if (numPlayers == 2) {
            SetUpFieldFor2Players();
        } else if (numPlayers == 3) {
            SetUpFieldFor3Players();
        } else if (numPlayers == 4) {
            SetUpFieldFor4Players();
        } else if (numPlayers == 5) {
            SetUpFieldFor5Players();
        } else if (numPlayers == 6) {
            SetUpFieldFor6Players();
        } else {
            Debug.LogError("Unexpected num players: " + numPlayers);
        }
    }


    /// <summary>
    /// Each gate takes its player's colour while keeping the alpha of the prefab's sprite, so
    /// transparency is set on the prefab.
    /// </summary>
    private void CreateGates() {
        gates = new Collider2D[numPlayers];
        for (var i = 0; i < numPlayers; i++) {
            gates[i] = Instantiate(prefabGate.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;
            gates[i].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabGate.GetComponent<SpriteRenderer>().color.a);
        }
    }

    /// <summary>
    /// Places two full-height vertical edges at x = ±fieldWidth/2; the top and bottom get no edge,
    /// so particles can leave there.
    /// </summary>
    private void PutFieldBorders() {
        var border = Instantiate(
            prefabFieldBorder.gameObject,
                new Vector3(-fieldWidth * 0.5f, 0.0f, 0), Quaternion.identity);
        border.transform.localScale = new Vector3(0.1f, fieldHeight * 2 * squareScale, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
        border = Instantiate(
            prefabFieldBorder.gameObject, 
                new Vector3(fieldWidth * 0.5f, 0.0f, 0), Quaternion.identity);
        border.transform.localScale = new Vector3(0.1f, fieldHeight * 2 * squareScale, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
    }


    /// <summary>
    /// One player owns the middle band of the right half, y in (-h/4, h/4), guarded by a single
    /// gate on the right edge. A vertical line at x = 0 and two half-width lines at y = ±h/4
    /// outline that area.
    /// </summary>
    private void SetUpFieldFor1Player() {
        gates[0].transform.position = new Vector3(fieldWidth * 0.5f, 0, 0);
        gates[0].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.5f * squareScale, 1);

        var border = Instantiate(
            prefabAreaBorder.gameObject, 
                Vector3.zero, 
                Quaternion.identity);
        border.transform.localScale = new Vector3(0.05f, fieldHeight * 0.5f * squareScale, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(fieldWidth * 0.25f, fieldHeight * 0.25f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 0.5f * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(fieldWidth * 0.25f, -fieldHeight * 0.25f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 0.5f * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }


    /// <summary>
    /// Both players share the middle band y in (-h/4, h/4): player 0 defends the right gate and
    /// player 1 the left. The band is outlined by full-width lines at ±h/4 and split at x = 0.
    /// </summary>
    private void SetUpFieldFor2Players() {
        gates[0].transform.position = new Vector3(fieldWidth * 0.5f, 0, 0);
        gates[0].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.5f * squareScale, 1);
        gates[1].transform.position = new Vector3(-fieldWidth * 0.5f, 0, 0);
        gates[1].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.5f * squareScale, 1);

        var border = Instantiate(
            prefabAreaBorder.gameObject, 
                Vector3.zero, Quaternion.identity);
        border.transform.localScale = new Vector3(0.05f, fieldHeight * 0.5f * squareScale, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(0, fieldHeight * 0.25f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(0, -fieldHeight * 0.25f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }


    /// <summary>
    /// The right half is split at y = 0, with player 0 below and player 2 above, each with a gate
    /// centred on its half at y = ∓h/4. Player 1 has the left middle band (-h/4, h/4), outlined by
    /// two half-width lines.
    /// </summary>
    private void SetUpFieldFor3Players() {
        gates[0].transform.position = new Vector3(fieldWidth * 0.5f, -fieldHeight * 0.25f, 0);
        gates[0].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.5f * squareScale, 1);
        gates[1].transform.position = new Vector3(-fieldWidth * 0.5f, 0, 0);
        gates[1].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.5f * squareScale, 1);
        gates[2].transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.25f, 0);
        gates[2].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.5f * squareScale, 1);

        var border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(fieldWidth * 0.25f, 0, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 0.5f * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                Vector3.zero,
                Quaternion.identity);
        border.transform.localScale = new Vector3(0.05f, fieldHeight * squareScale, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject,
                new Vector3(-fieldWidth * 0.25f, fieldHeight * 0.25f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 0.5f * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject,
                new Vector3(-fieldWidth * 0.25f, -fieldHeight * 0.25f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 0.5f * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Quadrants: 0 is lower right, 1 lower left, 2 upper right and 3 upper left; each gate is
    /// centred at y = ±h/4 on its side.
    /// </summary>
    private void SetUpFieldFor4Players() {
        gates[0].transform.position = new Vector3(fieldWidth * 0.5f, -fieldHeight * 0.25f, 0);
        gates[0].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.5f * squareScale, 1);
        gates[1].transform.position = new Vector3(-fieldWidth * 0.5f, -fieldHeight * 0.25f, 0);
        gates[1].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.5f * squareScale, 1);
        gates[2].transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.25f, 0);
        gates[2].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.5f * squareScale, 1);
        gates[3].transform.position = new Vector3(-fieldWidth * 0.5f, fieldHeight * 0.25f, 0);
        gates[3].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.5f * squareScale, 1);

        var border = Instantiate(
            prefabAreaBorder.gameObject, 
                Vector3.zero,
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                Vector3.zero,
                Quaternion.identity);
        border.transform.localScale = new Vector3(0.05f, fieldHeight * squareScale, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Three players (0, 2, 4) share the right half in bands split at y = ±0.1667h, and two (1, 3)
    /// share the left half between y = -h/3 and h/3 split at 0. Each gate is a third of the height
    /// tall and sits on its band's centre. For example, player 1's band (-h/3, 0) is centred at
    /// -0.1667h.
    /// </summary>
    private void SetUpFieldFor5Players() {
        gates[0].transform.position = new Vector3(fieldWidth * 0.5f, -fieldHeight * 0.333f, 0);
        gates[0].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);
        gates[1].transform.position = new Vector3(-fieldWidth * 0.5f, -fieldHeight * 0.1667f, 0);
        gates[1].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);
        gates[2].transform.position = new Vector3(fieldWidth * 0.5f, 0, 0);
        gates[2].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);
        gates[3].transform.position = new Vector3(-fieldWidth * 0.5f, fieldHeight * 0.1667f, 0);
        gates[3].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);
        gates[4].transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.333f, 0);
        gates[4].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);

        var border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(fieldWidth * 0.25f, fieldHeight * 0.1667f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 0.5f * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(fieldWidth * 0.25f, -fieldHeight * 0.1667f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 0.5f * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(-fieldWidth * 0.25f, fieldHeight * 0.333f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 0.5f * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(-fieldWidth * 0.25f, 0, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 0.5f * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
            new Vector3(-fieldWidth * 0.25f, -fieldHeight * 0.333f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * 0.5f * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                Vector3.zero,
                Quaternion.identity);
        border.transform.localScale = new Vector3(0.05f, fieldHeight * squareScale, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Three rows split at y = ±h/6, with even players on the right and odd players on the left;
    /// gates sit on the row centres at 0 and ±h/3.
    /// </summary>
    private void SetUpFieldFor6Players() {
        gates[0].transform.position = new Vector3(fieldWidth * 0.5f, -fieldHeight * 0.333f, 0);
        gates[0].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);
        gates[1].transform.position = new Vector3(-fieldWidth * 0.5f, -fieldHeight * 0.333f, 0);
        gates[1].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);
        gates[2].transform.position = new Vector3(fieldWidth * 0.5f, 0, 0);
        gates[2].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);
        gates[3].transform.position = new Vector3(-fieldWidth * 0.5f, 0, 0);
        gates[3].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);
        gates[4].transform.position = new Vector3(fieldWidth * 0.5f, fieldHeight * 0.333f, 0);
        gates[4].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);
        gates[5].transform.position = new Vector3(-fieldWidth * 0.5f, fieldHeight * 0.333f, 0);
        gates[5].transform.localScale = new Vector3(gateThickness, fieldHeight * 0.333f * squareScale, 1);

        var border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(0, fieldHeight * 0.167f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(0, -fieldHeight * 0.167f, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(fieldWidth * squareScale, 0.05f, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;

        border = Instantiate(
            prefabAreaBorder.gameObject, 
                new Vector3(0, 0, 0),
                Quaternion.identity);
        border.transform.localScale = new Vector3(0.05f, fieldHeight * squareScale, 1);
        border.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectSecondaryColor;
    }

    /// <summary>
    /// Reflectors start hidden and appear only once their player first taps inside their area.
    /// </summary>
    private void CreateReflectors() {
        reflectors = new Collider2D[numPlayers];
        for (var i = 0; i < numPlayers; i++) {
            reflectors[i] = Instantiate(prefabReflector.gameObject).GetComponent(typeof(Collider2D)) as Collider2D;
            reflectors[i].GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayerWithAlpha(i, prefabReflector.GetComponent<SpriteRenderer>().color.a);
            reflectors[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// All particles are created inactive here and reused through GetNextAvailableParticle.
    /// </summary>
    private void CreateParticles() {
        particles = new ParticleCannon.Particle[maxParticles];
        for (var i = 0; i < maxParticles; i++) {
            var particle = Instantiate(prefabParticle.gameObject).GetComponent<ParticleCannon.Particle>();
            particle.BindToGame(this);
            particle.gameObject.SetActive(false);
            particle.GetComponent<SpriteRenderer>().color = GUITheme.CurrentTheme.gameObjectPrimaryColor;
            particles[i] = particle;
        }
    }

    /// <summary>
    /// Resets the round: hides every reflector and particle, restores the initial speed and pause,
    /// and removes the previous round's explosion.
    /// </summary>
    protected override void OnNewRoundScheduled() {
        HideAllReflectors();
        HideAllParticles();
        particleSpeed = initialParticleSpeed;
        pauseBtwParticles = initialPauseBtwParticles;
        if (null != explosion) {
            Destroy(explosion.gameObject);
            explosion = null;
        }
    }

    private void HideAllParticles() {
        foreach (var particle in particles) {
            particle.gameObject.SetActive(false);
        }
    }

    private void HideAllReflectors() {
        foreach (var reflector in reflectors) {
            reflector.gameObject.SetActive(false);
        }
    }

    protected override void OnRoundStarted() {
    }

    /// <summary>
    /// Stopping the particles where they are leaves them visible until the next round hides them.
    /// </summary>
    protected override void OnRoundEnded() {
        FreezeParticles();
    }

    /// <summary>
    /// The screen point is converted with the Camera on this same GameObject. Taps outside every
    /// area are ignored, and since each player has a single reflector, a new tap moves it.
    /// </summary>
    protected override void HandleOnTouchDownEvent(Vector3 tapPos) {
        var gamePos = GetComponent<Camera>().ScreenToWorldPoint(tapPos);
        var playerInArea = GetOwnerOfAreaAt(gamePos);
        if (playerInArea != -1) {
            PlaceReflectorOfPlayerAt(playerInArea, gamePos);
        }
    }

    /// <summary>
    /// Returns a player index, or -1 when the point is off the field or in an area that no player
    /// owns for the current player count.
    /// </summary>
    private int GetOwnerOfAreaAt(Vector3 worldPos) {
        if (IsOutsideField(worldPos)) {
            return -1;
        }
        if (numPlayers == 1) {
            return GetOwnerOfAreaOn1PlayerFieldAt(worldPos);
        } else if (numPlayers == 2) {
            return GetOwnerOfAreaOn2PlayersFieldAt(worldPos);
        } else if (numPlayers == 3) {
            return GetOwnerOfAreaOn3PlayersFieldAt(worldPos);
        } else if (numPlayers == 4) {
            return GetOwnerOfAreaOn4PlayersFieldAt(worldPos);
        } else if (numPlayers == 5) {
            return GetOwnerOfAreaOn5PlayersFieldAt(worldPos);
        } else if (numPlayers == 6) {
            return GetOwnerOfAreaOn6PlayersFieldAt(worldPos);
        } else {
            Debug.LogError("Unexpected num players: " + numPlayers);
            return -1;
        }
    }

    /// <summary>
    /// Boundaries are inclusive: a point exactly on an edge counts as inside.
    /// </summary>
    private bool IsOutsideField(Vector3 worldPos) {
        return worldPos.x < -fieldWidth * 0.5f || worldPos.x > fieldWidth * 0.5f || worldPos.y < -fieldHeight * 0.5f || worldPos.y > fieldHeight * 0.5f;
    }

    /// <summary>
    /// The bounds match the area drawn in SetUpFieldFor1Player; for example, with h = 2.5 a tap at
    /// (0.5, 0.7) is outside the band (|y| must be under 0.625) and is ignored.
    /// </summary>
    private int GetOwnerOfAreaOn1PlayerFieldAt(Vector3 worldPos) {
        if (worldPos.y < fieldHeight * 0.25f && worldPos.y > -fieldHeight * 0.25f && worldPos.x > 0) {
            return 0;
        }
        return -1;
    }

    private int GetOwnerOfAreaOn2PlayersFieldAt(Vector3 worldPos) {
        if (worldPos.y < fieldHeight * 0.25f && worldPos.y > -fieldHeight * 0.25f) {
            // A tap exactly on x = 0 goes to player 1.
            return worldPos.x > 0 ? 0 : 1;
        }
        return -1;
    }

    private int GetOwnerOfAreaOn3PlayersFieldAt(Vector3 worldPos) {
        if (worldPos.x < 0) {
            if (worldPos.y < fieldHeight * 0.25f && worldPos.y > -fieldHeight * 0.25f) {
                return 1;
            }
            return -1;
        }
        // Any right-half point belongs to 0 or 2 with no band limit; y = 0 goes to 2.
        return worldPos.y < 0 ? 0 : 2;
    }

    /// <summary>
    /// The whole field is owned; points on an axis fall to the left or upper player, e.g. (0, 0)
    /// returns 3.
    /// </summary>
    private int GetOwnerOfAreaOn4PlayersFieldAt(Vector3 worldPos) {
        if (worldPos.y < 0) {
            return worldPos.x > 0 ? 0 : 1;
        }
        return worldPos.x > 0 ? 2 : 3;
    }

    /// <summary>
    /// The right side has three bands; the left side only owns y between -h/3 and h/3, and beyond
    /// that it returns -1.
    /// </summary>
    private int GetOwnerOfAreaOn5PlayersFieldAt(Vector3 worldPos) {
        if (worldPos.x > 0) {
            if (worldPos.y < -fieldHeight * 0.1667f) {
                return 0;
            }
            if (worldPos.y < fieldHeight * 0.1667f) {
                return 2;
            }
            return 4;
        }
        if (worldPos.y < -fieldHeight * 0.333f) {
            return -1;
        }
        if (worldPos.y < 0) {
            return 1;
        }
        if (worldPos.y < fieldHeight * 0.333f) {
            return 3;
        }
        return -1;
    }
    
    /// <summary>
    /// Rows split at y = ±0.1667h; with h = 2.5 that is about ±0.42, so a tap at (-0.3, 0.2)
    /// returns 3.
    /// </summary>
    private int GetOwnerOfAreaOn6PlayersFieldAt(Vector3 worldPos) {
        if (worldPos.y < -fieldHeight * 0.1667f) {
            return worldPos.x > 0 ? 0 : 1;
        }
        if (worldPos.y < fieldHeight * 0.1667f) {
            return worldPos.x > 0 ? 2 : 3;
        }
        return worldPos.x > 0 ? 4 : 5;
    }

    /// <summary>
    /// Even players are always placed on the right and odd players on the left, matching the gate
    /// layouts. With the defaults a glued reflector sits at x = 0.9 or -0.9, and the y still
    /// follows the tap.
    /// </summary>
    private void PlaceReflectorOfPlayerAt(int player, Vector3 worldPos) {
        var x = worldPos.x;
        if (glueReflectorsToSides) {
            x = fieldWidth * 0.5f - distanceOfReflectorFromBorder;
            if (player % 2 != 0) {
                x = -x;
            }
        }
        reflectors[player].transform.position = new Vector3(x, worldPos.y, 0);
        reflectors[player].gameObject.SetActive(true);
    }

    /// <summary>
    /// These steps run only while the game is interactable: adjusting the pause and speed first
    /// means a launch in this frame already uses the new values.
    /// </summary>
    protected override void Update() {
        base.Update();
        if (IsGameInteractable()) {
            UpdateParticlesFrequency();
            UpdateNewParticleSpeed();
            HideParticlesOutside();
            RegularlySendNewParticles();
        }
    }

    private void UpdateParticlesFrequency() {
        // Linear decrease clamped at the minimum, e.g. 1.0 - 0.01 * 30 s = 0.7 after half a
        // minute.
        pauseBtwParticles = Mathf.Max(minPauseBtwParticles, pauseBtwParticles - Time.deltaTime * decreasePauseBtwParticlesByPerSec);
    }

    private void UpdateNewParticleSpeed() {
        // No upper bound: speed grows linearly for the whole round, e.g. 1.0 + 0.01 * 60 s = 1.6
        // after a minute.
        particleSpeed += Time.deltaTime * increaseParticleSpeedByPerSec;
    }

    /// <summary>
    /// The cut-off is 0.8 of the field height, beyond the field's half-height of 0.5, so particles
    /// have already left the visible field (±2.0 versus ±1.25 with defaults) before they return to
    /// the pool.
    /// </summary>
    private void HideParticlesOutside() {
        foreach (var particle in particles) {
            if (particle.transform.position.y > fieldHeight * 0.8f || particle.transform.position.y < -fieldHeight * 0.8f) {
                particle.gameObject.SetActive(false);
            }
        }
    }

    private void RegularlySendNewParticles() {
        // Launches at most one particle per frame, once more than pauseBtwParticles seconds have
        // passed since the last one.
        if (Time.time - timestampLastParticleSent > pauseBtwParticles) {
            timestampLastParticleSent = Time.time;
            SendNewParticle();
        }
    }
    /// <summary>
    /// Particles start at the bottom centre, and taking the absolute value of y keeps the random
    /// direction pointing upward or sideways, never down into the bottom edge.
    /// </summary>
    private void SendNewParticle() {
        float yStart = -fieldHeight * 0.5f;
        var spawnPos = new Vector2(0, yStart);
        Vector2 randomDir = MathUtils.GetRandom2DDirection();
        var direction = new Vector2(randomDir.x, Mathf.Abs(randomDir.y));
        var particle = GetNextAvailableParticle();
        if (null != particle) {
            particle.transform.position = spawnPos;
            particle.gameObject.SetActive(true);
            // The velocity is the random direction scaled by the current particleSpeed.
            particle.GetComponent<Rigidbody2D>().velocity = direction * particleSpeed;
            if (particleSpritePool.Length > 0) {
                particle.GetComponent<SpriteRenderer>().sprite = particleSpritePool[Random.Range(0, particleSpritePool.Length)];
            }
            // The owner is drawn from 0 to MAX_PLAYERS - 1 and decides both the colour and the
            // bonus in OnParticleEnteredCollisionWith.
            particle.owner = Random.Range(0, MAX_PLAYERS);
            particle.GetComponent<SpriteRenderer>().color = PlayersColors.GetColorOfPlayer(particle.owner);
            AudioUtils.PlaySound(GetComponent<AudioSource>(), audioShot);
        }
    }
    
    /// <summary>
    /// Returns the first inactive particle. When all are in flight, particles[0] is relaunched from
    /// wherever it is, and null comes back only for an empty pool (maxParticles of 0).
    /// </summary>
    private ParticleCannon.Particle GetNextAvailableParticle() {
        foreach (var particle in particles) {
            if (!particle.gameObject.activeSelf) {
                return particle;
            }
        }
        if (particles.Length > 0) {
            return particles[0];
        }
        return null;
    }

    /// <summary>
    /// Gates are checked before reflectors and anything else counts as a bounce. A reflector hit
    /// scores 3 points when the particle's owner equals the reflector's owner and 1 point
    /// otherwise, and the early return means it plays no bounce sound.
    /// </summary>
    public void OnParticleEnteredCollisionWith(ParticleCannon.Particle particle, Collider2D otherCollider) {
        var ownerOfGate = GetOwnerOfGate(otherCollider);
        if (-1 != ownerOfGate) {
            OnParticleEnteredGateOfPlayer(particle, ownerOfGate);
            return;
        }
        var ownerOfReflector = GetOwnerOfReflector(otherCollider);
        if (-1 != ownerOfReflector) {
            if (particle.owner == ownerOfReflector) {
                EarnPoints(3, ownerOfReflector);
            } else {
                Earn1Point(ownerOfReflector);
            }
            return;
        }
        AudioUtils.PlaySound(GetComponent<AudioSource>(), audioBounce);
    }

    /// <summary>
    /// Matched by reference; returns -1 for colliders that are not reflectors.
    /// </summary>
    private int GetOwnerOfReflector(Collider2D reflector) {
        for (var i = 0; i < numPlayers; i++) {
            if (reflectors[i] == reflector) {
                return i;
            }
        }
        return -1;
    }

    private int GetOwnerOfGate(Collider2D gate) {
        for (var i = 0; i < numPlayers; i++) {
            if (gates[i] == gate) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// A gate entry has an effect only in single-player, where it explodes the particle and ends
    /// the round; with more players nothing happens here.
    /// </summary>
    private void OnParticleEnteredGateOfPlayer(ParticleCannon.Particle particle, int ownerOfGate) {
        if (numPlayers == 1 && ownerOfGate == 0) { 
            ExplodeParticle(particle);
            EndRound();
        }
    }

    /// <summary>
    /// The explosion takes the particle's owner colour with the prefab's alpha, and the particle
    /// returns to the pool.
    /// </summary>
    private void ExplodeParticle(ParticleCannon.Particle particle) {
        explosion = Instantiate(prefabExplosion.gameObject, particle.transform.position, Quaternion.identity).GetComponent<SpriteRenderer>();
        explosion.color = PlayersColors.GetColorOfPlayerWithAlpha(particle.owner, prefabExplosion.color.a);
        particle.gameObject.SetActive(false);
        AudioUtils.PlaySound(GetComponent<AudioSource>(), audioExplosion);
    }

    /// <summary>
    /// Every pooled particle is zeroed, active or not, so nothing keeps moving after the round
    /// ends.
    /// </summary>
    private void FreezeParticles() {
        foreach (var particle in particles) {
            particle.GetComponent<Rigidbody2D>().velocity = Vector3.zero;
            particle.GetComponent<Rigidbody2D>().angularVelocity = 0;
        }
    }
}
