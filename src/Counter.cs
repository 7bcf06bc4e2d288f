using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

// Parent class for the game's physics-simulated tiles.
public class Counter : NetworkBehaviour, BridgeGapMutator.ITether
{
    //
    // Constants and static variables/properties
    //
    protected const float maximumLerpTotal = 1f;
    protected const float minimumLerpTotal = 0f;
    /// <summary>
    /// Static across all counters; ResetStaticVariables sets it back to false.
    /// </summary>
    public static bool AreAnyCountersMoving { get; protected set; } = false;
    /// <summary>
    /// Shared by every counter: entries are added in Awake and removed in OnDestroy.
    /// </summary>
    protected static List<Counter> allCounters = new List<Counter>();

    //
    // Serialized variables
    //
    // A unique alias for referring to the counter.
    [SerializeField, Tooltip("A unique alias for referring to the counter.")]
    protected string counterName = "";
    public string Name
    {
        get { return counterName; }
        protected set { counterName = value; }
    }

    // The counter's two sprites.
    [SerializeField]
    protected Sprite unhighlightedCounter = null;
    [SerializeField]
    protected Sprite highlightedCounter = null;

    // An enum containing the different types of counter.
    public enum CounterTypes
    {
        Player,
        Obstacle,
        PowerUp,
        Count
    }

    // An enum indicating the type of counter.
    [SerializeField]
    protected CounterTypes counterType = CounterTypes.Player;
    public CounterTypes CounterType
    {
        get { return counterType; }
        protected set { counterType = value; }
    }

    // The weight of the counter while it's stationary.
    [SerializeField][Range(0.01f, 10f), Tooltip("The weight of the counter while it's stationary.")]
    float kinematicMass = 1.0f;
    // The weight of the counter while it's falling.
    float dynamicMass = 1.0f;

    // An enum containing the counter's various movement states.
    public enum MovementType
    {
        Stationary,
        MovingDynamic,
        LerpingKinematic
    }

    // Whether or not the counter is active.
    public NetworkVariable<bool> IsActive { get; protected set; } = new(false, writePerm: NetworkVariableWritePermission.Server);
    // Whether or not the counter is part of a winning solution.
    public NetworkVariable<bool> IsScoring { get; protected set; } = new(false, writePerm: NetworkVariableWritePermission.Server);
    // The counter's current movement state.
    protected NetworkVariable<MovementType> movementState = new(MovementType.Stationary, writePerm: NetworkVariableWritePermission.Server);

    // The counter is currently moving.
    public bool IsMoving { get; protected set; } = false;
    public bool VelocityIsZero
    {
        // Speeds up to 0.01 count as stopped.
        get { return Rigidbody2D.velocity.magnitude <= 0.01f; }
        protected set { }
    }

    // The counter's rigidbody.
    public Rigidbody2D Rigidbody2D { get; private set; }
    // The player who owns the counter.
    public Player Owner { get; private set; } = null;

    // The cell that the counter is currently occupying.
    protected Cell parentTile = null;
    public Cell ParentTile
    {
        get { return parentTile; }
        protected set { parentTile = value; }
    }
    // The cell the counter most recently occupied.
    protected Cell mostRecentParentTile = null;
    public Cell MostRecentParentTile
    {
        get { return mostRecentParentTile; }
        protected set { mostRecentParentTile = value; }
    }
    // The cell the counter occupied before it most recently moved to a new cell.
    protected Cell previousParentTile = null;

    // The sound to play as the counter is spawned.
    [SerializeField, Tooltip("The sound to play as the counter is spawned.")]
    protected AudioClip spawnSound = null;
    // The sound to play the counter is squashed.
    [SerializeField, Tooltip("The sound to play the counter is squashed.")]
    protected AudioClip squashSound = null;
    // The component responsible for playing the counter's sounds as it interacts with other tiles.
    protected AudioSource audioSource = null;
    // The component responsible for giving the illusion of speed as the counter moves.
    protected TrailRenderer trailRenderer = null;
    // The visual effect that plays when a counter is squashed.
    [SerializeField, Tooltip("The visual effect that plays when a counter is squashed.")]
    protected GameObject squashVFX = null;
    
    // A reference to the game manager and mutator manager.
    protected GameManager gameManager = null;
    protected MutatorManager mutatorManager = null;
    // A reference to the solutions script within the game manager.
    protected Solutions solutionsScript = null;

    // The gravity's value.
    [SerializeField]
    protected GravityMutator.GravityStrengths gravityStrength = GravityMutator.GravityStrengths.Strong;
    public GravityMutator.GravityStrengths GravityStrength
    {
        get { return gravityStrength; }
        protected set { gravityStrength = value; }
    }

    // A reference to the parent's tether interface.
    protected BridgeGapMutator.ITether tetherInterface = null;

