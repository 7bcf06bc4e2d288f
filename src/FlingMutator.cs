/*
 * Runs a power-up that launches a counter already on the board by giving its Rigidbody2D an
 * impulse. The direction and strength come from the vector between the pressed cell and the
 * mouse's world position. Use checks the target and calls HandleFling, then replays PowerUpUsed on
 * joining clients. When the host is not the player whose turn it is, the host asks the other
 * client for its mouse vector through FlingNonHostClientRpc. That client returns the vector
 * through SendVariablesAndFlingServerRpc, which checks it and flings on the host. flingForce and
 * flingDirection are shared between these steps and set back to zero after every fling.
 * GenerateCounters places one FlingCounter on a random empty cell.
 */
using MutatorNamespace;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;

public class FlingMutator : Mutator, IInteractiveMutator
{
    public int PreviousPlayerToGetPowerUp { get; set; } = -1;
    /// <summary>
    /// Set by Fling to the launched counter and cleared by StopFlinging and ResetMutator.
    /// </summary>
    public Counter CounterBeingFlung { get; private set; } = null;

    private const Mutator.InteractiveTypes interactiveType = Mutator.InteractiveTypes.FlingMutator;

    [SerializeField][Range(0, 100)] private int spawnChance = 5;

    private float flingForce = 0.0f;
    [SerializeField][Tooltip("Number of times to multiply the fling force. Default value is 20.")]
    private int flingForceMultiplier = 20;
    private Vector2 flingDirection = Vector2.zero;
    [SerializeField] private GameObject flingCounterPrefab = null;
    [SerializeField] private Image crossesFlingImage = null;
    [SerializeField] private Image circlesFlingImage = null;

    [SerializeField][Tooltip("The sound to play when the mutator's power-up is used.")]
    private AudioClip onUseSound = null;
    [SerializeField][Tooltip("The particle effect to spawn when the mutator is used.")]
    private GameObject onUseParticleEffect = null;

    public Mutator.InteractiveTypes InteractiveType
    {
        get => interactiveType;
        // The setter discards assignments, so the value stays fixed; the other interface
        // properties below work the same way.
        set { }
    }

    public int PowerUpIndex
    {
        // Fixed slot index that ResetMutator passes to RemovePowerUp for both players.
        get => 2;
        set { }
    }

    public int SpawnChance
    {
        get => spawnChance;
        set { }
    }

    public Image CrossesPowerUpIcon
    {
        get => crossesFlingImage;
        set { }
    }
    public Image CirclesPowerUpIcon
    {
        get => circlesFlingImage;
        set { }
    }

    public AudioClip OnUseSound
    {
        get => onUseSound;
        set { }
    }
    public GameObject OnUseParticleEffect
    {
        get => onUseParticleEffect;
        set { }
    }

    public override void ResetMutator()
    {
        // A joining client returns here before removing anything, so power-up removal and counter
        // clearing happen only on other instances.
        if (MatchmakingSystem.IsJoiningClient) return;

        CounterBeingFlung = null;
        gameManager.Cross.RemovePowerUp(PowerUpIndex);
        gameManager.Circle.RemovePowerUp(PowerUpIndex);
        ClearCounters();
    }

