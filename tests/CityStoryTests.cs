/*
 * Plays the bread story's city chapters and checks them by the lines the run has shown (play.Saw,
 * play.Lines), by run values read with Play.RunValue and by which story objects are active. Each
 * scene test either plays from the very start or starts from City, which runs one second,
 * overwrites run state with Play.SetRun, shows one sector and warps Daniel to a spot before the
 * scripted input. The other tests call BreadStory's private members by reflection to pin the gate
 * rules: which memories each gate accepts, that a memory and a gate are each used once, and when
 * the mother memory can be sold. Across the tests spentMemories moves as a bit set: memory 0 gives
 * 1, memories 0 and 1 give 3, all seven give 127.
 */
using System.Linq;
using System.Reflection;
using DontBuyMilk.Host;
using DontBuyMilk.Story;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Chapter = DontBuyMilk.Story.BreadStory.Chapter;
using Role = DontBuyMilk.Story.BreadStoryPoint.Role;

namespace DontBuyMilk.Tests;

// Vesper District (host/CityScene.cs): a step starts from a prepared run, then plays through the scene.
public class CityStoryTests
{
    /// <summary>
    /// Lets one lookup find a member whether it is public or private, static or instance.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Invokes on the current scene's BreadStory; for a static method reflection ignores that
    /// target.
    /// </summary>
    static object Call(string method, params object[] args) =>
        typeof(BreadStory).GetMethod(method, Any).Invoke(Play.Find<BreadStory>(), args);
    static void Warp(float x, float z, float yaw) => Play.Find<PlayerController>().WarpTo(new Vector3(x, 0f, z), yaw);

    // The city after its opening fade, with the run prepared, `sector` shown and Daniel at (x, z) facing yaw.
    static Play City(float x, float z, float yaw, string sector, params (string, object)[] state)
    {
        // The scene starts from its beginning; the run is overwritten only after that first
        // second.
        var play = new Play(Scenes.City).Run("wait 1");
        Play.SetRun(state);
        // Hides the street unless it is the requested sector, then shows the requested one.
        Play.Story<GameObject>("streetSector").SetActive(sector == "streetSector");
        Play.Story<GameObject>(sector).SetActive(true);
        Warp(x, z, yaw);
        // Returns the play 0.3 s after the warp, before the test's own input.
        return play.Run("wait 0.3");
    }

    /// <summary>
    /// The fare is already paid with memory 0, so spentMemories is 1.
    /// </summary>
    static readonly (string, object)[] AtMarket = { ("chapter", Chapter.Market), ("transitPaid", true), ("spentMemories", 1) };

    [Fact]
    public void StreetGlotTakesAnAcceptedMemoryForTheFareAndRefusesOthers()
    {
        // From the very start: talk to Глот, pick the first answer and open the memory scanner.
        var play = new Play(Scenes.City).Run("wait 1.5", "key E", "wait 5", "key Digit1", "wait 3", "key E", "wait 3");
        Assert.True(Play.Find<MemoryScannerPresentation>().IsActive); // the device, out of its placeholder prefab
        // The scanner pages through three memories.
        Assert.True(play.Saw("Выбери, какую запись показать.  1 / 3"));
        play.Run("button Ленточка на запястье", "wait 4");
        Assert.False(Play.Find<MemoryScannerPresentation>().IsActive);
        Assert.True(play.Saw("Хорошая история, но в дорогу я беру что-нибудь попроще."));
        // A refused memory changes nothing: the fare stays unpaid and no memory is spent.
        Assert.Equal((false, 0), ((bool)Play.RunValue("transitPaid"), (int)Play.RunValue("spentMemories")));
        play.Run("key E", "wait 1", "key Digit1", "wait 1", "key E", "wait 3", "button Девочка на солнечном лугу", "wait 4");
        Assert.True(play.Saw("Считай, за проезд заплачено."));
        // Девочка на солнечном лугу is memory 0: paying with it sets spentMemories to 1.
        Assert.Equal((true, 1), ((bool)Play.RunValue("transitPaid"), (int)Play.RunValue("spentMemories")));
        Assert.True(play.Saw("Сесть в транспорт."));
    }

