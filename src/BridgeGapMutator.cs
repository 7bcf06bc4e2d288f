/*
 * Implements a power-up that fills a horizontal gap with a counter tied to its neighbours by
 * physics springs. The mutator spawns a BridgeGapCounter on a random empty cell, highlights the
 * cells where the player allowed to bridge may place it, and in Use places the counter and calls
 * ITether.TetherCounter with the left and right neighbours' counters. The nested ITether interface
 * gives counters shared default methods: each tether is a Tether struct stored in the Tethers
 * lists of both counters, backed by a SpringJoint2D on the origin and drawn by a LineRenderer with
 * two positions per tether. ShouldFall combines tether direction and stretch to decide whether a
 * tethered counter stays up, and releases anchored tethers once it drops. Several state-changing
 * paths return early on a joining client, which instead mirrors results sent by ClientRpc.
 */
using System.Collections.Generic;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using MutatorNamespace;

public class BridgeGapMutator : Mutator, IInteractiveMutator, IMutatorSlider
{
    const InteractiveTypes interactiveType = InteractiveTypes.BridgeGapMutator;
    /// <summary>
    /// The interface properties in this class have empty setters, so assigning through them does
    /// nothing and the fixed or serialized value is always returned.
    /// </summary>
    public InteractiveTypes InteractiveType { get => interactiveType; set { } }

    /// <summary>
    /// A fixed slot of 0, which ResetMutator uses to remove this power-up from both players.
    /// </summary>
    public int PowerUpIndex { get => 0; set { } }

    public int SpawnChance { get => spawnChance; set { } }
    /// <summary>
    /// The default of 5 is replaced in Awake by the slider's value.
    /// </summary>
    private int spawnChance = 5;

    public Image CrossesPowerUpIcon { get => crossesBridgeGapImage; set { } }
    public Image CirclesPowerUpIcon { get => circlesBridgeGapImage; set { } }

    [field: SerializeField] public int PreviousPlayerToGetPowerUp { get; set; } = -1;

    [SerializeField]
    private GameObject bridgeGapPrefab = null;
    [SerializeField]
    private Image crossesBridgeGapImage = null;
    [SerializeField]
    private Image circlesBridgeGapImage = null;

    [SerializeField, Tooltip("The sound to play when the mutator's power-up is used.")]
    private AudioClip onUseSound = null;
    public AudioClip OnUseSound { get => onUseSound; set { } }

    [SerializeField, Tooltip("The particle effect to spawn when the mutator is used.")]
    private GameObject onUseParticleEffect = null;
    public GameObject OnUseParticleEffect { get => onUseParticleEffect; set { } }

    [SerializeField]
    private Slider spawnPercentageSlider = null;
    public Slider Slider { get => spawnPercentageSlider; set { } }

    /// <summary>
    /// Looked up in Awake among the slider parent's children, not serialized.
    /// </summary>
    private TextMeshProUGUI sliderText = null;
    public TextMeshProUGUI SliderText { get => sliderText; set { } }

    private string sliderTextSuffix = "%";
    public string SliderTextSuffix { get => sliderTextSuffix; set { } }

    public override void ResetMutator()
    {
        // A joining client does not remove power-ups or counters here; only the host or an offline
        // game does.
        if (MatchmakingSystem.IsJoiningClient)
            return;

        gameManager.Cross.RemovePowerUp(PowerUpIndex);
        gameManager.Circle.RemovePowerUp(PowerUpIndex);

        ClearCounters();
    }

    public bool IsPlacementValid(Cell pressedTile)
    {
        // A tile is valid only when both horizontal sides are closed, each being either the board
        // edge (no cell) or a cell that already holds a counter of any type.
        if ((pressedTile.Left.cell == null || pressedTile.Left.cell.Counter)
        && (pressedTile.Right.cell == null || pressedTile.Right.cell.Counter))
            return true;

        return false;
    }

