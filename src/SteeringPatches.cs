/*
 * Prefix hooks on UnitAPI's look-direction and movement-speed setters replace the incoming
 * argument with a value from the unit's SmartBrain component, so the vanilla value is overridden
 * whenever the brain supplies one.
 */
using HarmonyLib;
using Landfall.TABS.AI;
using UnityEngine;

namespace SmarterAI
{
    // Let SmartBrain override the look direction and movement speed that
    // the vanilla systems write into UnitAPI.
    [HarmonyPatch(typeof(UnitAPI), "SetLookDirection")]
    static class LookDirectionOverridePatch
    {
        static void Prefix(UnitAPI __instance, ref Vector3 localDirection)
        {
            if (!Plugin.Enabled.Value || __instance == null) return;
            var brain = __instance.GetComponent<SmartBrain>();
            // Without a SmartBrain, or when TryGetDesiredDirection returns false, the vanilla
            // direction passes through unchanged, and the original setter still runs.
            if (brain != null && brain.TryGetDesiredDirection(out Vector3 d))
                localDirection = d;
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed")]
    static class MovementSpeedOverridePatch
    {
        static void Prefix(UnitAPI __instance, ref float movementSpeed)
        {
            if (!Plugin.Enabled.Value || __instance == null) return;
            var brain = __instance.GetComponent<SmartBrain>();
            if (brain != null && brain.TryGetDesiredSpeed(out float s))
                movementSpeed = s;
        }
    }
}
