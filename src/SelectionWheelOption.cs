/*
 * Holds an inspector-set name, index, icon and button for one wheel slot, which SelectionWheel
 * reads to resolve clicks and grey out icons.
 */
using UnityEngine;
using UnityEngine.UI;

public class SelectionWheelOption : MonoBehaviour
{
    public string OptionName
    {
        get => optionName;
        // The empty setter discards values, so only the serialized field sets this.
        private set { }
    }
    /// <summary>
    /// Matched against SelectionWheel's PowerUpIndex keys when a click is resolved.
    /// </summary>
    public int OptionIndex
    {
        get => optionIndex;
        private set { }
    }

    public Image Icon
    {
        get => icon;
        private set => icon = value;
    }

    public Button Button
    {
        get => button;
        private set => button = value;
    }

    [SerializeField]
    private string optionName = null;

    [SerializeField]
    private int optionIndex = 0;

    [SerializeField]
    private Image icon = null;

    [SerializeField]
    private Button button = null;
}
