using UnityEngine;
using static DontBuyMilk.Host.SceneKit;

namespace DontBuyMilk.Host;

// The title screen: MainMenu with its pages, its settings page, the drifting backdrop camera.
public static class MenuScene
{
    public static void Build()
    {
        Node("Backdrop Camera", new Vector3(0f, 3f, -8f)).AddComponent<Camera>().gameObject.AddComponent<MenuBackdrop>();

        RectTransform canvas = Canvas("Main Menu");
        var menu = canvas.gameObject.AddComponent<MainMenu>();
        GameObject main = Page("Main Page", canvas);
        GameObject quit = Page("Quit Page", canvas, false);
        Label("Quit Question", quit.transform, "Выйти из игры?");
        Set(menu, "mainPage", main);
        Set(menu, "quitPage", quit);
        var play = Button("Play", main.transform, "ИГРАТЬ");
        Set(menu, "playButton", play);
        Set(menu, "playLabel", play.GetComponentInChildren<TMPro.TMP_Text>());
        Set(menu, "settingsButton", Button("Settings", main.transform, "НАСТРОЙКИ"));
        Set(menu, "quitButton", Button("Quit", main.transform, "ВЫЙТИ"));
        Set(menu, "confirmQuitButton", Button("Confirm", quit.transform, "ДА"));
        Set(menu, "cancelQuitButton", Button("Cancel", quit.transform, "НЕТ"));
        Set(menu, "settingsPanel", SettingsPanel(canvas));
        SceneKit.EventSystem();
    }
}
