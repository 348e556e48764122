/*
 * While Enabled is on and a battle runs, each update takes the living units and splits them by
 * AttackRange against RangedThreshold: above is ranged, at or below is melee. Ranged units have
 * TargetPriority multiplied by RangedPriorityMultiplier, once per entity. Melee units then
 * re-score every enemy at most once per RetargetInterval. A switch moves one count of
 * BeingTargetedBy from the old target to the new one through AddAiming.
 */
using System.Collections.Generic;
using Landfall.TABS.AI.Components;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace SmarterAI
{
    // Runs in the game's ECS world beside the vanilla targeting. Ranged units get
    // their target priority boosted once, so every attacker prefers them; melee
    // units re-pick their enemy, preferring enemies that fewer allies aim at.
    public class SmartTargetingSystem : ComponentSystem
    {
        /// <summary>
        /// IsDead is excluded, so dead units are neither scored nor retargeted.
        /// </summary>
        ComponentGroup _units;
        /// <summary>
        /// Add fails for entities already here, so the multiplier never compounds across frames.
        /// </summary>
        readonly HashSet<Entity> _boosted = new HashSet<Entity>();
        readonly Dictionary<Entity, float> _nextRetarget = new Dictionary<Entity, float>();

        protected override void OnCreateManager()
        {
            _units = GetComponentGroup(typeof(Team), typeof(Range), typeof(HipPosition), typeof(TargetPriority),
                typeof(BeingTargetedBy), typeof(HasTargetTag), ComponentType.Subtractive<IsDead>());
        }

        protected override void OnUpdate()
        {
            if (!Plugin.Enabled.Value || !Bootstrap.InBattle()) return;
            var units = _units.GetEntityArray();
            float threshold = Plugin.RangedThreshold.Value;
            for (int i = 0; i < units.Length; i++)
            {
                var e = units[i];
                if (EntityManager.GetComponentData<Range>(e).AttackRange <= threshold || !_boosted.Add(e)) continue;
                var priority = EntityManager.GetComponentData<TargetPriority>(e);
                priority.Value *= Plugin.RangedPriorityMultiplier.Value;
                EntityManager.SetComponentData(e, priority);
            }
            if (!Plugin.SmarterTargeting.Value) return;

            for (int i = 0; i < units.Length; i++)
            {
                var self = units[i];
                float range = EntityManager.GetComponentData<Range>(self).AttackRange;
                if (range > threshold) continue;
                // A unit with no entry retargets at once. With an interval of 0.5 s, a check at
                // 2.0 s blocks it until 2.5 s, whether it switches or not.
                if (_nextRetarget.TryGetValue(self, out float next) && Time.time < next) continue;
                _nextRetarget[self] = Time.time + Plugin.RetargetInterval.Value;

                // Vanilla score, with CrowdWeight in place of 0.05; our own aim is not crowding.
                int team = EntityManager.GetSharedComponentData<Team>(self).Value;
                float3 hip = EntityManager.GetComponentData<HipPosition>(self).Value;
                Entity current = EntityManager.GetComponentData<HasTargetTag>(self).Target;
                Entity best = Entity.Null;
                float bestScore = float.NegativeInfinity, currentScore = float.NegativeInfinity;
                for (int j = 0; j < units.Length; j++)
                {
                    var enemy = units[j];
                    if (EntityManager.GetSharedComponentData<Team>(enemy).Value == team) continue;
                    // The unit itself is counted in its current target's BeingTargetedBy, so one
                    // is taken off: 3 aimers count as 2.
                    float aiming = EntityManager.GetComponentData<BeingTargetedBy>(enemy).Value - (enemy == current ? 1f : 0f);
                    // Example: distance 6, priority 2, aiming 1, range 1.5 and CrowdWeight 0.5
                    // give -3 - 0.75 = -3.75. A higher priority shrinks the distance penalty.
                    float score = -math.length(EntityManager.GetComponentData<HipPosition>(enemy).Value - hip)
                        / EntityManager.GetComponentData<TargetPriority>(enemy).Value
                        - aiming * range * Plugin.CrowdWeight.Value;
                    // If the current target is not among the living enemies, currentScore stays
                    // negative infinity and any best clears the margin.
                    if (enemy == current) currentScore = score;
                    if (score > bestScore) { bestScore = score; best = enemy; }
                }
                // Hysteresis: switch only for a clear gain, or when the current target is gone.
                if (best == Entity.Null || best == current || bestScore <= currentScore + Plugin.SwitchMargin.Value) continue;

                // The current target may be Entity.Null or lack the component, hence the check
                // before decrementing.
                if (EntityManager.HasComponent<BeingTargetedBy>(current)) AddAiming(current, -1f);
                // Counts change at once, so melee units later in this same loop already see the
                // new crowding.
                AddAiming(best, 1f);
                EntityManager.SetComponentData(self, new HasTargetTag { Target = best });
                Plugin.Dbg("[SmarterAI] melee entity " + self.Index + " retargets to " + best.Index);
            }
        }

        void AddAiming(Entity target, float delta)
        {
            var aiming = EntityManager.GetComponentData<BeingTargetedBy>(target);
            aiming.Value += delta;
            EntityManager.SetComponentData(target, aiming);
        }
    }
}
