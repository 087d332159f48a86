using DontBuyMilk.City;
using DontBuyMilk.Dialogue;
using DontBuyMilk.Story;
using UnityEngine;
using static DontBuyMilk.Host.HouseScene;
using static DontBuyMilk.Host.SceneKit;
using Role = DontBuyMilk.Story.BreadStoryPoint.Role;

namespace DontBuyMilk.Host;

// Vesper District (chapters Street, Market, Bakery, Returning). Metres, ground top y 0, +z north, yaw 0 faces
// north; the camera is 1.7 above the feet. Three sectors far apart, one shown at a time by the story:
// Street (ground x,z -15..15): streetStart (0, 0, 0) yaw 0 facing Глот (Driver) at (0, 0, 2.5); the stop
//   (Transport) post at (1.5, 0..2.4, 2); Клем (Conductor) at (-2, 0, 2.5); the ad (StreetAd) at (-4, 1.5, -1);
//   Шов (Stitcher) at (4, 0, -1) facing west; a pedestrian (talks on E) walking x 8 -> 4 at z 8; a vehicle
//   circling over (0, 8, 12). The lift station south: door hinged at (-0.6, 0, -5) swinging south (open it by
//   dragging), its threshold trigger z -6.1..-5.1 leads into the lobby after the ride home; until then the shade
//   covers the doorway at z -4.85. returnStart (0, 0, -2.5) yaw 180; the lobby's street return (0, 0, -3.5).
// Lobby (interior) x -2..2, z -103..-97: arrival (0, 0, -99) yaw 180 facing Ора (voiced) at (0, 0, -101.5); the schedule
//   (Inspect) on the east wall at (1.85, 1.5, -99), to the left; the home lift (HomeLift) on the west wall at
//   (-1.85, 0..2.1, -99), to the right; exit door hinged at (-0.6, 0, -97) behind,
//   swinging north, its threshold trigger z -97.8..-97.
// Cabin at (0, 0, 100): cabinStart (0, 0, 101.5) yaw 0 facing the rules (CabinRules) at (0, 1.5, 103.85).
// Market at (100, 0, 0): marketStart (100, 0, 0) yaw 0; Куф (Inspector) at (98.8, 0, 1.8) facing the start;
//   Сема (Medic) at (96.5, 0, -1); the return stop (ReturnTransport) at (102.5, 0..2.4, 0.5). The shop x 97..103,
//   z 6..12: its door (BakeryDoor, locked until Куф lets Daniel in) hinged at (99.4, 0, 6) swinging north, the
//   ShopThreshold trigger x 99.4..100.6, z 5.4..6.6; Пах (Baker) at (100, 0, 11) behind the counter z 9.7..10.3
//   (top y 1); the milk (DisplayBread) at (101, 1.15, 10), the counter scanner (Scanner) at (99, 1.1, 9.85).
public static class CityScene
{
    public static void Build()
    {
        Gameplay g = BuildGameplay(Vector3.zero, 0f);
        BreadStory story = NewStory(g, false);
        DialogueDirector director = g.director;
        Transform street = new GameObject("Street").transform;
        Transform cabin = Node("Transit cabin", new Vector3(0f, 0f, 100f)).transform;
        Transform market = Node("Market", new Vector3(100f, 0f, 0f)).transform;
        Set(story, "streetSector", street.gameObject);
        Set(story, "transitCabin", cabin.gameObject);
        Set(story, "marketSector", market.gameObject);
        Set(story, "transitSeconds", 6f);

        // The street: Глот at the stop, the stop itself, residents, the ad, traffic.
        Box("Street ground", new Vector3(0f, -0.05f, 0f), new Vector3(30f, 0.1f, 30f), street);
        Set(story, "streetStart", Node("Street start", Vector3.zero, street).transform);
        Set(story, "returnStart", Node("Return start", new Vector3(0f, 0f, -2.5f), street, 180f).transform);
        Resident(story, Role.Driver, "Глот", new Vector3(0f, 0.9f, 2.5f), 180f, street, true);
        Point(story, Role.Transport, "Stop", new Vector3(1.5f, 1.2f, 2f), new Vector3(0.3f, 2.4f, 0.3f), street, "Сесть в транспорт");
        Resident(story, Role.Conductor, "Клем", new Vector3(-2f, 0.9f, 2.5f), 180f, street);
        Resident(story, Role.Stitcher, "Шов", new Vector3(4f, 0.9f, -1f), -90f, street);
        Point(story, Role.StreetAd, "Milk ad", new Vector3(-4f, 1.5f, -1f), new Vector3(0.2f, 1.5f, 2f), street, "Читать");

        GameObject walker = Node("Pedestrian", new Vector3(8f, 0f, 8f), street, -90f);
        GameObject model = Box("Pedestrian body", new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 1.8f, 0.4f), walker.transform);
        walker.AddComponent<CityPedestrian>().Configure(model.AddComponent<Animator>(), 4f);
        var chat = walker.AddComponent<DialogueConversation>();
        chat.director = director;
        chat.dialogue = Asset("Прохожий", "Не стой на дороге, тут черви ходят по расписанию.");
        chat.actors.Add(new DialogueConversation.ActorBinding { id = "npc", displayName = "Прохожий" });
        Box("Vehicle", new Vector3(0f, 8f, 12f), new Vector3(2f, 1f, 4f), street).AddComponent<CityTraffic>().Configure(new Vector3(6f, 0.5f, 4f), 12f, 0f, false, 30f);

