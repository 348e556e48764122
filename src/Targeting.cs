/*
 * Two Harmony patches, one on unit startup and one on target selection. After Unit.Start, the unit
 * gets a SmartBrain if it has none and, unless it is a mount or rider, has its turn speed
 * multiplied by the configured factor. Before UnitAPI.SetAttackTarget runs, the prefix rewrites
 * the by-ref target data and visibility flag. A ranged unit whose target is past its normal range
 * but within the scaled fire range is marked in range. canSeeTarget is cleared when the brain
 * suppresses attacks or a friendly blocks the shot.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using UnityEngine;
using Unity.Mathematics;

namespace SmarterAI
{
    [HarmonyPatch(typeof(Unit), "Start")]
    static class UnitStartPatch
    {
        static void Postfix(Unit __instance)
        {
            if (!Plugin.Enabled.Value || __instance == null) return;
            if (__instance.GetComponent<SmartBrain>() == null)
                __instance.gameObject.AddComponent<SmartBrain>();
            // Mounts and riders keep their own turn speed.
            bool isMount = MountUtils.IsMount(__instance) || __instance.IsRider;
            float userMult = Plugin.TurnSpeedMultiplier.Value;
            // Multipliers at or below 0.01, or exactly 1, leave turn speed unchanged.
            if (!isMount && userMult > 0.01f && userMult != 1f)
                __instance.turnSpeed *= userMult;
        }
    }

    // Lets ranged units count targets within the extended fire range as in
    // attack range, and blocks the shot when the brain suppresses attacks or
    // a friendly stands in the line of fire.
    [HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
    static class SetAttackTargetPatch
    {
        static void Prefix(UnitAPI __instance, float3 targetPos, Rigidbody mainRig, DataHandler unitData,
            ref TargetData targetData, ref bool canSeeTarget, bool startAttack)
        {
            if (!Plugin.Enabled.Value || __instance == null) return;
            var unit = __instance.GetComponent<Unit>();
            if (unit == null) return;
            var brain = __instance.GetComponent<SmartBrain>();
            if (brain != null && brain.SuppressAttack)
                canSeeTarget = false;
            bool ranged = RangedHelper.IsRanged(unit, __instance);
            // Only targets the game reported as out of attack range (0) are reconsidered here.
            if (ranged && Plugin.ExtendedFireRange.Value && targetData.TargetInAttackRange == 0)
            {
                // Example: a weapon maxRange of 20 with FireRangeMult 1.5 accepts targets up to 30
                // away.
                float fireRange = RangedHelper.GetAttackRange(unit, __instance) * Plugin.FireRangeMult.Value;
                if (targetData.DistanceToTarget <= fireRange)
                {
                    targetData.TargetInAttackRange = 1;
                    if (unit.InRangeAttackCooldown > 0f)
                        unit.InRangeAttackCooldown = 0f;
                }
            }
            // mainRig is passed to FriendlyBlocked as the end point of the line of fire.
            if (ranged && Plugin.FriendlyFireCheck.Value && canSeeTarget && mainRig != null
                && RangedHelper.FriendlyBlocked(__instance, unit, mainRig))
                canSeeTarget = false;
        }
    }
}