    // A material that will be used to add texture to the counter's tether line.
    [SerializeField, Tooltip("A material that will be used to add texture to the counter's tether line.")]
    protected Material tetherLineMaterial = null;
    public Material TetherMaterial
    {
        get { return tetherLineMaterial; }
        set {}
    }

    // The list of counters that this counter is currently connected to.
    public List<BridgeGapMutator.ITether.Tether> Tethers { get; set; } = new List<BridgeGapMutator.ITether.Tether>();
    // The list of spring joints connected to this counter.
    public List<SpringJoint2D> TetherJoints { get; set; } = new List<SpringJoint2D>();
    // Whether or not this counter is tethered to another counter.
    public bool IsTethered { get; set; } = false;
    // Whether or not this counter is locked in place by its tethers.
    public bool HeldInPlaceByTethers { get; set; } = false;
    // Whether or not the counter is lerping its position.
    protected bool isLerping = false;
    // The speed at which the counter's position is lerped.
    [SerializeField, Range(0f, 3f), Tooltip("The rate at which the counter will move relative to the timescale.")]
    protected float lerpSpeed = 2f;
    // The initial position from which the counter will begin lerping.
    protected Vector3 startingLerpPosition = Vector3.zero;
    // The destination at which the counter will complete its lerp.
    protected Vector3 targetLerpPosition = Vector3.zero;
    // The total lerp, from minimumLerpTotal to maximumLerpTotal, that has been completed thus far.
    protected float lerpTotal = minimumLerpTotal;
    // The counter's lerping coroutine.
    protected Coroutine lerpToPositionCoroutine = null;
    // The counter's associated line renderer.
    public LineRenderer LineRenderer {get; set;} = null;

    //
    // Event methods
    //
    public override void OnDestroy()
    {
        base.OnDestroy();

        // Necessary in case this counter is destroyed mid-air.
        IsMoving = false;
        // IsMoving is cleared first because this counter is still in allCounters and would
        // otherwise count itself as moving.
        AreAnyCountersMoving = !HaveAllCountersStoppedMoving();

        // If the counter is still parented to a tile, remove itself from that tile.
        if (parentTile && parentTile.Counter == this)
        {
            // Cleared only while the tile still points at this counter, so a tile already taken by
            // another counter keeps it.
            parentTile.RemoveCounter();
            parentTile = null;
        }

        // If the counter is tethered, untether itself from all other counters.
        if (IsTethered && tetherInterface != null)
        {
            // Must do a complete untethering to comply with multiplayer mode.
            tetherInterface.UntetherAllCounters();

        }

        // A destroyed counter no longer moves down at the end of each turn.
        if (gameManager)
        {
            // Unsubscribed so EndTurnEvent keeps no reference to a destroyed counter.
            gameManager.EndTurnEvent -= MoveDown;
        }

        // Remove itself from the list of all counters.
        if (allCounters.Contains(this))
        {
            allCounters.Remove(this);
        }

        // Stop any leftover coroutines.
        StopAllCoroutines();
    }

    // Called when the counter is added into the scene and is ready to use.
    protected virtual void Awake()
    {
        // Initialise components and other variables.
        GetComponents();
        FindComponents();
        // Falling mass is half the resting mass: the default 1.0 falls with 0.5.
        dynamicMass = kinematicMass * 0.5f;

        // Add itself to the list of all counters.
        if(!allCounters.Contains(this))
        {
            allCounters.Add(this);
        }

        // For non-multiplayer mode.
        if (!MatchmakingSystem.IsOnline)
        {
            // Since we can't use OnNetworkSpawn(), need to manually set up network variables.
            InitialiseNetworkVariables();
        }

        // Disable any components meant for disabled modes, like multiplayer.
        DisableRedundantComponents();
    }

    public override void OnNetworkSpawn()
    {
        // OnNetworkSpawn() doesn't actually get called for a purely local game. Which is why this is online only.
        base.OnNetworkSpawn();   

        // For multiplayer mode (joining clients only).
        if (MatchmakingSystem.IsJoiningClient)
        {
            // Subscribe functions to the NetworkVariables' delegates so that clients can respond to updates.
            IsActive.OnValueChanged += IsActiveChanged;
            // Joining clients cannot write these values; they only react to the host's changes.
            IsScoring.OnValueChanged += IsScoringChanged;
            movementState.OnValueChanged += ChangeMovementType;
        }
        // For host and server mode.
        else
        {
            InitialiseNetworkVariables();
        }
    }

    // Called whenever the script or its GameObject is enabled.
    protected virtual void Start()
    {
        // Subscribe MoveDown to the end turn event.
        gameManager.EndTurnEvent += MoveDown;
    }

    // Called every frame.
    protected virtual void Update()
    {
        // Draw any pertinent tethers, if there are any.
        tetherInterface.DrawTethers();

        // Handle all movement events.
        HandleMovementEvents(movementState.Value);
    }

