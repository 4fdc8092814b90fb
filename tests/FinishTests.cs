/*
 * Drives whole rounds through Game's mouse commands and checks what follows a round: the receipt
 * with its stars, the extinguished ritual, moving between the two orders, the step-by-step lesson,
 * the quick menu with saved volumes, the sounds played and the triangle counts of drawn meshes.
 * PlayFirstOrder and PlaySecondOrder expect Start and SkipLesson to have run already, because
 * fitting the head is what starts the round and the candle. Each test builds and disposes its own
 * Game, so captured output and screen state do not carry over between tests.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

/// <summary>J11–J17: finishing, the next order, the lesson, the menu, sounds and drawing.</summary>
public sealed class FinishTests
{
    /// <summary>Plays the first order to the revive: the customer's shoulder joined for 2 or 3 stars, horns over the goal for 2.</summary>
    private static void PlayFirstOrder(Game game, int stars)
    {
        // The head goes in first; in RulesTests, placing the head is what starts the round.
        game.Drag("head_miller", "Гнездо 0", fit: true);
        game.Drag("torso_sack", "Гнездо 1", fit: true);
        game.Sew("Гнездо 0", "Гнездо 1");
        // Only with the customer's shoulder sewn to the torso can the round reach 2 or 3 stars;
        // for 1 star the shoulder is never dragged.
        if (stars > 1)
        {
            game.Drag("shoulder_r_miller", "Гнездо 2", fit: true);
            game.Sew("Гнездо 2", "Гнездо 1");
        }
        game.Drag("shin_l_tramp", "Чаша 1");
        game.Drag("forearm_l_clerk", "Чаша 2");
        // Bowl 3 gets horns for 2 stars and wings otherwise; the 3-star score mentions bowls
        // without excess, so the horns are what hold the round at 2.
        game.Drag(stars == 2 ? "horns_goat" : "wings_bat", "Чаша 3");
        game.Click("Оживить");
    }

    private static void PlaySecondOrder(Game game)
    {
        game.Drag("head_baron", "Гнездо 0", fit: true);
        // Each pair is a part and the slot number it is fitted into, ending with the tail in slot
        // 12.
        foreach (var (part, slot) in new[] { ("torso_sack", 1), ("shoulder_r_smith", 2), ("forearm_r_baron", 4), ("tail_rat", 12) })
            game.Drag(part, "Гнездо " + slot, fit: true);
        game.Sew("Гнездо 0", "Гнездо 1");
        game.Sew("Гнездо 2", "Гнездо 1");
        game.Sew("Гнездо 4", "Гнездо 2");
        game.Sew("Гнездо 12", "Гнездо 1");
        // Seven offerings fill bowls 1 to 7 in array order.
        string[] offerings = { "thigh_r_apothecary", "thigh_l_tramp", "shin_r_soldier", "forearm_l_clerk", "wings_bat", "shoulder_l_smith", "shin_l_tramp" };
        for (int bowl = 0; bowl < offerings.Length; bowl++)
            game.Drag(offerings[bowl], $"Чаша {bowl + 1}");
        game.Click("Оживить");
    }

    [Theory]
    [InlineData(3, "Все части заказчика, чаши без избытка")]
    [InlineData(2, "Все части заказчика в теле")]
    [InlineData(1, "Оживление удалось")]
    public void ReviveGivesTheReceiptWithStarsAndPortrait(int stars, string score)
    {
        using var game = new Game();
        game.Start();
        game.SkipLesson();
        PlayFirstOrder(game, stars);
        Assert.Equal(stars, game.Round.Stars);
        string screen = game.Screen;
        Assert.Contains("«Заказ выполнен»", screen);
        Assert.Contains($"«{score}»", screen);
        Assert.Contains("«Следующий заказ»", screen);
        // Searching only after the portrait's line makes sure the part and the head sprite are
        // matched inside the portrait, not on the table or in a basket.
        Assert.Contains("Часть 0 [", screen.Substring(screen.IndexOf("Портрет [")));
        Assert.Contains("sprite head_miller", screen.Substring(screen.IndexOf("Портрет [")));
        Assert.Contains("♪ Оживление", game.Output);
        // The first `stars` rating meshes take the lit colour and the rest take the dim one; for
        // stars = 2 that is lit, lit, dim.
        var ratings = (WorkshopIllustrationUI[])Game.Field(game.Scene.Workshop, "_ratingStars");
        Assert.Equal(Enumerable.Range(0, 3).Select(i => i < stars ? "#F9BE42FF" : "#705B4BFF"),
            ratings.Select(star => star.Mesh.Colors[0].ToString()));
        // Every star mesh has 30 triangles, whether it is lit or not.
        Assert.All(ratings, star => Assert.Equal(10 + 10 * 2, star.Mesh.TriangleCount));
    }

    [Fact]
    public void CandleGoingOutEndsTheRitualWithoutNext()
    {
        using var game = new Game();
        game.Start();
        game.SkipLesson();
        game.Drag("head_miller", "Гнездо 0", fit: true);
        // 240 seconds is the first order's full candle time, and RulesTests reads Seconds as 240,
        // so this wait burns it all down once the head has started the round.
        game.Do("wait 240");
        string screen = game.Screen;
        Assert.Contains("«Ритуал не завершён»", screen);
        Assert.Contains("свеча погасла раньше", screen);
        // A failed ritual offers no next-order button, only a retry.
        Assert.DoesNotContain("Следующий [", screen);
        Assert.Equal(WorkshopRound.Phase.Extinguished, game.Round.State);
        game.Click("Ещё раз");
        // Retrying reopens the first order's intro with the same customer.
        Assert.Contains("«Мельник Прохор»", game.Screen.Substring(game.Screen.IndexOf("Заказ [")));
    }

    [Fact]
    public void NextOrderAgainAndRestartOpenOrdersAndTheLastWraps()
    {
        using var game = new Game();
        game.Start();
        game.SkipLesson();
        // Restart from the table goes back to order 1's intro, so Start has to be clicked again
        // before play.
        game.Click("Заново");
        Assert.Contains("«Заказ 1 / 2»", game.Screen);
        Assert.Contains("«Мельник Прохор»", game.Screen.Substring(game.Screen.IndexOf("Заказ [")));
        game.Start();
        PlayFirstOrder(game, 3);
        game.Click("Следующий");
        Assert.Contains("«Заказ 2 / 2»", game.Screen);
        game.Start();
        PlaySecondOrder(game);
        Assert.Equal(3, game.Round.Stars);
        Assert.Contains("«Безупречно! Хвост виляет, рука фехтует. Герб рода спасён.»", game.Screen);
        Assert.Contains("«Сыграть ещё раз»", game.Screen);
        // After the last of the two orders, Next wraps round to order 1.
        game.Click("Следующий");
        Assert.Contains("«Заказ 1 / 2»", game.Screen);
    }

    [Fact]
    public void LessonFollowsThePlayerFromHeadToFinish()
    {
        using var game = new Game();
        game.Start();
        // Tip returns the first lesson-panel line; First throws if no panel is shown.
        string Tip() => game.Screen.Split('\n').First(line => line.StartsWith("Совет ["));
        // The head lies in the customer's basket, bottom left: the panel takes the bottom right.
        Assert.Contains("Совет мастера [1462,18 1902,258]", game.Screen);
        // Outside its holes the spotlight blocks the pointer.
        game.Drag("torso_sack", "Гнездо 1");
        // The spotlight blocked the torso drag, so slot 1 stays empty.
        Assert.Null(game.Round.PartAt(1));
        // A hand drag with no turning keeps the head at its current angle, and while the head is
        // held the tip asks for the angle.
        game.Do(Game.Move(game.Grab("head_miller")), "down left", Game.Move(game.At("Гнездо 0")));
        Assert.Contains("Подберите угол", Tip());
        game.Do("up left");
        // Dropped at a wrong angle, the table refreshes its tools; they stay under the spotlight.
        game.Click("Игла с нитью");
        Assert.Contains("«Игла с нитью     ·     Ножницы»", game.Screen);
        game.Drag("head_miller", "Гнездо 0", fit: true);
        Assert.Contains("Следите за временем", Tip());
        // The clock does not run during the lesson, so three seconds still leave 4:00.
        game.Do("wait 3");
        Assert.Contains("«4:00»", game.Screen);
        // Each Next click moves on one tip, in this order, before the lesson asks for the torso.
        foreach (string tip in new[] { "Наполните чаши", "Учитывайте связи", "Соберите тело по заказу", "Установите туловище" })
        {
            game.Click("Дальше");
            Assert.Contains(tip, Tip());
        }
        game.Drag("torso_sack", "Гнездо 1", fit: true);
        Assert.Contains("Возьмите иглу", Tip());
        game.Click("Игла с нитью");
        Assert.Contains("Сшейте голову и туловище", Tip());
        game.Sew("Гнездо 0", "Гнездо 1");
        Assert.Contains("Разрежьте шов, если ошиблись", Tip());
        game.Click("Дальше");
        Assert.Contains("Завершите ритуал", Tip());
        Assert.Contains("«За работу»", game.Screen);
        // The last Next closes the lesson, and only then does the clock run: one second brings it
        // to 3:59.
        game.Click("Дальше");
        Assert.DoesNotContain("Совет [", game.Screen);
        game.Do("wait 1");
        Assert.Contains("«3:59»", game.Screen);
    }

    [Fact]
    public void QuickMenuFreezesTheTableAndKeepsTheVolumes()
    {
        // Deleting the saved prefs file makes the first Game start from default volumes, so the
        // values checked later can only come from the slider moves in this test.
        string prefs = Path.Combine(Game.Prefs, "prefs.json");
        if (File.Exists(prefs)) File.Delete(prefs);
        using (var game = new Game())
        {
            game.Start();
            game.SkipLesson();
            game.Drag("head_miller", "Гнездо 0", fit: true);
            // The candle does not burn while the menu is open: two seconds still leave 4:00.
            game.Click("Меню");
            Assert.Contains("Настройки [", game.Screen);
            game.Do("wait 2");
            Assert.Contains("«4:00»", game.Screen);
            // One click and one drag on the menu's sliders; the checks below expect sounds at 0.5
            // and music at 0.8.
            game.Do("move 1030 630", "down left", "up left", "move 1000 550", "down left", "move 1120 550", "up left");
            Assert.True(game.Scene.Mixer.GetFloat("SoundsVolume", out float sounds));
            // The mixer holds decibels, 20·log10 of the linear level: 0.5 gives about -6.02 dB and
            // 0.8 about -1.94 dB, each checked to within 0.1.
            Assert.Equal(20f * Mathf.Log10(0.5f), sounds, 0.1f);
            Assert.True(game.Scene.Mixer.GetFloat("MusicVolume", out float music));
            Assert.Equal(20f * Mathf.Log10(0.8f), music, 0.1f);
            // Escape closes the menu and the clock starts again, so two seconds now bring it to
            // 3:58.
            game.Do("key escape");
            Assert.DoesNotContain("Настройки [", game.Screen);
            game.Do("wait 2");
            Assert.Contains("«3:58»", game.Screen);
            game.Click("Меню");
            // A click away from the panel closes the menu as well.
            game.Click(new Vector2(200f, 200f));
            Assert.DoesNotContain("Настройки [", game.Screen);
        }
        // A new Game, before Start, must already have the sounds level read back from the prefs
        // file that the first Game wrote.
        using (var game = new Game())
        {
            Assert.True(game.Scene.Mixer.GetFloat("SoundsVolume", out float sounds));
            Assert.Equal(20f * Mathf.Log10(0.5f), sounds, 0.1f);
            game.Click("Меню");
            game.Click("Выход");
            // The exit button sets the application's quitting flag.
            Assert.True(Application.IsQuitting);
        }
    }

    [Fact]
    public void SoundsPlayForMusicButtonsSheetsAndPlacement()
    {
        using var game = new Game();
        game.Start();
        game.Drag("head_miller", "Гнездо 0", fit: true);
        // The order is checked exactly: three paper rustles, the music loop, a click, the candle
        // loop, then the placement sound. RemoveEmptyEntries drops the empty piece after the last
        // newline.
        Assert.Equal(new[] { "♪ Шелест бумаги", "♪ Шелест бумаги", "♪ loop Музыка мастерской", "♪ Щелчок",
            "♪ loop Треск свечей", "♪ Шелест бумаги", "♪ Деталь на месте" }, game.Output.Split('\n', System.StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void MeshesAreBuiltForBasketsCandleShadeSpotlightAndTools()
    {
        using var game = new Game();
        game.Start();
        // Last takes the most recently drawn graphic with that name.
        int Triangles(string name) => UnityEngine.UI.CanvasUpdate.Drawn().Last(graphic => graphic.name == name).Mesh.TriangleCount;
        Assert.True(Triangles("Своя корзина") > 20);
        Assert.Equal(3, Triangles("Огарок"));
        Assert.Equal(64, Triangles("Тень"));
        // The lesson overlay is counted before SkipLesson, while it is still drawn.
        Assert.Equal(8 * 2 + 4 * 2 + 4 * 2, Triangles("Слой обучения"));
        game.SkipLesson();
        game.Drag("head_miller", "Гнездо 0", fit: true);
        game.Click("Игла с нитью");
        // The needle is taken and moved over slot 0 before the thread layer is counted.
        game.Do(Game.Move(game.At("Гнездо 0")));
        Assert.Equal(4 * 2 + 12 * 2, Triangles("Слой нитей"));
    }
}
