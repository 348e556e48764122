// Stand-in for the game, Totally Accurate Battle Simulator (Landfall.TABS and the global
// ServiceLocator): units with their weapons, the map, the battle state, the ECS components
// of a unit's entity, and the game's own part that the example and the tests play: set up
// a battle, spawn units, and drive a unit each frame as the game's AI does. Not the game.
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Imitates the game's types so the plug-in can be run outside the game. ServiceLocator returns the
/// first loaded object of a type. UnitAPI writes look direction, speed and target into the unit's
/// DataHandler, and asks WeaponHandler to attack only when the target is seen, in range and the
/// unit's cooldown is at or below zero. WeaponHandler counts a shot for each weapon whose counter
/// has reached its cooldown and whose range reaches the target. Game builds a round map with a
/// ground box on the Map layer and creates World.Active, so StartBattle must run before Spawn.
/// Spawn gives each unit an entity carrying its team, range, hip position, priority and targeting
/// counts. Each frame, Drive picks a target with PickTarget if none is held, calls the UnitAPI
/// methods, then turns the body and moves it.
/// </summary>
public static class ServiceLocator
{
    public static T GetService<T>() where T : Object { return Object.FindObjectsOfType<T>().FirstOrDefault(); }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { Placement, Battle }

    public class GameStateManager : MonoBehaviour
    {
        public GameState GameState { get; set; }
    }
}

namespace Landfall.TABS.AI.Components
{
    public struct Team : ISharedComponentData { public int Value; }
    public struct Range : IComponentData { public float AttackRange; }
    public struct HipPosition : IComponentData { public float3 Value; }
    public struct TargetPriority : IComponentData { public float Value; }
    public struct BeingTargetedBy : IComponentData { public float Value; }
    public struct HasTargetTag : IComponentData { public Entity Target; }
    public struct IsDead : IComponentData { }

    public struct TargetData
    {
        public float DistanceToTarget;
        public int TargetInAttackRange;
    }
}

namespace Landfall.TABS.AI
{
    public class UnitAPI : MonoBehaviour
    {
        public bool IsRangedUnit, IsRemotelyControlled, IsPossessed;
        public bool Active = true;

        public float GetAttackRange() { return GetComponent<Unit>().m_AttackDistance; }

        public Vector3 GetRightWeaponPosition()
        {
            var right = GetComponent<WeaponHandler>().rightWeapon;
            return IsRangedUnit && right != null ? right.transform.position : GetComponent<DataHandler>().mainRig.position;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 localDirection) { GetComponent<DataHandler>().lookDirectionIntent = localDirection; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float movementSpeed) { GetComponent<DataHandler>().movementSpeed = movementSpeed; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAttackTarget(float3 targetPos, Rigidbody mainRig, DataHandler unitData, TargetData targetData,
            bool canSeeTarget, bool startAttack = true)
        {
            unitData.targetMainRig = mainRig;
            unitData.distanceToTarget = targetData.DistanceToTarget;
            var unit = GetComponent<Unit>();
            if (canSeeTarget && startAttack && targetData.TargetInAttackRange == 1 && unit.InRangeAttackCooldown <= 0f)
                unit.WeaponHandler.Attack(targetPos);
        }
    }
}

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    public class UnitBlueprint
    {
        public GameObject UnitBase;
    }

    public class DataHandler : MonoBehaviour
    {
        public bool Dead;
        public Rigidbody mainRig, targetMainRig;
        public float distanceToTarget, movementSpeed;
        public Transform characterForwardObject;
        public Vector3 lookDirectionIntent;
    }

