/*
 * Freezes the game on Escape or gamepad Start when the story allows it, snapshotting time scale,
 * audio pause, the player's cursor capture block, cursor state and UI selection, then restoring
 * them on resume. While paused, the overlay shows a main page that swaps with a settings panel or
 * a return-to-menu confirmation, and Escape, Start or east back out one level at a time. Returning
 * to the menu starts an async load and leaves the pause in effect until OnDisable runs, when
 * ReleasePause restores time and audio but leaves the cursor alone.
 */
using DontBuyMilk.Story;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[DefaultExecutionOrder(-100)] // Checks Escape before the active chase can spend it.
public sealed class PauseMenu : MonoBehaviour
{
    [SerializeField] private PlayerController player;
    [SerializeField] private BreadStory story;
    [SerializeField] private GameObject overlay;
    [SerializeField] private GameObject mainPage;
    [SerializeField] private GameSettingsPanel settingsPanel;
    [SerializeField] private GameObject returnPage;
    [SerializeField] private Button resumeButton;
    [SerializeField] private Button settingsButton;
    [SerializeField] private Button menuButton;
    [SerializeField] private Button confirmReturnButton;
    [SerializeField] private Button cancelReturnButton;
    /// <summary>
    /// Guards ReleasePause so the snapshot is restored once, whichever of Resume or OnDisable runs
    /// first.
    /// </summary>
    private bool paused;
    private bool returningToMenu;
    /// <summary>
    /// Values captured by Pause and written back by ReleasePause.
    /// </summary>
    private bool previousAudioPause;
    private float previousTimeScale;
    private bool previousCaptureBlock;
    private bool previousCursorVisible;
    private CursorLockMode previousCursorLock;
    private GameObject previousSelection;

    private void Awake()
    {
        resumeButton.onClick.AddListener(Resume);
        settingsButton.onClick.AddListener(OpenSettings);
        settingsPanel.BackRequested += CloseSettings;
        menuButton.onClick.AddListener(() => ShowReturnConfirmation(true));
        confirmReturnButton.onClick.AddListener(ReturnToMenu);
        cancelReturnButton.onClick.AddListener(() => ShowReturnConfirmation(false));
        overlay.SetActive(false);
    }

    private void Update()
    {
        // Pause only while this instance's application window owns the interaction.
        if (!Application.isFocused || returningToMenu) return;
        bool escape = Keyboard.current?.escapeKey.wasPressedThisFrame == true
            || Gamepad.current?.startButton.wasPressedThisFrame == true;
        if (!paused)
        {
            // Pausing needs a nonzero time scale and the story's permission, so a zero time scale
            // is never captured as the value to restore.
            if (escape && Time.timeScale > 0f && story.CanPause) Pause();
            return;
        }
        // Once paused, the east button also counts as back, unwinding the return page, then
        // settings, then the pause itself.
        if (!escape && Gamepad.current?.buttonEast.wasPressedThisFrame != true) return;
        if (returnPage.activeSelf) ShowReturnConfirmation(false);
        else if (settingsPanel.IsOpen) CloseSettings();
        else Resume();
    }

    private void Pause()
    {
        paused = true;
        previousSelection = EventSystem.current?.currentSelectedGameObject;
        previousTimeScale = Time.timeScale;
        previousAudioPause = AudioListener.pause;
        previousCaptureBlock = player.IsCursorCaptureBlocked;
        previousCursorVisible = Cursor.visible;
        previousCursorLock = Cursor.lockState;
        // Every previous value is stored above before any of these change, so ReleasePause can put
        // each one back.
        Time.timeScale = 0f;
        AudioListener.pause = true;
        player.SetCursorCaptureBlocked(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Resets the overlay to its main page in case settings or the return page were left open.
        if (settingsPanel.IsOpen) settingsPanel.Close();
        returnPage.SetActive(false);
        mainPage.SetActive(true);
        overlay.SetActive(true);
        EventSystem.current?.SetSelectedGameObject(resumeButton.gameObject);
    }

    private void Resume()
    {
        overlay.SetActive(false);
        ReleasePause();
        // The earlier selection is restored only if it is still active in the hierarchy; otherwise
        // nothing is selected.
        EventSystem.current?.SetSelectedGameObject(previousSelection != null && previousSelection.activeInHierarchy
            ? previousSelection : null);
        previousSelection = null;
    }

    private void OpenSettings()
    {
        mainPage.SetActive(false);
        settingsPanel.Open();
    }

    private void CloseSettings()
    {
        settingsPanel.Close();
        mainPage.SetActive(true);
        EventSystem.current?.SetSelectedGameObject(settingsButton.gameObject);
    }

    private void ShowReturnConfirmation(bool show)
    {
        mainPage.SetActive(!show);
        returnPage.SetActive(show);
        EventSystem.current?.SetSelectedGameObject(
            show ? cancelReturnButton.gameObject : menuButton.gameObject);
    }

    private void ReturnToMenu()
    {
        if (returningToMenu || !Application.CanStreamedLevelBeLoaded("Menu")
            || SceneManager.LoadSceneAsync("Menu") == null) return;
        returningToMenu = true;
        confirmReturnButton.interactable = cancelReturnButton.interactable = false;
        PlayerPrefs.Save();
    }

    private void OnDisable()
    {
        // Disabling while paused hides the overlay and releases the pause, so the global time
        // scale is not left at zero after this object goes away.
        if (paused && overlay != null) overlay.SetActive(false);
        ReleasePause();
    }

    private void ReleasePause()
    {
        if (!paused) return;
        paused = false;
        Time.timeScale = previousTimeScale;
        AudioListener.pause = previousAudioPause;
        if (returningToMenu) return; // MainMenu establishes the next scene's cursor.
        // The player reference is checked because it may already be gone when this runs from
        // OnDisable.
        if (player != null)
        {
            player.SetCursorCaptureBlocked(previousCaptureBlock);
            player.RestoreCursor(previousCursorLock, previousCursorVisible);
        }
    }
}