    [Fact]
    public void TheStopRefusesAnUnpaidRideThenTheWormCarriesDanielThroughTheCabinToTheMarket()
    {
        // Daniel at the stop with no fare paid.
        var play = City(0f, 0f, 36.9f, "streetSector");
        play.Run("key E", "wait 1");
        Assert.True(play.Saw("Нужно договориться с Глотом о проезде."));
        Play.SetRun(("transitPaid", true), ("spentMemories", 1));
        play.Run("key E", "wait 4");
        Assert.True(Play.Story<GameObject>("transitCabin").activeSelf && !Play.Story<GameObject>("streetSector").activeSelf);
        // Lines starting with "sound:" in the log show that the worm's sounds played.
        Assert.True(play.Saw("sound: Worm mouth") && play.Saw("sound: Worm interior") && play.Saw("Доехать до архивного рынка."));
        play.Run("wait 8");
        Assert.Equal(Chapter.Market, Play.RunValue("chapter"));
        Assert.True(Play.Story<GameObject>("marketSector").activeSelf && !Play.Story<GameObject>("transitCabin").activeSelf);
        // He is dropped within 0.5 m of the market landing at (100, 0, 0).
        Assert.True(Vector3.Distance(Play.Find<PlayerController>().transform.position, new Vector3(100f, 0f, 0f)) < 0.5f);
        Assert.True(play.Saw("Архивный рынок! Выходи, и удачи с бутылкой."));
    }

    [Fact]
    public void MarketKufLetsDanielInAndCrossingTheShopThresholdMakesItBakery()
    {
        // At z 4.3, by the shop door, before Куф has let him in.
        var play = City(100f, 4.3f, 0f, "marketSector", AtMarket);
        play.Run("key E", "wait 1");
        Assert.True(play.Saw("Сначала надо поговорить с Куфом."));
        // Moves him to z 0, turned toward Куф.
        Warp(100f, 0f, -33.7f);
        play.Run("wait 3", "key E", "wait 5", "key Digit1", "wait 3", "key E", "wait 3");
        Assert.True(play.Saw("Command: Ленточка на запястье"));
        Assert.False(play.Saw("Девочка на солнечном лугу")); // spent on the fare, not offered again
        play.Run("button Ленточка на запястье", "wait 5", "key E", "wait 1");
        Assert.True(play.Saw("Оставь запись и проходи."));
        // Ленточка на запястье is memory 1: its bit joins memory 0's, 1 + 2 = 3.
        Assert.Equal((true, 3), ((bool)Play.RunValue("inspectionPassed"), (int)Play.RunValue("spentMemories")));
        Warp(100f, 4.3f, 0f);
        // Back at the door, walking forward for 2 s carries him inward over the threshold, which
        // sets Bakery.
        play.Run("wait 0.5", "key E", "wait 1.5", "key W 2", "wait 0.5");
        Assert.Equal(Chapter.Bakery, Play.RunValue("chapter"));
        Assert.True(play.Saw("Показать Паху оставшиеся воспоминания."));
    }

