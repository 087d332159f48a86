using UnityEngine;

namespace DontBuyMilk.Host;

public static class Scenes
{
    public const string Menu = "Menu", House = "House", City = "Vesper District";
    public const int InteractableLayer = 8, MemorySceneLayer = 9;

    public static void Register()
    {
        Engine.DefineLayer(InteractableLayer, "Interactable");
        Engine.DefineLayer(MemorySceneLayer, "Memory Scene");
        Engine.RegisterScene(Menu, MenuScene.Build);
        Engine.RegisterScene(House, HouseScene.Build);
        Engine.RegisterScene(City, CityScene.Build);
    }
}