    public bool Use(int pressedTile, ref bool placePlayerIdentityCounter)
    {
        // When the mutator is disabled or the gap is open on either side, nothing is placed and
        // false is returned.
        if (IsEnabled && IsPlacementValid(gameManager.Cells[pressedTile]))
        {
            gameManager.PlaceCounter(pressedTile);
            // The neighbour entries may be null at a board edge; TetherCounter(Counter) skips null
            // entries, so a counter beside the edge ends up tied to one side only.
            gameManager.Cells[pressedTile].Counter.GetComponent<ITether>().TetherCounter(new Counter[]
            {
                gameManager.Cells[pressedTile].Left.cell?.Counter,
                gameManager.Cells[pressedTile].Right.cell?.Counter
            });
            ((IInteractiveMutator)this).PowerUpUsed(pressedTile);
            // The local PowerUpUsed call runs on this peer, and this RPC repeats it on the joining
            // client, whose RPC body ignores it on every other peer.
            PowerUpUsedJoiningClientRpc(pressedTile);

            // Cleared on both the success and the failure path.
            placePlayerIdentityCounter = false;
            return true;
        }
        else
        {
            placePlayerIdentityCounter = false;
            return false;
        }
    }

    [ClientRpc]
    public void PowerUpUsedJoiningClientRpc(int pressedTile)
    {
        if (!MatchmakingSystem.IsJoiningClient)
            return;

        ((IInteractiveMutator)this).PowerUpUsed(pressedTile);
    }

    public void ToggleTiles()
    {
        // Online each peer highlights for its own chosen player; offline the player whose turn it
        // is is used.
        Player chosenPlayer = MatchmakingSystem.IsOnline ? gameManager.ChosenPlayer : gameManager.WhoseTurnIsIt;
        // Highlighting is skipped when the player cannot bridge or has already selected a
        // different interactive power-up.
        if (!chosenPlayer.CanBridge || (chosenPlayer.SelectedPowerUp != null && chosenPlayer.SelectedPowerUp.InteractiveType != InteractiveTypes.BridgeGapMutator))
            return;

        foreach (Cell cell in gameManager.Cells)
        {
            // Stricter than IsPlacementValid: the target may be empty or hold a power-up counter,
            // but a neighbour holding a power-up counter does not close the gap. Valid cells
            // become white and enabled, all others grey and disabled.
            if ((!cell.Counter || cell.Counter.CounterType == Counter.CounterTypes.PowerUp)
            && (cell.Left.cell == null || (cell.Left.cell.Counter && cell.Left.cell.Counter.CounterType != Counter.CounterTypes.PowerUp))
            && (cell.Right.cell == null || (cell.Right.cell.Counter && cell.Right.cell.Counter.CounterType != Counter.CounterTypes.PowerUp)))
                cell.ToggleTile(true, Color.white);
            else
                cell.ToggleTile(false, Color.grey);
        }
    }

    public override void GenerateCounters()
    {
        if (!IsEnabled || MatchmakingSystem.IsJoiningClient)
            return;

        base.GenerateCounters();

        // Random.Range with ints excludes the upper bound, so any index into Cells can be drawn.
        // The retry loop needs at least one cell without a counter, or it does not end.
        int tileNum = UnityEngine.Random.Range(0, gameManager.Cells.Length);
        while (gameManager.Cells[tileNum].Counter)
        {
            tileNum = UnityEngine.Random.Range(0, gameManager.Cells.Length);
        }

        // The chosen cell's button is enabled so the spawned counter can be pressed.
        gameManager.Cells[tileNum].GetComponent<Button>().interactable = true;

        // Vector3.back offsets the counter one unit along negative z from the cell.
        BridgeGapCounter bridgeGapCounter = Instantiate(bridgeGapPrefab, gameManager.Cells[tileNum].transform.position + Vector3.back, Quaternion.identity).GetComponent<BridgeGapCounter>();

        if (MatchmakingSystem.IsHostClient)
        {
            // Only the host spawns the object on the network; the argument marks it to be
            // destroyed with the scene. Offline it stays a plain local instance.
            bridgeGapCounter.GetComponent<NetworkObject>().Spawn(true);
        }

        bridgeGapCounter.AssignToTile(tileNum);
    }
    public void SetSpawnPercentage()
    {
        // The slider value is truncated, so 37.8 becomes 37 and the label shows "37%".
        spawnChance = (int)spawnPercentageSlider.value;
        sliderText.text = spawnChance + sliderTextSuffix;
    }

    protected override void Awake()
    {
        base.Awake();
        spawnChance = (int)spawnPercentageSlider.value;
        // Must run before SetSpawnPercentage, which writes to sliderText.
        sliderText = spawnPercentageSlider.transform.parent.GetComponentInChildren<TextMeshProUGUI>();
        SetSpawnPercentage();
    }

