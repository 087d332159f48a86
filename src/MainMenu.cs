/*
 * Drives the title screen: Start wires the buttons and the settings panel's back event, then the
 * main page swaps with either the settings panel or a quit confirmation page. Escape or the
 * gamepad east button backs out of whichever of those is open. Play resets the story run and
 * starts an async load of the configured scene, locking the menu while it loads. Player
 * preferences are saved before leaving by play or quit.
 */
using DontBuyMilk.Story;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class MainMenu : MonoBehaviour
{
    [SerializeField] private string gameScene = "House";
    [SerializeField] private GameObject mainPage;
    [SerializeField] private GameSettingsPanel settingsPanel;
    [SerializeField] private GameObject quitPage;
    [SerializeField] private Button playButton;
    [SerializeField] private TMP_Text playLabel;
    [SerializeField] private Button settingsButton;
    [SerializeField] private Button quitButton;
    [SerializeField] private Button confirmQuitButton;
    [SerializeField] private Button cancelQuitButton;
    private bool loading;

    /// <summary>
    /// Unlocks and shows the cursor for this scene, which PauseMenu relies on when returning here,
    /// and gives keyboard or gamepad navigation a starting selection on the play button.
    /// </summary>
    private void Start()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        playButton.onClick.AddListener(Play);
        settingsButton.onClick.AddListener(OpenSettings);
        settingsPanel.BackRequested += CloseSettings;
        quitButton.onClick.AddListener(() => ShowQuitConfirmation(true));
        confirmQuitButton.onClick.AddListener(Quit);
        cancelQuitButton.onClick.AddListener(() => ShowQuitConfirmation(false));
        EventSystem.current?.SetSelectedGameObject(playButton.gameObject);
    }

    private void Update()
    {
        if (Keyboard.current?.escapeKey.wasPressedThisFrame != true
            && Gamepad.current?.buttonEast.wasPressedThisFrame != true) return;
        // The quit page is checked before settings; on the bare main page the back key does
        // nothing.
        if (quitPage.activeSelf) ShowQuitConfirmation(false);
        else if (settingsPanel.IsOpen) CloseSettings();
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

    private void ShowQuitConfirmation(bool show)
    {
        mainPage.SetActive(!show);
        quitPage.SetActive(show);
        EventSystem.current?.SetSelectedGameObject(
            show ? cancelQuitButton.gameObject : quitButton.gameObject);
    }

    private void Play()
    {
        // The loading flag stops a second click from starting another load of the scene.
        if (loading || !Application.CanStreamedLevelBeLoaded(gameScene)) return;
        BreadStory.ResetRun();
        // A null load operation returns before any state changes, leaving the menu usable,
        // although the run has already been reset.
        if (SceneManager.LoadSceneAsync(gameScene) == null) return;
        loading = true;
        playLabel.text = "ЗАГРУЗКА";
        // All three main buttons are disabled so nothing can leave or reopen pages while the scene
        // loads.
        playButton.interactable = settingsButton.interactable = quitButton.interactable = false;
        PlayerPrefs.Save();
    }

    private static void Quit()
    {
        PlayerPrefs.Save();
        Application.Quit();
    }
}
