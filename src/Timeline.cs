using MutatorNamespace;
using UnityEngine;

/// <summary>
/// The match's timeline: at every end of turn, each enabled power-up mutator that should spawn generates its counter.
/// </summary>
public class Timeline : MonoBehaviour
{
    /// <summary>
    /// True once the timeline is ready for a match.
    /// </summary>
    public bool Initialised { get; private set; } = false;

    private GameManager gameManager = null;
    private MutatorManager mutatorManager = null;

    /// <summary>
    /// Readies the timeline for a new match: no player has been given a power-up yet.
    /// </summary>
    public void InitialiseTimeline()
    {
        foreach (IInteractiveMutator powerUp in PowerUps())
        {
            // Reset at every match start so no power-up keeps the player it went to in an earlier
            // match.
            powerUp.PreviousPlayerToGetPowerUp = -1;
        }

        Initialised = true;
    }

    // Start is called just before any of the Update methods is called the first time.
    private void Start()
    {
        // Both tagged objects must be in the scene when Start runs, or FindGameObjectWithTag gives
        // null and GetComponent throws.
        gameManager = GameObject.FindGameObjectWithTag("Game Manager").GetComponent<GameManager>();
        mutatorManager = GameObject.FindGameObjectWithTag("Mutator Manager").GetComponent<MutatorManager>();
        gameManager.EndTurnEvent += EndOfTurn;

        InitialiseTimeline();
    }

    // Generates the counters of the power-ups that should spawn for the next player.
    private void EndOfTurn()
    {
        foreach (IInteractiveMutator powerUp in PowerUps())
        {
            // Every power-up must also be a Mutator; otherwise this cast throws.
            Mutator mutator = (Mutator)powerUp;
            if (powerUp.ShouldSpawn(mutator.IsEnabled, powerUp.SpawnChance, gameManager.NextPlayersTurn))
            {
                mutator.GenerateCounters();
            }
        }
    }

    // The power-up mutators.
    private IInteractiveMutator[] PowerUps()
    {
        // A fresh array on each call; spawn checks run in this order.
        return new IInteractiveMutator[] { mutatorManager.BridgeGapPowerUp, mutatorManager.BombPowerUp, mutatorManager.FlingPowerUp };
    }
}
