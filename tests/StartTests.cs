/*
 * Checks the intro before Start: the first order's note, its bowls and both baskets, the messages
 * for broken order books that stop Start from opening a round, and that Start closes the intro,
 * opens the lesson and starts the candle sound.
 */
using UnityEngine;
using Xunit;

/// <summary>J1–J3: opening an order, the order check and accepting it, from the start.</summary>
public sealed class StartTests
{
    [Fact]
    public void FirstOrderOpensWithTheOpeningNoteBowlsAndBothBaskets()
    {
        using var game = new Game();
        string screen = game.Screen;
        Assert.Contains("«Заказ 1 / 2»", screen);
        Assert.Contains("«Мельник Прохор»", screen);
        Assert.Contains("НЕ ВЗДУМАЙ ПРИНИМАТЬ ЗАКАЗЫ", screen);
        // The first order has three bowls, so no fourth is listed.
        Assert.Contains("Чаша 3 ", screen);
        Assert.DoesNotContain("Чаша 4 ", screen);
        // Stock lies in the own basket (top), the customer's shoulder and head in the other.
        Assert.True(game.At("torso_sack").y > 590f);
        Assert.True(game.At("head_miller").y < 480f);
        Assert.True(game.At("shoulder_r_miller").y < 480f);
    }

    [Fact]
    public void BrokenBooksSayWhatToCheckAndKeepStartShut()
    {
        // Three broken books in turn: one with no orders, one with no modifiers, then an order
        // with a torso as its head, an unknown required name and only two candles.
        using (var game = new Game(Game.Book("{\"_partsCatalog\": \"WorkshopParts\", \"_modifiers\": \"WorkshopEssences\"}")))
            Assert.Contains("«В книге нет заказов.»", game.Screen);
        using (var game = new Game(Game.Book("{\"_partsCatalog\": \"WorkshopParts\", \"_orders\": [{}]}")))
            Assert.Contains("«Назначьте модификаторы в книге заказов.»", game.Screen);
        using (var game = new Game(Game.Book(
            "{\"_partsCatalog\": \"WorkshopParts\", \"_modifiers\": \"WorkshopEssences\", \"_orders\": [" +
            "{\"_headId\": \"torso_sack\", \"_required\": \"ПравоеПредплечье\", \"_candles\": [{}, {}]}]}")))
        {
            string screen = game.Screen;
            Assert.Contains("«Проверьте заказ»", screen);
            Assert.Contains("Голова заказчика", screen);
            Assert.Contains("В ритуале должно быть от 3 до 10 свечей.", screen);
            Assert.Contains("Правое плечо", screen);
            Assert.Contains("доступно 0", screen);
            // Start does nothing while the order has problems: no round is made and the check
            // stays on screen.
            game.Click("Начать");
            Assert.Null(game.Round);
            Assert.Contains("«Проверьте заказ»", game.Screen);
        }
    }

    [Fact]
    public void StartClosesTheIntroAndBeginsTheLesson()
    {
        using var game = new Game();
        game.Start();
        string screen = game.Screen;
        Assert.DoesNotContain("Принять заказ", screen);
        Assert.Contains("«Начните с головы»", screen);
        Assert.Contains("♪ loop Треск свечей", game.Output);
    }
}