    // Called when the trigger collider enters another trigger collider.
    protected virtual void OnTriggerEnter2D(Collider2D other)
    {
        // Multiplayer client no longer needs to be notified about parent rather, all they need to know are updated positions. Which is done via rpc or strict network transfrom.
        if (MatchmakingSystem.IsJoiningClient)
        {
            return;
        }

        // If the counter enters a cell, assign the counter to that cell.
        Cell cell = other.GetComponent<Cell>();
        if (cell == null)
        {
            return;
        }
        if (other.CompareTag("Cell") && cell.Counter == null)
        {
            // Only empty cells are claimed; passing through an occupied cell leaves the current
            // parent in place.
            AssignToTile(cell.Index);
        }
    }

    // Called when the trigger collider exits another trigger collider.
    protected virtual void OnTriggerExit2D(Collider2D other)
    {
        // Multiplayer client no longer needs to be notified about parent, just updated positions.
        if (MatchmakingSystem.IsJoiningClient)
        {
            return;
        }

        // If the counter exits a cell, unassign the counter from that cell.
        Cell cell = other.GetComponent<Cell>();
        // Static bodies never lose their cell through a trigger exit.
        if(cell == null || Rigidbody2D.bodyType == RigidbodyType2D.Static)
        {
            return;
        }
        if(other.CompareTag("Cell") && cell == parentTile)
        {
            // Only leaving its own cell unassigns it; other cells it brushes past are ignored.
            UnassignFromTile();
        }
    }

    // Called then one of the rigidbody's joints breaks.
    private void OnJointBreak2D(Joint2D brokenJoint)
    {
        // Whenever a tether breaks, let all tethered counters fall "toward" the other tethered counters.
        MoveTowardTetheredCounters();
    }

    //
    // RPCs
    //

    // ClientRpc that calls CreateTether() with stored local data at the client that's instructed to call it.
    [ClientRpc]
    public void CreateTetherClientRpc(int connectedCountersTileIndex)
    {
        // Counters are looked up by cell index on each peer, so the counter has to be assigned to
        // that cell locally already; an empty cell passes null, which CreateTether ignores.
        tetherInterface.CreateTether(gameManager.Cells[connectedCountersTileIndex].Counter);
    }

    // ClientRpc that calls AddLineReenderComponent() with stored local data at the client that's instructed to call it.
    [ClientRpc]
    public void AddLineRendererComponentClientRpc(int originCountersIndex, int connectedCountersIndex)
    {
        // Same index lookup as CreateTetherClientRpc; a null on either end makes the call do
        // nothing.
        tetherInterface.AddLineRendererComponent(gameManager.Cells[originCountersIndex].Counter, gameManager.Cells[connectedCountersIndex].Counter);
    }

    //
    // Methods
    //

    // Resets all static variables.
    public static void ResetStaticVariables() { AreAnyCountersMoving = false; }

    // Toggles the active state, and behaviour changes relative to it, for the counter.
    public void ToggleActiveState(bool isActive)
    {
        IsActive.Value = isActive;
        ChangeColour(isActive);
    }

    // Deactivates (and thereby grays out) all the player's counters.
    // Only used in trivial games.
    public static void DeactivateAllPlayerCounters()
    {
        Counter[] counters = FindObjectsByType<Counter>(FindObjectsSortMode.InstanceID);
        foreach (Counter counter in counters)
        {
            if (counter.CompareTag("Cross") || counter.CompareTag("Circle"))
            {
                counter.ToggleActiveState(false);
            }
        }
    }

    // Used to destroy all active counter gameobjects.
    public static void DestroyAllCounters()
    {
        // Destroy takes effect after the current frame, so OnDestroy does not shrink allCounters
        // while this loop indexes it.
        for (int i = 0; i < allCounters.Count; i++)
        {
            Destroy(allCounters[i].gameObject);
        }
    }

    // Allows other scripts to tell whether the counter is part of a win condition.
    public void Scoring(bool isScoring)
    {
        // Required check in case clients re-run the integer pass test that initiated this call.
        if (MatchmakingSystem.IsJoiningClient)
        {
            return;
        }
        else
        {
            // IsScoring can only be written on the server.
            IsScoring.Value = isScoring;
        }
    }

    // Sets the counter's owner.
    public void SetOwner(Player owner)
    {
        Owner = owner;
    }

    // Sets this counter's owner full stop.
    [ClientRpc]
    public void SetOwnerClientRpc()
    {
        // Every peer uses its own WhoseTurnIsIt, so turns must be in step when this arrives.
        SetOwner(gameManager.WhoseTurnIsIt);
    }

