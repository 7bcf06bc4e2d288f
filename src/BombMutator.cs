using System.Collections.Generic;
using MutatorNamespace;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using static MutatorNamespace.Mutator;

/// <summary>
/// Representation of the <b>Bombs</b> mutator.
/// When triggered, this mutator generates on the playing field a <see cref="BombCounter"/>.
/// When the power-up is used on a tile, all counters within and surrounding that tile are destroyed.
/// If the chosen tile is empty, the mutator still gets consumed.
/// </summary>
public class BombMutator : Mutator, IInteractiveMutator
{
  const InteractiveTypes interactiveType = InteractiveTypes.BombMutator;
  
  public InteractiveTypes InteractiveType 
  {
    get => interactiveType;
    set {}
  }

  public int PowerUpIndex
  {
    // Fixed slot passed to RemovePowerUp; the empty setter ignores assignments.
    get => 1;
    set {}
  }

  public int SpawnChance
  {
    get => spawnChance;
    set {}
  }

  [SerializeField, Range(0, 100)]
  int spawnChance = 5;

  public int PreviousPlayerToGetPowerUp { get; set; } = -1;

  [SerializeField]
  GameObject bombCounterPrefab = null;
  [SerializeField]
  Image crossesBombImage = null;
  [SerializeField]
  Image circlesBombImage = null;

  public Image CrossesPowerUpIcon 
  { 
    get => crossesBombImage; 
    set {} 
  }

  public Image CirclesPowerUpIcon 
  { 
    get => circlesBombImage; 
    set {} 
  }

  [SerializeField, Tooltip("The sound to play when the mutator's power-up is used.")]
  AudioClip onUseSound = null;
  [SerializeField, Tooltip("The particle effect to spawn when the mutator is used.")]
  GameObject onUseParticleEffect = null;

  public AudioClip OnUseSound
  {
    get => onUseSound;
    set {}
  }

  public GameObject OnUseParticleEffect
  {
    get => onUseParticleEffect;
    set {}
  }

  public override void ResetMutator()
  {
    // If this client just joined a lobby, it might inherit the power-ups of the host client
    // This is because there's the possibility that the host client must complete the removal of the host's power-up
    // But, if it isn't their turn, then the host client will remove the power's visuals but not its functionality
    // So, to prevent weirdness from happening, don't truly remove the power from the players here
    if (MatchmakingSystem.IsJoiningClient) return;

    gameManager.Cross.RemovePowerUp(PowerUpIndex);
    gameManager.Circle.RemovePowerUp(PowerUpIndex);

    ClearCounters();
  }

  public bool IsPlacementValid(Cell pressedTile)
  {
    return true;
  }

  public bool Use(int pressedTile, ref bool placePlayerIdentityCounter)
  {
    // Cleared before the checks, so the caller never places an identity counter, whether or not
    // the bomb goes off.
    placePlayerIdentityCounter = false;

    if (IsEnabled && IsPlacementValid(gameManager.Cells[pressedTile]))
    {
      DestroyCounters(pressedTile);
      ((IInteractiveMutator)this).PowerUpUsed(pressedTile);
      PowerUpUsedJoiningClientRpc(pressedTile);
      return true;
    }
    else return false;
  }

  [ClientRpc]
  public void PowerUpUsedJoiningClientRpc(int pressedTile)
  {
    // Only a client that just joined a lobby needs to catch up on the used power-up
    if (!MatchmakingSystem.IsJoiningClient) return;

    ((IInteractiveMutator)this).PowerUpUsed(pressedTile);
  }

  public void ToggleTiles()
  {
    Player player = MatchmakingSystem.IsOnline ? gameManager.ChosenPlayer : gameManager.WhoseTurnIsIt;
    // Tiles are lit only for a player who can bomb and has either nothing selected or the bomb
    // selected. Online the local player is checked, offline the player whose turn it is.
    if (!player.CanBomb || (player.SelectedPowerUp != null && player.SelectedPowerUp.InteractiveType != InteractiveTypes.BombMutator)) return;
      
    // Every cell is enabled, occupied or not, matching IsPlacementValid, which accepts any cell.
    foreach (Cell tile in gameManager.Cells)
    {
        tile.ToggleTile(true, Color.white);
    }
  }

  public override void GenerateCounters()
  {
    if (!IsEnabled || MatchmakingSystem.IsJoiningClient) return;

    base.GenerateCounters();

    // Choose a tile to house the bomb and instantiate a bomb counter there
    int targetedTile = Random.Range(0, gameManager.Cells.Length);
    // Retries random cells until one has no counter, so at least one cell must be empty for this
    // to finish.
    while (gameManager.Cells[targetedTile].Counter)
    {
      targetedTile = Random.Range(0, gameManager.Cells.Length);
    }

    BombCounter counter = Instantiate(bombCounterPrefab, 
      gameManager.Cells[targetedTile].transform.position + Vector3.back, 
      Quaternion.identity)
      .GetComponent<BombCounter>();

    // If this is the host client, spawn the bomb counter
    if (MatchmakingSystem.IsHostClient)
    {
      // Spawning comes before AssignToTile because, on the host, AssignToTile sends a ClientRpc
      // through this object. Offline the counter stays a local instance.
      counter.GetComponent<NetworkObject>().Spawn(true);
    }

    // Assign the bomb counter the chosen tile
    counter.AssignToTile(targetedTile);
  }

  protected override void Awake()
  {
    base.Awake();

    // Darken the counter power-up images
    crossesBombImage.color = Color.black;
    circlesBombImage.color = Color.black;
  }

  protected override void Start()
  {
    base.Start();

    // Collect references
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

    // If this client just joined a lobby, it might inherit any mutators activated by the host client
    // To prevent weirdness from happening due to destroying and clearing random objects, don't destroy anything here
    if (MatchmakingSystem.IsJoiningClient) return;

    ClearCounters();
  }

  protected override void ToggleActiveState()
  {
    base.ToggleActiveState();

    CrossesPowerUpIcon.gameObject.SetActive(isEnabled);
    CirclesPowerUpIcon.gameObject.SetActive(isEnabled);
  }

  /// <summary>
  /// Clears a plus shape: the pressed cell and its four direct neighbours. Neighbours past the
  /// board edge are null and empty cells have no counter; both are skipped, so a press on an empty
  /// cell still uses up the power-up. Counters of every type are destroyed.
  /// </summary>
  void DestroyCounters(int centralTileIndex)
  {
    List<Cell> tilesToCheck = new()
    {
      gameManager.Cells[centralTileIndex],
      gameManager.Cells[centralTileIndex].Up.cell,
      gameManager.Cells[centralTileIndex].Left.cell,
      gameManager.Cells[centralTileIndex].Down.cell,
      gameManager.Cells[centralTileIndex].Right.cell
    };

    foreach (Cell tile in tilesToCheck)
    {
      if (!tile || !tile.Counter) continue;
      Destroy(tile.Counter.gameObject);
    }
  }
}
