/*
 * Fills a share of the board's cells with blocking counters, and the share comes from a UI slider.
 * Awake reads the slider and finds its label, and SetSpawnPercentage keeps the value and the label
 * in step. Enabling the mutator generates blocks and disabling it clears them. Joining clients
 * skip both steps.
 */
using MutatorNamespace;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Netcode;

public class FloatingBlocksMutator : Mutator, IMutatorSlider
{
    private float currentSpawnPercentage = 0;
    [SerializeField] private GameObject floatingBlockPrefab = null;
    [SerializeField] private Slider spawnPercentageSlider = null;
    TextMeshProUGUI sliderText = null;
    [SerializeField] private string sliderTextSuffix = "%";

    public Slider Slider
    {
        get => spawnPercentageSlider;
        set { }
    }

    public TextMeshProUGUI SliderText
    {
        get => sliderText;
        set { }
    }

    public string SliderTextSuffix
    {
        get => sliderTextSuffix;
        set { }
    }

    public override void ResetMutator()
    {
        if (MatchmakingSystem.IsJoiningClient) return;

        ClearCounters();
    }

    public override void GenerateCounters()
    {
        if (!isEnabled || MatchmakingSystem.IsJoiningClient) return;

        base.GenerateCounters();

        int spawnedCounters = 0;
        // The result is truncated. For example, 42 cells at 25% give 10.5, which becomes 10
        // blocks.
        int countersToSpawn = (int)(gameManager.Cells.Length * (currentSpawnPercentage / 100));
        while (spawnedCounters < countersToSpawn)
        {
            int randomIndex = Random.Range(0, gameManager.Cells.Length);
            // An occupied cell is skipped without counting it, so the loop draws again.
            if (gameManager.Cells[randomIndex].Counter) continue;

            // The cell's button is disabled so nothing can be placed on a block.
            gameManager.Cells[randomIndex].GetComponent<Button>().interactable = false;
            Counter instantiatedCounter = Instantiate(
                floatingBlockPrefab,
                gameManager.Cells[randomIndex].transform.position + Vector3.back,
                Quaternion.identity).GetComponent<Counter>();

            spawnedCounters++;

            if (MatchmakingSystem.IsHostClient)
            {
                instantiatedCounter.GetComponent<NetworkObject>().Spawn(true);
            }

            instantiatedCounter.AssignToTile(randomIndex);
        }

        // Tile states are refreshed once, after every block has been placed.
        gameManager.UpdateTileStates();
    }

    public void SetSpawnPercentage()
    {
        currentSpawnPercentage = spawnPercentageSlider.value;
        // The label shows the whole-number part of the value; 37.8 shows as "37%" with the default
        // suffix.
        sliderText.text = ((int)currentSpawnPercentage).ToString() + sliderTextSuffix;
    }

    protected override void Awake()
    {
        base.Awake();
        currentSpawnPercentage = spawnPercentageSlider.value;

        // The label is the first TextMeshProUGUI found under the slider's parent.
        sliderText = spawnPercentageSlider.transform.parent.GetComponentInChildren<TextMeshProUGUI>();
        SetSpawnPercentage();
    }
    protected override void Start()
    {
        base.Start();
    }
    protected override void Update()
    {
        base.Update();
    }

    protected override void Enable()
    {
        base.Enable();

        if (MatchmakingSystem.IsJoiningClient) return;

        GenerateCounters();
    }
    protected override void Disable()
    {
        base.Disable();

        if (MatchmakingSystem.IsJoiningClient) return;

        ClearCounters();
    }
}
