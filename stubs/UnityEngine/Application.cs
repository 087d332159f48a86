// Stand-in for Application of the Unity engine (not the engine): always playing and focused; Quit asks the engine's driver to stop.
namespace UnityEngine;

public static class Application
{
    public static bool isFocused => true;
    public static bool isPlaying => true;
    public static bool CanStreamedLevelBeLoaded(string levelName) => levelName != null && SceneManagement.SceneManager.scenes.ContainsKey(levelName);

    public static void Quit()
    {
        PlayerPrefs.Save(); // Unity saves the preferences on quit
        Engine.QuitRequested = true;
    }
}