    protected override void Start()
    {
        base.Start();

        // The game manager is found by the "Game Manager" tag, so an object with that tag must
        // exist when Start runs.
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

        // Power-ups are taken from players on every peer, while counter clearing below is left to
        // the host or offline game.
        IInteractiveMutator.RemovePowerUpFromPlayers(this, mutatorButton);

        if (MatchmakingSystem.IsJoiningClient)
            return;

        ClearCounters();
    }

    protected override void ToggleActiveState()
    {
        base.ToggleActiveState();

        // The two power-up icons follow the enabled state set by the base toggle.
        CrossesPowerUpIcon.gameObject.SetActive(isEnabled);
        CirclesPowerUpIcon.gameObject.SetActive(isEnabled);
    }

    public interface ITether
    {
        /// <summary>
        /// One link between two counters. Each counter keeps its own copy in Tethers, so changes to
        /// anchored must be written into both lists separately.
        /// </summary>
        public struct Tether
        {
            public Counter originCounter;
            public Counter connectedCounter;
            public SpringJoint2D springJoint;
            public float targetTetherLength;
            public bool anchored;

            /// <summary>
            /// Unit vector pointing from connectedCounter toward originCounter.
            /// </summary>
            public Vector2 DirectionToOrigin
            {
                get
                {
                    return (originCounter.transform.position - connectedCounter.transform.position).normalized;
                }
                private set { }
            }

            public float DistanceToOrigin
            {
                get
                {
                    return Vector2.Distance(originCounter.transform.position, connectedCounter.transform.position);
                }
                private set { }
            }

            public Tether(Counter originCounter, Counter connectedCounter, SpringJoint2D springJoint, float targetTetherLength, bool anchored)
            {
                this.originCounter = originCounter;
                this.connectedCounter = connectedCounter;
                this.springJoint = springJoint;
                this.targetTetherLength = targetTetherLength;
                this.anchored = anchored;
            }
        }

        bool IsTethered
        {
            get;
            set;
        }

        bool HeldInPlaceByTethers
        {
            get;
            set;
        }

        List<Tether> Tethers
        {
            get;
            set;
        }

        LineRenderer LineRenderer
        {
            get;
            set;
        }

        Material TetherMaterial
        {
            get;
            set;
        }

        /// <summary>
        /// These RPCs take tile indices rather than counters, so each peer looks up its own counter
        /// objects by cell index.
        /// </summary>
        [ClientRpc]
        void CreateTetherClientRpc(int connectedCountersTileIndex);

        [ClientRpc]
        void AddLineRendererComponentClientRpc(int originCountersTileIndex, int connectedCountersTileIndex);

        public void TetherCounter(Counter counterToConnect)
        {
            // Only the host or an offline game creates tethers, and null entries (no neighbour)
            // are skipped.
            if (MatchmakingSystem.IsJoiningClient || counterToConnect == null)
                return;

            Counter originCounter = this as Counter;
            // Offline the tether and line are built directly; as host the work is sent by RPC
            // using the cells' indices.
            if (!MatchmakingSystem.IsOnline)
            {
                CreateTether(counterToConnect);
                AddLineRendererComponent(originCounter, counterToConnect);
            }
            else if (MatchmakingSystem.IsHostClient)
            {
                CreateTetherClientRpc(counterToConnect.ParentTile.Index);
                AddLineRendererComponentClientRpc(originCounter.ParentTile.Index, counterToConnect.ParentTile.Index);
            }
        }

        public void TetherCounter(Counter[] countersToTether)
        {
            // Each element goes through the single-counter overload, which applies the null and
            // joining-client checks.
            if (MatchmakingSystem.IsJoiningClient)
                return;

            for (int i = 0; i < countersToTether.Length; ++i)
            {
                TetherCounter(countersToTether[i]);
            }
        }

