/*
 * Keeps the SFX volume as a static value from 0 to 1 shared with other code, stored in PlayerPrefs
 * under one key. It is loaded in Awake, shown on the slider as 0 to 100 in Start, and saved on
 * Close.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class OptionsMenu : Menu
{
    const string sfxVolumeKey = "SFX Volume";
    /// <summary>
    /// Defaults to 1 when nothing has been saved.
    /// </summary>
    public static float SFXVolume { get; set; } = 1;

    [SerializeField, Tooltip("The slider that controls the volume for the game's sound effects.")]
    private Slider sfxVolumeSlider = null;
    [SerializeField, Tooltip("The text that shows the value of the SFX slider.")]
    private TextMeshProUGUI sfxVolumeText = null;

    public override void Close()
    {
        // Saved before closing, so only a close writes changes to PlayerPrefs.
        PlayerPrefs.SetFloat(sfxVolumeKey, SFXVolume);

        base.Close();
    }

    public void LoadSettings()
    {
        if (PlayerPrefs.HasKey(sfxVolumeKey))
        {
            SFXVolume = PlayerPrefs.GetFloat(sfxVolumeKey);
        }
    }

    public void SFXVolumeChanged()
    {
        // Converts the slider's 0 to 100 scale to 0 to 1; for example 75 gives 0.75.
        SFXVolume = 0.01f * sfxVolumeSlider.value;
        sfxVolumeText.text = sfxVolumeSlider.value.ToString();
    }

    protected override void Awake()
    {
        base.Awake();

        LoadSettings();
    }

    protected override void Start()
    {
        base.Start();

        sfxVolumeSlider.value = 100 * SFXVolume;
        sfxVolumeText.text = (100 * SFXVolume).ToString();
    }
}
