/*
 * Loads the mod. Awake stores the logger, binds every tunable into BepInEx's config file as static
 * entries, applies all Harmony patches in the assembly, and creates the persistent Bootstrap
 * object. The static entries are the shared state that the patches and systems read through .Value
 * each time they run. The order inside Awake matters, because the settings must exist before any
 * patched method can fire. Dbg provides verbose logging gated by a setting.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace SmarterAI
{
    /// <summary>
    /// BepInEx discovers the plugin through this attribute, and GUID also names the Harmony
    /// instance, so every patch applied in Awake shares that identity.
    /// </summary>
    [BepInPlugin(GUID, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "local.smarterai";
        public const string Name = "Tactics";
        public const string Version = "2.0.0";

        /// <summary>
        /// Assigned first in Awake, so Dbg, which only checks DebugLog, can rely on Log being set
        /// whenever DebugLog is non-null.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;

        // 1 - Targeting
        public static ConfigEntry<bool> Enabled, DebugLog;
        public static ConfigEntry<float> TurnSpeedMultiplier;
        public static ConfigEntry<bool> SmarterTargeting;
        public static ConfigEntry<float> CrowdWeight, RetargetInterval, SwitchMargin;
        public static ConfigEntry<float> RangedThreshold, RangedPriorityMultiplier;

        // 2 - Spacing / obstacles (melee)
        public static ConfigEntry<bool> Spacing;
        public static ConfigEntry<float> SeparationRadius, SeparationWeight;
        public static ConfigEntry<float> ObstacleRadius, ObstacleWidth, ObstacleWeight;
        public static ConfigEntry<float> FlankMinDistance, FlankStrength;

        // 3 - Ranged fire range
        public static ConfigEntry<bool> ExtendedFireRange;
        public static ConfigEntry<float> FireRangeMult;

        // 4 - Ranged kite / flee
        public static ConfigEntry<bool> RangedKite;
        public static ConfigEntry<float> FleeRangeMult, FleeMaxDistance, TurnBackDelay, MinFleeTime;
        public static ConfigEntry<float> TurnCompleteAngle, MaxTurnTime, FleeSpeed;
        public static ConfigEntry<float> FleeExitBuffer, FleeDistanceFactor;
        public static ConfigEntry<bool> KiteOnlyWithoutMelee;
        public static ConfigEntry<float> AwaitShotDuration;
        public static ConfigEntry<float> MinKiteRange;

        // 5 - Map bounds
        public static ConfigEntry<bool> MapClamp;
        public static ConfigEntry<float> BoundsMargin;
        // 8 - Coward penalty
        public static ConfigEntry<bool> DisableCowardPenalty;
        // 7 - Spread
        public static ConfigEntry<bool> SpreadEnabled;
        public static ConfigEntry<float> AddedSpread, SpreadReferenceRange;

        // 6 - Friendly fire
        public static ConfigEntry<bool> FriendlyFireCheck;
        public static ConfigEntry<float> FriendlyObstacleMinDistance, FriendlyBlockRadius, BlockMaxFraction;

        /// <summary>
        /// Runs once when BepInEx loads the plugin. Config.Bind returns the value already stored in
        /// the config file when that section and key exist, and otherwise writes the default given
        /// here. The defaults therefore apply only to a fresh file or a newly added key.
        /// </summary>
        void Awake()
        {
            Log = Logger;

            // Master switch: SpreadPatch and both UnitAPI override patches return straight away
            // when it is false, before looking at any other setting.
            Enabled = Config.Bind("General", "Enabled", true, "Master switch.");
            DebugLog = Config.Bind("General", "DebugLog", false, "Verbose logging.");
            TurnSpeedMultiplier = Config.Bind("General", "TurnSpeedMultiplier", 5f, "Global multiplier on unit turn speed (how fast they rotate to face a new direction).");

            // Each numbered section reuses the key name Enabled, and BepInEx tells entries apart
            // by section plus key, so these do not collide with the General one.
            SmarterTargeting = Config.Bind("1_Targeting", "Enabled", true, "Melee units re-pick targets preferring enemies that fewer allies already aim at.");
            CrowdWeight = Config.Bind("1_Targeting", "CrowdWeight", 0.25f, "Weight of 'already targeted by N allies' in target scoring. Vanilla is 0.05. Higher = spread out more.");
            RetargetInterval = Config.Bind("1_Targeting", "RetargetInterval", 0.6f, "Seconds between target re-picks per unit (prevents path thrashing).");
            SwitchMargin = Config.Bind("1_Targeting", "SwitchMargin", 2f, "New target must score this much better than the current one to switch (hysteresis).");
            RangedThreshold = Config.Bind("1_Targeting", "RangedThreshold", 5f, "Attack range above which a unit counts as ranged for the priority boost.");
            RangedPriorityMultiplier = Config.Bind("1_Targeting", "RangedPriorityMultiplier", 4f, "Ranged units have their targeting priority multiplied by this, so ALL attackers (melee and ranged, vanilla and mod) prefer them. 1 = vanilla.");

            Spacing = Config.Bind("2_Spacing", "Enabled", true, "Melee units keep space from nearby units (both teams), steer around blockers, and fan out when approaching.");
            SeparationRadius = Config.Bind("2_Spacing", "SeparationRadius", 0.4f, "Keep-away radius between units (m).");
            SeparationWeight = Config.Bind("2_Spacing", "SeparationWeight", 2.5f, "Strength of the separation push.");
            ObstacleRadius = Config.Bind("2_Spacing", "ObstacleRadius", 3f, "Units ahead closer than this are treated as path obstacles (m).");
            ObstacleWidth = Config.Bind("2_Spacing", "ObstacleWidth", 1.2f, "Lateral corridor half-width for obstacle detection (m).");
            ObstacleWeight = Config.Bind("2_Spacing", "ObstacleWeight", 4f, "Strength of obstacle avoidance steer.");
            FlankMinDistance = Config.Bind("2_Spacing", "FlankMinDistance", 4f, "Beyond this distance to target, melee units add a lateral (flanking) offset (m).");
            FlankStrength = Config.Bind("2_Spacing", "FlankStrength", 0f, "Strength of the flanking offset. 0 = off (keeps units on the nav path).");

            ExtendedFireRange = Config.Bind("3_RangedFire", "Enabled", true, "Ranged units may open fire at FireRangeMult x range; they still only stand still inside normal range.");
            FireRangeMult = Config.Bind("3_RangedFire", "FireRangeMult", 1.5f, "Fire range multiplier.");

            RangedKite = Config.Bind("4_Kite", "Enabled", true, "After a ranged unit fires and its weapon is still reloading while an enemy is within FleeRangeMult x range, it turns and flees until its weapon is ready again.");
            FleeRangeMult = Config.Bind("4_Kite", "FleeRangeMult", 1.2f, "Flee trigger distance as a multiplier of attack range. Capped at the attack range itself, so a unit never flees from an enemy it cannot shoot yet.");
            FleeMaxDistance = Config.Bind("4_Kite", "FleeMaxDistance", 15f, "Absolute cap for the flee trigger distance (m), so long-range units do not flee from far-away enemies.");
            TurnBackDelay = Config.Bind("4_Kite", "TurnBackDelay", 1f, "Seconds to wait facing the enemy before resuming fire after turning back.");
            MinFleeTime = Config.Bind("4_Kite", "MinFleeTime", 0.6f, "Minimum seconds a unit keeps fleeing once it starts (makes the retreat actually visible).");
            TurnCompleteAngle = Config.Bind("4_Kite", "TurnCompleteAngle", 30f, "A unit counts as 'facing' its desired direction below this angle (degrees). Turning happens in place before moving.");
            MaxTurnTime = Config.Bind("4_Kite", "MaxTurnTime", 0.4f, "After this many seconds of turning in place, the unit starts running even if not fully turned.");
            FleeSpeed = Config.Bind("4_Kite", "FleeSpeed", 1f, "Movement speed while fleeing.");
            FleeExitBuffer = Config.Bind("4_Kite", "FleeExitBuffer", 2f, "Fleeing only stops when the closest enemy is beyond trigger distance + this buffer (m).");
            FleeDistanceFactor = Config.Bind("4_Kite", "FleeDistanceFactor", 0.5f, "Flee destination = self + away-from-enemy direction * this * attack range. If that point has no ground / is blocked / off-map, the unit does NOT flee.");
            KiteOnlyWithoutMelee = Config.Bind("4_Kite", "KiteOnlyWithoutMelee", true, "Only units with NO melee weapon kite; units with a melee sidearm keep fighting.");
            AwaitShotDuration = Config.Bind("4_Kite", "AwaitShotDuration", 1.5f, "Time the unit holds its firing stance (covers attack windup + shot) before it re-evaluates fleeing.");
            MinKiteRange = Config.Bind("4_Kite", "MinKiteRange", 10f, "Units whose weapon range is below this never kite (keeps short-range 'ranged' units like ninjas fighting in melee).");

            MapClamp = Config.Bind("5_MapBounds", "Enabled", true, "Clamp movement destinations to the map circle, keeping units from pathing off the land.");
            BoundsMargin = Config.Bind("5_MapBounds", "BoundsMargin", 0.5f, "Extra margin inside the map edge (m).");

            // Read by SpreadPatch when each Weapon wakes. When on, each RangeWeapon gets
            // extraSpreadInMelee and extraCDInMelee set to zero, and other weapons are left alone.
            // This runs before the SpreadEnabled check, so it works even with added spread turned
            // off.
            DisableCowardPenalty = Config.Bind("8_Coward", "Enabled", true,
                "Disable the vanilla 'coward' mechanic where some shooters get extra spread and longer attack cooldown when enemies are too close.");

            // Spread is changed once per weapon in its Awake postfix, so a config change affects
            // only weapons created afterwards, while weapons already in the scene keep the spread
            // they were given.
            SpreadEnabled = Config.Bind("7_Spread", "Enabled", true,
                "Add extra spread to ranged weapons, in quadrature: newSpread = sqrt(old^2 + AddedSpread^2). Low-spread units get a big penalty, high-spread units barely change.");
            // SpreadPatch computes added = AddedSpread * SpreadReferenceRange / maxRange, with the
            // range floored at 0.01, then sets spread to the square root of old spread squared
            // plus added squared. With the defaults 3 and 10, a 20 m weapon with spread 2 gets 1.5
            // added and ends at 2.5, while a 5 m weapon gets 6 added. A value of 0 or below skips
            // the spread change entirely.
            AddedSpread = Config.Bind("7_Spread", "AddedSpread", 3f,
                "Base quadrature spread. Final added = AddedSpread * (SpreadReferenceRange / weapon range).");
            // Because the factor is this value divided by the weapon range, weapons shorter than
            // it get more than AddedSpread added, not less.
            SpreadReferenceRange = Config.Bind("7_Spread", "SpreadReferenceRange", 10f,
                "Weapon range whose accuracy factor is 1 (roughly a javelin). Longer ranges get a proportionally smaller spread penalty.");

            FriendlyFireCheck = Config.Bind("6_FriendlyFire", "Enabled", true, "Ranged units treat friendly units further than FriendlyObstacleMinDistance as line-of-sight obstacles.");
            FriendlyObstacleMinDistance = Config.Bind("6_FriendlyFire", "FriendlyObstacleMinDistance", 1f, "Friendlies closer than this do NOT block the shot (m).");
            FriendlyBlockRadius = Config.Bind("6_FriendlyFire", "FriendlyBlockRadius", 0.35f, "A friendly blocks the shot only if its body passes within this distance of the firing line (m).");
            BlockMaxFraction = Config.Bind("6_FriendlyFire", "BlockMaxFraction", 0.6f, "Only friendlies within this fraction of the shot distance count as cover.");

            // PatchAll applies every class in this assembly marked with HarmonyPatch, including
            // SpreadPatch and the UnitAPI overrides. It comes after all the binds because those
            // patches dereference the entries directly, so the entries must exist before any
            // patched method runs.
            new Harmony(GUID).PatchAll();
            // Creates the single DontDestroyOnLoad object whose Update creates the
            // SmartTargetingSystem once an ECS world exists, and repeated calls do nothing.
            Bootstrap.Ensure();
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        /// <summary>
        /// Logs only when DebugLog is bound and true, and calls made before Awake binds it are
        /// silently dropped. The caller still builds the message string either way.
        /// </summary>
        public static void Dbg(string msg) { if (DebugLog != null && DebugLog.Value) Log.LogInfo(msg); }
    }
}