        public void CreateTether(Counter connectedCounter)
        {
            Counter originCounter = this as Counter;
            if (!originCounter || !connectedCounter)
                return;

            // The rest length is the distance between the two counters at the moment of tethering.
            Tether newTetherData = new Tether(originCounter, connectedCounter, null, 0, false);
            newTetherData.targetTetherLength = newTetherData.DistanceToOrigin;
            // Contains relies on the struct's default value equality, comparing every field,
            // before a joint is added.
            if (Tethers.Contains(newTetherData))
                return;

            newTetherData.springJoint = originCounter.gameObject.AddComponent<SpringJoint2D>();
            newTetherData.springJoint.connectedBody = connectedCounter.GetComponent<Rigidbody2D>();
            // Automatic distance is turned off so the spring keeps the recorded length rather than
            // recalculating it.
            newTetherData.springJoint.autoConfigureDistance = false;
            newTetherData.springJoint.distance = newTetherData.targetTetherLength;
            newTetherData.springJoint.dampingRatio = 1;
            newTetherData.springJoint.frequency = 0.9f;
            // A heavier counter or a longer tether gets a larger break force: mass 1 and length
            // 1.5 give (1 + 1.5) * 10 = 25. A broken joint is disabled rather than destroyed.
            newTetherData.springJoint.breakForce = (originCounter.GetComponent<Rigidbody2D>().mass + newTetherData.targetTetherLength) * 10f;
            newTetherData.springJoint.breakAction = JointBreakAction2D.Disable;
            Tethers.Add(newTetherData);
            IsTethered = true;

            ((ITether)connectedCounter).TetherAdded(newTetherData);
        }

        /// <summary>
        /// Stores the mirror copy on the connected counter so both ends know of the link; a copy
        /// already present is not added twice.
        /// </summary>
        public void TetherAdded(Tether tetherData)
        {
            if (Tethers.Contains(tetherData))
                return;

            // When this counter already draws lines and is the connected end, the ends are swapped
            // so it is the origin in its own list.
            if (LineRenderer && (this as Counter) == tetherData.connectedCounter)
            {
                tetherData.connectedCounter = tetherData.originCounter;
                tetherData.originCounter = this as Counter;
            }

            Tethers.Add(tetherData);
            IsTethered = true;
        }

        public void AddLineRendererComponent(Counter originCounter, Counter connectedCounter)
        {
            if (!originCounter || !connectedCounter)
                return;

            if (!LineRenderer)
            {
                // The renderer is attached to the origin counter's object but stored in this
                // counter's LineRenderer property.
                LineRenderer = originCounter.gameObject.AddComponent<LineRenderer>();
                LineRenderer.positionCount = 0;
                LineRenderer.material = TetherMaterial;
                Color brownTint = new Color(0.6792f, 0.4182f, 0.1954f);
                LineRenderer.startColor = brownTint;
                LineRenderer.endColor = brownTint;
                LineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                LineRenderer.receiveShadows = false;
                LineRenderer.startWidth = 0.04f;
                LineRenderer.endWidth = 0.04f;
                LineRenderer.numCornerVertices = 4;
                LineRenderer.numCapVertices = 4;
                // With loop on, the last point is joined back to the first, so the segments
                // between tethers are drawn as well.
                LineRenderer.loop = true;
            }

            // Two points per tether. The connected counter's renderer also grows by two because
            // TetherAdded put a copy in its list, keeping positionCount at twice the Tethers count
            // that DrawTethers writes.
            LineRenderer.positionCount += 2;
            if (connectedCounter && connectedCounter.IsTethered && connectedCounter.LineRenderer)
            {
                connectedCounter.LineRenderer.positionCount += 2;
            }
        }

        public void UntetherCounter(Counter connectedCounter)
        {
            // Nothing is done for an untethered counter, a null counter, or a request to detach
            // from itself.
            if (!IsTethered || !connectedCounter || (this as Counter) == connectedCounter)
                return;

            for (int i = 0; i < Tethers.Count; ++i)
            {
                // Only the first tether touching that counter, at either end, is removed, because
                // of the break below.
                if (Tethers[i].originCounter == connectedCounter || Tethers[i].connectedCounter == connectedCounter)
                {
                    if (Tethers[i].springJoint)
                    {
                        UnityEngine.Object.Destroy(Tethers[i].springJoint);
                    }
                    if (LineRenderer)
                    {
                        // Keeps positionCount at two per remaining tether.
                        LineRenderer.positionCount -= 2;
                    }
                    Tethers.Remove(Tethers[i]);
                    break;
                }
            }

            // Redrawn after the removal so the shortened position list holds current points.
            DrawTethers();

            if (Tethers.Count == 0)
            {
                IsTethered = false;
            }
        }

