/*
 * Drives a settings screen whose sliders write volume and mouse sensitivity to GameSettings as
 * soon as they move, while display choices wait for an apply button. Open loads current values
 * into the widgets without firing their listeners, so opening never writes anything back.
 * Fullscreen and resolution edits live only in the fullscreen, resolutions and resolutionIndex
 * fields until ApplyDisplay passes them to GameSettings.SaveDisplay. Close flushes PlayerPrefs and
 * hides the panel.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class GameSettingsPanel : MonoBehaviour
{
    [SerializeField] private Slider volumeSlider;
    [SerializeField] private Text volumeLabel;

    [SerializeField] private Slider sensitivitySlider;
    [SerializeField] private Text sensitivityLabel;

    [SerializeField] private Button fullscreenButton;
    [SerializeField] private Text fullscreenLabel;

    [SerializeField] private Button previousResolution;
    [SerializeField] private Button nextResolution;
    [SerializeField] private Text resolutionLabel;
    [SerializeField] private Button applyDisplayButton;

    [SerializeField] private Button backButton;

    private Vector2Int[] resolutions;
    private int resolutionIndex;
    private bool fullscreen;

    public bool IsOpen => gameObject.activeSelf;
    public event System.Action BackRequested;

    private void Awake()
    {
        volumeSlider.onValueChanged.AddListener(SetVolume);
        sensitivitySlider.onValueChanged.AddListener(SetSensitivity);
        fullscreenButton.onClick.AddListener(ToggleFullscreen);
        previousResolution.onClick.AddListener(() => MoveResolution(-1));
        nextResolution.onClick.AddListener(() => MoveResolution(1));
        applyDisplayButton.onClick.AddListener(ApplyDisplay);
        // The back button only raises BackRequested, so whoever listens decides whether to call
        // Close.
        backButton.onClick.AddListener(() => BackRequested?.Invoke());
    }

    public void Open()
    {
        gameObject.SetActive(true);
        // The stored volume is a fraction and the slider works in percent, so 0.75 is shown as 75.
        volumeSlider.SetValueWithoutNotify(Mathf.RoundToInt(GameSettings.MasterVolume * 100f));
        // The range is set before the value so a saved value such as 200 is not clamped to the
        // slider's previous maximum.
        sensitivitySlider.minValue = 25f;
        sensitivitySlider.maxValue = 250f;
        sensitivitySlider.SetValueWithoutNotify(GameSettings.MouseSensitivityPercent);
        // Labels are written here because SetValueWithoutNotify skips SetVolume and
        // SetSensitivity, which normally update them.
        volumeLabel.text = $"{volumeSlider.value:0}%";
        sensitivityLabel.text = $"{sensitivitySlider.value:0}%";
        ReadDisplaySettings();
        UpdateDisplayLabels();
        // Puts keyboard and gamepad focus on the first control; an absent EventSystem is skipped.
        UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(volumeSlider.gameObject);
    }

    public void Close()
    {
        PlayerPrefs.Save();
        gameObject.SetActive(false);
    }

    private void SetVolume(float value)
    {
        GameSettings.MasterVolume = value / 100f;
        volumeLabel.text = $"{value:0}%";
    }

    private void SetSensitivity(float value)
    {
        GameSettings.MouseSensitivityPercent = Mathf.RoundToInt(value);
        sensitivityLabel.text = $"{value:0}%";
    }

    private void ToggleFullscreen()
    {
        EnsureDisplaySelection();
        fullscreen = !fullscreen;
        UpdateDisplayLabels();
    }

    private void MoveResolution(int step)
    {
        EnsureDisplaySelection();
        // Adding the length before the modulo wraps both ways: with 5 entries, index 0 stepping by
        // -1 gives (0 - 1 + 5) % 5 = 4.
        resolutionIndex = (resolutionIndex + step + resolutions.Length) % resolutions.Length;
        UpdateDisplayLabels();
    }

    /// <summary>
    /// Lets the display buttons work even if Open has not yet filled the resolution list.
    /// </summary>
    private void EnsureDisplaySelection()
    {
        if (resolutions == null)
            ReadDisplaySettings();
    }

    private void ReadDisplaySettings()
    {
        fullscreen = GameSettings.Fullscreen;
        resolutions = GameSettings.GetResolutions();
        // IndexOf returns -1 when the saved resolution is not in the list, and Max turns that into
        // the first entry.
        resolutionIndex = Mathf.Max(
            0,
            System.Array.IndexOf(resolutions, GameSettings.GetSavedResolution(resolutions)));
    }

    private void ApplyDisplay()
    {
        EnsureDisplaySelection();
        GameSettings.SaveDisplay(resolutions[resolutionIndex], fullscreen);
        UpdateDisplayLabels();
    }

    private void UpdateDisplayLabels()
    {
        fullscreenLabel.text = fullscreen ? "ПОЛНЫЙ ЭКРАН" : "В ОКНЕ";
        Vector2Int resolution = resolutions[resolutionIndex];
        resolutionLabel.text = $"{resolution.x} × {resolution.y}";
    }
}
