/*
 * Checks what the plug-in does when it loads: the log line, the bound settings, the exact set of
 * methods Harmony patched, and the Bootstrap that holds the targeting system. Then checks its
 * changes to units and weapons: the turn speed multiplier, the rewrite of a bow's spread, and that
 * with Enabled off units, weapons and priorities keep the values the stubs give them.
 */
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using SmarterAI;
using Unity.Entities;
using UnityEngine;
using Xunit;
using Team = Landfall.TABS.Team;

public class PluginTests : BattleTest
{
    [Fact]
    public void LoadBindsSettingsAppliesPatchesAndStartsTheTargetingSystem()
    {
        Assert.Contains("[Info   :Tactics] Tactics 2.0.0 loaded.", LoadLog);
        Assert.All(SettingFields(), f => Assert.NotNull(f.GetValue(null)));
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
        Assert.Equal(new[] { "Unit.Start", "UnitAPI.SetAttackTarget", "UnitAPI.SetLookDirection", "UnitAPI.SetMovementSpeed",
            "Weapon.Awake", "WeaponHandler.Attack" }, patched);
        var bootstrap = Object.FindObjectsOfType<Bootstrap>().Single();
        // The private _system field, read through Traverse, must be the same instance World.Active
        // returns, so the system lives in the active world and not in a world of its own.
        Assert.Same(World.Active.GetOrCreateManager<SmartTargetingSystem>(), Traverse.Create(bootstrap).Field("_system").GetValue());

        // Dbg prints nothing while DebugLog is false; once it is on, the message goes out through
        // the plug-in's log under the Tactics source. Dispose restores DebugLog afterwards.
        Assert.Equal("", Capture(() => Plugin.Dbg("quiet")));
        Plugin.DebugLog.Value = true;
        Assert.Contains("[Info   :Tactics] loud", Capture(() => Plugin.Dbg("loud")));
    }

    [Fact]
    public void TurnSpeedIsMultipliedExceptForMountsAndRiders()
    {
        var footman = Spawn("Footman", Team.Red, 0, -20, Sword());
        var horse = Spawn("Horse(Clone)", Team.Red, 2, -20, Sword());
        var knight = Spawn("Knight", Team.Red, 4, -20, Sword());
        knight.unitBlueprint = new UnitBlueprint { UnitBase = new GameObject("UnitBases_VB Mammoth") };
        var rider = Spawn("Rider", Team.Red, 6, -20, Sword());
        rider.IsRider = true;
        // One frame runs the patched Unit.Start, which adds the brain and sets the turn speed.
        // Every unit starts at the stub's 2.
        PlayerLoop.RunFrame();
        Assert.NotNull(footman.GetComponent<SmartBrain>());
        // 10 is five times the stub's 2; the horse, the knight with that UnitBase and the rider
        // all keep 2.
        Assert.Equal(10f, footman.turnSpeed);
        Assert.Equal(new[] { 2f, 2f, 2f }, new[] { horse.turnSpeed, knight.turnSpeed, rider.turnSpeed });
    }

    [Fact]
    public void RangedWeaponsGetQuadratureSpreadAndLoseTheCowardPenalty()
    {
        var bow = Bow(20f);
        bow.spread = 2f;
        bow.extraSpreadInMelee = 3f;
        bow.extraCDInMelee = 1f;
        // Activating the bow runs the patched Weapon.Awake, which rewrites the three values set
        // just above.
        bow.gameObject.SetActive(true);
        Assert.Equal(2.5f, bow.spread, 4);   // sqrt(2^2 + (3 * 10 / 20)^2)
        Assert.Equal(0f, bow.extraSpreadInMelee);
        Assert.Equal(0f, bow.extraCDInMelee);
    }

    [Fact]
    public void MasterSwitchOffChangesNothing()
    {
        Plugin.Enabled.Value = false;
        var bow = Bow(20f);
        bow.spread = 2f;
        bow.extraCDInMelee = 1f;
        var archer = Spawn("Archer", Team.Red, 30, -30, bow);
        // The footman is 26 m away, beyond the bow's 20 m, so without the plug-in the target does
        // not count as in range and no shot is fired. RangedTests fires in the same layout with
        // the plug-in on.
        Spawn("Footman", Team.Blue, 30, -4, Sword());   // 1.3 x range away
        Settle();
        Play(1, archer);
        Assert.Null(archer.GetComponent<SmartBrain>());
        Assert.Equal(2f, archer.turnSpeed);
        Assert.Equal(new[] { 2f, 1f }, new[] { bow.spread, bow.extraCDInMelee });
        Assert.Equal(0, bow.shotsFired);
        // The priority stays at the 1 that Spawn gives; it is not multiplied.
        Assert.Equal(1f, Entities.GetComponentData<TargetPriority>(archer.Entity).Value);
    }
}
