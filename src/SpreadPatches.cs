using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace SmarterAI
{
    // Disable the vanilla "coward" penalty for ranged weapons by zeroing
    // extraSpreadInMelee and extraCDInMelee on Awake, then add range-scaled
    // extra spread in quadrature.
    [HarmonyPatch(typeof(Weapon), "Awake")]
    static class SpreadPatch
    {
        static void Postfix(Weapon __instance)
        {
            if (!Plugin.Enabled.Value || __instance == null) return;
            var rw = __instance as RangeWeapon;
            if (rw == null) return;

            if (Plugin.DisableCowardPenalty.Value)
            {
                rw.extraSpreadInMelee = 0f;
                rw.extraCDInMelee = 0f;
            }

            if (!Plugin.SpreadEnabled.Value) return;
            float baseAdd = Plugin.AddedSpread.Value;
            if (baseAdd <= 0f) return;

            float range = Mathf.Max(0.01f, __instance.maxRange);
            float refRange = Plugin.SpreadReferenceRange.Value;
            // Longer weapons spread less over the same distance, so scale the
            // added spread down with range: factor 1 at refRange, less beyond.
            float factor = refRange / range;
            float added = baseAdd * factor;

            float s = rw.spread;
            rw.spread = Mathf.Sqrt(s * s + added * added);
        }
    }
}