    [Fact]
    public void BakeryPahRefusesTheLastMemoryThenTakesTheMotherOneAndLeavingMakesItReturning()
    {
        // 63 means memories 0 to 5 are spent, leaving memory 6 and the mother memory.
        var play = City(100f, 8.5f, 0f, "marketSector", ("chapter", Chapter.Bakery), ("transitPaid", true),
            ("inspectionPassed", true), ("spentMemories", 63));
        var door = Play.Story<DragDoor>("shopDoor"); // Daniel came in through it
        door.enabled = true;
        door.Open();
        play.Run("key E", "wait 4.5");
        Assert.True(play.Saw("Стоит 90 майндкоинов."));
        play.Run("key Digit1", "wait 2", "key E", "wait 3");
        Assert.True(play.Saw("Command: Запах старого спортзала"));
        Assert.False(play.Saw("Последнее воспоминание о маме")); // not while another memory is left
        play.Run("button Запах старого спортзала", "wait 3", "key E", "wait 3", "key E", "wait 3");
        // Пах refuses the gym memory, and with it spent Daniel has nothing left to show.
        Assert.True(play.Saw("Нет. На перчатке стёрлась нашивка, а по одному запаху я зал не найду."));
        Assert.True(play.Saw("Пусто. Я даже не помню, что хотел показать следующим."));
        // Only now is the mother memory offered, and the rest of the exchange plays out.
        play.Run("button Последнее воспоминание о маме", "wait 4", "key E", "wait 4", "key E", "wait 4", "key Digit1",
            "wait 4", "key E", "wait 4", "key E", "wait 4", "key E", "wait 1");
        // The memory is sold and the photo stays with Пах, on the counter, while the bread leaves
        // it.
        Assert.Equal((true, false), ((bool)Play.RunValue("memorySold"), (bool)Play.RunValue("hasMotherPhoto")));
        Assert.True(Play.Story<GameObject>("photoOnCounter").activeSelf && !Play.Story<GameObject>("shopBread").activeSelf);
        Assert.NotNull(Play.Find<AudioListener>().GetComponent<AudioLowPassFilter>()); // the memory interference
        // Play.Field reads BreadStoryView's private interference image.
        var overlay = ((RawImage)Play.Field(Play.Find<BreadStoryView>(), "interference")).gameObject;
        Assert.True(overlay.activeSelf);                                                 // settled, still on
        // Walking back for 2.5 s crosses the threshold outward.
        play.Run("key S 2.5", "wait 1");
        Assert.False(overlay.activeSelf);                                                // faded out outside
        Assert.Equal(Chapter.Returning, Play.RunValue("chapter"));
        Assert.False(Play.Story<GameObject>("milkShop").activeSelf);
        Assert.True(play.Saw("Сесть в обратный транспорт у места высадки."));
    }

    [Fact]
    public void ReturningRideGoesBackToTheStreetAndTheHomeLiftLoadsHouseInFinal()
    {
        // 127: every memory is spent and the mother one is sold.
        var play = City(101f, 0.5f, 90f, "marketSector", ("chapter", Chapter.Returning), ("transitPaid", true),
            ("inspectionPassed", true), ("memorySold", true), ("hasMotherPhoto", false), ("spentMemories", 127));
        // E at the market landing, then 12 s for the ride back.
        play.Run("key E", "wait 12");
        Assert.True((bool)Play.RunValue("returnedToStreet") && Play.Story<GameObject>("streetSector").activeSelf);
        Assert.True(play.Saw("Вернуться домой через жилой лифт."));
        // The inputs take him through the lobby to the home lift; the last "scene:" line shows
        // which scene loaded last.
        play.Run("drag 0 300", "wait 1", "key W 1.5", "wait 1.5", "mouse 900 0", "wait 0.3", "key E", "wait 3"); // through the lobby
        Assert.Equal("scene: House", play.Lines.Last(l => l.StartsWith("scene: ")));
        Assert.Equal(Chapter.Final, Play.Find<BreadStory>().Stage);
    }

    [Fact]
    public void AcceptsTakesOnlyEachGatesMemories()
    {
        var accepts = typeof(BreadStory).GetMethod("Accepts", Any);
        // Accepts is static, so it is invoked with a null target, for each memory index 0 to 6.
        int[] Taken(Role gate) => Enumerable.Range(0, 7).Where(i => (bool)accepts.Invoke(null, new object[] { gate, i })).ToArray();
        Assert.Equal(new[] { 0, 3, 4, 6 }, Taken(Role.Driver));
        Assert.Equal(new[] { 0, 1, 3, 4, 5, 6 }, Taken(Role.Inspector));
        // The baker accepts none of the seven memories.
        Assert.Empty(Taken(Role.Baker));
    }