        public void UntetherAllCounters()
        {
            if (!IsTethered)
                return;

            // Cache the number of tethers, because the below code will affect that number when unchecking each counter
            int tetherCount = Tethers.Count;

            // Each pass detaches both sides of the link: the other counter drops its copy, then
            // this counter drops its own.
            for (int i = 0; i < Tethers.Count; ++i)
            {
                if ((this as Counter) == Tethers[i].originCounter)
                {
                    ((ITether)Tethers[i].connectedCounter).UntetherCounter(this as Counter);
                    UntetherCounter(Tethers[i].connectedCounter);
                }
                else if ((this as Counter) == Tethers[i].connectedCounter)
                {
                    ((ITether)Tethers[i].originCounter).UntetherCounter(this as Counter);
                    UntetherCounter(Tethers[i].originCounter);
                }

                // When the list is shorter than at the start, i is stepped back so the entry that
                // shifted into slot i is examined next.
                if (tetherCount > Tethers.Count) // If the above code has removed a tether, revert increment
                    --i;
            }

            // With the list emptied, DrawTethers resets the renderer to zero positions.
            DrawTethers();

            IsTethered = false;
        }

        public void EnableMovementForAllTetheredCounters()
        {
            // Both ends of every tether are set moving, so whole chains start moving together.
            if (!IsTethered || Tethers.Count == 0 || MatchmakingSystem.IsJoiningClient)
                return;

            for (int i = 0; i < Tethers.Count; ++i)
            {
                Tethers[i].originCounter.EnableMovement();
                Tethers[i].connectedCounter.EnableMovement();
            }
        }

