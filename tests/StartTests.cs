/*
 * Plays the game from the menu through a scripted input sequence and checks that the House scene
 * loads and the opening wake-up lines appear.
 */
using DontBuyMilk.Host;
using Xunit;

namespace DontBuyMilk.Tests;

public class StartTests
{
    [Fact]
    public void PlayLoadsTheHouseAndWakesDaniel()
    {
        var play = new Play().Run("button Play", "wait 6", "key E", "wait 6");
        Assert.Contains("scene: House", play.Lines);
        // Passing each line as the assertion message means a failure names the text that was never
        // seen.
        foreach (string line in new[] { "Новый день", "Новый мир...", "Нажми E, чтобы встать с кровати",
                     "Так что там у нас, на повестке дня!", "Посмотреть новости" })
            Assert.True(play.Saw(line), line);
    }
}
