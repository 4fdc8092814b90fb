/*
 * Plays the table with the mouse through Game after skipping the lesson and placing the head. It
 * covers moving, swapping and selecting parts, turning with the right button and the slot's fit
 * colours, the clock, flame and shade, sewing with the needle, cutting with scissors, candle links
 * and requirement notes, and the hover tooltip. Started hands back an undisposed Game for a using
 * declaration. The scene's private fields are read through Game.Field to check state the text
 * screen does not show.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>J4–J10: the table played by mouse from the start.</summary>
public sealed class TableTests
{
    private static Game Started(WorkshopOrdersSO book = null)
    {
        var game = new Game(book);
        game.Start();
        game.SkipLesson();
        // The baron's head is used whenever a book is passed, which suits only books whose first
        // order is the baron's, like the one in the linked-bowls test.
        game.Drag(book == null ? "head_miller" : "head_baron", "Гнездо 0", fit: true);
        return game;
    }

    [Fact]
    public void PartsMoveSwapAndStayWhereTheyAreFixed()
    {
        using var game = Started();
        game.Drag("torso_sack", "Чаша 1");
        // Dropping onto a taken bowl swaps: the shin takes place 13 and the torso is moved out to
        // the left side.
        game.Drag("shin_l_tramp", "Чаша 1");
        Assert.Equal("Левая голень бродяги", game.Round.PartAt(13).Title);
        Assert.True(game.At("torso_sack").x < 540f);
        // Click a part, then a target; then click the table with a part selected.
        game.Click(game.Grab("torso_sack"));
        game.Click("Гнездо 1");
        Assert.Equal("Торс в мешковине", game.Round.PartAt(1).Title);
        // A selected body slot that holds a part shows the selection tint.
        game.Click("Гнездо 1");
        Assert.Contains("Подложка 1 [960,540 1040,640] color #6D5B3EFF", game.Screen);
        game.Click("Гнездо 1");
        game.Click(game.Grab("wings_bat"));
        game.Click(new Vector2(280f, 535f));
        // The wings' centre lands within 1.5 units of the point clicked on the table.
        Assert.True(Vector2.Distance(new Vector2(280f, 535f), game.At("wings_bat")) < 1.5f);
        // A dragged piece lands where its ghost was, kept inside the table.
        game.Do(Game.Move(game.Grab("horns_goat")), "down left", "move 30 1055", "up left");
        Vector2 horns = game.At("horns_goat");
        // Released at (30, 1055) near the top-left corner, the horns end with their centre inside
        // x 65–90 and y 990–1015.
        Assert.InRange(horns.x, 65f, 90f);
        Assert.InRange(horns.y, 990f, 1015f);
        // The placed head does not move after the start.
        game.Drag("head_miller", "Чаша 2");
        Assert.True(game.Round.IsCustomerHead(0));
        // Split length minus one counts the placement sounds: six in all.
        Assert.Equal(6, game.Output.Split("♪ Деталь на месте").Length - 1);
    }

    [Fact]
    public void RightButtonTurnsPartsAndTheSlotShowsTheFit()
    {
        using var game = Started();
        // Reads the turn stored for the selected part.
        float Selected() => (float)Game.Field(game.Scene.Workshop, "_selectedAngle");
        game.Click(game.Grab("torso_sack"));
        float before = Selected();
        game.Do("down right", "wait 0.5", "up right");
        // Half a second held turns it about 62 degrees, with the angle falling, which is close to
        // 120 degrees a second.
        Assert.InRange(Mathf.DeltaAngle(Selected(), before), 61f, 63f);
        // Gripped with the right button, a piece that is not selected turns too.
        game.Click(game.Grab("torso_sack"));
        var loose = (System.Collections.Generic.List<WorkshopPlaceUI>)Game.Field(game.Scene.Workshop, "_loose");
        Transform wings = loose.First(view => game.Round.PartAt(view.Place)?.Title == "Крылья нетопыря").transform;
        before = wings.eulerAngles.z;
        game.Do(Game.Move(game.Grab("wings_bat")), "down right", "wait 0.25", "up right");
        // A quarter of a second gives about 32 degrees.
        Assert.InRange(Mathf.DeltaAngle(wings.eulerAngles.z, before), 31f, 33f);
        // Dragged over its slot: red while it would not fit, green once turned to fit.
        var ghost = (WorkshopIllustrationUI)Game.Field(game.Scene.Workshop, "_ghost");
        game.Do(Game.Move(game.Grab("torso_sack")), "down left", Game.Move(game.At("Гнездо 1")));
        // The red check applies only if the ghost happened to be more than 22 degrees off.
        if (Mathf.Abs(Mathf.DeltaAngle(0f, ghost.rectTransform.eulerAngles.z)) > 22f)
            Assert.Contains("Подложка 1 [960,540 1040,640] color #C7443BAF", game.Screen);
        game.Do("down right");
        while (Mathf.Abs(Mathf.DeltaAngle(0f, ghost.rectTransform.eulerAngles.z)) > 10f) game.Do("wait 0.01");
        game.Do("up right");
        Assert.Contains("Подложка 1 [960,540 1040,640] color #689D6F9B", game.Screen);
        game.Do("up left");
        // After release the part sits in slot 1 at an offset that fits.
        Assert.True(game.Round.FitsBody(1, 1, game.Round.BodyOffset(1)));
    }

    [Fact]
    public void ClockRunsOnceTheLessonEndsWithFlameAndShade()
    {
        using var game = new Game();
        game.Start();
        Assert.Contains("Большая свеча [", game.Screen);
        game.Drag("head_miller", "Гнездо 0", fit: true);
        // The clock stays at 4:00 while the lesson runs.
        game.Do("wait 2");
        Assert.Contains("Время [1560,265 1760,315] «4:00»", game.Screen);
        var flame = ((Image)Game.Field(game.Scene.Workshop, "_timerFlame")).rectTransform;
        var corners = new Vector3[4];
        float Height() { flame.GetWorldCorners(corners); return corners[2].y - corners[0].y; }
        // The flame's full height is measured while the candle is still whole.
        float full = Height();
        game.Click("Пропустить");
        game.Do("wait 30");
        string screen = game.Screen;
        Assert.Contains("«3:30»", screen);
        Assert.Contains("Огонь свечи [", screen);
        // Flame height follows the time left: 210 of 240 seconds gives 7/8 of the full height.
        Assert.Equal(full * 210f / 240f, Height(), 0.5f);
        Assert.DoesNotContain("Большая свеча [", screen);
        var shade = (WorkshopIllustrationUI)Game.Field(game.Scene.Workshop, "_shade");
        // The shade's first vertex alpha is 40–42 and its last is fully transparent.
        Assert.InRange(shade.Mesh.Colors[0].a, 40, 42);
        Assert.Equal(0, shade.Mesh.Colors[^1].a);
    }

    [Fact]
    public void NeedleSewsInFourHolesAndResumesAnUnfinishedSeam()
    {
        using var game = Started();
        game.Drag("torso_sack", "Гнездо 1", fit: true);
        game.Click("Игла с нитью");
        Assert.Contains("«Проколи первую часть   ·   0/4»", game.Screen);
        game.Click(game.At("Гнездо 0"));
        Assert.Contains("«Проколи соседнюю часть   ·   1/4»", game.Screen);
        game.Click(game.At("Гнездо 1"));
        Assert.Contains("«Вернись к первой части   ·   2/4»", game.Screen);
        // Right click on empty space puts the needle back, leaving the seam unfinished.
        game.Click(new Vector2(1300f, 1000f), "right");
        Assert.Contains("«Игла с нитью     ·     Ножницы»", game.Screen);
        game.Click("Игла с нитью");
        // A click on the unfinished thread at (1000, 640), on the edge of slot 1's backing, takes
        // the seam up again at 2/4.
        game.Click(new Vector2(1000f, 640f));
        Assert.Contains("«Вернись к первой части   ·   2/4»", game.Screen);
        game.Click(game.At("Гнездо 0"));
        Assert.Contains("«Проколи вторую часть   ·   3/4»", game.Screen);
        game.Click(game.At("Гнездо 1"));
        Assert.True(game.Round.Seams.Single().Complete);
        Assert.Contains("«Шов закреплён   ·   4/4»", game.Screen);
        Assert.True(game.Round.IsLocked(1));
        game.Drag("torso_sack", "Чаша 1");
        // The sewn torso stays in slot 1.
        Assert.Equal("Торс в мешковине", game.Round.PartAt(1).Title);
    }

    [Fact]
    public void ScissorsCutASeamAndFreeItsParts()
    {
        using var game = Started();
        game.Drag("torso_sack", "Гнездо 1", fit: true);
        game.Sew("Гнездо 0", "Гнездо 1");
        game.Click("Ножницы");
        Assert.Contains("«Нажми на нить, чтобы разрезать»", game.Screen);
        // The scissors click lands on the thread at the same point used to take up a seam.
        game.Click(new Vector2(1000f, 640f));
        Assert.Empty(game.Round.Seams);
        Assert.False(game.Round.IsLocked(1));
        var layer = (RitualLinksUI)Game.Field(game.Scene.Workshop, "_threadLayer");
        // After the cut the thread layer's mesh has 16 triangles.
        Assert.Equal(16, layer.Mesh.TriangleCount);
        game.Drag("torso_sack", "Чаша 1");
        Assert.Equal("Торс в мешковине", game.Round.PartAt(13).Title);
    }

    [Fact]
    public void LinkedBowlsLightTheirCandlesAndNotesShowTokens()
    {
        // Removing the first shipped order makes the baron's order come first.
        using var game = Started(Game.Book(Game.ShippedBook(orders => orders.RemoveAt(0))));
        var links = (RitualLinksUI)Game.Field(game.Scene.Workshop, "_links");
        // Before any bowl is filled, the links mesh has 54 triangles.
        Assert.Equal((7 + 2) * 6, links.Mesh.TriangleCount);
        game.Drag("thigh_r_apothecary", "Чаша 1");
        // One bowl alone lights nothing; the second lights two candles at once, and the horns in
        // bowl 5 light a third.
        Assert.Equal(0, game.Round.Lit);
        game.Drag("thigh_l_tramp", "Чаша 2");
        Assert.Equal(2, game.Round.Lit);
        game.Drag("horns_goat", "Чаша 5");
        Assert.Equal(3, game.Round.Lit);
        var cells = (WorkshopPlaceUI[])Game.Field(game.Scene.Workshop, "_cells");
        Transform Note(int cell) => (RectTransform)Game.Field(cells[cell], "_requirementNote");
        // Child 0 of the note is skipped, and hidden tokens are left out.
        Image[] Tokens(int cell) => Enumerable.Range(1, Note(cell).childCount - 1)
            .Select(i => Note(cell).GetChild(i).GetComponent<Image>()).Where(t => t && t.gameObject.activeSelf).ToArray();
        Assert.Equal(new[] { "Кровь", "Кровь", "Магия" }, Tokens(13).Select(t => t.sprite.name));
        // Place 13's tokens have no outline material, while both of place 16's do.
        Assert.DoesNotContain(Tokens(13), t => t.material.name == "Обводка");
        Assert.Equal(new[] { "Обводка", "Обводка" }, Tokens(16).Select(t => t.material.name));
        Assert.Contains("Чаша 5", game.Screen);
        Assert.Contains("«+»", game.Screen);
        // Scrolling over bowl 5 keeps the + mark shown.
        game.Do(Game.Move(game.At("Чаша 5")), "scroll -1");
        Assert.Contains("«+»", game.Screen);
    }

    [Fact]
    public void TooltipNamesTheHoveredPlaceAndStaysOnScreen()
    {
        using var game = Started();
        game.Do(Game.Move(game.Grab("torso_sack")));
        string screen = game.Screen;
        // ⏎ marks the line break in the dump: the name, then the type in brackets.
        Assert.Contains("«Торс в мешковине⏎(Торс)»", screen);
        string[] icons = screen.Split('\n').Where(line => line.StartsWith("Значок(Clone)")).ToArray();
        // Two essence icons, blood then magic.
        Assert.Equal(2, icons.Length);
        Assert.Contains("sprite Кровь", icons[0]);
        Assert.Contains("sprite Магия", icons[1]);
        game.Do(Game.Move(game.At("Гнездо 0")));
        Assert.Contains("«Голова мельника⏎(Голова заказчика)»", game.Screen);
        game.Do(Game.Move(game.At("Гнездо 4")));
        // An empty slot shows only its short name.
        Assert.Contains("«Предпл. П»", game.Screen);
        game.Do(Game.Move(game.At("Чаша 1")));
        screen = game.Screen;
        Assert.Contains("«Пустая чаша⏎Свеча 1»", screen);
        // An empty bowl names its candle and shows 0 of a goal of 2.
        Assert.Contains("«0/2»", screen);
        var tooltip = (RectTransform)Game.Field(game.Scene.Workshop, "_tooltip");
        var corners = new Vector3[4];
        tooltip.GetWorldCorners(corners);
        // All of the tooltip's corners stay inside the 1920 by 1080 screen.
        Assert.True(corners[0].x >= 0f && corners[0].y >= 0f && corners[2].x <= 1920f && corners[2].y <= 1080f);
    }
}