    // Assigns the counter to the specified tile.
    public void AssignToTile(int tileIndex)
    {
        // The host mirrors the assignment to clients first; AssignToTileNonHostClientRpc returns
        // on the host, so there is no loop.
        if (MatchmakingSystem.IsHostClient)
        {
            AssignToTileNonHostClientRpc(tileIndex);
        }

        // The old cell is released before the new one is taken and is kept in previousParentTile
        // for ResetLerp.
        if(parentTile)
        {
            previousParentTile = parentTile;
            parentTile.RemoveCounter();
        }
        parentTile = gameManager.Cells[tileIndex];
        mostRecentParentTile = parentTile;
        Counter counter = this;
        parentTile.SetCounter(ref counter);

        gameManager.AddToTileGroup(parentTile);
    }
    // Unassigns the counter from the specified tile.
    public void UnassignFromTile()
    {
        if (MatchmakingSystem.IsHostClient)
        {
            UnassignFromTileNonHostClientRpc();
        }

        // Assumes parentTile is set; OnTriggerExit2D calls this only for the counter's own cell.
        parentTile.RemoveCounter();
        parentTile = null;
    }

    // Determines whether or not the counter should be interpretted as being highlighted.
    public void HighlightCounter(bool highlighted)
    {
        if (highlighted)
        {
            GetComponent<SpriteRenderer>().sprite = highlightedCounter;
        }
        else
        {
            GetComponent<SpriteRenderer>().sprite = unhighlightedCounter;
        }
    }

    // Sets the appropriate variables for movement, allowing the counter to move.
    public void EnableMovement()
    {
        // inform all clients to move the counter.
        if(MatchmakingSystem.IsHostClient)
        {
            // Non-host clients run EnableMovement again from the RPC; their IsHostClient is false,
            // so they send nothing further.
            EnableMovementNonHostClientRpc();
        }

        // Without a rigidbody the RPC is still sent, but no local state changes.
        if (!Rigidbody2D)
        {
            return;
        }
        else
        {
            ChangeMovementType(movementState.Value, MovementType.MovingDynamic);
            IsMoving = true;
            AreAnyCountersMoving = true;
            trailRenderer.emitting = true;
        }
    }
    // Converts a boolean representation of falling into a MovementType enum representation.
    public void HandleMovementEvents()
    {
        HandleMovementEvents(movementState.Value);
    }

    // Determines whether or not the counter should be subject to gravity.
    public bool UseGravity()
    {
        // Gravity applies only while the gravity mutator is enabled and this counter's strength is
        // not above the mutator's current strength.
        if (mutatorManager && mutatorManager.GravityMutator.IsEnabled && gravityStrength <= mutatorManager.GravityMutator.GravityStrength)
        {
            return true;
        }
        return false;
    }

    // Moves the counter by one cell downwards.
    public void MoveDown()
    {
        // Prevents counters from falling through a power-up if the turn is ended whilst the counter is above one.
        // Also prevents counters from falling without being connected to the bottom of the board.
        if (IsMoving || counterType != CounterTypes.PowerUp || !parentTile || !parentTile.Down.cell || parentTile.Down.cell.Counter)
        {
            return;
        }

        // Clear any lerp that's still in progress.
        ResetLerp();

        // Move the counter downward.
        startingLerpPosition = transform.position;
        // z is kept so the counter stays in front of its cell.
        targetLerpPosition = new Vector3(parentTile.Down.cell.transform.position.x, parentTile.Down.cell.transform.position.y, transform.position.z);
        isLerping = true;
        // Kinematic while sliding, so physics gravity does not pull on it during the move.
        ChangeMovementType(movementState.Value, MovementType.LerpingKinematic);
        
        // Turn the counter's trail on.
        trailRenderer.emitting = true;

        // Start lerping the counter's position.
        lerpToPositionCoroutine = StartCoroutine(LerpToPosition());
    }

    // Determines whether or not the counter should fall.
    public virtual bool ShouldFall(bool onlyFallToGravity)
    {
        // Counters whose parent cells have no counter underneath and have gravity enabled should fall.
        if (!IsMoving && !IsTethered && UseGravity() && parentTile && parentTile.Down.cell && !parentTile.Down.cell.Counter)
        {
            return true;
        }
        // Allow tethered objects to fall if their other counter is able to fall too.
        if (!onlyFallToGravity && tetherInterface != null && tetherInterface.ShouldFall())
        {
            // onlyFallToGravity set to true skips the tether check; ITether.ShouldFall passes true
            // when it asks a partner.
            return true;
        }
        // If there's a counter below that should be squashed, do that instead.
        if(ShouldSquashCounterBelow())
        {
            return true;
        }
        return false;
    }

