using UnityEngine;
using Xunit;

/// <summary>J4–J10: the table played by mouse from the start.</summary>
public sealed class TableTests
{
    [Fact]
    public void HeadFittedInItsSlotStartsTheRitual()
    {
        using var game = new Game();
        game.Start();
        game.Drag("head_miller", "Гнездо 0", fit: true);
        Assert.True(game.Round.Started);
        Assert.Equal(WorkshopRound.Phase.Working, game.Round.State);
        Assert.Contains("«Следите за временем»", game.Screen);
        Assert.Contains("Время [", game.Screen);
    }
}