        // The lift station: a door, behind the shade, into its lobby (an interior) with the home lift.
        Wall(street, -5f, -5f, -0.6f, -5f); Wall(street, 0.6f, -5f, 5f, -5f);
        Wall(street, -2f, -5f, -2f, -12f); Wall(street, 2f, -5f, 2f, -12f); Wall(street, -2f, -12f, 2f, -12f);
        DragDoor stationDoor = Door("Lift station door", new Vector3(-0.6f, 0f, -5f), new Vector3(0.6f, 1.05f, 0f), new Vector3(1.2f, 2.1f, 0.06f), street, 100f);
        GameObject shade = Box("Lift passage shade", new Vector3(0f, 1.05f, -4.85f), new Vector3(1.2f, 2.1f, 0.1f), street);
        var station = Node("Lift station", new Vector3(0f, 0f, -5f), street).AddComponent<DistrictInterior>();
        Trigger("Lift station threshold", new Vector3(0f, 1f, -5.6f), 1f, 180f, street).AddComponent<DistrictThreshold>().Configure(station, stationDoor, false);

        Transform lobby = Node("Lift station lobby", new Vector3(0f, 0f, -100f)).transform;
        Box("Lobby floor", new Vector3(0f, -0.05f, 0f), new Vector3(4f, 0.1f, 6f), lobby);
        Wall(lobby, -2f, -3f, 2f, -3f); Wall(lobby, -2f, -3f, -2f, 3f); Wall(lobby, 2f, -3f, 2f, 3f);
        Wall(lobby, -2f, 3f, -0.6f, 3f); Wall(lobby, 0.6f, 3f, 2f, 3f);
        DragDoor lobbyDoor = Door("Lobby door", new Vector3(-0.6f, 0f, 3f), new Vector3(0.6f, 1.05f, 0f), new Vector3(1.2f, 2.1f, 0.06f), lobby, -100f);
        Trigger("Lobby threshold", new Vector3(0f, 1f, 2.6f), 0.8f, 0f, lobby).AddComponent<DistrictThreshold>().Configure(station, lobbyDoor, true);
        GameObject keeper = Solid("Ора", new Vector3(0f, 0.9f, -1.5f), new Vector3(0.6f, 1.8f, 0.5f), lobby);
        Use(keeper, "Поговорить", station.Speak);
        Use(Solid("Lift schedule", new Vector3(1.85f, 1.5f, 1f), new Vector3(0.1f, 0.8f, 1f), lobby), "Читать",
            () => station.Inspect("Расписание лифтов. Жилой ходит только для тех, кто возвращается с покупкой."));
        Point(story, Role.HomeLift, "Home lift", new Vector3(-1.85f, 1.05f, 1f), new Vector3(0.1f, 2.1f, 1.2f), lobby, "Ехать домой");
        Set(station, "story", story);
        Set(station, "room", lobby.gameObject);
        Set(station, "arrival", Node("Lobby arrival", new Vector3(0f, 0f, 1f), lobby, 180f).transform);
        Set(station, "streetReturn", Node("Lift station exit", new Vector3(0f, 0f, -3.5f), street).transform);
        Set(station, "resident", Character(keeper, false));
        Set(station, "residentName", "Ора");
        DialogueAsset lobbyTalk = Asset("Вестибюль", "Жилой лифт ждёт тех, кто возвращается с покупкой. Остальным — к Глоту.");
        lobbyTalk.lines[0].voice = Clip("Ора voice", 4f);
        Set(station, "conversation", lobbyTalk);
        Set(station, "liftPassageShade", shade);
        Set(story, "liftStationEntrance", station);
        lobby.gameObject.SetActive(false);

        // The worm that swallows Daniel at the stops (rests off to the north-west), and its cabin.
        Transform worm = Node("Transit worm", new Vector3(-20f, 0f, 20f)).transform;
        Transform rig = Node("metarig", new Vector3(0f, 1f, 0f), worm).transform;
        Node("spine.003", new Vector3(0f, 0f, -1.5f), Node("spine.002", new Vector3(0f, 0f, -1.5f), rig).transform);
        Node("jaw.upper", new Vector3(0f, 0.3f, 0.5f), rig);
        Node("jaw.lower", new Vector3(0f, -0.3f, 0.5f), rig);
        Shape("Worm body", new Vector3(0f, 1f, -2f), new Vector3(2f, 2f, 5f), worm);
        Set(story, "transitWorm", worm);
        Set(story, "wormMouthSound", Clip("Worm mouth", 1.2f));
        Set(story, "wormInteriorSound", Clip("Worm interior", 8f));