    // Determines whether or not the counter below should be squashed by this counter.
    public bool ShouldSquashCounterBelow()
    {
        // If the counter falls into another counter of the same gravity strength or below, and the counter it falls into is stationary, then:
        if (UseGravity() &&
            // ...the counter is occupying a cell...
            parentTile &&
            // ...the cell below the counter exists...
            parentTile.Down.cell &&
            // ...the cell below isn't empty...
            parentTile.Down.cell.Counter &&
            // ...the cell below isn't occupied by a player's counter...
            parentTile.Down.cell.Counter.CounterType != CounterTypes.Player &&
            // ...the counter below isn't moving...
            !parentTile.Down.cell.Counter.IsMoving &&
            // ...and this counter has a larger mass.
            kinematicMass > parentTile.Down.cell.Counter.kinematicMass)
        {
            // ...return true.
            return true;
        }
        return false;
    }

    // Applies the physics settings for the given movement type.
    protected void ChangeMovementType(MovementType oldMovementType, MovementType newMovementType)
    {
        switch (newMovementType)
        {
            case MovementType.Stationary:
                SetAsStationary();
                break;
            case MovementType.MovingDynamic:
                SetAsDynamic();
                break;
            case MovementType.LerpingKinematic:
                SetAsStationary();
                // SetAsStationary has just written Stationary, so the lerp state has to be written
                // after it.
                if (!MatchmakingSystem.IsJoiningClient)
                {
                    movementState.Value = MovementType.LerpingKinematic;
                }
                break;
            default:
                SetAsStationary();
                break;
        }
    }

    // An RPC that allows the client to enable the counter's movement.
    [ClientRpc]
    protected void EnableMovementNonHostClientRpc()
    {
        // Already called locally by the client with changeMovementType.
        if (MatchmakingSystem.IsHostClient)
        {
            return;
        }
        // But not by the server, which is handled here.
        else
        {
            EnableMovement();
        }
    }

    // Called when the counter stops moving for whatever reason.
    public void LockCounterIntoTile()
    {
        // If the counter somehow slips through a tile without triggering OnTriggerEnter2D, assign it anyway.
        if (!parentTile)
        {
            // Relies on mostRecentParentTile, which the first AssignToTile sets.
            AssignToTile(mostRecentParentTile.Index);
        }

        // Ensure that the counter is centered within the cell.
        if (parentTile)
        {
            SetPosition(parentTile.transform.position);
        }

        ChangeMovementType(movementState.Value, MovementType.Stationary);
        IsMoving = false;
        // Recomputed after this counter's own flag is cleared; CheckUncheckedCounters below runs
        // only once the last moving counter has stopped.
        AreAnyCountersMoving = !HaveAllCountersStoppedMoving();
        trailRenderer.emitting = false;

        if (parentTile)
        {
            // Scoring lines through the new cell are checked for every counter as it settles.
            solutionsScript.CheckForScoringLine(parentTile, true);
        }

        // If this counter falls whilst no other counter is moving, check for invalid lines.
        if (!AreAnyCountersMoving)
        {
            solutionsScript.CheckUncheckedCounters();
        }

        // Needed here for joining clients.
        if (mutatorManager.FlingPowerUp.CounterBeingFlung == this)
        {
            mutatorManager.FlingPowerUp.StopFlinging();
        }

        // Ensures that position is updated for all clients.
        if (MatchmakingSystem.IsHostClient)
        {
            // Clients snap to the host's final position only if theirs differs.
            ValidatePositionClientRpc(transform.position);
        }

        // Update tile states after moving this counter.
        gameManager.UpdateTileStates();
    }

    // Plays the counter's spawn sound.
    public void PlaySpawnSound()
    {
        audioSource.clip = spawnSound;
        audioSource.volume = OptionsMenu.SFXVolume;
        audioSource.Play();
    }

    //
    // Setup methods
    //

    // Gets the counter's components.
    protected virtual void GetComponents()
    {
        Rigidbody2D = GetComponent<Rigidbody2D>();
        audioSource = GetComponent<AudioSource>();
        trailRenderer = GetComponentInChildren<TrailRenderer>();
        // A Counter is itself an ITether, so a component is found here even with no other
        // implementer; the interface's default methods are reached through this field.
        tetherInterface = GetComponent<BridgeGapMutator.ITether>();
    }

    // Finds the counter's external components.
    protected virtual void FindComponents()
    {
        // Details referring to triggering the counter falling.
        if (!gameManager)
        {
            GameObject gameManagerObject = GameObject.FindGameObjectWithTag("Game Manager");
            // A missing tagged object leaves the reference null instead of throwing here.
            gameManager = gameManagerObject ? gameManagerObject.GetComponent<GameManager>() : null;
        }
        if(gameManager)
        {
            solutionsScript = gameManager.GetComponent<Solutions>();
        }
        if(!mutatorManager)
        {
            GameObject mutatorManagerObject = GameObject.FindGameObjectWithTag("Mutator Manager");
            mutatorManager = mutatorManagerObject ? mutatorManagerObject.GetComponent<MutatorManager>() : null;
        }
    }

