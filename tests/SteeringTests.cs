/*
 * Checks how the plug-in steers melee units: around an ally standing ahead, with a sideways offset
 * when flanking is on, straight at the target when alone, within reach or near the target, and
 * back inside the map circle.
 */
using SmarterAI;
using UnityEngine;
using Xunit;
using Team = Landfall.TABS.Team;

public class SteeringTests : BattleTest
{
    [Fact]
    public void MeleeUnitClosingInSteersAroundAUnitAhead()
    {
        var footman = Spawn("Footman", Team.Red, -40, 0, Sword());
        // The ally stands 2 m ahead and 0.3 m to +x, between the footman and the enemy 12 m ahead.
        Spawn("Ally", Team.Red, -39.7f, 2, Sword());
        Spawn("Enemy", Team.Blue, -40, 12, Sword());
        Settle();
        Play(10, footman);
        Assert.True(footman.data.lookDirectionIntent.x < -0.3f);   // away from the ally on its +x side
    }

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
        // Looking straight along +z at the enemy means the plug-in added no offset.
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

    [Fact]
    public void UnitOutsideTheMapIsSteeredInAndATargetOutsideIsApproachedAtTheEdge()
    {
        // At 62 m from the centre, the unit is outside the 60 m map, so it is turned toward the
        // centre and given speed 2.
        var outside = Spawn("Outside", Team.Red, 0, -62, Sword());
        Spawn("Enemy", Team.Blue, 8, -62, Sword());
        var inside = Spawn("Inside", Team.Red, 40, 0, Sword());
        Spawn("Enemy outside", Team.Blue, 70, 30, Sword());
        Settle();
        Play(1, outside, inside);
        Assert.Equal(1f, outside.data.lookDirectionIntent.z, 3);   // toward the centre
        Assert.Equal(2f, outside.data.movementSpeed);
        // The enemy at (70, 30) is about 76 m out. The expected direction points to the spot on
        // that bearing 59.5 m from the centre, 0.5 m inside the edge.
        var toEdge = (new Vector3(70f, 0f, 30f).normalized * 59.5f - new Vector3(40f, 0f, 0f)).normalized;
        Assert.Equal(toEdge.x, inside.data.lookDirectionIntent.x, 3);
        Assert.Equal(toEdge.z, inside.data.lookDirectionIntent.z, 3);
    }
}
