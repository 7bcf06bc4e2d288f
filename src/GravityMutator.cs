/*
 * Holds a two-level gravity setting chosen with a UI slider, and FlingMutator checks counters
 * against it. A slider change updates the label and refreshes tile states. ResetMutator does
 * nothing, so the setting carries over between games.
 */
using MutatorNamespace;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Netcode;

public class GravityMutator : Mutator, IMutatorSlider
{
    public enum GravityStrengths
    {
        Weak,
        Strong
    }
    public GravityStrengths GravityStrength { get; private set; } = GravityStrengths.Weak;

    [SerializeField] private Slider gravityStrengthSlider = null;
    TextMeshProUGUI sliderText = null;
    string sliderTextSuffix = "";

    public Slider Slider
    {
        get => gravityStrengthSlider;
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

    public override void ResetMutator() { return; }

    public void SetGravityStrength()
    {
        // The cast truncates the slider value: 0 gives Weak, 1 gives Strong, and any other value
        // falls back to Weak.
        switch ((int)gravityStrengthSlider.value)
        {
            case 0:
                GravityStrength = GravityStrengths.Weak;
                break;

            case 1:
                GravityStrength = GravityStrengths.Strong;
                break;

            default:
                GravityStrength = GravityStrengths.Weak;
                break;
        }

        sliderText.text = GravityStrength.ToString() + sliderTextSuffix;
        // Tile states are refreshed so the board reflects the new setting.
        gameManager.UpdateTileStates();
    }

    protected override void Awake()
    {
        base.Awake();

        sliderText = gravityStrengthSlider.transform.parent.GetComponentInChildren<TextMeshProUGUI>();
        // Awake shows the starting Weak value before the slider is ever moved.
        sliderText.text = GravityStrength.ToString() + sliderTextSuffix;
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
    }
    protected override void Disable()
    {
        base.Disable();
    }
}