    // Sets up values for the counter's NetworkVariables.
    protected virtual void InitialiseNetworkVariables()
    {
        if (MatchmakingSystem.IsJoiningClient)
        {
            // Client doesn't have write permissions for NetworkVariables implemented across other scripts.
            return;
        }
        else
        {
            // Offline these writes happen from Awake, since OnNetworkSpawn never runs there.
            IsActive.Value = true;
            IsScoring.Value = false;
            movementState.Value = MovementType.Stationary;
        }
    }

    // Disables any components meant for disabled mode like singleplayer.
    protected virtual void DisableRedundantComponents()
    {
        // Only joining clients disable their collider, since collisions are handled by the host.
        if (!MatchmakingSystem.IsJoiningClient)
        {
            return;
        }
        else
        {
            GetComponent<Collider2D>().enabled = false;
        }
    }

    [ClientRpc]
    protected void AssignToTileNonHostClientRpc(int tileIndex)
    {
        // Host client already handled this, so if we let it continue, there would be an infinite loop.
        if (MatchmakingSystem.IsHostClient)
        {
            return;
        }
        else
        {
            AssignToTile(tileIndex);
        }
    }

    [ClientRpc]
    protected void UnassignFromTileNonHostClientRpc()
    {
        // Host client already handled this, so if we let it continue, there would be an infinite loop.
        if (MatchmakingSystem.IsHostClient)
        {
            return;
        }
        else
        {
            UnassignFromTile();
        }
    }

    //
    // Helper methods
    //

    // Determines whether or not the counter is stationary and all checks to call it stationary are satisfied.
    // Is virtual so that movable counters can implement their own.
    // Correctable gravity counters.
    protected virtual bool IsStationary()
    {
        // Either test is enough; they split on whether the gravity mutator is on.
        if (IsStationaryDuringCorrectedGravity() || IsStationaryDuringUncorrectedGravity())
        {
            return true;
        }
        return false;
    }

    protected bool HaveAllCountersStoppedMoving()
    {
        foreach(Counter counter in allCounters)
        {
            if(counter.IsMoving)
            {
                return false;
            }
        }
        // True for an empty list.
        return true;
    }

    // Destroys the counter below this counter while playing all appropriate VFX and SFX.
    protected void SquashCounterBelow()
    {
        // If there isn't a tile/counter/neighbour below this counter, or there's no counter on the cell below, return.
        if (parentTile == null || parentTile.Down.cell == null || parentTile.Down.cell.Counter == null)
        {
            return;
        }
        else
        {
            // Play the squash audio.
            PlaySquashAudio();

            // Play the squash VFX.
            PlaySquashVFX(parentTile.Down.cell.Index);

            // Destory the counter below.
            Destroy(parentTile.Down.cell.Counter.gameObject);
        }
    }

    //
    // Private methods.
    // 

    // Converts a boolean representation of falling into a MovementType enum representation.
    private void HandleMovementEvents(MovementType currentMovementState)
    {
        // Position update rpcs for all clients are sent from this->host->this (so host gets all info), to prevent desynchronisation from physics based movmeents.
        if (MatchmakingSystem.IsJoiningClient)
        {
            return;
        }

        switch (currentMovementState)
        {
            // If a counter is stationary and no other counters are currently moving but a movement need has arisen (e.g. sliding power up, gravity activating whilst other counter is moving), then the counter should always be moved.
            case MovementType.Stationary:
                // ShouldFall(false) includes the tether check, so tethered counters can start
                // falling from here.
                if (ShouldFall(false))
                {
                    EnableMovement();
                }
                break;
            // If the counter is currently moving whatsoever, then it should either be locked into place or have the condition to stop falling tested.
            case MovementType.MovingDynamic:
                // Counter has to be squashed prior to stop checks, so that LockCounterIntoPlace isn't called before the squash.
                if (ShouldSquashCounterBelow())
                {
                    SquashCounterBelow();
                }

                if (IsStationary())
                {
                    LockCounterIntoTile();
                }
                break;
            // If the counter is currently moving whatsoever, then it should either be locked into place as if the movement is over or kept at the Lerping state.
            case MovementType.LerpingKinematic:
                if (IsStationary())
                {
                    LockCounterIntoTile();
                }
                break;
        }
    }

    // Sets the position of the counter to the given position, as well as the rigidbody's position.
    // Offset the z-position so that the counter is rendered in front of its parent cell.
    private void SetPosition(Vector3 newPosition)
    {
        // Vector3.back puts the counter one unit in front of its cell on z; the rigidbody takes
        // only x and y.
        transform.position = newPosition + Vector3.back;
        Rigidbody2D.position = transform.position;
    }

