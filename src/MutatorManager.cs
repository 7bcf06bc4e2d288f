/*
 * Finds each mutator by tag and runs operations across all of them. Awake fills the references
 * before any Start runs. Start finds the GameManager and subscribes to its reset event, which
 * looks up the interactive mutators' audio sources again. Other code calls the reset, regenerate
 * and power-up removal methods through this single object.
 */
using UnityEngine;

public class MutatorManager : MonoBehaviour
{
    public FloatingBlocksMutator FloatingBlocksMutator { get; private set; } = null;
    public BridgeGapMutator BridgeGapPowerUp { get; private set; } = null;
    public BombMutator BombPowerUp { get; private set; } = null;
    public GravityMutator GravityMutator { get; private set; } = null;
    public FlingMutator FlingPowerUp { get; private set; } = null;

    GameManager gameManager = null;

    #region Shared Z-Y Methods

    // Removes power-ups whenever a mutator or the whole set is disabled/unselected
    // Passes an invalid index within IInteractiveMutator's method
    public void RemoveAllPowerUps()
    {
        gameManager.Cross.RemovePowerUp(-1);
        gameManager.Circle.RemovePowerUp(-1);
    }

    // Resets all mutators when the game ends
    public void ResetAllMutators()
    {
        // GravityMutator's reset is a no-op, so its setting stays as it was.
        FloatingBlocksMutator.ResetMutator();
        BridgeGapPowerUp.ResetMutator();
        BombPowerUp.ResetMutator();
        GravityMutator.ResetMutator();
        FlingPowerUp.ResetMutator();
    }

    // Must not be affected by isJoiningClient - ensures both clients regenerate what the host generates
    public void OnRegenerateMutators()
    {
        // Floating blocks are regenerated and the interactive mutators are reset. The gravity
        // mutator is not touched here.
        if (FloatingBlocksMutator.IsEnabled)
        {
            FloatingBlocksMutator.RegenerateCounters();
        }

        if (BridgeGapPowerUp.IsEnabled)
        {
            BridgeGapPowerUp.ResetMutator();
        }

        if (BombPowerUp.IsEnabled)
        {
            BombPowerUp.ResetMutator();
        }

        if (FlingPowerUp.IsEnabled)
        {
            FlingPowerUp.ResetMutator();
        }
    }

    #endregion

    #region Internal Methods

    private void Awake()
    {
        // Each tag must be present in the scene when Awake runs. Otherwise FindGameObjectWithTag
        // returns null and GetComponent throws.
        FloatingBlocksMutator = GameObject.FindGameObjectWithTag("FloatingBlocksMutator").GetComponent<FloatingBlocksMutator>();
        BridgeGapPowerUp = GameObject.FindGameObjectWithTag("BridgeGapMutator").GetComponent<BridgeGapMutator>();
        BombPowerUp = GameObject.FindGameObjectWithTag("BombMutator").GetComponent<BombMutator>();
        GravityMutator = GameObject.FindGameObjectWithTag("GravityMutator").GetComponent<GravityMutator>();
        FlingPowerUp = GameObject.FindGameObjectWithTag("FlingMutator").GetComponent<FlingMutator>();

        MutatorNamespace.IInteractiveMutator.FindAudioSources();
    }
    private void Start()
    {
        gameManager = GameObject.FindGameObjectWithTag("Game Manager").GetComponent<GameManager>();
        // Re-subscribing is not needed, because Start runs once per manager instance.
        gameManager.GameResetEvent.AddListener(GameResetCallback);
    }

    private void GameResetCallback()
    {
        MutatorNamespace.IInteractiveMutator.FindAudioSources();
    }

    #endregion
}