    public class Unit : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        public bool IsRider;
        public float turnSpeed = 2f, InRangeAttackCooldown, m_AttackDistance;
        public Team Team;
        public DataHandler data;
        public WeaponHandler WeaponHandler;
        public Entity Entity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            data = GetComponent<DataHandler>();
            WeaponHandler = GetComponent<WeaponHandler>();
        }
    }

    public class Weapon : MonoBehaviour
    {
        public float maxRange, internalCounter, internalCooldown;
        public bool isRange;
        public int shotsFired;

        // A weapon comes loaded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake() { internalCounter = internalCooldown; }

        void Update() { internalCounter += Time.deltaTime; }
    }

    public class RangeWeapon : Weapon
    {
        public float spread, extraSpreadInMelee, extraCDInMelee;
    }

    public class WeaponHandler : MonoBehaviour
    {
        public Weapon rightWeapon, leftWeapon;

        // Fires each ready weapon whose range reaches the target.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(Vector3 targetPosition)
        {
            foreach (var w in new[] { rightWeapon, leftWeapon })
            {
                if (w == null || w.internalCounter < w.internalCooldown
                    || Vector3.Distance(w.transform.position, targetPosition) > w.maxRange) continue;
                w.internalCounter = 0f;
                w.shotsFired++;
            }
        }
    }

    public class MapSettings : MonoBehaviour
    {
        public static MapSettings Instance;
        public Vector3 m_mapCenter;
        public float m_mapRadius;

        void Awake() { Instance = this; }
    }

    // The game's own part, played by the example and the tests.
    public static class Game
    {
        const float RunSpeed = 3f;

        // A round map with ground on the Map layer, the battle state and the ECS world.
        public static void StartBattle(float mapRadius)
        {
            new GameObject("Map").AddComponent<MapSettings>().m_mapRadius = mapRadius;
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Map") };
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(2f * mapRadius, 1f, 2f * mapRadius);
            new GameObject("GameStateManager").AddComponent<GameStateManager>().GameState = GameState.GameState.Battle;
            World.Active = new World("Default World");
        }

        // A weapon as its prefab is set up, before its Awake runs.
        public static T MakeWeapon<T>(string name, float maxRange, float cooldown) where T : Weapon, new()
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var weapon = go.AddComponent<T>();
            weapon.maxRange = maxRange;
            weapon.internalCooldown = cooldown;
            weapon.isRange = weapon is RangeWeapon;
            return weapon;
        }

        // A unit at its hip position: root object with its parts, its weapons and its entity.
        public static Unit Spawn(string name, Team team, Vector3 position, Weapon right, Weapon left = null)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.8f, 0.6f);
            var data = go.AddComponent<DataHandler>();
            data.mainRig = go.AddComponent<Rigidbody>();
            data.characterForwardObject = go.transform;
            var handler = go.AddComponent<WeaponHandler>();
            handler.rightWeapon = right;
            handler.leftWeapon = left;
            var unit = go.AddComponent<Unit>();
            unit.Team = team;
            foreach (var w in new[] { right, left }.Where(w => w != null))
            {
                w.transform.SetParent(go.transform);
                w.transform.position = position;
                w.gameObject.SetActive(true);
                unit.m_AttackDistance = Mathf.Max(unit.m_AttackDistance, w.maxRange);
            }
            go.AddComponent<UnitAPI>().IsRangedUnit = right != null && right.isRange;

            var em = World.Active.GetOrCreateManager<EntityManager>();
            unit.Entity = em.CreateEntity();
            em.AddSharedComponentData(unit.Entity, new AI.Components.Team { Value = (int)team });
            em.AddComponentData(unit.Entity, new Range { AttackRange = unit.m_AttackDistance });
            em.AddComponentData(unit.Entity, new HipPosition { Value = position });
            em.AddComponentData(unit.Entity, new TargetPriority { Value = 1f });
            em.AddComponentData(unit.Entity, new BeingTargetedBy());
            em.AddComponentData(unit.Entity, new HasTargetTag());
            return unit;
        }

        // One frame of the game's AI for a unit: the vanilla pick when it has no target, the
        // calls to its UnitAPI, then it turns toward its wish and walks along its facing.
        public static void Drive(Unit unit)
        {
            var em = World.Active.GetOrCreateManager<EntityManager>();
            Entity target = em.GetComponentData<HasTargetTag>(unit.Entity).Target;
            if (target == Entity.Null) target = PickTarget(em, unit.Entity);
            var enemy = Object.FindObjectsOfType<Unit>().FirstOrDefault(u => u.Entity == target);
            var data = unit.GetComponent<DataHandler>();
            if (enemy != null)
            {
                var api = unit.GetComponent<UnitAPI>();
                Rigidbody rig = enemy.GetComponent<DataHandler>().mainRig;
                Vector3 to = rig.position - data.mainRig.position;
                var targetData = new TargetData { DistanceToTarget = to.magnitude, TargetInAttackRange = to.magnitude <= api.GetAttackRange() ? 1 : 0 };
                api.SetAttackTarget(rig.position, rig, data, targetData, true);
                api.SetLookDirection(to.normalized);
                api.SetMovementSpeed(targetData.TargetInAttackRange == 1 ? 0f : 1f);
            }
            var body = data.characterForwardObject;
            body.forward = Vector3.Slerp(body.forward, data.lookDirectionIntent, unit.turnSpeed * Time.deltaTime);
            data.mainRig.position += body.forward * (data.movementSpeed * RunSpeed * Time.deltaTime);
            em.SetComponentData(unit.Entity, new HipPosition { Value = data.mainRig.position });
        }

        // The vanilla score: -distance / TargetPriority - BeingTargetedBy * AttackRange * 0.05.
        static Entity PickTarget(EntityManager em, Entity self)
        {
            int team = em.GetSharedComponentData<AI.Components.Team>(self).Value;
            float range = em.GetComponentData<Range>(self).AttackRange;
            float3 hip = em.GetComponentData<HipPosition>(self).Value;
            Entity best = Entity.Null;
            float bestScore = float.NegativeInfinity;
            foreach (var e in em.Query(new ComponentType[] { typeof(HipPosition), ComponentType.Subtractive<IsDead>() }))
            {
                if (em.GetSharedComponentData<AI.Components.Team>(e).Value == team) continue;
                float score = -math.length(em.GetComponentData<HipPosition>(e).Value - hip) / em.GetComponentData<TargetPriority>(e).Value
                    - em.GetComponentData<BeingTargetedBy>(e).Value * range * 0.05f;
                if (score > bestScore) { bestScore = score; best = e; }
            }
            if (best == Entity.Null) return best;
            em.SetComponentData(self, new HasTargetTag { Target = best });
            em.SetComponentData(best, new BeingTargetedBy { Value = em.GetComponentData<BeingTargetedBy>(best).Value + 1f });
            return best;
        }
    }
}