        Box("Cabin floor", new Vector3(0f, -0.05f, 0f), new Vector3(4f, 0.1f, 8f), cabin);
        Wall(cabin, -2f, -4f, 2f, -4f); Wall(cabin, -2f, 4f, 2f, 4f); Wall(cabin, -2f, -4f, -2f, 4f); Wall(cabin, 2f, -4f, 2f, 4f);
        Set(story, "cabinStart", Node("Cabin start", new Vector3(0f, 0f, 1.5f), cabin).transform);
        GameObject rules = Box("Cabin rules", new Vector3(0f, 1.5f, 3.85f), new Vector3(1.2f, 0.8f, 0.1f), cabin);
        Point(story, Role.CabinRules, rules, "Читать", Talk("Cabin rules text", rules.transform, director, "Правила салона",
            "Не кормить стены. Не будить водителя. Истории — только по билету."));

        // The market: Куф at the approach, Сема, the stop back, the shop with Пах and the milk.
        Box("Market ground", new Vector3(0f, -0.05f, 0f), new Vector3(30f, 0.1f, 30f), market);
        Set(story, "marketStart", Node("Market start", Vector3.zero, market).transform);
        Resident(story, Role.Inspector, "Куф", new Vector3(-1.2f, 0.9f, 1.8f), 150f, market);
        Resident(story, Role.Medic, "Сема", new Vector3(-3.5f, 0.9f, -1f), 90f, market);
        Point(story, Role.ReturnTransport, "Return stop", new Vector3(2.5f, 1.2f, 0.5f), new Vector3(0.3f, 2.4f, 0.3f), market, "Сесть в обратный транспорт");
        Set(story, "transitArrival", Talk("Transit arrival", market, director, "Глот", "Архивный рынок! Выходи, и удачи с бутылкой.", null, story.Remind));

        Transform entrance = Node("Milk shop entrance", Vector3.zero, market).transform;
        Wall(entrance, -3f, 6f, -0.6f, 6f); Wall(entrance, 0.6f, 6f, 3f, 6f);
        DragDoor shopDoor = Door("Shop door", new Vector3(-0.6f, 0f, 6f), new Vector3(0.6f, 1.05f, 0f), new Vector3(1.2f, 2.1f, 0.06f), entrance, -100f);
        Point(story, Role.BakeryDoor, shopDoor.gameObject, "Открыть дверь");
        shopDoor.enabled = false;
        Set(Trigger("Shop threshold", new Vector3(0f, 1f, 6f), 1.2f, 0f, entrance).AddComponent<ShopThreshold>(), "story", story);
        Set(story, "shopDoor", shopDoor);
        Set(story, "milkShopEntrance", entrance.gameObject);

        Transform shop = Node("Milk shop", Vector3.zero, market).transform;
        Wall(shop, -3f, 6f, -3f, 12f); Wall(shop, 3f, 6f, 3f, 12f); Wall(shop, -3f, 12f, 3f, 12f);
        Box("Counter", new Vector3(0f, 0.5f, 10f), new Vector3(3f, 1f, 0.6f), shop);
        Resident(story, Role.Baker, "Пах", new Vector3(0f, 0.9f, 11f), 180f, shop);
        GameObject milk = Point(story, Role.DisplayBread, "Shop milk", new Vector3(1f, 1.15f, 10f), new Vector3(0.12f, 0.3f, 0.12f), shop, "Рассмотреть молоко").gameObject;
        Node("Earth milk bottle", Vector3.zero, milk.transform);
        Set(story, "shopBread", milk);
        Set(story, "photoOnCounter", Shape("Photo on counter", new Vector3(-0.8f, 1.01f, 10f), new Vector3(0.2f, 0.02f, 0.15f), shop));
        Point(story, Role.Scanner, "Counter scanner", new Vector3(-1f, 1.1f, 9.85f), new Vector3(0.3f, 0.2f, 0.2f), shop, "Сканер");
        Set(story, "milkShop", shop.gameObject);

        Node("Baked geometry", Vector3.zero, street).AddComponent<VesperBakedGeometry>().SetSources(street.GetComponentsInChildren<MeshRenderer>(true));
    }

    // A resident: a figure box facing `yaw`, with a DialogueActor (and a face when asked), as a story point.
    static void Resident(BreadStory story, Role role, string name, Vector3 center, float yaw, Transform parent, bool face = false)
    {
        GameObject body = Solid(name, center, new Vector3(0.6f, 1.8f, 0.5f), parent, yaw);
        Character(body, face);
        Point(story, role, body, "Поговорить");
    }

    // A 1.2 x 2 trigger across a doorway, `depth` deep, its +z (yaw) pointing to the side it leads to.
    static GameObject Trigger(string name, Vector3 center, float depth, float yaw, Transform parent)
    {
        GameObject box = Solid(name, center, new Vector3(1.2f, 2f, depth), parent, yaw);
        box.GetComponent<BoxCollider>().isTrigger = true;
        return box;
    }
}
