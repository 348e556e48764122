/*
 * Checks the plug-in's target choice in the ECS world. A melee unit leaves a crowded enemy for a
 * free one nearly as close, keeps its target for a small gain, skips dead units and waits out a
 * retarget interval. A ranged unit's priority is multiplied a single time, and nothing changes
 * when a switch is off or the game is outside battle.
 */
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using SmarterAI;
using Unity.Entities;
using UnityEngine;
using Xunit;
using Team = Landfall.TABS.Team;

public class TargetingTests : BattleTest
{
    // A melee unit aiming at an enemy 5 m ahead that other allies crowd, with a free enemy nearly as close.
    (Unit melee, Unit crowded, Unit free) Standoff(float otherAllies)
    {
        var melee = Spawn("Footman", Team.Red, 0, 30, Sword());
        var crowded = Spawn("Crowded", Team.Blue, 0, 35, Sword());
        var free = Spawn("Free", Team.Blue, 1.5f, 35, Sword());
        Entities.SetComponentData(melee.Entity, new HasTargetTag { Target = crowded.Entity });
        // The count includes the melee unit itself, hence the extra 1.
        Entities.SetComponentData(crowded.Entity, new BeingTargetedBy { Value = otherAllies + 1f });
        return (melee, crowded, free);
    }

    static Entity Target(Unit unit) { return Entities.GetComponentData<HasTargetTag>(unit.Entity).Target; }
    static float Priority(Unit unit) { return Entities.GetComponentData<TargetPriority>(unit.Entity).Value; }

    [Fact]
    public void MeleeUnitLeavesACrowdedEnemyForAFreeOneNearlyAsClose()
    {
        var (melee, crowded, free) = Standoff(8f);
        // The crowded enemy is 5 m away and the free one about 5.2 m.
        PlayerLoop.RunFrame();
        Assert.Equal(free.Entity, Target(melee));
        // Switching moves the melee unit's count: the crowded enemy drops from 9 to 8 and the free
        // one rises from 0 to 1.
        Assert.Equal(8f, Entities.GetComponentData<BeingTargetedBy>(crowded.Entity).Value);
        Assert.Equal(1f, Entities.GetComponentData<BeingTargetedBy>(free.Entity).Value);
    }

    [Fact]
    public void MeleeUnitKeepsItsTargetForASmallGainIgnoresTheDeadAndWaitsTheRetargetInterval()
    {
        var (melee, crowded, free) = Standoff(4f);
        var dead = Spawn("Dead", Team.Blue, 0, 32, Sword());
        Entities.AddComponentData(dead.Entity, new IsDead());
        PlayerLoop.RunFrame();
        Assert.Equal(crowded.Entity, Target(melee));

        // Raising the count to 9 does not switch the target on the next frame. After 31 more
        // frames it does, once the retarget interval has passed.
        Entities.SetComponentData(crowded.Entity, new BeingTargetedBy { Value = 9f });
        PlayerLoop.RunFrame();
        Assert.Equal(crowded.Entity, Target(melee));
        for (int i = 0; i < 31; i++) PlayerLoop.RunFrame();
        Assert.Equal(free.Entity, Target(melee));
    }

    [Fact]
    public void RangedUnitsPriorityIsMultipliedOnce()
    {
        var archer = Spawn("Archer", Team.Red, 0, 40, Bow(20f));
        var footman = Spawn("Footman", Team.Red, 2, 40, Sword());
        PlayerLoop.RunFrame();
        PlayerLoop.RunFrame();
        // After two frames the archer's priority is 4, not 16, so it was multiplied once. The
        // footman keeps 1.
        Assert.Equal(4f, Priority(archer));
        Assert.Equal(1f, Priority(footman));
    }

    [Theory]
    [InlineData("SmarterTargeting off")]
    [InlineData("Enabled off")]
    [InlineData("outside battle")]
    public void NothingChangesWhenSwitchedOffOrOutsideBattle(string gate)
    {
        if (gate == "SmarterTargeting off") Plugin.SmarterTargeting.Value = false;
        if (gate == "Enabled off") Plugin.Enabled.Value = false;
        if (gate == "outside battle") ServiceLocator.GetService<GameStateManager>().GameState = GameState.Placement;
        var (melee, crowded, _) = Standoff(8f);
        var archer = Spawn("Archer", Team.Red, 0, 25, Bow(20f));
        PlayerLoop.RunFrame();
        Assert.Equal(crowded.Entity, Target(melee));
        // With only SmarterTargeting off the archer still gets 4. The multiplier follows Enabled
        // and the battle state, not that setting.
        Assert.Equal(gate == "SmarterTargeting off" ? 4f : 1f, Priority(archer));
    }
}
