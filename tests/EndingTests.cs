using System.Linq;
using DontBuyMilk.Host;
using DontBuyMilk.Story;
using UnityEngine;
using Xunit;
using Role = DontBuyMilk.Story.BreadStoryPoint.Role;

namespace DontBuyMilk.Tests;

public class EndingTests
{
    // The run as the home lift leaves it (chapter Final, the milk bought with the last memory), then House loads:
    // Daniel stands on the home landing facing the flat door.
    static Play Final(int attitude = 0, bool sold = true, bool tasted = false) =>
        Play.Prepared(Scenes.House, ("chapter", BreadStory.Chapter.Final), ("awake", true), ("hasMarketAddress", true),
            ("found", 127), ("memorySold", sold), ("tasted", tasted), ("attitude", attitude)).Run("wait 2");

    static void Place(Vector3 position, float yaw) => Play.Find<PlayerController>().WarpTo(position, yaw);

    // Taps A/D over the dial as a player searching would; each 0.1 s tap moves the knob a little, then it rests
    // long enough to lock a station it stops on, wherever the three random stations fall.
    static string[] Tune() => Enumerable.Repeat(new[] { "key A 0.1", "wait 0.5" }, 20)
        .Concat(Enumerable.Repeat(new[] { "key D 0.1", "wait 0.5" }, 40))
        .Concat(Enumerable.Repeat(new[] { "key A 0.1", "wait 0.5" }, 30)).SelectMany(c => c).ToArray();

    // Тири's glad variant, the milk, the dial's three stations, the mother's messages, the reply, Тири's tea in the
    // credits, the ending texts, the menu, and a new Play waking in bed.
    [Fact]
    public void TheMilkTheTelevisionAndTheReplyEndInTheCreditsAndTheMenu()
    {
        var play = Final(attitude: 1).Run("mouse 1071 0", "wait 0.3", "key E", "wait 3", "key E", "wait 1");
        Assert.True(play.Saw("Line: Вернулся! Заходи вечером, чайник уже стоит."));

        Place(new Vector3(1.8f, 0f, 5.5f), 0f);               // a metre from the milk on the kitchen table
        play.Run("mouse 0 -387", "wait 0.5", "key E", "wait 5", "key E", "wait 4", "key E", "wait 1");
        Assert.True(play.Saw("Objective Label: Настроить телевизор на канал с квитанции."));

        Place(new Vector3(-3f, 0f, 0f), 90f);                 // the bed's view of the TV
        play.Run("wait 0.5", "key E", "wait 5");
        var screen = Play.Story<GameObject>("portraitScreen").GetComponent<Renderer>();
        Material signal = screen.sharedMaterial;                // the receiver's signal in place of the screen's own
        float Signal(string name) => (float)signal.values[Shader.PropertyToID(name)];
        Assert.Equal("EarthReceiver", signal.name);
        float noise = Signal("_Reception");
        play.Run(Tune()).Run("wait 25");
        Assert.True(noise < 1f && Signal("_Reception") == 1f && Signal("_Stable") == 1f, $"{noise}");
        Assert.NotSame(signal, screen.sharedMaterial);
        foreach (string line in new[] { "…ты кружку опять у самого края оставил…", "…я всё пытаюсь вспомнить, каким ты уехал…",
                     "…Даня? Если слышишь, оставь мне хоть слово…", "Земная станция. Сохранённое сообщение.",
                     "Я проверяю приёмник по воскресеньям.", "Пока тебя нет, из неё никто не пьёт.", "Нажмите запись" })
            Assert.True(play.Saw(line), line);

        play.Run("key Digit2", "wait 5", "key E", "wait 4", "key E", "wait 15");
        Assert.True(play.Saw("Line: Расскажи, каким я был дома."));
        string[] end = { "Line: Я чай принёс.", "Ending: Сообщение отправлено.", "Ending: Земная станция примет сообщение в воскресенье.", "scene: Menu" };
        int at = play.Lines.IndexOf("scene: House");
        foreach (string line in end) Assert.True((at = play.Lines.FindIndex(at + 1, l => l.StartsWith(line))) > 0, line);

        play.Run("button Play", "wait 6");                     // a fresh run wakes in bed again
        Assert.Equal(BreadStory.Chapter.Home, Play.RunValue("chapter"));
        Assert.Contains(play.Lines.Skip(at), l => l.Contains("Новый день"));
    }

    // Before the tasting the TV only remarks; FinishStory does nothing before the sale or the tasting.
    [Fact]
    public void NothingEndsBeforeTheSaleAndTheTasting()
    {
        var play = Final(tasted: false);
        Place(new Vector3(-3f, 0f, 0f), 90f);
        play.Run("wait 0.5", "key E", "wait 3");
        Assert.True(play.Saw("Сначала попробую молоко. Потом наберу номер с квитанции."));
        Assert.False(play.Saw("sound: TV static"));

        foreach (var (sold, tasted) in new[] { (true, false), (false, true) })
        {
            play = Final(sold: sold, tasted: tasted);
            Play.Find<BreadStory>().FinishStory();
            play.Run("wait 12");
            Assert.Equal(BreadStory.Chapter.Final, Play.RunValue("chapter"));
            Assert.False(play.Saw("Ending:"));
            Assert.Equal("scene: House", play.Lines.Last(l => l.StartsWith("scene:")));
        }
    }

    // Each character's verdict counts once and by one step at most; Тири's final variant follows the sign.
    [Fact]
    public void TheAttitudeCountsOncePerCharacterClampedAndPicksTheNeighboursVariant()
    {
        var play = Final();
        var story = Play.Find<BreadStory>();
        story.ChangeAttitude(Role.Neighbor, 5);
        story.ChangeAttitude(Role.Neighbor, -1);
        Assert.Equal(1, Play.RunValue("attitude"));
        story.ChangeAttitude(Role.Driver, -3);
        story.ChangeAttitude(Role.Inspector, -1);
        Assert.Equal(-1, Play.RunValue("attitude"));
        play.Run("mouse 1071 0", "wait 0.3", "key E", "wait 3", "key E", "wait 1");
        Assert.True(play.Saw("Line: Мне обязательно знать? Вот и мне не обязательно."));

        story.ChangeAttitude(Role.Baker, 1);
        play.Run("key E", "wait 3", "key E", "wait 1");
        Assert.True(play.Saw("Line: А, это ты. Молоко купил? Ну и хорошо."));
    }
}
