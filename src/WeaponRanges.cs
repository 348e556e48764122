/*
 * RangedHelper decides whether a unit is ranged, derives its attack range, and tests a line of
 * fire against a cached list of every Unit in the scene. WeaponAttackRangePatch wraps
 * WeaponHandler.Attack. Its prefix saves each existing weapon's maxRange under the handler's
 * instance id and multiplies it by FireRangeMult. Its postfix writes the saved values back and
 * drops the entry, so the larger ranges exist only for the duration of the call.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using System.Collections.Generic;
using UnityEngine;

namespace SmarterAI
{
    // Shared ranged-unit detection and friendly fire helpers.
    static class RangedHelper
    {
        /// <summary>
        /// Time.time at which the unit cache is next rebuilt; it starts at 0, so the first call
        /// fills the cache.
        /// </summary>
        static float _nextRefresh;
        /// <summary>
        /// One list shared by all callers and refilled in place, so entries may be destroyed
        /// between refreshes; FriendlyBlocked skips null entries for this reason.
        /// </summary>
        static readonly List<Unit> UnitCache = new List<Unit>();

        // Is the unit's current line of fire blocked by a friendly?
        public static bool FriendlyBlocked(UnitAPI api, Unit self, Rigidbody targetRig)
        {
            Vector3 origin = api.GetRightWeaponPosition();
            Vector3 toTarget = targetRig.position - origin;
            float shotDist = toTarget.magnitude;
            // A target at the muzzle leaves no room for anything in between, so the shot is not
            // blocked.
            if (shotDist < 0.01f) return false;
            Vector3 aim = toTarget / shotDist;
            float minDist = Plugin.FriendlyObstacleMinDistance.Value;
            float blockRadius = Plugin.FriendlyBlockRadius.Value;
            var team = self.Team;
            var selfRoot = self.transform.root;
            var units = GetUnits();
            for (int i = 0; i < units.Count; i++)
            {
                var other = units[i];
                if (other == null || other == self || other.Team != team) continue;
                if (other.data == null || other.data.mainRig == null || other.data.Dead) continue;
                // Units sharing the shooter's root transform belong to the same hierarchy and
                // never count as blockers.
                if (other.transform.root == selfRoot) continue;
                Vector3 p = other.data.mainRig.position;
                // Projecting onto the unit aim vector gives how far along the shot the friendly
                // stands.
                float along = Vector3.Dot(p - origin, aim);
                // Example: shotDist 20, BlockMaxFraction 0.9, minDist 1; only friendlies projected
                // between 1 and 18 along the shot are tested.
                if (along < minDist || along > shotDist * Plugin.BlockMaxFraction.Value) continue;
                Vector3 closest = origin + aim * along;
                Vector3 offset = p - closest;
                // The lateral offset is measured horizontally, and friendlies more than 2 units
                // above or below the line are ignored.
                offset.y = 0f;
                if (Mathf.Abs(p.y - closest.y) > 2f) continue;
                if (offset.magnitude < blockRadius)
                {
                    Plugin.Dbg("[SmarterAI] shot blocked by friendly " + other.name);
                    return true;
                }
            }
            return false;
        }

        public static List<Unit> GetUnits()
        {
            if (Time.time >= _nextRefresh)
            {
                // The scene is rescanned at most every 0.5 seconds, because FindObjectsOfType
                // walks all loaded objects.
                _nextRefresh = Time.time + 0.5f;
                UnitCache.Clear();
                var found = Object.FindObjectsOfType<Unit>();
                for (int i = 0; i < found.Length; i++) UnitCache.Add(found[i]);
            }
            return UnitCache;
        }

        // A unit is ranged if UnitAPI.IsRangedUnit says so, or if it carries
        // a weapon marked isRange.
        public static bool IsRanged(WeaponHandler wh, UnitAPI api)
        {
            if (api != null && api.IsRangedUnit) return true;
            if (wh != null)
            {
                if (wh.rightWeapon != null && wh.rightWeapon.isRange) return true;
                if (wh.leftWeapon != null && wh.leftWeapon.isRange) return true;
            }
            return false;
        }

        // Overload used by the SetAttackTarget prefix.
        public static bool IsRanged(Unit unit, UnitAPI api)
        {
            // Unlike the WeaponHandler overload, a null api returns false here even when the unit
            // carries a ranged weapon.
            if (api == null) return false;
            if (api.IsRangedUnit) return true;
            return unit != null && unit.WeaponHandler != null && IsRanged(unit.WeaponHandler, api);
        }

        public static float GetAttackRange(Unit unit, UnitAPI api)
        {
            float best = 0f;
            WeaponHandler wh = unit != null ? unit.WeaponHandler : null;
            if (wh != null)
            {
                if (wh.rightWeapon != null) best = Mathf.Max(best, wh.rightWeapon.maxRange);
                if (wh.leftWeapon != null) best = Mathf.Max(best, wh.leftWeapon.maxRange);
            }
            // Fallback chain: longest weapon maxRange, then api.GetAttackRange, then
            // m_AttackDistance. Example: two weapons at 0 fall through to the api value, and the
            // result is never below 0.01.
            if (best <= 0.01f && api != null) best = api.GetAttackRange();
            if (best <= 0.01f && unit != null) best = unit.m_AttackDistance;
            return Mathf.Max(0.01f, best);
        }
    }

    // Scale the weapon ranges up for the duration of Attack so ranged units
    // can fire at the extended range, then restore them.
    [HarmonyPatch(typeof(WeaponHandler), "Attack")]
    static class WeaponAttackRangePatch
    {
        /// <summary>
        /// Keyed by WeaponHandler instance id. An entry lives only from Prefix to the matching
        /// Postfix.
        /// </summary>
        static readonly Dictionary<int, float[]> OriginalRanges = new Dictionary<int, float[]>();

        static bool IsRangedUnit(WeaponHandler wh, UnitAPI api)
        {
            return RangedHelper.IsRanged(wh, api);
        }

        static void Prefix(WeaponHandler __instance)
        {
            if (!Plugin.Enabled.Value || !Plugin.ExtendedFireRange.Value || __instance == null) return;
            var api = __instance.GetComponent<UnitAPI>();
            if (api == null || !IsRangedUnit(__instance, api)) return;
            float mult = Plugin.FireRangeMult.Value;
            // Save / scale whichever weapons actually exist, in slot order.
            float[] saved = new float[2];
            // Right weapon first, then left; a handler with only a left weapon stores its range in
            // slot 0.
            int saveCount = 0;
            if (__instance.rightWeapon != null)
            {
                saved[saveCount++] = __instance.rightWeapon.maxRange;
                __instance.rightWeapon.maxRange *= mult;
            }
            if (__instance.leftWeapon != null)
            {
                saved[saveCount++] = __instance.leftWeapon.maxRange;
                __instance.leftWeapon.maxRange *= mult;
            }
            // Any earlier entry for this handler is replaced.
            OriginalRanges[__instance.GetInstanceID()] = saved;
        }

        static void Postfix(WeaponHandler __instance)
        {
            if (__instance == null) return;
            // No saved entry means the prefix skipped this handler, so there is nothing to
            // restore.
            if (!OriginalRanges.TryGetValue(__instance.GetInstanceID(), out var saved)) return;
            OriginalRanges.Remove(__instance.GetInstanceID());
            int i = 0;
            // Values are read back in the same right-then-left order the prefix wrote them, and
            // only positive saved ranges are restored.
            if (__instance.rightWeapon != null && i < saved.Length && saved[i] > 0) __instance.rightWeapon.maxRange = saved[i++];
            if (__instance.leftWeapon != null && i < saved.Length && saved[i] > 0) __instance.leftWeapon.maxRange = saved[i++];
        }
    }
}
