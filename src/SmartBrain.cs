using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace SmarterAI
{
    /// <summary>
    /// Per-unit steering override attached to every unit.
    /// </summary>
    public class SmartBrain : MonoBehaviour
    {
        private Unit _unit; private UnitAPI _api; private DataHandler _data;
        private WeaponHandler _wh;
        private enum FleeState { None, Fleeing, TurnBack, AwaitingShot }
        private FleeState _flee = FleeState.None;
        private float _turnBackTimer, _awaitShotTimer, _fleeStartTime;
        private bool _blockedCached; private float _nextBlockedCheck;
        private float _flankSide = 1f, _strafeSide = 1f, _blockedSince = -1f;
        private float _nextScan;
        private Vector3 _sepCache, _avoidCache, _headingSmoothed;
        private int _computedFrame = -1;
        // Flee-destination cache: the raycast result only changes when the unit drifts
        // far, so we refresh it on a timer instead of every frame.
        private Vector3 _fleeDest; private bool _fleeDestValid; private float _nextDestCheck;
        private bool _hasDirOverride, _hasSpeedOverride;
        private Vector3 _desiredDir;
        private float _desiredSpeed;
        private bool _isMount;
        private float _nextEnemyScan;
        private Vector3 _closestEnemyPos;
        private float _closestEnemyDist = float.PositiveInfinity;
        private bool _computeLogged;

        // Static heartbeat so we can verify brains are attached + being polled + firing.
        private static int _brainCount, _dirOverrides, _speedOverrides;
        private static float _nextHeartbeat;

        void Start()
        {
            _unit = GetComponent<Unit>(); _data = GetComponentInChildren<DataHandler>();
            _api = GetComponent<UnitAPI>();
            _wh = GetComponentInChildren<WeaponHandler>();
            if (_wh == null && _unit != null) _wh = _unit.WeaponHandler;
            // Decided once at Start; riders are treated like mounts and never steered.
            _isMount = MountUtils.IsMount(_unit) || (_unit != null && _unit.IsRider);
            Plugin.Log.LogInfo($"[SmarterAI] brain attached to {(_unit != null ? _unit.name : name)} " +
                $"mount={_isMount} ranged={IsRanged()}");
            _brainCount++;
            // Each brain gets a stable, differing side preference from its instance id, so a
            // crowd of units flanks/strafes to both sides instead of all piling one way.
            int id = GetInstanceID();
            // Unity instance ids can be negative and C# % keeps the dividend's sign. So id 7 gives
            // 7%3=1 and flank +1, id 9 gives 0 and flank -1, and every negative id gives -1.
            _flankSide = (id % 3) - 1 >= 0 ? 1f : -1f;
            _strafeSide = (id % 2 == 0) ? 1f : -1f;
        }

        private bool IsMount()
        {
            return _isMount;
        }

        private bool IsRanged()
        {
            // Either the API flag or a ranged weapon in either hand makes the unit ranged.
            if (_api != null && _api.IsRangedUnit) return true;
            if (_wh != null)
            {
                if (_wh.rightWeapon != null && _wh.rightWeapon.isRange) return true;
                if (_wh.leftWeapon != null && _wh.leftWeapon.isRange) return true;
            }
            return false;
        }

        // Shared with SetAttackTargetPatch so the two can't drift out of sync.
        private float GetAttackRange() { return RangedHelper.GetAttackRange(_unit, _api); }

        // Ranged unit that still carries a throwing / melee backup weapon.
        private bool HasMeleeWeapon()
        {
            if (_wh != null)
            {
                if (_wh.rightWeapon != null && !_wh.rightWeapon.isRange) return true;
                if (_wh.leftWeapon != null && !_wh.leftWeapon.isRange) return true;
            }
            return false;
        }

        private void ScanClosestEnemy(Vector3 myPos)
        {
            if (Time.time < _nextEnemyScan) return;
            _nextEnemyScan = Time.time + 0.15f;
            // Reset before the timer check passes, so an empty battlefield reads as infinite
            // distance. The position is reused for up to 0.15 s between scans.
            _closestEnemyDist = float.PositiveInfinity;
            var myTeam = _unit.Team;
            List<Unit> units = RangedHelper.GetUnits();
            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                // Only other teams count, and dead or rigless units are skipped.
                if (u == null || u == _unit || u.Team == myTeam) continue;
                if (u.data == null || u.data.mainRig == null || u.data.Dead) continue;
                float d = Vector3.Distance(myPos, u.data.mainRig.position);
                if (d < _closestEnemyDist)
                {
                    _closestEnemyDist = d;
                    _closestEnemyPos = u.data.mainRig.position;
                }
            }
        }

        private float GetFleeTriggerDistance()
        {
            // The trigger never exceeds the attack range. With range 20, mult 0.5 and max 8, the
            // result is min(10, 8, 20) = 8.
            return Mathf.Min(
                GetAttackRange() * Plugin.FleeRangeMult.Value,
                Plugin.FleeMaxDistance.Value,
                GetAttackRange());
        }

        /// <summary>True when the unit's weapon has reloaded — ready to fire. Ranged units
        /// keep stock targeting while this holds and only kite while reloading.</summary>
        private bool WeaponReady()
        {
            // The right-hand weapon is preferred and the left is used only when the right is
            // missing. With no weapon the unit counts as ready, so a flee never starts.
            Weapon w = null;
            if (_wh != null)
            {
                w = _wh.rightWeapon;
                if (w == null) w = _wh.leftWeapon;
            }
            if (w == null) return true;       // no weapon handler → nothing to kite behind
            return w.internalCounter >= w.internalCooldown;
        }

        /// <summary>True while kiting/turning/awaiting — excludes the vanilla AttackManager so it
        /// can't write the attack model or fire at the unit's current target.</summary>
        public bool SuppressAttack => _flee == FleeState.Fleeing || _flee == FleeState.TurnBack;

        // Angle between the unit's facing and a world direction (both flattened to XZ).
        private float FacingAngleTo(Vector3 worldDir)
        {
            if (_data == null || _data.characterForwardObject == null) return 0f;
            Vector3 fwd = _data.characterForwardObject.forward; fwd.y = 0f;
            Vector3 want = worldDir; want.y = 0f;
            // An unknown facing reads as 0 degrees, which counts as already turned.
            if (fwd.sqrMagnitude < 0.001f || want.sqrMagnitude < 0.001f) return 0f;
            return Vector3.Angle(fwd, want);
        }

        // Map collision layer (same value the vanilla AI uses). Cached; -2 = unresolved.
        private static int _mapLayerMask = -2;
        private static int MapLayerMask
        {
            get
            {
                // GetMask on one name yields 0 or a single bit, never -2, so -2 safely marks "not
                // yet resolved".
                if (_mapLayerMask == -2)
                    _mapLayerMask = LayerMask.GetMask("Map");
                return _mapLayerMask;
            }
        }

        /// <summary>
        /// Find a retreat point AWAY from the enemy: straight back by a distance-scaled
        /// span, validated against the map AND the terrain layer. The point must have
        /// ground below it that isn't a cliff drop, and no "Map"-layer geometry may sit
        /// between the unit and the point (a cliff/wall face the walk would otherwise
        /// have to scale). Returns false when there's no safe place to run to.
        /// </summary>
        private bool ComputeFleeDestination(Vector3 myPos, Vector3 enemyPos, out Vector3 dest)
        {
            Vector3 away = myPos - enemyPos; away.y = 0f;
            dest = Vector3.zero;
            if (away.sqrMagnitude < 0.001f) return false;   // overlapping the enemy — no direction
            away.Normalize();
            // With range 20 and factor 0.5, the point lies 10 units straight away from the enemy.
            dest = myPos + away * (GetAttackRange() * Plugin.FleeDistanceFactor.Value);

            if (MapSettings.Instance != null)
            {
                Vector3 center = MapSettings.Instance.m_mapCenter;
                float radius = MapSettings.Instance.m_mapRadius - Plugin.BoundsMargin.Value;
                var off = new Vector2(dest.x - center.x, dest.z - center.z);
                if (off.magnitude > radius) return false;          // off the map — no retreat point
            }
            // The ray spans from 8 above to 17 below the destination, which sits at the unit's own
            // height. Only a non-body hit no lower than 2.5 under the unit counts as ground.
            RaycastHit[] hits = Physics.RaycastAll(dest + Vector3.up * 8f, Vector3.down, 25f);
            if (hits == null || hits.Length == 0) return false;      // mid-air / pit
            // Hits include this unit's own body — the ground must expose something ELSE.
            bool groundBelow = false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null
                    || h.collider.GetComponentInParent<DataHandler>() != null  // a body, not terrain
                    || h.point.y < myPos.y - 2.5f)                             // a cliff drop below
                    continue;
                groundBelow = true; break;
            }
            if (!groundBelow) return false;
            // Terrain segment between the unit and the retreat point — refuse a detour
            // around an impassable wall.
            int mask = MapLayerMask;
            // A mask of 0 means no "Map" layer exists, and the wall check is skipped.
            if (mask != 0)
            {
                Vector3 origin = myPos + Vector3.up * 0.6f;
                Vector3 seg = dest - origin; seg.y = 0f;
                float seglen = seg.magnitude;
                // The ray runs level at 0.6 above the rig, so geometry entirely below that line
                // doesn't block. The length check avoids dividing by zero.
                if (seglen > 0.01f && Physics.Raycast(origin, seg / seglen, seglen, mask))
                    return false;
            }
            return true;
        }

        /// <summary>Refresh the cached flee destination on a timer instead of per frame.</summary>
        private void RefreshFleeDestination(Vector3 myPos, Vector3 enemyPos)
        {
            if (Time.time < _nextDestCheck) return;
            _nextDestCheck = Time.time + 0.25f;
            // _fleeDest is overwritten even when the result is invalid; only _fleeDestValid says
            // whether it may be used.
            _fleeDestValid = ComputeFleeDestination(myPos, enemyPos, out _fleeDest);
        }

        /// <summary>
        /// Produce this frame's steering override. Everything funnels through Compute() so the
        /// two accessors are derived from a single code body.
        /// </summary>
        public bool TryGetDesiredDirection(out Vector3 dir)
        {
            Compute();
            dir = _desiredDir;
            if (_hasDirOverride) _dirOverrides++;
            return _hasDirOverride;
        }

        public bool TryGetDesiredSpeed(out float speed)
        {
            Compute();
            speed = _desiredSpeed;
            if (_hasSpeedOverride) _speedOverrides++;
            return _hasSpeedOverride;
        }

        private static void Heartbeat()
        {
            if (Time.time < _nextHeartbeat) return;
            _nextHeartbeat = Time.time + 5f;
            Plugin.Log.LogInfo($"[SmarterAI] heartbeat brains={_brainCount} " +
                $"dirOverrides/5s={_dirOverrides} speedOverrides/5s={_speedOverrides}");
            _dirOverrides = 0; _speedOverrides = 0;
        }

        private void Compute()
        {
            // Per-frame memo: the two accessors are called from Harmony patches, so
            // derive them from one body — the brain body runs at most once per game frame.
            if (_computedFrame == Time.frameCount) return;
            _computedFrame = Time.frameCount;
            try { ComputeInner(); }
            catch (System.Exception e)
            {
                if (!_computeLogged)
                {
                    _computeLogged = true;
                    Plugin.Log.LogError("[SmarterAI] SmartBrain.Compute error: " + e);
                }
            }
        }

        private void ComputeInner()
        {
            // Clear the flags first, so every early return below means no override and stock
            // steering applies.
            _hasDirOverride = false; _hasSpeedOverride = false;
            // The heartbeat runs before the Enabled check and is static. Whichever brain gets
            // there first each 5 s prints the counts and resets them for all brains.
            Heartbeat();
            if (!Plugin.Enabled.Value) return;
            if (_unit == null || _data == null || _api == null) return;
            if (_data.Dead || !_api.Active || _api.IsRemotelyControlled || _api.IsPossessed) return;

            // Scope: in battle, not a mount.
            if (!Bootstrap.InBattle()) return;
            if (_isMount) return;

            Vector3 myPos = _data.mainRig != null ? _data.mainRig.position : transform.position;
            Rigidbody target = _data.targetMainRig;
            Vector3 toTarget = Vector3.zero;
            float dist = 0f;
            if (target != null)
            {
                // Flattened to XZ. With no target, or when overlapping it, dist stays 0 and
                // toTarget stays zero.
                Vector3 d = target.position - myPos; d.y = 0f;
                dist = d.magnitude;
                if (dist > 0.001f) toTarget = d / dist;
            }
            bool ranged = IsRanged();

            // ---- ranged fallback / retreat ----
            // Ranged units retreat only when the enemy is already INSIDE the flee trigger
            // distance while their weapon is reloading.
            // (Exception: with KiteOnlyWithoutMelee, ranged units carrying a throwing/melee
            // fallback don't kite.)
            if (ranged && Plugin.RangedKite.Value && !IsMount()
                && (GetAttackRange() >= Plugin.MinKiteRange.Value
                    && (!Plugin.KiteOnlyWithoutMelee.Value || !HasMeleeWeapon())))
            {
                // Trigger distance — reaction-aware. Uses cached enemy scan.
                ScanClosestEnemy(myPos);
                float trigger = GetFleeTriggerDistance();
                // Hysteresis: with trigger 8 and buffer 3, fleeing starts under 8 and only ends
                // beyond 11, so the unit doesn't flicker at the edge.
                float exit = trigger + Plugin.FleeExitBuffer.Value;

                // With no living enemy the distance stays infinite, so inside is false and clear
                // is true.
                bool enemyNear = _closestEnemyDist < float.PositiveInfinity;
                bool inside = enemyNear && _closestEnemyDist < trigger;     // reaction gate
                bool clear = !enemyNear || _closestEnemyDist > exit;        // hysteretic exit

                // Start fleeing — needs a reachable safe spot away from the enemy.
                // Kite trigger: only while NOT ready to fire. Once the weapon has
                // reloaded, stop fleeing and let stock AI enforce its own kite
                // while shooting instead of running away empty.
                if (_flee == FleeState.None && inside && !WeaponReady())
                {
                    _nextDestCheck = 0f;                 // force a fresh raycast this start frame
                    RefreshFleeDestination(myPos, _closestEnemyPos);   // check the destination
                    if (_fleeDestValid)
                    {
                        _flee = FleeState.Fleeing; _fleeStartTime = Time.time;
                        Plugin.Dbg($"[SmarterAI] {_unit.name} starts kiting toward safe ground");
                    }
                }
                // These state blocks run in sequence and each can hand off to the next within the
                // same frame. A unit that starts fleeing steers this frame, and a finished
                // TurnBack falls straight into AwaitingShot.
                if (_flee == FleeState.Fleeing)
                {
                    if (clear)
                    {
                        _flee = FleeState.None;          // enemy is far — stock AI relaxes
                    }
                    else if (WeaponReady() && Time.time - _fleeStartTime >= Plugin.MinFleeTime.Value)
                    {
                        // Weapon reloaded — brake, turn around, shoot (while the enemy is near;
                        // AwaitingShot drops the flee if it moves away).
                        _flee = FleeState.TurnBack; _turnBackTimer = Plugin.TurnBackDelay.Value;
                    }
                    else if (enemyNear)
                    {
                        RefreshFleeDestination(myPos, _closestEnemyPos);
                        if (!_fleeDestValid) { _flee = FleeState.None; return; }   // no spot off it
                        Vector3 toDest = _fleeDest - myPos; toDest.y = 0f;
                        // 0.04 is 0.2 squared: within 0.2 units of the spot the unit stops.
                        if (toDest.sqrMagnitude > 0.04f)
                        {
                            Vector3 d = toDest.normalized; _desiredDir = d; _hasDirOverride = true;
                            // Settle orientation first: drive only once roughly aimed away from
                            // the enemy, so the retreat has a facing (a guard holds an anchor,
                            // so without this it would strafe/back-pedal). Give up after a beat.
                            bool turned = FacingAngleTo(d) <= Plugin.TurnCompleteAngle.Value;
                            bool timedOut = Time.time - _fleeStartTime >= Plugin.MaxTurnTime.Value;
                            // The turn timeout is measured from the flee start, not from this
                            // frame.
                            _desiredSpeed = (turned || timedOut) ? Plugin.FleeSpeed.Value : 0f;
                            _hasSpeedOverride = true;
                            return;
                        }
                        _desiredSpeed = 0f; _hasSpeedOverride = true; return;   // at the spot
                    }
                }
                if (_flee == FleeState.TurnBack)
                {
                    if (clear)
                    {
                        _flee = FleeState.None;
                    }
                    else
                    {
                        Vector3 face = Vector3.zero;
                        // Face the current target first, else the last scanned closest enemy.
                        if (target != null && toTarget.sqrMagnitude > 0.001f) face = toTarget;
                        else if (enemyNear) { face = _closestEnemyPos - myPos; face.y = 0f; }
                        if (face.sqrMagnitude > 0.001f)
                        {
                            _desiredDir = face.normalized; _hasDirOverride = true;
                            _desiredSpeed = 0f; _hasSpeedOverride = true;     // hold still while turning
                        }
                        // The countdown only runs while aimed within TurnCompleteAngle. A unit
                        // that never comes round holds here until the enemy clears.
                        if (FacingAngleTo(_desiredDir) <= Plugin.TurnCompleteAngle.Value)
                            _turnBackTimer -= Time.deltaTime;
                        if (_turnBackTimer <= 0f)
                        {
                            _flee = FleeState.AwaitingShot; _awaitShotTimer = Plugin.AwaitShotDuration.Value;
                        }
                        else return;      // keep holding still and facing the enemy
                    }
                }
                // AwaitingShot never returns, so the friendly-fire and map-clamp layers below can
                // still replace its facing and speed this frame.
                if (_flee == FleeState.AwaitingShot)
                {
                    if (clear)
                    {
                        _flee = FleeState.None;
                    }
                    else
                    {
                        Vector3 face = Vector3.zero;
                        if (target != null && toTarget.sqrMagnitude > 0.001f) face = toTarget;
                        else if (enemyNear) { face = _closestEnemyPos - myPos; face.y = 0f; }
                        if (face.sqrMagnitude > 0.001f)
                        {
                            _desiredDir = face.normalized; _hasDirOverride = true;
                            _desiredSpeed = 0f; _hasSpeedOverride = true;     // hold still & face the enemy
                        }
                        // This state ends on its timer whether or not a shot was fired. Attacks
                        // are not suppressed here, so the vanilla attack can run.
                        _awaitShotTimer -= Time.deltaTime;
                        if (_awaitShotTimer <= 0f) _flee = FleeState.None;
                    }
                }
            }

            // Friendly-fire shot: a ranged unit whose line to its target passes through our
            // own people strafes sideways instead of firing through them.
            // Only while stock shooting runs — not while kiting or turning.
            if (Plugin.FriendlyFireCheck.Value && ranged && target != null && dist > 0.001f
                && (_flee == FleeState.None || _flee == FleeState.AwaitingShot))
            {
                if (Time.time >= _nextBlockedCheck)
                {
                    _nextBlockedCheck = Time.time + 0.2f;
                    _blockedCached = RangedHelper.FriendlyBlocked(_api, _unit, target);
                    // Sustained obstruction → swap which side goes round.
                    if (_blockedCached && _blockedSince < 0f) _blockedSince = Time.time;
                    if (!_blockedCached) _blockedSince = -1f;
                }
                if (_blockedCached)
                {
                    // Every 1.5 s of continuous blocking flips the strafe side and restarts the
                    // clock.
                    if (_blockedSince > 0f && Time.time - _blockedSince > 1.5f)
                    {
                        _strafeSide = -_strafeSide;
                        _blockedSince = Time.time;
                    }
                    // Re-route around the friendly mostly sideways with only a slight
                    // forward bias, so ranged units don't walk into melee.
                    Vector3 side = Vector3.Cross(Vector3.up, toTarget).normalized * _strafeSide
                                 + toTarget * 0.25f;
                    side.y = 0f;
                    if (side.sqrMagnitude > 0.001f)
                    {
                        _desiredDir = side.normalized;
                        _hasDirOverride = true;
                        _dirOverrides++;
                        _desiredSpeed = 1.5f; _hasSpeedOverride = true;   // walk it, don't charge
                    }
                    return;   // own friendly-fire handling wins over the group-combat layers below
                }
            }

            // Map clamp (toggleable). Off when MapClamp is disabled.
            if (Plugin.MapClamp.Value && MapSettings.Instance != null)
            {
                Vector3 center = MapSettings.Instance.m_mapCenter;
                float radius = MapSettings.Instance.m_mapRadius - Plugin.BoundsMargin.Value;
                var off = new Vector2(myPos.x - center.x, myPos.z - center.z);
                // Outside the shrunk radius, head for the map centre at speed 2. The return also
                // skips spacing.
                if (off.magnitude > radius)
                {
                    Vector3 inward = new Vector3(center.x, myPos.y, center.z) - myPos; inward.y = 0f;
                    if (inward.sqrMagnitude > 0.001f)
                    { _desiredDir = inward.normalized; _hasDirOverride = true; _desiredSpeed = 2f; _hasSpeedOverride = true; }
                    return;
                }
                if (target != null)
                {
                    var toC = new Vector2(target.position.x - center.x, target.position.z - center.z);
                    if (toC.magnitude > radius)
                    {
                        // The target's bearing from the centre is clamped to the rim. With the
                        // centre at the origin, radius 50 and the target at (80, 0), the unit
                        // heads for (50, 0). Speed is left to stock AI.
                        Vector2 ep = toC.normalized * radius;
                        Vector3 toward = new Vector3(center.x + ep.x, myPos.y, center.z + ep.y) - myPos;
                        toward.y = 0f;
                        if (toward.sqrMagnitude > 0.001f) { _desiredDir = toward.normalized; _hasDirOverride = true; }
                        return;
                    }
                }
            }

            // Spacing is for melee units with a target only; ranged units have already been
            // handled above.
            if (!Plugin.Spacing.Value || ranged || target == null || dist < 0.001f) return;
            // Far from the enemy we leave stock pathing alone so we never block charge/pursuit.
            if (_data.distanceToTarget > 20f) return;
            // Within melee reach → leave stock AI pathing alone. The vanilla engage model
            // already walks melee units to ~range and they should stand shoulder-to-shoulder
            // there; cohesion across units missing each other's asymmetric dims was pulling
            // them off their target into a wider ring of non-overlapping pairs.
            float attackReach = GetAttackRange();
            // Caches are cleared so stale separation and heading aren't applied when the unit next
            // steps back out of reach.
            if (dist <= attackReach + 1f) { _sepCache = Vector3.zero; _avoidCache = Vector3.zero; _headingSmoothed = toTarget; return; }

            // Neighbour cohesion (separation / side-avoid) — only while closing in and
            // on its own scan cadence, NOT every frame. Offset by instance id so a crowd
            // doesn't rescan on the same frame.
            if (Time.time >= _nextScan)
            {
                // The interval is jittered by instance id between 0.08 s and 0.12 s. For example,
                // (id & 1023) = 0 gives 0.08 s and 1023 gives 0.12 s. The mask keeps negative ids
                // in range too.
                _nextScan = Time.time + 0.1f * (0.8f + 0.4f * ((GetInstanceID() & 1023) / 1023f));
                Vector3 left = Vector3.Cross(Vector3.up, toTarget).normalized;
                Vector3 sep = Vector3.zero, avoid = Vector3.zero;
                float sepR = Plugin.SeparationRadius.Value, obsR = Plugin.ObstacleRadius.Value;
                float obsW = Plugin.ObstacleWidth.Value;
                List<Unit> units = RangedHelper.GetUnits();
                for (int i = 0; i < units.Count; i++)
                {
                    var u = units[i];
                    if (u == null || u == _unit || u.data == null || u.data.mainRig == null || u.data.Dead) continue;
                    Vector3 op = u.data.mainRig.position;
                    Vector3 away = myPos - op; away.y = 0f;
                    float d = away.magnitude;
                    if (d < 0.001f) continue;
                    // Push falls off linearly: at half the separation radius it has weight 0.5.
                    if (d < sepR) sep += (away / d) * (1f - d / sepR);
                    Vector3 toOb = -away;
                    float along = Vector3.Dot(toOb, toTarget);
                    // Units of either team count as obstacles when they are ahead, within
                    // ObstacleRadius, nearer than the target, and within ObstacleWidth of the line
                    // to it.
                    if (along > 0f && along < obsR && along < dist && Mathf.Abs(Vector3.Dot(toOb, left)) < obsW)
                    {
                        // away points from the obstacle to this unit, so the push goes to the side
                        // the unit already leans toward.
                        float sgn = Mathf.Sign(Vector3.Dot(left, away));
                        if (sgn == 0f) sgn = _flankSide;   // exactly abreast → break the tie toward this brain's preferred flank
                        avoid += left * sgn * (1f - along / obsR);
                    }
                }
                _sepCache = sep; _avoidCache = avoid;
            }

            // Flanking: beyond FlankMinDistance each brain swings out to its own side.
            Vector3 flank = dist > Plugin.FlankMinDistance.Value
                ? Vector3.Cross(Vector3.up, toTarget) * (_flankSide * Plugin.FlankStrength.Value) : Vector3.zero;
            // 0.0025 is 0.05 squared; below that, every term is negligible and stock heading is
            // kept.
            if (_sepCache.sqrMagnitude <= 0.0025f && _avoidCache.sqrMagnitude <= 0.0025f && flank.sqrMagnitude <= 0.0025f)
            { _headingSmoothed = toTarget; return; }
            // While avoiding, the forward pull drops to 0.35 so the sidestep dominates.
            Vector3 desired = _avoidCache.sqrMagnitude > 0.0025f
                ? toTarget * 0.35f + _avoidCache * Plugin.ObstacleWeight.Value + _sepCache * Plugin.SeparationWeight.Value
                : toTarget + _sepCache * Plugin.SeparationWeight.Value;
            desired += flank;
            desired.y = 0f;
            // Opposing terms can cancel. Then no override is set and stock steering applies.
            if (desired.sqrMagnitude < 0.001f) return;

            // Per-unit low-pass on heading — the melee formation was wavering because neighbours
            // kept shifting the steering target. Lag breaks the tug-of-war.
            if (_headingSmoothed.sqrMagnitude < 0.001f) _headingSmoothed = toTarget;
            // At 60 fps, t is about 0.117 per frame, so the heading settles over roughly a seventh
            // of a second.
            _headingSmoothed = Vector3.Slerp(_headingSmoothed, desired.normalized,
                Mathf.Clamp01(Time.deltaTime * 7f));
            _desiredDir = _headingSmoothed.normalized;
            _hasDirOverride = true;
        }
    }
}