    [ClientRpc]
    private void ValidatePositionClientRpc(Vector3 hostsPosition)
    {
        if (MatchmakingSystem.IsHostClient)
        {
            return;
        }
        // Host is already aware of its most recent position, since that's where it's performing and broadcasting movement calcs to all clients.
        if (transform.position != hostsPosition)
        {
            SetPosition(hostsPosition);
        }
    }

    // Change the counter's colour from highlighted to unhighlighted.
    private void ChangeColour(bool active)
    {
        if (active)
        {
            GetComponent<SpriteRenderer>().color = Color.white;
        }
        else
        {
            GetComponent<SpriteRenderer>().color = Color.grey;
        }
    }

    // Ran whenever the NetworkVariable IsActive changes value for clients only.
    private void IsActiveChanged(bool oldValue, bool newValue)
    {
        ChangeColour(newValue);
    }

    // Ran whenever the NetworkVariable IsScoring changes value for clients only.
    private void IsScoringChanged(bool oldValue, bool newValue)
    {
        HighlightCounter(newValue);
    }

    // Plays the audio for the counter squashing another counter.
    private void PlaySquashAudio()
    {
        if(MatchmakingSystem.IsHostClient)
        {
            // The host sends the RPC and plays locally; clients play from the RPC without
            // resending.
            PlaySquashAudioNonHostClientRpc();
        }
        audioSource.clip = squashSound;
        audioSource.Play();
    }

    // RPC to plays the audio for the counter squashing another counter.
    [ClientRpc]
    private void PlaySquashAudioNonHostClientRpc()
    {
        // Host client already handled this, so if we let it continue, there would be an infinite loop.
        if (MatchmakingSystem.IsHostClient)
        {
            return;
        }
        else
        {
            PlaySquashAudio();
        }
    }

    // Plays the visual effect for this counter squashing the counter below.
    private void PlaySquashVFX(int squashTileIndex)
    {
        if (gameManager.Cells[squashTileIndex] == null || gameManager.Cells[squashTileIndex].Counter == null)
        {
            return;
        }
        else
        {
            if (MatchmakingSystem.IsHostClient)
            {
                PlaySquashVFXNonHostClientRpc(squashTileIndex);
            }
            Instantiate(squashVFX, gameManager.Cells[squashTileIndex].transform.position + GameManager.VFXOffset, Quaternion.identity);
        }
    }

    // For multiplayer mode.
    [ClientRpc]
    private void PlaySquashVFXNonHostClientRpc(int squashTileIndex)
    {
        // Host client already handled this, so if we let it continue, there would be an infinite loop.
        if (MatchmakingSystem.IsHostClient)
        {
            return;
        }
        else
        {
            PlaySquashVFX(squashTileIndex);
        }
    }

    // Applies gravity to all counters connected to this counter.
    private void MoveTowardTetheredCounters()
    {
        // Nothing is done here for joining clients.
        if(IsTethered == false || Tethers.Count <= 0 || MatchmakingSystem.IsJoiningClient)
        {
            return;
        }

        // Starts with this counter, then each partner in turn.
        AddTowardConnectedForce(this);

        // Make all tethered counters fall in the direction of their other counters' falling (by adding force toward their other counters).
        foreach (var tether in Tethers)
        {
            Counter tetheredCounter = tether.originCounter;
            if (this == tether.originCounter)
            {
                tetheredCounter = tether.connectedCounter;
            }
            AddTowardConnectedForce(tetheredCounter);
        }
    }

    private void AddTowardConnectedForce(Counter counterToMove)
    {
        // Certain counters, like background counters, shouldn't be affected by gravity like this.
        if (counterToMove.IsMoving || counterToMove.gravityStrength > mutatorManager.GravityMutator.GravityStrength)
        {
            return;
        }

        // The impulse is the mean velocity of the moving partners in this counter's Tethers list:
        // two moving partners at (2, 0) and (0, -4) give (1, -2). With none moving the impulse is
        // zero and only gravity acts.
        int movingTetherCount = 0;
        Vector2 totalVelocity = Vector2.zero;

        // Don't add a force that's appropriate for more than a single start counter to itself if it's to be added to an end counter after being called once.
        foreach (var tether in Tethers)
        {
            Counter otherCounter = tether.originCounter;
            if (otherCounter == counterToMove)
            {
                otherCounter = tether.connectedCounter;
            }
            if (otherCounter.IsMoving)
            {
                movingTetherCount++;
                totalVelocity += otherCounter.Rigidbody2D.velocity;
            }
        }
        if (movingTetherCount > 0)
        {
            totalVelocity /= movingTetherCount;
        }

        counterToMove.EnableMovement();
        // Set after EnableMovement, because SetAsDynamic resets gravityScale to 1; the tethered
        // counter then falls at a fifth of full gravity.
        counterToMove.Rigidbody2D.gravityScale = 0.2f;
        counterToMove.Rigidbody2D.AddForce(totalVelocity, ForceMode2D.Impulse);
    }

