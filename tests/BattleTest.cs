// Plays the host's part for the tests: BepInEx loads the plug-in once and the game sets up
// one battle. Each test spawns its own units; Dispose removes them and restores the settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameState;
using SmarterAI;
using Unity.Entities;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// All tests share one static battle, plug-in and ECS world, so test parallelization is disabled
/// above; a test that leaves units or changed settings behind changes the others.
/// </summary>
public abstract class BattleTest : IDisposable
{
    protected static readonly string LoadLog;
    static readonly Dictionary<object, object> Settings = new Dictionary<object, object>();
    readonly List<GameObject> _spawned = new List<GameObject>();

    static BattleTest()
    {
        LoadLog = Capture(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
        Game.StartBattle(60f);
        PlayerLoop.RunFrame();
        // Every ConfigEntry's Value is recorded by reflection, keyed on the entry itself, after
        // the first frame has run, so Dispose can put back whatever a test changed.
        foreach (var entry in SettingFields().Select(f => f.GetValue(null)))
            Settings[entry] = entry.GetType().GetProperty("Value").GetValue(entry);
    }

    protected static IEnumerable<System.Reflection.FieldInfo> SettingFields()
    {
        return typeof(Plugin).GetFields().Where(f => f.FieldType.Name.StartsWith("ConfigEntry"));
    }

    protected static string Capture(Action action)
    {
        var output = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(output);
        // Console.Out is restored in finally so that a throwing action does not leave later output
        // redirected.
        try { action(); }
        finally { Console.SetOut(stdout); }
        return output.ToString();
    }

    protected static EntityManager Entities { get { return World.Active.GetOrCreateManager<EntityManager>(); } }
    protected static Weapon Sword() { return Game.MakeWeapon<Weapon>("Sword", 1.5f, 1f); }
    protected static RangeWeapon Bow(float range) { return Game.MakeWeapon<RangeWeapon>("Bow", range, 2f); }

    protected Unit Spawn(string name, Team team, float x, float z, Weapon right, Weapon left = null, float y = 1f)
    {
        var unit = Game.Spawn(name, team, new Vector3(x, y, z), right, left);
        _spawned.Add(unit.gameObject);
        return unit;
    }

    // A box on the Map layer (a wall or a raised platform).
    protected void MapBox(Vector3 center, Vector3 size)
    {
        var go = new GameObject("Box") { layer = LayerMask.NameToLayer("Map") };
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        _spawned.Add(go);
    }

    // Frames before the battle is driven: the brains start and the unit cache sees the new units.
    protected static void Settle()
    {
        for (int i = 0; i < 30; i++) PlayerLoop.RunFrame();
    }

    // Frames in which the game's AI drives the given units.
    protected static void Play(int frames, params Unit[] driven)
    {
        for (int i = 0; i < frames; i++)
        {
            PlayerLoop.RunFrame();
            // Each unit is driven after the frame has run, so the frame's updates come before that
            // frame's UnitAPI calls.
            foreach (var unit in driven) Game.Drive(unit);
        }
    }

    public void Dispose()
    {
        foreach (var go in _spawned)
        {
            var unit = go.GetComponent<Unit>();
            // The entity is destroyed along with the GameObject; otherwise PickTarget, which
            // queries every HipPosition entity, would still pick units from earlier tests.
            if (unit != null) Entities.DestroyEntity(unit.Entity);
            UnityEngine.Object.Destroy(go);
        }
        foreach (var setting in Settings) setting.Key.GetType().GetProperty("Value").SetValue(setting.Key, setting.Value);
        // One targeting test switches to Placement, so every test restores Battle.
        ServiceLocator.GetService<GameStateManager>().GameState = GameState.Battle;
    }
}