    public bool IsPlacementValid(Cell pressedTile)
    {
        // A cell qualifies only when it holds a counter whose gravity strength does not exceed the
        // gravity mutator's current setting; empty cells are rejected.
        if (pressedTile.Counter && pressedTile.Counter.GravityStrength <= mutatorManager.GravityMutator.GravityStrength)
        {
            return true;
        }

        return false;
    }
    public bool Use(int pressedTile, ref bool placePlayerIdentityCounter)
    {
        // Cleared before any check, so the caller never places its own counter on this tile, even
        // when the fling is rejected.
        placePlayerIdentityCounter = false;

        if (IsEnabled && IsPlacementValid(gameManager.Cells[pressedTile]))
        {
            HandleFling(pressedTile);
            ((IInteractiveMutator)this).PowerUpUsed(pressedTile);
            // PowerUpUsed has already run locally; the RPC's IsJoiningClient guard keeps it from
            // running a second time on the host.
            PowerUpUsedJoiningClientRpc(pressedTile);
            return true;
        }

        return false;
    }
    [ClientRpc]
    public void PowerUpUsedJoiningClientRpc(int pressedTile)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) return;
        if (!MatchmakingSystem.IsJoiningClient) return;

        ((IInteractiveMutator)this).PowerUpUsed(pressedTile);
    }

    // Decides which tiles the player can fling counters from
    public void ToggleTiles()
    {
        Player player = MatchmakingSystem.IsOnline
            ? gameManager.ChosenPlayer
            : gameManager.WhoseTurnIsIt;

        // && binds tighter than ||, so this returns when the player cannot fling or when a
        // power-up other than fling is selected; with nothing selected it carries on.
        if (!player.CanFling || player.SelectedPowerUp is not null && player.SelectedPowerUp.InteractiveType != Mutator.InteractiveTypes.FlingMutator) return;

        foreach (Cell cell in gameManager.Cells)
        {
            // Only occupied cells are toggled on (white); empty ones are toggled off in grey,
            // since there is nothing to fling there.
            if (!cell.Counter)
            {
                cell.ToggleTile(false, Color.grey);
            }
            else cell.ToggleTile(true, Color.white);
        }
    }

    public override void GenerateCounters()
    {
        if (!IsEnabled || MatchmakingSystem.IsJoiningClient) return;

        base.GenerateCounters();

        int randomIndex = Random.Range(0, gameManager.Cells.Length);
        // Draws random indexes until it finds a cell with no counter.
        while (gameManager.Cells[randomIndex].Counter)
        {
            randomIndex = Random.Range(0, gameManager.Cells.Length);
        }

        FlingCounter instantiatedCounter = Instantiate(
            flingCounterPrefab,
            gameManager.Cells[randomIndex].transform.position + Vector3.back,
            Quaternion.identity).GetComponent<FlingCounter>();

        if (MatchmakingSystem.IsHostClient)
        {
            // The host spawns the NetworkObject so the counter is replicated to clients.
            instantiatedCounter.GetComponent<NetworkObject>().Spawn(true);
        }

        instantiatedCounter.AssignToTile(randomIndex);
    }

    public void SetFlingVariables(int pressedTile)
    {
        Vector2 counterPosition = gameManager.Cells[pressedTile].transform.position;
        Vector2 mousePosition = Camera.main.ScreenToWorldPoint(Input.mousePosition);

        // The direction points from the mouse toward the counter, like a slingshot. Counter at
        // (0,0) and mouse at (0,-0.5) give direction (0,1) and force 0.5 * 20 = 10.
        flingDirection = (counterPosition - mousePosition).normalized;
        flingForce = Vector2.Distance(counterPosition, mousePosition) * flingForceMultiplier;
    }

    public void StopFlinging()
    {
        CounterBeingFlung = null;
    }

    protected override void Awake()
    {
        base.Awake();
    }
    protected override void Start()
    {
        base.Start();
        gameManager = GameObject.FindGameObjectWithTag("Game Manager").GetComponent<GameManager>();
    }
    protected override void Update()
    {
        base.Update();
    }

    protected override void Enable()
    {
        base.Enable();
    }
    protected override void Disable()
    {
        base.Disable();

        IInteractiveMutator.RemovePowerUpFromPlayers(this, mutatorButton);

        if (MatchmakingSystem.IsJoiningClient) return;

        ClearCounters();
    }
    protected override void ToggleActiveState()
    {
        base.ToggleActiveState();

        CrossesPowerUpIcon.gameObject.SetActive(isEnabled);
        CirclesPowerUpIcon.gameObject.SetActive(isEnabled);
    }

    private void HandleFling(int pressedTile)
    {
        // Host, but not the host's turn: the remote player's mouse decides the fling, so the host
        // asks that client instead of reading its own input.
        if (MatchmakingSystem.IsHostClient && gameManager.WhoseTurnIsIt != gameManager.ChosenPlayer)
        {
            FlingNonHostClientRpc(pressedTile);
        }
        else
        {
            SetFlingVariables(pressedTile);
            Fling(pressedTile, flingForce, flingDirection);
        }
    }
    private void Fling(int pressedTile, float flingForce, Vector2 flingDirection)
    {
        CounterBeingFlung = gameManager.Cells[pressedTile].Counter;
        CounterBeingFlung.EnableMovement();

        Rigidbody2D counterRigidbody = CounterBeingFlung.GetComponent<Rigidbody2D>();
        // Gravity is switched on so the launched counter falls after the impulse.
        counterRigidbody.gravityScale = 1;
        // Multiplying by mass makes the velocity change equal to direction * force, whatever the
        // counter's mass.
        counterRigidbody.AddForce(flingDirection * flingForce * counterRigidbody.mass, ForceMode2D.Impulse);

        // Set back to zero so FlingNonHostClientRpc's zero check recomputes the vector on the next
        // fling.
        this.flingForce = 0;
        this.flingDirection = Vector2.zero;
    }

    [ServerRpc(RequireOwnership = false)]
    private void SendVariablesAndFlingServerRpc(int pressedTile, float flingForce, Vector2 flingDirection)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) return;
        // Each value from the client is checked: the index must be in range, the cell must be
        // valid, the force finite and not negative, and the direction finite. The direction is
        // then normalized again.
        if (pressedTile < 0 || pressedTile >= gameManager.Cells.Length) return;
        if (!IsPlacementValid(gameManager.Cells[pressedTile])) return;
        if (!IsFinite(flingForce) || flingForce < 0) return;
        if (!IsFinite(flingDirection.x) || !IsFinite(flingDirection.y)) return;

        Fling(pressedTile, flingForce, flingDirection.normalized);
    }

    private static bool IsFinite(float value)
    {
        // False for NaN and for either infinity.
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    [ClientRpc]
    private void FlingNonHostClientRpc(int pressedTile)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) return;
        if (MatchmakingSystem.IsHostClient) return;

        // The vector is computed from this client's mouse only when none is stored; it is sent to
        // the server and then cleared.
        if (flingForce == 0 && flingDirection == Vector2.zero)
        {
            SetFlingVariables(pressedTile);
        }

        SendVariablesAndFlingServerRpc(pressedTile, flingForce, flingDirection);

        flingForce = 0;
        flingDirection = Vector2.zero;
    }
}