        /// <summary>
        /// Returns true when this counter should drop. It also sets HeldInPlaceByTethers, marks
        /// which tethers are anchored, and may release tethers on other counters.
        /// </summary>
        public bool ShouldFall()
        {
            Counter originCounter = this as Counter;
            if (MatchmakingSystem.IsJoiningClient || !IsTethered || Tethers.Count == 0 || !originCounter || originCounter.IsMoving || !originCounter.UseGravity() || !originCounter.ParentTile || !originCounter.ParentTile.Down.cell)
            {
                HeldInPlaceByTethers = false;
                return false;
            }

            bool shouldFall = true;
            int activeTetherCount = 0;

            // The counter in the cell below, if any, decides later whether the fall is blocked or
            // squashes it.
            Counter counterBelow = originCounter.ParentTile?.Down.cell?.Counter;
            bool shouldSquishCounterBelow = false;

            HeldInPlaceByTethers = false;

            for (int i = 0; i < Tethers.Count; ++i)
            {
                Vector2 gravityDirectedTether = Vector2.zero;
                Counter connectedCounter = null;
                // In both branches gravityDirectedTether ends up pointing from the other end of
                // the tether toward this counter.
                if (originCounter == Tethers[i].connectedCounter)
                {
                    gravityDirectedTether = -Tethers[i].DirectionToOrigin;
                    connectedCounter = Tethers[i].originCounter;
                    if (counterBelow && counterBelow == Tethers[i].originCounter)
                    {
                        shouldSquishCounterBelow = true;
                    }
                }
                else
                {
                    gravityDirectedTether = Tethers[i].DirectionToOrigin;
                    connectedCounter = Tethers[i].connectedCounter;
                    if (counterBelow && counterBelow == Tethers[i].connectedCounter)
                    {
                        shouldSquishCounterBelow = true;
                    }
                }

                // With one decimal, a dot product of 1 means this counter sits almost straight
                // above the other end and -1 means almost straight below it.
                float verticalRoundedDotProduct = RoundedDotProduct(gravityDirectedTether, Vector2.up, 1);

                bool directlyAboveOrBelow = false;
                // True whenever this counter is lower than the other end, not only when it is
                // directly below.
                if (verticalRoundedDotProduct < 0)
                {
                    directlyAboveOrBelow = true;
                }

                // Negative means this counter is left of the other end, positive means right of
                // it.
                float horizontalDotProduct = Vector2.Dot(gravityDirectedTether, Vector2.right);

                bool opposingDirections = false;
                bool towardsTheSameDirection = false;
                if (horizontalDotProduct < 0)
                {
                    opposingDirections = true;
                }
                else if (horizontalDotProduct > 0)
                {
                    towardsTheSameDirection = true;
                }

                // Resting on a counter below through a tether that is not overstretched holds the
                // counter.
                bool validTether = verticalRoundedDotProduct == 1 && !TetherSurpassedTargetLength(Tethers[i]);
                // Hanging below a counter also holds it, as long as the tether is not
                // overstretched and that counter is itself held or will not fall.
                bool pullingInTheSameDirectionTether = verticalRoundedDotProduct == -1 && !TetherSurpassedTargetLength(Tethers[i]) && (connectedCounter.HeldInPlaceByTethers || !connectedCounter.ShouldFall(true));
                // A lower counter that would swing sideways is held when the side it would swing
                // to is the board edge or an occupied cell next to its most recent parent tile.
                bool countersInTheWayOfOtherCounter = directlyAboveOrBelow &&
                    (opposingDirections && (originCounter.MostRecentParentTile.Right.cell == null || originCounter.MostRecentParentTile.Right.cell.Counter)
                    || towardsTheSameDirection && (originCounter.MostRecentParentTile.Left.cell == null || originCounter.MostRecentParentTile.Left.cell.Counter));

                // Tether is a struct, so the copy is changed and written back at index i; changing
                // Tethers[i] directly would not be stored.
                Tether modifiedTetherData = Tethers[i];

                if (validTether || pullingInTheSameDirectionTether || countersInTheWayOfOtherCounter)
                {
                    // If it reached targetTetherLength end of any tether, prevent it from falling
                    if (verticalRoundedDotProduct == 1)
                    {
                        // Resting on a tether from above does not count as hanging by tethers;
                        // every other holding case does.
                        HeldInPlaceByTethers = false;
                    }
                    else
                    {
                        HeldInPlaceByTethers = true;
                    }
                    shouldFall = false;
                }
                else
                {
                    // shouldFall is overwritten on each pass, so after the loop it reflects the
                    // last tether unless two anchored tethers force it to false.
                    shouldFall = true;
                    modifiedTetherData.anchored = false;
                }

                // Anchor the tether if it holds the counter, or if it points downwards while a tether is fully stretched
                if (!shouldFall || (directlyAboveOrBelow && AllTethersSurpassedTargetLength()))
                {
                    // Every anchored tether is counted; the count decides below whether the
                    // counter is held from two sides.
                    modifiedTetherData.anchored = true;
                    ++activeTetherCount;
                }

                Tethers[i] = modifiedTetherData;

                // Prevent a counter from falling altogether, if two counters are tethered to the same one
                if (activeTetherCount >= 2)
                {
                    // Two anchored tethers, for example left and right neighbours, hold the
                    // counter whatever the remaining tethers report.
                    HeldInPlaceByTethers = true;
                    shouldFall = false;
                }
            }

            // A counter below blocks the fall unless squashing applies. When the counter below is
            // the one tethered to this counter, the fall is also blocked while that counter is not
            // moving.
            if (HeldInPlaceByTethers || (counterBelow && (!(shouldSquishCounterBelow || originCounter.ShouldSquashCounterBelow()) || (shouldSquishCounterBelow && !counterBelow.IsMoving))))
                return false;

            // Before dropping, the other counters' copies of anchored tethers are unanchored.
            if (shouldFall)
            {
                HeldInPlaceByTethers = false;
                ReleaseAllTethers();
            }

            return shouldFall;
        }