    //
    // Private methods
    //

    // Ends any lerp in progress and returns the lerp variables to their initial values.
    private void ResetLerp()
    {
        isLerping = false;
        lerpTotal = minimumLerpTotal;

        startingLerpPosition = Vector3.zero;
        targetLerpPosition = Vector3.zero;

        if (lerpToPositionCoroutine != null)
        {
            StopCoroutine(lerpToPositionCoroutine);
            lerpToPositionCoroutine = null;
        }

        Cell lastParentTile = previousParentTile ?? mostRecentParentTile;
        if (lastParentTile != null)
        {
            transform.position.Set(lastParentTile.transform.position.x, lastParentTile.transform.position.y, transform.position.z);
        }
    }

    // Sets the counter up as stationary.
    private void SetAsStationary()
    {
        // Kinematic, no gravity and full mass: a stationary counter is moved only by code.
        Rigidbody2D.bodyType = RigidbodyType2D.Kinematic;
        Rigidbody2D.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        Rigidbody2D.gravityScale = 0f;
        Rigidbody2D.drag = 1f;
        Rigidbody2D.mass = kinematicMass;

        if (!MatchmakingSystem.IsJoiningClient)
        {
            movementState.Value = MovementType.Stationary;
        }
    }

    // Sets the counter up as dynamic.
    private void SetAsDynamic()
    {
        // Dynamic with rotation frozen and the halved dynamicMass.
        Rigidbody2D.bodyType = RigidbodyType2D.Dynamic;
        Rigidbody2D.constraints = RigidbodyConstraints2D.FreezeRotation;
        Rigidbody2D.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        Rigidbody2D.gravityScale = 1f;
        Rigidbody2D.drag = 1.15f;
        Rigidbody2D.mass = dynamicMass;

        if (!MatchmakingSystem.IsJoiningClient)
        {
            movementState.Value = MovementType.MovingDynamic;
        }
    }

    /// <summary>
    /// With the gravity mutator on, a moving counter stops at near-zero speed when its last cell
    /// has nothing empty below, when it is within 0.01 of that cell's centre, or when it is
    /// tethered.
    /// </summary>
    private bool IsStationaryDuringCorrectedGravity()
    {
        // Never check during UMG.
        if (IsMoving && mutatorManager &&
            // This variation for counters undergoing gravity will only stop when the counter is on the lowest row, on top of another counter, or another gravity passes underneath it.
            // The values corresponding to these checks should be in sync with Counter.UseGravity(), so that counters don't fall at intervals too vast for their gravity strength.
            mutatorManager.GravityMutator.IsEnabled &&
            VelocityIsZero &&
            ((!mostRecentParentTile || !mostRecentParentTile.Down.cell || mostRecentParentTile.Down.cell.Counter) || 
            Vector2.Distance(Rigidbody2D.position, mostRecentParentTile.transform.position) <= 0.01f ||
            IsTethered))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// With the gravity mutator off, a stop needs near-zero speed and no slide in progress;
    /// ResetLerp clears isLerping when a slide ends, which lets LockCounterIntoTile finish it.
    /// </summary>
    private bool IsStationaryDuringUncorrectedGravity()
    {
        // Only stop during UMG if the counter's slowed to a stop.
        if (IsMoving && mutatorManager && !mutatorManager.GravityMutator.IsEnabled && VelocityIsZero && !isLerping)
        {
            return true;
        }
        return false;
    }

    // A coroutine to lerp the counter's position over time.
    private IEnumerator LerpToPosition()
    {
        // Should be usable, but if it snaps too hard, increase the time between updates to one physics frame.         
        while (isLerping && Rigidbody2D)
        {
            // If gravity turns on mid-slide, the lerp ends and the state goes back to Stationary
            // so HandleMovementEvents can decide a fall.
            if (mutatorManager && mutatorManager.GravityMutator.IsEnabled)
            {
                if (!MatchmakingSystem.IsJoiningClient)
                {
                    movementState.Value = MovementType.Stationary;
                }
                break;
            }
            // Increment the lerp total.
            lerpTotal += Time.deltaTime * lerpSpeed;

            // Move the counter's position over starting and target position while accounting for the lerp total.
            Rigidbody2D.MovePosition(Vector2.Lerp(startingLerpPosition, targetLerpPosition, lerpTotal));
            IsMoving = true;
            Counter.AreAnyCountersMoving = true;

            yield return new WaitForFixedUpdate();

            // Checked after the yield, so the last clamped MovePosition is applied before leaving.
            if (lerpTotal >= maximumLerpTotal)
            {
                break;
            }
        }

        // Once the loop has completed, end the lerp and return to its initial values.
        ResetLerp();
    }
}
