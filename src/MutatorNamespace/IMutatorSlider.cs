/*
 * Declares the slider, its label and the label suffix a configurable mutator exposes.
 */
using TMPro;
using UnityEngine.UI;

namespace MutatorNamespace
{
    public interface IMutatorSlider
    {
        public Slider Slider { get; set; }
        public TextMeshProUGUI SliderText { get; set; }
        public string SliderTextSuffix { get; set; }
    }
}
