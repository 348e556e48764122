using SmarterAI;
using UnityEngine;
using Xunit;
using Team = Landfall.TABS.Team;

public class SteeringTests : BattleTest
{
    [Theory]
    [InlineData(12f, false, 0f)]   // alone, flanking off
    [InlineData(2f, true, 0f)]     // within reach, a unit ahead
    [InlineData(3.5f, false, 1f)]  // flanking on, within FlankMinDistance
    public void NoOverrideAloneWithinReachOrNearTheTarget(float enemyAhead, bool allyAhead, float flankStrength)
    {
        Plugin.FlankStrength.Value = flankStrength;
        var footman = Spawn("Footman", Team.Red, -40, -20, Sword());
        if (allyAhead) Spawn("Ally", Team.Red, -39.7f, -19, Sword());
        Spawn("Enemy", Team.Blue, -40, -20 + enemyAhead, Sword());
        Settle();
        Play(3, footman);
        Assert.Equal(0f, footman.data.lookDirectionIntent.x, 3);
        Assert.Equal(1f, footman.data.lookDirectionIntent.z, 3);
    }

    [Fact]
    public void FlankingAddsASidewaysOffsetBeyondFlankMinDistance()
    {
        Plugin.FlankStrength.Value = 1f;
        var footman = Spawn("Footman", Team.Red, -40, -40, Sword());
        Spawn("Enemy", Team.Blue, -40, -28, Sword());
        Settle();
        Play(10, footman);
        Assert.True(Mathf.Abs(footman.data.lookDirectionIntent.x) > 0.2f);
    }
}