        /// <summary>
        /// Tests whether the tether is at or past an allowed length that depends on its direction;
        /// joining clients and missing ends always get false.
        /// </summary>
        public bool TetherSurpassedTargetLength(Tether tether)
        {
            if (MatchmakingSystem.IsJoiningClient || !tether.originCounter || !tether.connectedCounter)
                return false;

            Vector2 directionToOrigin = tether.DirectionToOrigin;
            if ((this as Counter) == tether.connectedCounter)
            {
                // Flipped so the vector points from this counter toward the other end, whichever
                // end this counter is.
                directionToOrigin = -tether.DirectionToOrigin;
            }

            float verticalRoundedDotProduct = RoundedDotProduct(directionToOrigin, Vector2.down, 1);

            // Maps the rounded dot d to a blend factor: d = 1 gives 1.22, clamped to 1 (the longer
            // length); d = 0 gives 0.72; d = -1 gives 0.22.
            verticalRoundedDotProduct = (verticalRoundedDotProduct + 1 + 0.44f) * 0.5f;

            verticalRoundedDotProduct = Mathf.Clamp01(verticalRoundedDotProduct);
            // The two lengths are the tether's own length and the cell diagonal, ordered so
            // minLength is the smaller.
            float minLength = tether.targetTetherLength > Cell.DiagonalDistance ? Cell.DiagonalDistance : tether.targetTetherLength;
            float maxLength = tether.targetTetherLength < Cell.DiagonalDistance ? Cell.DiagonalDistance : tether.targetTetherLength;
            // With a length of 1, a diagonal of 1.4 and factor 0.72, the limit is 1 + 0.4 * 0.72 =
            // 1.288.
            float modifiedTargetLength = Mathf.Lerp(minLength, maxLength, verticalRoundedDotProduct);
            // Mathf.Approximately counts a distance that differs only by float error as reaching
            // the limit.
            if (tether.DistanceToOrigin >= modifiedTargetLength || Mathf.Approximately(tether.DistanceToOrigin, modifiedTargetLength))
                return true;

            return false;
        }

        /// <summary>
        /// Returns true as soon as any one tether reaches its limit, not only when all of them do.
        /// </summary>
        public bool AllTethersSurpassedTargetLength()
        {
            if (MatchmakingSystem.IsJoiningClient || !IsTethered || Tethers.Count == 0)
                return false;

            foreach (Tether tetherData in Tethers)
            {
                if (TetherSurpassedTargetLength(tetherData))
                    return true;
            }

            return false;
        }

        public void DrawTethers()
        {
            // Any leftover points are cleared so no stale lines stay visible.
            if (!IsTethered || !LineRenderer || Tethers.Count == 0)
            {
                if (LineRenderer)
                {
                    LineRenderer.positionCount = 0;
                }
                return;
            }

            // j advances twice per pass, so tether i writes points 2i and 2i + 1. positionCount
            // must therefore already be at least twice the tether count.
            for (int i = 0, j = 0; i < Tethers.Count; ++i, ++j)
            {
                LineRenderer.SetPosition(j++, Tethers[i].connectedCounter.transform.position + Vector3.back);
                LineRenderer.SetPosition(j, Tethers[i].originCounter.transform.position + Vector3.back);
            }
        }

        /// <summary>
        /// Only anchored tethers are handled. The copy on the other counter is found by matching
        /// this counter at the mirrored end and written back with anchored set to false.
        /// </summary>
        private void ReleaseAllTethers()
        {
            if (MatchmakingSystem.IsJoiningClient || !IsTethered)
                return;

            Counter originCounter = this as Counter;
            for (int i = 0; i < Tethers.Count; ++i)
            {
                if (!Tethers[i].anchored)
                    continue;

                if (Tethers[i].originCounter != originCounter)
                {
                    for (int j = 0; j < Tethers[i].originCounter.Tethers.Count; ++j)
                    {
                        if (Tethers[i].originCounter.Tethers[j].connectedCounter == originCounter)
                        {
                            // The struct is read, changed and stored back because list elements
                            // are returned as copies.
                            Tether loadedTether = Tethers[i].originCounter.Tethers[j];
                            loadedTether.anchored = false;
                            Tethers[i].originCounter.Tethers[j] = loadedTether;
                        }
                    }
                }
                else if (Tethers[i].connectedCounter != originCounter)
                {
                    for (int j = 0; j < Tethers[i].connectedCounter.Tethers.Count; ++j)
                    {
                        if (Tethers[i].connectedCounter.Tethers[j].originCounter == originCounter)
                        {
                            Tether loadedTether = Tethers[i].connectedCounter.Tethers[j];
                            loadedTether.anchored = false;
                            Tethers[i].connectedCounter.Tethers[j] = loadedTether;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rounds away from zero at the given number of decimals, so 0.96 becomes 1 and 0.94
        /// becomes 0.9, which lets near-vertical tethers count as vertical.
        /// </summary>
        private float RoundedDotProduct(Vector2 directionOne, Vector2 directionTwo, int decimalFigures)
        {
            return (float)Math.Round(Vector2.Dot(directionOne, directionTwo), decimalFigures, MidpointRounding.AwayFromZero);
        }
    }
}
