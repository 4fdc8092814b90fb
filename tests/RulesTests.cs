/*
 * Tests WorkshopRound and the order, parts and modifier assets directly, with no scene and no
 * mouse: loading and clamping of shipped and edited JSON, the order-check messages, and the
 * round's rules for moving, fitting, turning, sewing, lighting candles, reviving and burning the
 * candle. Most tests get a round from Accepted, since MovePart refuses a move before AcceptOrder.
 * They then move the head from the last place into BODY, which starts the round. Place finds parts
 * by title, so tests need not know how the stock is laid out.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>J18, the game's data, and the rules of a round that the table jobs rest on.</summary>
public sealed class RulesTests
{
    private static WorkshopOrdersSO Shipped => Resources.Load<WorkshopOrdersSO>("WorkshopOrders");
    /// <summary>
    /// One point used for every seam hole here; only a NaN point is shown to be refused.
    /// </summary>
    private static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);

    private static WorkshopRound Accepted(int order = 0)
    {
        var round = new WorkshopRound(Shipped, order);
        round.AcceptOrder();
        return round;
    }

    /// <summary>
    /// Returns the first place holding a part with this title; First throws if there is none.
    /// </summary>
    private static int Place(WorkshopRound round, string title) =>
        Enumerable.Range(0, round.PlaceCount).First(place => round.PartAt(place)?.Title == title);

    /// <summary>The first order with its head fitted, torso and customer's shoulder fitted in their slots.</summary>
    private static WorkshopRound Assembled()
    {
        WorkshopRound round = Accepted();
        // The customer's head lies in the last place, and moving it into BODY starts the round.
        round.MovePart(round.PlaceCount - 1, WorkshopRound.BODY);
        round.MovePart(Place(round, "Торс в мешковине"), 1);
        round.MovePart(Place(round, "Правое плечо мельника"), 2);
        return round;
    }

    [Fact]
    public void ShippedAssetsLoadWithReferencesAndOlderFieldNames()
    {
        WorkshopOrdersSO book = Shipped;
        // Same shows that the book's catalog reference resolves to the one loaded asset.
        Assert.Same(Resources.Load<WorkshopPartsSO>("WorkshopParts"), book.PartsCatalog);
        WorkshopEssencesSO modifiers = book.Modifiers;
        // Entry order fixes the essence indices: blood is 0, humanity 1, magic 2.
        Assert.Equal(new[] { "blood", "humanity", "magic" }, modifiers.Entries.Select(entry => entry.Id));
        Assert.Equal("Токсичность", modifiers.Entries[1].Icon.name);
        WorkshopPartsSO parts = book.PartsCatalog;
        Assert.Equal(1, parts.Find("shoulder_r_miller").Value(WorkshopEssencesSO.BLOOD, modifiers));
        Assert.Equal(1, parts.Find("forearm_l_clerk").Value(WorkshopEssencesSO.TOXICITY, modifiers));
        Assert.Equal(2, parts.Find("tail_rat").Value(WorkshopEssencesSO.TOXICITY, modifiers));
        Assert.Equal(3, parts.Find("horns_goat").Value(WorkshopEssencesSO.MAGIC, modifiers));
        Assert.True(parts.Find("torso_sack").Sprite.texture.isReadable);
        WorkshopOrdersSO.Order first = book.GetOrder(0);
        // Goals are read per essence id in that order; the first order asks for 2 blood, 1
        // humanity and 2 magic across its three candles.
        Assert.Equal(new[] { 2, 0, 0 }, new[] { "blood", "humanity", "magic" }.Select(first.Candles[0].Goal));
        Assert.Equal(new[] { 0, 1, 0 }, new[] { "blood", "humanity", "magic" }.Select(first.Candles[1].Goal));
        Assert.Equal(new[] { 0, 0, 2 }, new[] { "blood", "humanity", "magic" }.Select(first.Candles[2].Goal));
        // Problem returns null for every shipped order.
        Assert.All(Enumerable.Range(0, book.OrderCount), order => Assert.Null(book.GetOrder(order).Problem(parts)));
    }

    [Fact]
    public void GoalsAndValuesStayWithinTheirLimits()
    {
        // The edited book mixes the newer _requirements list with the older _essence and
        // _threshold fields, and the part mixes the older _blood and _magic with a _values list.
        WorkshopOrdersSO book = Game.Book(
            "{\"_partsCatalog\": \"WorkshopParts\", \"_modifiers\": \"WorkshopEssences\", \"_orders\": [{\"_candles\": [" +
            "{\"_requirements\": [{\"_id\": \"blood\", \"_value\": 15}, {\"_id\": \"magic\", \"_value\": -2}]}, {\"_essence\": 2, \"_threshold\": 4}]}]}",
            "{\"_parts\": [{\"_id\": \"odd\", \"_blood\": 2, \"_magic\": 1, \"_values\": [{\"_id\": \"blood\", \"_value\": -1}, {\"_id\": \"humanity\", \"_value\": 9}]}]}");
        WorkshopOrdersSO.Order order = book.GetOrder(0);
        // A goal of 15 is cut to 10, -2 is raised to 0, and an essence that is not named reads 0.
        Assert.Equal(10, order.Candles[0].Goal("blood"));
        Assert.Equal(0, order.Candles[0].Goal("magic"));
        Assert.Equal(0, order.Candles[0].Goal("humanity"));
        // _essence 2 with _threshold 4 reads as magic 4, index 2 in the modifier order.
        Assert.Equal(new[] { 0, 0, 4 }, new[] { "blood", "humanity", "magic" }.Select(order.Candles[1].Goal));
        WorkshopPartsSO.Part odd = book.PartsCatalog.Find("odd");
        // For the part, blood -1 from _values wins over the older _blood 2 and is raised to 0,
        // humanity 9 is cut to 3, and magic keeps the older 1.
        Assert.Equal(new[] { 0, 3, 1 }, new[] { "blood", "humanity", "magic" }.Select(id => odd.Value(id, book.Modifiers)));
        // An order with no time set gets 240 seconds.
        Assert.Equal(240, order.Seconds);
    }

    [Fact]
    public void OrderProblemNamesEveryFault()
    {
        // ShippedBook adds a third order after the two shipped ones, so index 2 is the broken one
        // and index 0 is still valid.
        WorkshopOrdersSO book = Game.Book(Game.ShippedBook(orders =>
        {
            orders.Add(System.Text.Json.Nodes.JsonNode.Parse(
                "{\"_headId\": \"head_miller\", \"_required\": \"Торс, Рога\", \"_stock\": [{\"_partId\": \"nothing\"}, " +
                "{\"_partId\": \"torso_sack\", \"_count\": 0}, {\"_partId\": \"horns_goat\"}], \"_candles\": [" +
                string.Join(",", Enumerable.Repeat("{}", 11)) + "]}"));
        }));
        Assert.Null(book.GetOrder(0).Problem(book.PartsCatalog));
        // With no catalog, the whole result is the catalog message.
        Assert.Equal("Назначьте каталог частей тела для книги заказов.", book.GetOrder(0).Problem(null));
        // All faults come in one string, one per line in this order: the missing Торс (its only
        // stock entry has count 0), 11 candles outside 3 to 10, the stock entry check, and the
        // shortfall with only 1 part available.
        Assert.Equal(string.Join("\n",
            "Недостающие части тела\n• Торс",
            "В ритуале должно быть от 3 до 10 свечей.",
            "Проверьте выбранные части тела и количество экземпляров.",
            "Для обязательных гнёзд и чаш нужно 13 частей тела, доступно 1."), book.GetOrder(2).Problem(book.PartsCatalog));
    }

    [Fact]
    public void PartsMoveOnlyWhileArrangingAndSwapWithinTheUsedPlaces()
    {
        var round = new WorkshopRound(Shipped, 0);
        // No move is allowed before AcceptOrder.
        Assert.False(round.MovePart(23, 13));
        round.AcceptOrder();
        // Place 23 holds the torso at first; after the move it is the empty loose place.
        Assert.True(round.MovePart(23, 13));
        Assert.Equal("Торс в мешковине", round.PartAt(13).Title);
        Assert.Equal(23, round.EmptyLoosePlace());
        // A move from the now empty place fails.
        Assert.False(round.MovePart(23, 14));
        Assert.False(round.MovePart(24, 16));
        // A move to a place at or past PlaceCount fails.
        Assert.False(round.MovePart(24, round.PlaceCount));
        // A move onto a taken place swaps: the torso goes back to 24 and the shin to 13.
        Assert.True(round.MovePart(24, 13));
        Assert.Equal("Торс в мешковине", round.PartAt(24).Title);
        Assert.Equal("Левая голень бродяги", round.PartAt(13).Title);
    }

    [Fact]
    public void HeadFitsWithinTheToleranceAndLatchesTheStart()
    {
        WorkshopRound round = Accepted();
        int head = round.PlaceCount - 1;
        // An offset of 20 fits the head slot, -21 does not.
        Assert.True(round.FitsBody(head, WorkshopRound.BODY, 20f));
        Assert.False(round.FitsBody(head, WorkshopRound.BODY, -21f));
        // Place 23 still holds the torso, which fits neither slot 1 at 180 degrees nor the head
        // slot.
        Assert.False(round.FitsBody(23, 1, 180f));
        Assert.False(round.FitsBody(23, WorkshopRound.BODY, 0f));
        // A head dropped 30 degrees off goes into BODY without starting the round; the -25 turn
        // brings it inside the tolerance, and that starts it.
        Assert.True(round.MovePart(head, WorkshopRound.BODY, 30f));
        Assert.False(round.Started);
        Assert.True(round.RotateBody(WorkshopRound.BODY, -25f));
        Assert.True(round.Started);
        Assert.Equal(WorkshopRound.Phase.Working, round.State);
        // Once the round has started the head is locked, so it can neither move nor turn.
        Assert.True(round.IsLocked(WorkshopRound.BODY));
        Assert.False(round.MovePart(WorkshopRound.BODY, 23));
        Assert.False(round.RotateBody(WorkshopRound.BODY, 90f));
    }

    [Fact]
    public void RotationKeepsTheOffsetInRangeAndWingsPointDown()
    {
        WorkshopRound round = Accepted();
        // The wings go into slot 10 and fit there at offset 0.
        Assert.True(round.MovePart(Place(round, "Крылья нетопыря"), 10));
        Assert.True(round.FitsBody(10, 10, 0f));
        // A 170-degree turn is allowed, a further 30 is refused, and the stored offset then reads
        // -160.
        Assert.True(round.RotateBody(10, 170f));
        Assert.False(round.RotateBody(10, 30f));
        Assert.Equal(-160f, round.BodyOffset(10), 3);
        // A turn of place 13 is refused.
        Assert.False(round.RotateBody(13, 10f));
    }

    [Fact]
    public void SeamsJoinParentSlotsInAlternatingHolesUntilCut()
    {
        WorkshopRound round = Accepted();
        round.MovePart(Place(round, "Торс в мешковине"), 1);
        round.MovePart(Place(round, "Правое плечо мельника"), 2);
        // A seam needs a started round, so it is null before the head is placed.
        Assert.Null(round.StartSeam(2, Centre, 1, Centre));
        round.MovePart(round.PlaceCount - 1, WorkshopRound.BODY);
        Assert.True(round.Started);
        // Slots 0 and 2 cannot be sewn directly.
        Assert.False(round.CanStartSeam(0, 2));
        Assert.Null(round.StartSeam(1, new Vector2(float.NaN, 0f), 0, Centre));
        WorkshopRound.Seam seam = round.StartSeam(1, Centre, 0, Centre);
        Assert.NotNull(seam);
        // The same pair cannot be started again in reverse order.
        Assert.Null(round.StartSeam(0, Centre, 1, Centre));
        // Pierces alternate starting from the slot given first to StartSeam, so slot 0 is refused
        // until slot 1 is pierced.
        Assert.False(round.Pierce(seam, 0, Centre));
        Assert.True(round.Pierce(seam, 1, Centre));
        // BodyReady is 1 after one pierce and 2 when the seam is complete; a cut drops it back to
        // 1.
        Assert.Equal(1, round.BodyReady);
        Assert.True(round.Pierce(seam, 0, Centre));
        Assert.True(seam.Complete);
        // A complete seam takes no more holes and locks the torso slot.
        Assert.False(round.Pierce(seam, 1, Centre));
        Assert.Equal(2, round.BodyReady);
        Assert.True(round.IsLocked(1));
        Assert.False(round.MovePart(1, 23));
        // A seam can be cut once; a second cut fails, and the slot is unlocked again.
        Assert.True(round.Cut(seam));
        Assert.False(round.Cut(seam));
        Assert.False(round.IsLocked(1));
        Assert.Equal(1, round.BodyReady);
    }

    [Fact]
    public void CandlesAddLinkedBowlsAndLightOnlyOnceStarted()
    {
        // Order 1 is the second shipped order, whose bowls start at place 13.
        WorkshopRound round = Accepted(1);
        round.MovePart(Place(round, "Правое бедро аптекаря"), 13);
        round.MovePart(Place(round, "Левое бедро бродяги"), 14);
        round.MovePart(Place(round, "Правая голень солдата"), 15);
        // Each candle adds up blood from its linked bowls, here 2, 2 and 1.
        Assert.Equal(2, round.CandleValue(0, "blood"));
        Assert.Equal(2, round.CandleValue(1, "blood"));
        Assert.Equal(1, round.CandleValue(2, "blood"));
        // Values are counted before the start, but no candle lights until the head is placed.
        Assert.False(round.IsLit(0));
        round.MovePart(round.PlaceCount - 1, WorkshopRound.BODY);
        Assert.Equal(3, round.Lit);
        // Swapping bowl 15's part for the horns puts out candle 2, leaving two lit.
        round.MovePart(15, Place(round, "Рога козла"));
        Assert.False(round.IsLit(2));
        Assert.Equal(2, round.Lit);
    }

    [Fact]
    public void ReviveWaitsForAReadyBodyAndRatesIt()
    {
        WorkshopRound round = Assembled();
        // Before the head and torso are sewn the body is not ready, so reviving changes nothing.
        round.ReviveBody();
        Assert.Equal(WorkshopRound.Phase.Working, round.State);
        WorkshopRound.Seam seam = round.StartSeam(0, Centre, 1, Centre);
        round.Pierce(seam, 0, Centre);
        round.Pierce(seam, 1, Centre);
        round.MovePart(Place(round, "Левая голень бродяги"), 13);
        round.MovePart(Place(round, "Левое предплечье писаря"), 14);
        round.MovePart(Place(round, "Рога козла"), 15);
        Assert.True(round.Ready);
        // Reviving a ready body returns to Accepted with 1 star, because the shoulder is placed
        // but not sewn, and it clears the bowls and candles.
        round.ReviveBody();
        Assert.Equal(WorkshopRound.Phase.Accepted, round.State);
        Assert.Equal(1, round.Stars);
        Assert.Null(round.PartAt(13));
        Assert.False(round.IsLit(0));
    }

    [Fact]
    public void CandleBurnsOnlyWhileWorkingAndGoesOutAtZero()
    {
        WorkshopRound round = Accepted();
        // Before the start, ticking leaves the full 240 seconds.
        round.TickCandle(10f);
        Assert.Equal(240f, round.Seconds);
        round.MovePart(round.PlaceCount - 1, WorkshopRound.BODY);
        round.TickCandle(100f);
        Assert.Equal(140f, round.Seconds);
        // Going past zero stops at zero, puts out the candle and ends arranging.
        round.TickCandle(1000f);
        Assert.Equal(0f, round.Seconds);
        Assert.Equal(WorkshopRound.Phase.Extinguished, round.State);
        Assert.False(round.CanArrange);
        Assert.False(round.MovePart(23, 13));
    }
}