    [Fact]
    public void AMemoryPaysOnlyOneGateAndEachGateOnlyOnce()
    {
        // A plain run with no prepared state.
        new Play(Scenes.City).Run("wait 1");
        Call("AcceptTravelStory", Role.Driver, 0);
        // The driver's gate is already paid, so memory 3 is not taken.
        Call("AcceptTravelStory", Role.Driver, 3); // already paid
        Assert.Equal((true, 1), ((bool)Play.RunValue("transitPaid"), (int)Play.RunValue("spentMemories")));
        // SetRun overwrites only the named fields; the paid fare and spentMemories 1 carry on, as
        // the next assertion shows.
        Play.SetRun(("chapter", Chapter.Market));
        Call("AcceptTravelStory", Role.Inspector, 0); // spent on the fare
        // Memory 2 is not in the inspector's set {0, 1, 3, 4, 5, 6}.
        Call("AcceptTravelStory", Role.Inspector, 2); // not taken here
        Assert.Equal((false, 1), ((bool)Play.RunValue("inspectionPassed"), (int)Play.RunValue("spentMemories")));
        Call("AcceptTravelStory", Role.Inspector, 1);
        // Memory 1 already paid the inspection (1 + 2 = 3), so memory 3 is turned away and
        // spentMemories stays 3.
        Call("AcceptTravelStory", Role.Inspector, 3);
        Assert.Equal((true, 3), ((bool)Play.RunValue("inspectionPassed"), (int)Play.RunValue("spentMemories")));
    }

    [Fact]
    public void TheMotherMemoryIsOfferedOnlyInTheShopOnceEveryOtherIsSpentAndSellsOnce()
    {
        new Play(Scenes.City).Run("wait 1");
        bool Offered() => (bool)typeof(BreadStory).GetProperty("CanOfferMotherMemory", Any).GetValue(Play.Find<BreadStory>());
        Play.SetRun(("chapter", Chapter.Market), ("spentMemories", 127));
        // In the market, even with every memory spent, the mother memory is not offered.
        Assert.False(Offered());
        Play.SetRun(("chapter", Chapter.Bakery), ("spentMemories", 126));
        // 126 lacks bit 0, so one memory is still unspent.
        Assert.False(Offered());
        // An exchange while the memory is not offered sells nothing.
        Call("ExchangeMotherPhoto");
        Assert.False((bool)Play.RunValue("memorySold"));
        Play.SetRun(("spentMemories", 127));
        Assert.True(Offered());
        Call("ExchangeMotherPhoto");
        // After the sale, the offer is closed.
        Assert.True((bool)Play.RunValue("memorySold") && !Offered());
    }

    [Fact]
    public void TheShopThresholdJudgesTheSideDanielLeavesItTowards()
    {
        var play = City(100f, 3f, 0f, "marketSector", AtMarket);
        // Each crossing starts Daniel at z 6 and then moves him to the tested side, with 0.1 s
        // after each warp for the threshold to register.
        Chapter Cross(float toZ)
        {
            Warp(100f, 6f, 0f);
            play.Run("wait 0.1");
            Warp(100f, toZ, 0f);
            play.Run("wait 0.1");
            return (Chapter)Play.RunValue("chapter");
        }
        Assert.Equal(Chapter.Market, Cross(7.5f)); // not before Куф lets him in
        Play.SetRun(("inspectionPassed", true));
        Assert.Equal(Chapter.Bakery, Cross(7.5f));
        Assert.Equal(Chapter.Market, Cross(4.5f)); // out without the milk
        Assert.Equal(Chapter.Bakery, Cross(7.5f));
        Play.SetRun(("memorySold", true));
        Assert.Equal(Chapter.Bakery, Cross(7.5f)); // inward again changes nothing
        // Outward after the sale gives Returning and hides the milk shop.
        Assert.Equal(Chapter.Returning, Cross(4.5f));
        Assert.False(Play.Story<GameObject>("milkShop").activeSelf);
    }
}
