using UnityEngine;
using Xunit;

/// <summary>J11–J17: finishing, the next order, the lesson, the menu, sounds and drawing.</summary>
public sealed class FinishTests
{
    [Fact]
    public void FirstOrderRevivedWithThreeStars()
    {
        using var game = new Game();
        game.Start();
        game.SkipLesson();
        game.Drag("head_miller", "Гнездо 0", fit: true);
        game.Drag("torso_sack", "Гнездо 1", fit: true);
        game.Drag("shoulder_r_miller", "Гнездо 2", fit: true);
        game.Sew("Гнездо 0", "Гнездо 1");
        game.Sew("Гнездо 2", "Гнездо 1");
        game.Drag("shin_l_tramp", "Чаша 1");
        game.Drag("forearm_l_clerk", "Чаша 2");
        game.Drag("wings_bat", "Чаша 3");
        System.IO.File.WriteAllText("/tmp/screen.txt", game.Screen + game.Output + string.Join(",", game.Round.Seams.Count, game.Round.BodyReady, game.Round.PartAt(13)?.Title, game.Round.PartAt(14)?.Title));
        Assert.Equal(3, game.Round.Lit);
        Assert.True(game.Round.Ready);
        game.Click("Оживить");
        Assert.Equal(3, game.Round.Stars);
    }
}
