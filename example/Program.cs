// The host's part: BepInEx loads the plug-in, the game sets up a battle of two small
// armies and plays ten seconds, printing twice a second what each unit does.
using System;
using System.Linq;
using Landfall.TABS;
using HasTargetTag = Landfall.TABS.AI.Components.HasTargetTag;
using SmarterAI;
using Unity.Entities;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Plugin.FlankStrength.Value = 0.5f;   // off by default; set as a user would in the config file
Game.StartBattle(40f);
var units = new[] { Team.Red, Team.Blue }.SelectMany(team =>
{
    float side = team == Team.Red ? -1f : 1f;
    return Enumerable.Range(0, 5).Select(i => i < 3
        ? Game.Spawn(team + " Footman " + i, team, new Vector3(i * 1.5f - 1.5f, 1f, side * 10f), Game.MakeWeapon<Weapon>("Sword", 1.5f, 1f))
        : Game.Spawn(team + " Archer " + i, team, new Vector3(i * 4f - 14f, 1f, side * 18f), Game.MakeWeapon<RangeWeapon>("Bow", 22f, 2f)));
}).ToArray();

var entities = World.Active.GetOrCreateManager<EntityManager>();
for (int frame = 1; frame <= 500; frame++)
{
    PlayerLoop.RunFrame();
    foreach (var unit in units) Game.Drive(unit);
    if (frame % 25 != 0) continue;
    Console.WriteLine($"--- t = {Time.time:F1} s");
    foreach (var unit in units)
    {
        var data = unit.data;
        var target = entities.GetComponentData<HasTargetTag>(unit.Entity).Target;
        var shots = unit.WeaponHandler.rightWeapon.shotsFired;
        Console.WriteLine($"{unit.name,-16} pos {data.mainRig.position} look {data.lookDirectionIntent} speed {data.movementSpeed:F1} " +
            $"target {units.FirstOrDefault(u => u.Entity == target)?.name ?? "-"} shots {shots}");
    }
}
