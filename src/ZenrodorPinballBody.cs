/*
 * Runs one player's pinball ride from the physics tick. Begin stores the launch state and swaps
 * the tumble colliders to a frictionless, fully bouncy material. FixedUpdate applies the launch
 * once the tumble rigidbody can move, keeps the player tumbling, lightens gravity, clamps speed,
 * kicks a stalled body and rescues falls far below the launch point. OnCollisionEnter overwrites
 * each physics bounce with its own reflected, jittered velocity. Enemy and teammate hits share one
 * per-target cooldown table and go out through ZenrodorNetwork. The ride ends by timeout, ForceEnd or
 * destruction, and each of these puts the saved collider materials back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace JalnoRex
{
    public class ZenrodorPinballBody : MonoBehaviour
    {
        private PlayerAvatar _player;
        private PlayerTumble _tumble;
        private Rigidbody _rb;
        /// <summary>
        /// Gates both FixedUpdate and OnCollisionEnter; set by Begin and cleared by ForceEnd or
        /// EndRicochetCleanly.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Counts down to the end of the ride, while _elapsed counts up and only feeds the 0.7 s
        /// grace window for the source enemy.
        /// </summary>
        private float _remaining;
        private float _elapsed;
        /// <summary>
        /// TryDamageEnemy skips the enemy with this view ID during the first 0.7 s of the ride; 0
        /// matches no enemy because that check requires a non-zero ID.
        /// </summary>
        private int _sourceZenrodorViewId;
        private Vector3 _launchDir;
        private Vector3 _launchPos;
        /// <summary>
        /// Last tick position with ground within 4.5 m below; the void rescue teleports to just
        /// above it.
        /// </summary>
        private Vector3 _lastSafePos;
        /// <summary>
        /// Stays false until the rigidbody is non-kinematic and either tumbling or has waited 0.12
        /// s; collisions are ignored until then.
        /// </summary>
        private bool _launchApplied;
        /// <summary>
        /// Number of ticks after launch during which a lost launch speed is restored.
        /// </summary>
        private int _launchBoostTicks;
        private float _launchWaitTimer;

        /// <summary>
        /// Velocity at the end of the last tick or bounce; collisions use it as the incoming
        /// direction and speed instead of the rigidbody's current velocity.
        /// </summary>
        private Vector3 _prevVelocity;
        private float _lowSpeedTimer;
        private float _lastBounceSfxTime;
        private int _bounceCount;
        /// <summary>
        /// Maps a target's instance ID to the Time.time before which it can't be hit again; entries
        /// are overwritten rather than removed and are cleared only in Begin.
        /// </summary>
        private readonly Dictionary<int, float> _hitCooldowns = new Dictionary<int, float>();
        /// <summary>
        /// OverlapSphereNonAlloc fills at most these 32 slots, so any further overlaps in the same
        /// tick are not examined.
        /// </summary>
        private readonly Collider[] _overlapBuf = new Collider[32];

        private PhysicsMaterial _bouncyMat;
        /// <summary>
        /// Original sharedMaterial per tumble collider index; null means there is nothing to
        /// restore.
        /// </summary>
        private PhysicsMaterial[] _savedMats;

        /// <summary>
        /// Resets every per-ride field so the component can be reused for a later ride; the launch
        /// happens here only if the body is already tumbling and movable, otherwise FixedUpdate
        /// defers it.
        /// </summary>
        public void Begin(
            PlayerAvatar player,
            PlayerTumble tumble,
            Vector3 launchDir,
            float duration,
            int sourceZenrodorViewId,
            Vector3 hitPos)
        {
            _player = player;
            _tumble = tumble;
            _rb = tumble.rb;
            _active = true;
            _remaining = duration;
            _elapsed = 0;
            _sourceZenrodorViewId = sourceZenrodorViewId;
            // A near-zero direction falls back to world forward, so _launchDir is always a unit
            // vector.
            _launchDir = launchDir.sqrMagnitude > 0.001f ? launchDir.normalized : Vector3.forward;
            _launchPos = hitPos;
            // The first safe point is 0.5 m above the hit, which gives the void rescue a target
            // before any ground check has run.
            _lastSafePos = hitPos + Vector3.up * 0.5f;
            _launchApplied = false;
            _launchBoostTicks = 0;
            _launchWaitTimer = 0;
            _lowSpeedTimer = 0;
            _bounceCount = 0;
            _hitCooldowns.Clear();

            ApplyBouncyMaterial();

            if (_rb && !_rb.isKinematic && _tumble.isTumbling)
                ApplyInitialLaunch();
        }

        /// <summary>
        /// Sets the velocity directly along _launchDir and also pushes the tumble with half that
        /// velocity; with a launch speed of 20 the body moves at 20 m/s and TumbleForce gets a
        /// vector of length 10.
        /// </summary>
        private void ApplyInitialLaunch()
        {
            _launchApplied = true;
            // FixedUpdate re-checks the speed on the next two ticks in case something slows the
            // body right after launch.
            _launchBoostTicks = 2;

            float launchSpeed = ZenrodorConfig.InitialLaunchSpeed.Value;
            Vector3 launchVel = _launchDir * launchSpeed;
            _rb.linearVelocity = launchVel;
            _rb.angularVelocity = Random.onUnitSphere * 24f;
            // Seeds _prevVelocity so the first collision already sees the full launch speed.
            _prevVelocity = launchVel;

            _tumble.TumbleForce(launchVel * 0.5f);
            _tumble.TumbleTorque(Random.onUnitSphere * 18f);
        }

        /// <summary>
        /// The bouncy material is created once per component and reused, and originals are captured
        /// only when no snapshot exists or the collider count changed, so a second Begin during a
        /// ride never records the bouncy material as an original.
        /// </summary>
        private void ApplyBouncyMaterial()
        {
            if (_tumble == null || _tumble.colliders == null) return;

            if (_bouncyMat == null)
            {
                // Bounciness 1 combined by Maximum gives every contact a full bounce whatever the
                // other surface uses, and zero friction combined by Minimum removes friction at
                // every contact.
                _bouncyMat = new PhysicsMaterial("ZenrodorPinballBouncy")
                {
                    bounciness = 1.0f,
                    dynamicFriction = 0.0f,
                    staticFriction = 0.0f,
                    bounceCombine = PhysicsMaterialCombine.Maximum,
                    frictionCombine = PhysicsMaterialCombine.Minimum,
                };
                // HideAndDontSave keeps the runtime material out of the hierarchy and scene
                // saving; OnDestroy destroys it explicitly.
                _bouncyMat.hideFlags = HideFlags.HideAndDontSave;
            }

            if (_savedMats == null || _savedMats.Length != _tumble.colliders.Length)
            {
                _savedMats = new PhysicsMaterial[_tumble.colliders.Length];
                for (int i = 0; i < _tumble.colliders.Length; i++)
                {
                    if (_tumble.colliders[i] != null)
                        _savedMats[i] = _tumble.colliders[i].sharedMaterial;
                }
            }

            for (int i = 0; i < _tumble.colliders.Length; i++)
            {
                if (_tumble.colliders[i] != null)
                    _tumble.colliders[i].sharedMaterial = _bouncyMat;
            }
        }

        /// <summary>
        /// Restores by index up to the shorter of the two lengths, then drops the snapshot so the
        /// next ride captures fresh originals.
        /// </summary>
        private void RestoreMaterials()
        {
            if (_tumble == null || _tumble.colliders == null || _savedMats == null) return;

            int count = Mathf.Min(_tumble.colliders.Length, _savedMats.Length);
            for (int i = 0; i < count; i++)
            {
                if (_tumble.colliders[i] != null)
                    _tumble.colliders[i].sharedMaterial = _savedMats[i];
            }
            _savedMats = null;
        }

        /// <summary>
        /// Calling this again does nothing; unlike EndRicochetCleanly it leaves the velocity and
        /// the tumble timers untouched.
        /// </summary>
        public void ForceEnd()
        {
            if (!_active) return;
            _active = false;
            RestoreMaterials();
        }

        private void OnDestroy()
        {
            RestoreMaterials();
            if (_bouncyMat != null) Destroy(_bouncyMat);
        }

        /// <summary>
        /// Each tick runs in order: end checks, the deferred launch or boost, timeout, tumble
        /// upkeep, void rescue, speed clamp, stall kick, and finally the proximity damage sweep.
        /// </summary>
        void FixedUpdate()
        {
            if (!_active) return;

            if (_player == null || _tumble == null || _player.isDisabled)
            {
                ForceEnd();
                return;
            }

            if (_rb == null) _rb = _tumble.rb;
            if (_rb == null) return;

            float dt = Time.fixedDeltaTime;
            _elapsed += dt;
            _remaining -= dt;

            // Refreshed on every tick, so the 0.15 s gravity suspension does not lapse as long as
            // the fixed step is shorter than that.
            _tumble.ImpactHurtSet(0, 0);
            _tumble.DisableCustomGravity(0.15f);

            if (!_launchApplied)
            {
                // The wait timer only advances here; after 0.12 s a non-kinematic body launches
                // even if it isn't tumbling yet. Until then the tick only requests a tumble, while
                // _remaining still counts down.
                _launchWaitTimer += dt;
                if (!_rb.isKinematic && (_tumble.isTumbling || _launchWaitTimer > 0.12f))
                    ApplyInitialLaunch();
                else
                {
                    _tumble.TumbleRequest(true, false);
                    return;
                }
            }
            else if (_launchBoostTicks > 0)
            {
                // With a launch speed of 20, a body slower than 12 m/s during the two boost ticks
                // is set back to 20 m/s along the launch direction.
                _launchBoostTicks--;
                if (!_rb.isKinematic && _rb.linearVelocity.magnitude < ZenrodorConfig.InitialLaunchSpeed.Value * 0.6f)
                    _rb.linearVelocity = _launchDir * ZenrodorConfig.InitialLaunchSpeed.Value;
            }

            if (_remaining <= 0f)
            {
                EndRicochetCleanly();
                return;
            }

            // Keeps the tumble override at least as long as the remaining ride, so the tumble
            // can't end before the ride does.
            if (_tumble.tumbleOverrideTimer < _remaining)
                _tumble.TumbleOverrideTime(_remaining);

            // Adds a constant 5.2 m/s² upward acceleration, lightening the fall under whatever
            // gravity still acts on the body.
            _rb.AddForce(Vector3.up * 5.2f, ForceMode.Acceleration);

            Vector3 pos = _rb.position;

            // A body more than 12 m below the launch point is moved 1.2 m above the last safe
            // point and sent off upward-biased at MinBounceSpeed; pos is refreshed so the damage
            // sweep uses the new place.
            if (pos.y < _launchPos.y - 12f)
            {
                Plugin.Log.LogInfo("[ZenrodorPinball] Void rescue triggered — bouncing player safely back into level.");
                _rb.position = _lastSafePos + Vector3.up * 1.2f;
                Vector3 bounce = (Vector3.up * 0.7f + Random.insideUnitSphere * 0.5f).normalized;
                _rb.linearVelocity = bounce * ZenrodorConfig.MinBounceSpeed.Value;
                pos = _rb.position;
            }
            else if (Physics.Raycast(pos, Vector3.down, 4.5f))
            {
                // Only a position with a hit within 4.5 m straight down counts as safe.
                _lastSafePos = pos;
            }

            Vector3 vel = _rb.linearVelocity;
            float speed = vel.magnitude;

            // In the last 0.35 s the minimum speed halves, so a MinBounceSpeed of 10 allows speeds
            // down to 5 while the ride winds down.
            float minSpeed = _remaining > 0.35f ? ZenrodorConfig.MinBounceSpeed.Value : ZenrodorConfig.MinBounceSpeed.Value * 0.5f;
            float maxSpeed = ZenrodorConfig.MaxBounceSpeed.Value;

            if (speed > maxSpeed)
            {
                vel = vel.normalized * maxSpeed;
                _rb.linearVelocity = vel;
                speed = maxSpeed;
            }

            // With a minimum of 10, a body below 7.2 m/s for 0.12 s straight gets an upward-biased
            // random kick at the larger of the minimum and the previous tick's speed; one fast
            // tick resets the timer.
            if (speed < minSpeed * 0.72f)
            {
                _lowSpeedTimer += dt;
                if (_lowSpeedTimer >= 0.12f)
                {
                    _lowSpeedTimer = 0;
                    Vector3 kick = (Random.onUnitSphere + Vector3.up * 0.45f).normalized;
                    vel = kick * Mathf.Max(minSpeed, _prevVelocity.magnitude);
                    _rb.linearVelocity = vel;
                    _rb.angularVelocity = Random.onUnitSphere * 24f;
                    speed = vel.magnitude;
                }
            }
            else
            {
                _lowSpeedTimer = 0;
            }

            // Stored after the clamp and the kick so the next collision and the next stall kick
            // use this tick's final velocity.
            _prevVelocity = vel;
            CheckProximityImpacts(pos, vel, speed);
        }

        /// <summary>
        /// Collisions before launch and with the player's own colliders are ignored.
        /// </summary>
        private void OnCollisionEnter(Collision col)
        {
            if (!_active || !_launchApplied || _rb == null) return;
            if (col == null || col.contactCount == 0) return;
            if (IsOwnCollider(col.collider)) return;

            // Uses the larger of the last stored speed and the contact's relative speed, so a
            // contact that is already damped still counts as a fast impact.
            float impactSpeed = Mathf.Max(_prevVelocity.magnitude, col.relativeVelocity.magnitude);
            // Damage is tried before the bounce is computed; its result only decides whether the
            // bounce sound and shake play.
            bool damagedEnemy = TryDamageFromCollider(col.collider, col.GetContact(0).point, impactSpeed);

            // Averages all contact normals; if they cancel out to nearly zero, straight up is used
            // instead.
            Vector3 surfaceN = Vector3.zero;
            for (int i = 0; i < col.contactCount; i++)
                surfaceN += col.GetContact(i).normal;
            if (surfaceN.sqrMagnitude < 0.0001f)
                surfaceN = Vector3.up;
            else
                surfaceN.Normalize();

            // When the stored speed is at or below about 0.71 m/s (squared 0.5), the body is
            // treated as moving straight into the surface, which reflects to straight out.
            Vector3 incoming = _prevVelocity.sqrMagnitude > 0.5f
                ? _prevVelocity.normalized
                : -surfaceN;

            Vector3 reflected = Vector3.Reflect(incoming, surfaceN);
            // A reflection nearly parallel to the surface (dot below 0.15) is bent away from it by
            // adding 0.75 of the normal.
            if (Vector3.Dot(reflected, surfaceN) < 0.15f)
                reflected = (reflected + surfaceN * 0.75f).normalized;

            // Random rotation of up to ±15°, ±18° and ±12° about x, y and z, so repeated bounces
            // don't follow one fixed path.
            Quaternion jitter = Quaternion.Euler(
                Random.Range(-15f, 15f),
                Random.Range(-18f, 18f),
                Random.Range(-12f, 12f));
            reflected = (jitter * reflected).normalized;

            // On floor-like surfaces (normal y above 0.55) the upward part is forced into
            // 0.38–0.72 before renormalizing, so floor bounces always lift the body.
            if (surfaceN.y > 0.55f && reflected.y < 0.35f)
            {
                reflected.y = Random.Range(0.38f, 0.72f);
                reflected.Normalize();
            }

            float minB = ZenrodorConfig.MinBounceSpeed.Value;
            float maxB = ZenrodorConfig.MaxBounceSpeed.Value;
            // With MinBounceSpeed 8, MaxBounceSpeed 30 and a multiplier of 1.2, an impact at 20
            // leaves at 24 and one at 5 leaves at 9.6; in the last 0.4 s the 0.85 multiplier
            // shrinks bounces, but never below 8.
            float mult = _remaining > 0.4f ? ZenrodorConfig.BounceSpeedMultiplier.Value : 0.85f;
            float outSpeed = Mathf.Clamp(Mathf.Max(impactSpeed, minB) * mult, minB, maxB);

            _rb.linearVelocity = reflected * outSpeed;
            // Spin scales with the outgoing speed and is clamped to 14–34.
            _rb.angularVelocity = Random.onUnitSphere * Mathf.Clamp(outSpeed * 1.1f, 14f, 34f);
            _prevVelocity = _rb.linearVelocity;
            _bounceCount++;

            // Bounce feedback is limited to once per 0.075 s and skipped when the contact damaged
            // someone.
            if (!damagedEnemy && Time.time - _lastBounceSfxTime >= 0.075f)
            {
                _lastBounceSfxTime = Time.time;
                // At the maximum speed the pitch is 0.85 + 0.75 = 1.6 with ±0.06 of randomness,
                // and the final value is clamped to 0.75–1.75.
                float pitch = Mathf.Clamp(0.85f + outSpeed / maxB * 0.75f + Random.Range(-0.06f, 0.06f), 0.75f, 1.75f);
                ZenrodorNetwork.SendPinballSfx(ZenrodorNetwork.SFX_RICOCHET, col.GetContact(0).point, pitch);
                // Exceptions from the camera shake are swallowed so they can't abort the bounce
                // handling.
                try { SemiFunc.CameraShakeImpact(Mathf.Clamp(outSpeed * 0.18f, 1.5f, 6f), 0.12f); }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Runs each tick to damage targets the body passes near without a contact callback; both
        /// this sweep and the collision path go through the same cooldown table, so a single pass
        /// isn't counted twice inside the cooldown.
        /// </summary>
        private void CheckProximityImpacts(Vector3 pos, Vector3 vel, float speed)
        {
            if (speed < ZenrodorConfig.MinDamageSpeed.Value) return;

            // Colliders within 0.9 m count as touched.
            int n = Physics.OverlapSphereNonAlloc(pos, 0.9f, _overlapBuf);
            for (int i = 0; i < n; i++)
            {
                Collider col = _overlapBuf[i];
                if (col == null || IsOwnCollider(col)) continue;
                TryDamageFromCollider(col, pos, speed);
            }

            if (ZenrodorConfig.FriendlyFireEnabled.Value)
            {
                List<PlayerAvatar> all = SemiFunc.PlayerGetAll();
                if (all != null)
                {
                    foreach (PlayerAvatar teammate in all)
                    {
                        if (teammate == null || teammate == _player || teammate.isDisabled) continue;
                        // A tumbling teammate is measured at its tumble rigidbody, otherwise at
                        // 0.7 m above its transform; anyone within 1.25 m is a candidate.
                        Vector3 tPos = teammate.isTumbling && teammate.tumble != null && teammate.tumble.rb != null
                            ? teammate.tumble.rb.position
                            : teammate.playerTransform.position + Vector3.up * 0.7f;
                        if ((tPos - pos).sqrMagnitude <= 1.25f * 1.25f)
                            TryDamageTeammate(teammate, tPos, vel, speed);
                    }
                }
            }
        }

        /// <summary>
        /// Enemies are checked first, through an EnemyParent up the collider's hierarchy; a player
        /// is found through PlayerAvatar or through PlayerTumble. The damage direction always comes
        /// from _prevVelocity.
        /// </summary>
        private bool TryDamageFromCollider(Collider col, Vector3 hitPos, float speed)
        {
            if (speed < ZenrodorConfig.MinDamageSpeed.Value) return false;

            EnemyParent ep = col.GetComponentInParent<EnemyParent>();
            if (ep != null && ep.Enemy != null)
                return TryDamageEnemy(ep.Enemy, hitPos, _prevVelocity, speed);

            if (ZenrodorConfig.FriendlyFireEnabled.Value)
            {
                PlayerAvatar tp = col.GetComponentInParent<PlayerAvatar>();
                if (tp == null)
                {
                    PlayerTumble tt = col.GetComponentInParent<PlayerTumble>();
                    if (tt != null) tp = tt.playerAvatar;
                }
                if (tp != null && tp != _player && !tp.isDisabled)
                    return TryDamageTeammate(tp, hitPos, _prevVelocity, speed);
            }

            return false;
        }

        private bool TryDamageEnemy(Enemy enemy, Vector3 hitPos, Vector3 vel, float speed)
        {
            if (enemy == null || enemy.Health == null || enemy.Health.dead) return false;

            int viewId = enemy.PhotonView != null ? enemy.PhotonView.ViewID : 0;
            // The launching enemy is immune only during the first 0.7 s.
            if (viewId != 0 && viewId == _sourceZenrodorViewId && _elapsed < 0.7f) return false;

            int key = enemy.GetInstanceID();
            if (_hitCooldowns.TryGetValue(key, out float until) && Time.time < until) return false;
            // The cooldown is written before damage is computed, so even a zero-damage result
            // blocks that enemy for 0.35 s.
            _hitCooldowns[key] = Time.time + 0.35f;

            // Falls back to a mass of 1.5 when there is no rigidbody.
            float mass = _rb != null ? _rb.mass : 1.5f;
            int damage = ZenrodorPinballManager.ComputeExponentialDamage(speed, mass);
            if (damage <= 0) return false;

            // A near-still body pushes the enemy away from this object's position instead.
            Vector3 dmgDir = vel.sqrMagnitude > 0.1f
                ? vel.normalized
                : (enemy.transform.position - transform.position).normalized;

            Plugin.Log.LogInfo($"[ZenrodorPinball] Slammed enemy '{enemy.EnemyParent?.enemyName ?? enemy.name}' at {speed:F1} m/s (mass={mass:F1}) -> {damage} exponential dmg!");

            // Networked enemies go through ZenrodorNetwork; an enemy without a view ID is hurt
            // locally, and only on the master client or in singleplayer.
            if (viewId != 0)
                ZenrodorNetwork.SendPinballEnemyHit(viewId, damage, dmgDir, speed, hitPos);
            else if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                enemy.Health.Hurt(damage, dmgDir);
                ZenrodorNetwork.SendPinballSfx(ZenrodorNetwork.SFX_SLAM, hitPos, 1.0f);
            }

            try { SemiFunc.CameraShakeImpact(Mathf.Clamp(speed * 0.3f, 3f, 10f), 0.2f); }
            catch { /* ignore */ }

            return true;
        }

        /// <summary>
        /// Teammate damage is the enemy damage scaled by FriendlyFireMultiplier, rounded and
        /// clamped to 1 through MaxImpactDamage; for example, 40 × 0.5 gives 20 before the cap. Its
        /// cooldown is 0.45 s.
        /// </summary>
        private bool TryDamageTeammate(PlayerAvatar victim, Vector3 hitPos, Vector3 vel, float speed)
        {
            if (victim == null || victim == _player || victim.isDisabled || victim.photonView == null) return false;

            int key = victim.GetInstanceID();
            if (_hitCooldowns.TryGetValue(key, out float until) && Time.time < until) return false;
            _hitCooldowns[key] = Time.time + 0.45f;

            float mass = _rb != null ? _rb.mass : 1.5f;
            int enemyDmg = ZenrodorPinballManager.ComputeExponentialDamage(speed, mass);
            int damage = Mathf.Clamp(
                Mathf.RoundToInt(enemyDmg * ZenrodorConfig.FriendlyFireMultiplier.Value),
                1,
                ZenrodorConfig.MaxImpactDamage.Value);
            if (damage <= 0) return false;

            Vector3 dmgDir = vel.sqrMagnitude > 0.1f
                ? vel.normalized
                : (victim.playerTransform.position - transform.position).normalized;

            // Sends 0 as the attacker ID when this player has no photonView.
            int attackerViewId = _player != null && _player.photonView != null ? _player.photonView.ViewID : 0;
            Plugin.Log.LogInfo($"[ZenrodorPinball] FRIENDLY FIRE! Slammed '{victim.playerName}' at {speed:F1} m/s -> {damage} exponential dmg!");

            ZenrodorNetwork.SendFriendlyFireHit(attackerViewId, victim.photonView.ViewID, damage, dmgDir, speed, hitPos);

            try { SemiFunc.CameraShakeImpact(Mathf.Clamp(speed * 0.3f, 3f, 10f), 0.22f); }
            catch { /* ignore */ }

            return true;
        }

        /// <summary>
        /// A null collider counts as the player's own so that callers skip it; the tumble and the
        /// player hierarchies are both checked.
        /// </summary>
        private bool IsOwnCollider(Collider col)
        {
            if (col == null) return true;
            if (_tumble != null && col.transform.IsChildOf(_tumble.transform)) return true;
            if (_player != null && col.transform.IsChildOf(_player.transform)) return true;
            return false;
        }

        /// <summary>
        /// Keeps a quarter of the linear and angular velocity and shortens the tumble override to
        /// 0.15 s, so the player settles shortly after the ride.
        /// </summary>
        private void EndRicochetCleanly()
        {
            _active = false;
            RestoreMaterials();

            if (_rb != null && !_rb.isKinematic)
            {
                _rb.linearVelocity *= 0.25f;
                _rb.angularVelocity *= 0.25f;
            }

            if (_tumble != null)
            {
                _tumble.ImpactHurtSet(0, 0);
                _tumble.TumbleOverrideTime(0.15f);
            }

            Plugin.Log.LogInfo($"[ZenrodorPinball] Pinball ride complete after {_bounceCount} bounces!");
        }
    }
}
