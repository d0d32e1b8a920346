/*
 * Runs one enemy as a timed state machine that moves through Spawn, Roam, Warning, Charge, Swing
 * and WalkAway, then back to Roam. Update measures body speed for the walking animation on every
 * machine, but only the master client or single player advances the AI. Update calls one Tick
 * method per state, and EnterState does the one-time setup for the new state, applies the matching
 * animation locally and sends it through ZenrodorNetwork. Each vision question goes through
 * CanSeePlayer, which checks range, a forward cone, crouch-under-cover hiding and several raycasts
 * filtered by IsIgnoredSightCollider. Per-player cooldowns keyed by instance ID and a global
 * countdown stop it from picking a target again right after a warning, a failed charge or a hit.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AI;

namespace JalnoRex
{
    /// <summary>
    /// Expects to sit on or under an EnemyParent; when none is found, Awake falls back to
    /// components on this object and its children.
    /// </summary>
    public class ZenrodorBrain : MonoBehaviour
    {
        /// <summary>
        /// Only the authority's copy advances through these values; EnterState maps each one to a
        /// ZenrodorAnimState, and both Spawn and Roam show as Roam.
        /// </summary>
        private enum AIState
        {
            Spawn,
            Roam,
            Warning,
            Charge,
            Swing,
            WalkAway
        }

        public Enemy Enemy { get; private set; }
        public EnemyParent EnemyParent { get; private set; }
        public ZenrodorVisualController Visuals { get; private set; }

        /// <summary>
        /// Returns 0 when the enemy or its PhotonView is missing, so log tags still format.
        /// </summary>
        public int ViewID
        {
            get
            {
                if (Enemy != null && Enemy.PhotonView != null) return Enemy.PhotonView.ViewID;
                return 0;
            }
        }

        /// <summary>
        /// All positions, distances and facing are measured from the enemy's rigidbody transform
        /// when it exists, not from this component's transform.
        /// </summary>
        public Transform BodyTransform
        {
            get
            {
                if (Enemy != null && Enemy.Rigidbody != null) return Enemy.Rigidbody.transform;
                return transform;
            }
        }

        /// <summary>
        /// Shared by every instance; OnEnable and OnDisable keep membership current, and the
        /// Contains check stops a re-enable from adding the same brain twice.
        /// </summary>
        public static readonly List<ZenrodorBrain> ActiveMatts = new List<ZenrodorBrain>();

        private AIState _state = AIState.Spawn;
        /// <summary>
        /// Seconds since the current state began; EnterState resets it, and Roam also resets it on
        /// each new pick, so its 11 s limit counts from the last pick.
        /// </summary>
        private float _stateTimer = 0f;
        /// <summary>
        /// Throttles FindVisiblePlayer to one call every 0.12 s; EnterState does not reset it, so
        /// its partial count carries over between roams.
        /// </summary>
        private float _visionPollTimer = 0f;
        /// <summary>
        /// Seconds of unbroken lost sight during a charge; a single visible frame sets it back to
        /// zero.
        /// </summary>
        private float _losLostTimer = 0f;
        /// <summary>
        /// Counts down in Update; while it is above zero, Roam does not look for players at all.
        /// </summary>
        private float _globalTargetCooldown = 0f;
        /// <summary>
        /// Maps a player's instance ID to the Time.time at which that player can be targeted again;
        /// entries are overwritten but never removed.
        /// </summary>
        private readonly Dictionary<int, float> _playerCooldowns = new Dictionary<int, float>();
        /// <summary>
        /// Makes sure the hit is sent only once per Swing state.
        /// </summary>
        private bool _swingHitSent = false;
        /// <summary>
        /// Counts picks made without a flee point; every third pick skips the player-ambush search.
        /// </summary>
        private int _roamPickCounter = 0;

        private PlayerAvatar _target;
        private Vector3 _lastTargetPos;
        private Vector3 _roamDest;
        private bool _hasRoamDest = false;
        /// <summary>
        /// Cached so that rays never treat the enemy's own body as cover.
        /// </summary>
        private Collider[] _ownColliders;
        private LayerMask _sightMask;
        /// <summary>
        /// Stays -1 when the layer name does not exist, and the layer checks that use it then match
        /// nothing.
        /// </summary>
        private int _playerLayer = -1;
        private int _ignoreRaycastLayer = -1;
        /// <summary>
        /// Overwritten by every CanSeePlayer call, so the log shows why the most recent check
        /// failed.
        /// </summary>
        private string _lastBlockReason = "";

        /// <summary>
        /// The body position from the previous frame, used to estimate horizontal speed.
        /// </summary>
        private Vector3 _lastVisualPos;

        /// <summary>
        /// Passing true to the lookups includes inactive children, so visuals and colliders are
        /// found even while they are disabled.
        /// </summary>
        private void Awake()
        {
            EnemyParent = GetComponentInParent<EnemyParent>();
            Enemy = EnemyParent != null ? EnemyParent.Enemy : GetComponent<Enemy>();
            Visuals = EnemyParent != null ? EnemyParent.GetComponentInChildren<ZenrodorVisualController>(true) : GetComponentInChildren<ZenrodorVisualController>(true);
            _ownColliders = EnemyParent != null ? EnemyParent.GetComponentsInChildren<Collider>(true) : GetComponentsInChildren<Collider>(true);
            _playerLayer = LayerMask.NameToLayer("Player");
            _ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
        }

        /// <summary>
        /// Resets state without calling EnterState, so nothing is sent and the navigation is left
        /// untouched; TickSpawn later moves to Roam through EnterState. Setting _lastVisualPos here
        /// stops the first frame after a re-enable from measuring a huge speed.
        /// </summary>
        private void OnEnable()
        {
            if (!ActiveMatts.Contains(this)) ActiveMatts.Add(this);
            _lastVisualPos = BodyTransform.position;
            _state = AIState.Spawn;
            _stateTimer = 0f;
            _losLostTimer = 0f;
            _swingHitSent = false;
            _target = null;
            _hasRoamDest = false;
            if (Visuals != null) Visuals.SetAnimState(ZenrodorAnimState.Roam);
        }

        private void OnDisable()
        {
            ActiveMatts.Remove(this);
        }

        /// <summary>
        /// Repeats the Awake lookups when they came back empty, then builds the sight mask.
        /// </summary>
        private void Start()
        {
            if (Visuals == null && EnemyParent != null)
                Visuals = EnemyParent.GetComponentInChildren<ZenrodorVisualController>(true);

            if (_ownColliders == null || _ownColliders.Length == 0)
                _ownColliders = EnemyParent != null ? EnemyParent.GetComponentsInChildren<Collider>(true) : GetComponentsInChildren<Collider>(true);

            // The enemy's own VisionMask is used when it has any layer set; otherwise the mask is
            // built from named layers, and bit 1 (Default) is the last fallback when none of those
            // names exist.
            if (Enemy != null && Enemy.VisionMask.value != 0)
            {
                _sightMask = Enemy.VisionMask;
            }
            else
            {
                _sightMask = LayerMask.GetMask(
                    "Default",
                    "PhysGrabObject", "PhysGrabObjectHinge", "StaticGrabObject");
                if (_sightMask.value == 0)
                    _sightMask = new LayerMask { value = 1 }; // fallback: Default layer
            }

            // Clears the player and Ignore Raycast bits, so a layer with index n clears bit n; the
            // raycasts then never stop on the player's own colliders.
            if (_playerLayer >= 0)
                _sightMask = _sightMask & ~(1 << _playerLayer);
            if (_ignoreRaycastLayer >= 0)
                _sightMask = _sightMask & ~(1 << _ignoreRaycastLayer);

            // Turns off any EnemyAnimalAnim in the hierarchy, so that ZenrodorVisualController alone
            // drives the animation.
            var eAnim = EnemyParent != null ? EnemyParent.GetComponentInChildren<EnemyAnimalAnim>(true) : null;
            if (eAnim != null) eAnim.enabled = false;

            // Only the authority calls EnterState, because EnterState sends the state over the
            // network; other clients only take in synced states.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                EnterState(AIState.Spawn);
                Plugin.Log.LogInfo($"[Zenrodor] Spawned and active at {BodyTransform.position} (viewId={ViewID}, sightMask=0x{_sightMask.value:X})");
            }
        }

        public void ApplySyncedVisualState(ZenrodorAnimState animState)
        {
            if (Visuals != null) Visuals.SetAnimState(animState);
        }

        public void TriggerSwingVisual()
        {
            if (Visuals != null) Visuals.TriggerSwing();
        }

        /// <summary>
        /// Every client computes the speed here. Only the authority runs the AI below, and only
        /// while the enemy is alive, not stunned, not grabbed and has a navigation agent. Whenever
        /// any of these checks fails, _stateTimer and _globalTargetCooldown stop counting.
        /// </summary>
        private void Update()
        {
            if (Enemy == null) return;

            float dt = Time.deltaTime;

            // Movement animation runs on every machine from local (or enemy-synced) velocity.
            if (Visuals != null && dt > 0.0001f)
            {
                // Uses horizontal speed only. For example, 0.1 m of horizontal movement in a 0.02
                // s frame gives 5; the dt check above avoids dividing by a near-zero frame time.
                Vector3 bodyPos = BodyTransform.position;
                Vector3 delta = bodyPos - _lastVisualPos;
                delta.y = 0f;
                float speed = delta.magnitude / dt;
                _lastVisualPos = bodyPos;
                Visuals.TickVisual(speed, dt);
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (Enemy.Health != null && Enemy.Health.dead) return;
            if (Enemy.IsStunned()) return;
            if (Enemy.Rigidbody != null && Enemy.Rigidbody.grabbed) return;

            if (Enemy.NavMeshAgent == null || Enemy.NavMeshAgent.Agent == null) return;

            _stateTimer += dt;

            if (_globalTargetCooldown > 0f) _globalTargetCooldown -= dt;

            switch (_state)
            {
                case AIState.Spawn:
                    TickSpawn();
                    break;
                case AIState.Roam:
                    TickRoam(dt);
                    break;
                case AIState.Warning:
                    TickWarning(dt);
                    break;
                case AIState.Charge:
                    TickCharge(dt);
                    break;
                case AIState.Swing:
                    TickSwing();
                    break;
                case AIState.WalkAway:
                    TickWalkAway(dt);
                    break;
            }
        }

        /// <summary>
        /// Every transition resets the state timer, the lost-sight timer and the swing flag, even
        /// when the new state is the same as the old one. The log runs before the Roam and WalkAway
        /// cases clear _target, so it still names the previous target.
        /// </summary>
        private void EnterState(AIState next)
        {
            AIState prev = _state;
            _state = next;
            _stateTimer = 0f;
            _losLostTimer = 0f;
            _swingHitSent = false;

            Plugin.Log.LogInfo($"[Zenrodor:{ViewID}] State: {prev} -> {next}" + (_target != null ? $" (target={_target.playerName})" : ""));

            ZenrodorAnimState syncedAnim;
            switch (next)
            {
                case AIState.Warning: syncedAnim = ZenrodorAnimState.Warning; break;
                case AIState.Charge: syncedAnim = ZenrodorAnimState.Charge; break;
                case AIState.Swing: syncedAnim = ZenrodorAnimState.Swing; break;
                case AIState.WalkAway: syncedAnim = ZenrodorAnimState.WalkAway; break;
                default: syncedAnim = ZenrodorAnimState.Roam; break;
            }

            // The animation is applied locally and then sent, so the host and the other clients
            // show the same animation state.
            ApplySyncedVisualState(syncedAnim);
            ZenrodorNetwork.SendZenrodorState(this, syncedAnim);

            switch (next)
            {
                // Roam drops the target and calls PickNewRoamPoint without a flee point, so the
                // ambush-or-random rule applies.
                case AIState.Roam:
                    _target = null;
                    _hasRoamDest = false;
                    Enemy.CurrentState = EnemyState.Roam;
                    PickNewRoamPoint();
                    break;
                // Warning halts the agent and records where the target was, so FacePoint has a
                // point to aim at even if sight is lost on the first tick.
                case AIState.Warning:
                    Enemy.CurrentState = EnemyState.ChaseBegin;
                    if (Enemy.NavMeshAgent.Agent.isOnNavMesh)
                    {
                        Enemy.NavMeshAgent.ResetPath();
                        Enemy.NavMeshAgent.Stop(0.25f);
                    }
                    if (_target != null) _lastTargetPos = GetPlayerCenter(_target);
                    ZenrodorNetwork.SendNiceShot(this, BodyTransform.position);
                    break;
                case AIState.Charge:
                    Enemy.CurrentState = EnemyState.Chase;
                    if (_target != null)
                        Enemy.SetChaseTarget(_target);
                    break;
                case AIState.Swing:
                    Enemy.CurrentState = EnemyState.Chase;
                    if (Enemy.NavMeshAgent.Agent.isOnNavMesh)
                    {
                        Enemy.NavMeshAgent.ResetPath();
                        Enemy.NavMeshAgent.Stop(0.5f);
                    }
                    break;
                // The flee point is read before _target is cleared; with no target the enemy flees
                // from its own position, so any point at least 4 m away that is farthest from
                // itself is picked.
                case AIState.WalkAway:
                    Vector3 fleeFrom = _target != null ? GetPlayerCenter(_target) : BodyTransform.position;
                    _target = null;
                    _hasRoamDest = false;
                    Enemy.CurrentState = EnemyState.Roam;
                    PickNewRoamPoint(fleeFrom);
                    break;
            }
        }

        /// <summary>
        /// Holds still for 0.6 s after spawning before roaming begins.
        /// </summary>
        private void TickSpawn()
        {
            if (_stateTimer >= 0.6f)
            {
                EnterState(AIState.Roam);
            }
        }

        /// <summary>
        /// The agent speed is reapplied every frame from config. A new point is picked when there
        /// is no destination, after 11 s without arriving, or on coming within 1.8 m horizontally
        /// of the point.
        /// </summary>
        private void TickRoam(float dt)
        {
            float roamSpeed = ZenrodorConfig.RoamSpeed.Value;
            Enemy.NavMeshAgent.OverrideAgent(roamSpeed, 10f, 0.2f);

            if (!_hasRoamDest || _stateTimer > 11f)
            {
                PickNewRoamPoint();
                _stateTimer = 0f;
            }

            if (_hasRoamDest && Enemy.NavMeshAgent.Agent.isOnNavMesh)
            {
                Enemy.NavMeshAgent.SetDestination(_roamDest);
                FaceMovementOrPoint(_roamDest, dt, 7f);

                Vector3 distToDest = (_roamDest - BodyTransform.position);
                distToDest.y = 0f;
                if (distToDest.sqrMagnitude < 1.8f * 1.8f)
                {
                    PickNewRoamPoint();
                    _stateTimer = 0f;
                }
            }

            // Polls for players every 0.12 s rather than every frame; at 60 fps that is about one
            // check in every seven or eight frames.
            if (_globalTargetCooldown <= 0f)
            {
                _visionPollTimer += dt;
                if (_visionPollTimer >= 0.12f)
                {
                    _visionPollTimer = 0f;
                    PlayerAvatar candidate = FindVisiblePlayer();
                    if (candidate != null)
                    {
                        _target = candidate;
                        EnterState(AIState.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Holds position and turns toward the last point where the target was seen. Hiding counts
        /// during this check, but the facing cone does not, so turning away cannot lose the target.
        /// Losing sight partway through does not end the warning; only the check when
        /// WarningDuration runs out decides between Charge and WalkAway.
        /// </summary>
        private void TickWarning(float dt)
        {
            if (Enemy.NavMeshAgent.Agent.isOnNavMesh)
                Enemy.NavMeshAgent.Stop(0.15f);

            if (_target == null || _target.isDisabled)
            {
                EnterState(AIState.WalkAway);
                return;
            }

            bool stillSees = CanSeePlayer(_target, checkHiding: true, checkFov: false);
            if (stillSees)
            {
                _lastTargetPos = GetPlayerCenter(_target);
            }

            if (Enemy.Rigidbody != null)
                Enemy.Rigidbody.OverrideFollowRotation(0.25f, 14f);
            FacePoint(_lastTargetPos, dt, 14f);

            if (_stateTimer >= ZenrodorConfig.WarningDuration.Value)
            {
                // FINAL check — still in sight? Charge.
                bool visibleNow = CanSeePlayer(_target, checkHiding: true, checkFov: false);
                float dist = Vector3.Distance(BodyTransform.position, GetPlayerCenter(_target));

                if (visibleNow)
                {
                    Plugin.Log.LogInfo($"[Zenrodor:{ViewID}] 3s warning expired — '{_target.playerName}' STILL IN SIGHT (dist={dist:F1}m)! CHARGING!");
                    EnterState(AIState.Charge);
                }
                else
                {
                    Plugin.Log.LogInfo($"[Zenrodor:{ViewID}] 3s warning expired — '{_target.playerName}' hid in time (dist={dist:F1}m, reason={_lastBlockReason}). Walking away.");
                    // A player who hid is ignored for 4 s, but others can be picked after 1.5 s.
                    SetPlayerCooldown(_target, 4f);
                    _globalTargetCooldown = 1.5f;
                    EnterState(AIState.WalkAway);
                }
            }
        }

        /// <summary>
        /// Chases the target's center at ChargeSpeed. It swings when in reach and gives up after
        /// ChargeTimeout or after 5 s of lost sight.
        /// </summary>
        private void TickCharge(float dt)
        {
            if (_target == null || _target.isDisabled)
            {
                EnterState(AIState.WalkAway);
                return;
            }

            float chargeSpeed = ZenrodorConfig.ChargeSpeed.Value;
            Enemy.NavMeshAgent.OverrideAgent(chargeSpeed, 35f, 0.25f);

            if (Enemy.Rigidbody != null)
            {
                // Smooth the rendered body's follow of the NavMesh path so it does not
                // visibly lurch forward when the path waypoints change.
                Enemy.Rigidbody.OverrideFollowPosition(0.25f, chargeSpeed * 1.4f, 22f);
                Enemy.Rigidbody.OverrideFollowRotation(0.25f, 18f);
            }

            Vector3 playerTarget = GetPlayerCenter(_target);
            Vector3 bodyPos = BodyTransform.position;
            Vector3 navDestination = playerTarget;
            // Snaps the destination to the nearest NavMesh point within 3.5 m, so a player who is
            // in the air or off the mesh still gives a reachable goal; if no point is found, the
            // raw position is used.
            if (NavMesh.SamplePosition(playerTarget, out NavMeshHit navHit, 3.5f, NavMesh.AllAreas))
            {
                navDestination = navHit.position;
            }

            if (Enemy.NavMeshAgent.Agent.isOnNavMesh)
                Enemy.NavMeshAgent.SetDestination(navDestination);

            FacePoint(playerTarget, dt, 18f);

            // Reach test: for example, with BatHitRange 2, a player 1.5 m away horizontally and 1
            // m higher starts a swing, and one 3 m higher does not.
            float horizDist = new Vector2(playerTarget.x - bodyPos.x, playerTarget.z - bodyPos.z).magnitude;
            float vertDist = Mathf.Abs(playerTarget.y - bodyPos.y);
            if (horizDist <= ZenrodorConfig.BatHitRange.Value && vertDist <= 2.3f)
            {
                EnterState(AIState.Swing);
                return;
            }

            // Hiding is not checked here, so crouching under cover does not stop a charge once it
            // has begun. Because the cone is also skipped, sight extends to 1.35 times
            // VisionRange.
            if (CanSeePlayer(_target, checkHiding: false, checkFov: false))
            {
                _losLostTimer = 0f;
            }
            else
            {
                _losLostTimer += dt;
            }

            // Giving up sets only a 5 s cooldown for this player; the global countdown is left as
            // it was.
            if (_stateTimer >= ZenrodorConfig.ChargeTimeout.Value || _losLostTimer >= 5f)
            {
                Plugin.Log.LogInfo($"[Zenrodor:{ViewID}] Charge gave up (t={_stateTimer:F1}s, losLost={_losLostTimer:F1}s, dist={horizDist:F1}m). Walking away.");
                SetPlayerCooldown(_target, 5f);
                EnterState(AIState.WalkAway);
            }
        }

        /// <summary>
        /// The hit is sent once, 0.08 s into the swing, and the state ends at 0.72 s. Range is not
        /// tested again at hit time; the reach test in TickCharge is what started the swing.
        /// </summary>
        private void TickSwing()
        {
            if (Enemy.NavMeshAgent.Agent.isOnNavMesh)
                Enemy.NavMeshAgent.Stop(0.15f);

            if (Enemy.Rigidbody != null)
                Enemy.Rigidbody.OverrideFollowRotation(0.25f, 18f);

            if (_target != null && !_target.isDisabled)
                FacePoint(GetPlayerCenter(_target), Time.deltaTime, 20f);

            if (!_swingHitSent && _stateTimer >= 0.08f)
            {
                _swingHitSent = true;

                if (_target != null && !_target.isDisabled)
                {
                    Vector3 victimPos = GetPlayerCenter(_target);
                    Vector3 bodyPos = BodyTransform.position;

                    // Aims along the horizontal line from body to victim, using the body's forward
                    // when the two are almost on top of each other.
                    Vector3 forwardDir = victimPos - bodyPos;
                    forwardDir.y = 0f;
                    if (forwardDir.sqrMagnitude < 0.001f)
                        forwardDir = BodyTransform.forward;
                    forwardDir.Normalize();

                    // Adds upward lift and normalizes; for example, forward (1,0,0) becomes about
                    // (0.912,0.410,0), roughly 24 degrees above horizontal.
                    Vector3 launchDir = (forwardDir + Vector3.up * 0.45f).normalized;

                    int victimViewId = _target.photonView != null ? _target.photonView.ViewID : 0;
                    Plugin.Log.LogInfo($"[Zenrodor:{ViewID}] BAT HIT on '{_target.playerName}' (viewId={victimViewId})! launchDir={launchDir}");

                    TriggerSwingVisual();
                    ZenrodorNetwork.SendSwingHit(this, _target, victimViewId, victimPos, launchDir);
                    // After a hit, the victim waits PostHitPlayerCooldown and no one can be picked
                    // for 5 s.
                    SetPlayerCooldown(_target, ZenrodorConfig.PostHitPlayerCooldown.Value);
                    _globalTargetCooldown = 5f;
                }
            }

            // When the target is gone before 0.08 s, no hit is sent, but the swing still runs to
            // 0.72 s before the enemy walks away.
            if (_stateTimer >= 0.72f)
            {
                EnterState(AIState.WalkAway);
            }
        }

        /// <summary>
        /// Heads for the destination chosen on entry. It ends after WalkAwayDuration, or earlier
        /// once it is at least 2.5 s in and within 2 m of that point. With no destination it stands
        /// still until the timeout.
        /// </summary>
        private void TickWalkAway(float dt)
        {
            float walkSpeed = ZenrodorConfig.RoamSpeed.Value;
            Enemy.NavMeshAgent.OverrideAgent(walkSpeed, 10f, 0.2f);

            if (_hasRoamDest && Enemy.NavMeshAgent.Agent.isOnNavMesh)
            {
                Enemy.NavMeshAgent.SetDestination(_roamDest);
                FaceMovementOrPoint(_roamDest, dt, 6f);
            }

            Vector3 flatToDest = _roamDest - BodyTransform.position;
            flatToDest.y = 0f;
            if (_stateTimer >= ZenrodorConfig.WalkAwayDuration.Value
                || (_hasRoamDest && flatToDest.sqrMagnitude < 2f * 2f && _stateTimer >= 2.5f))
            {
                EnterState(AIState.Roam);
            }
        }

        // =====================================================
        // VISION + HIDING HELPERS
        // =====================================================

        private PlayerAvatar FindVisiblePlayer()
        {
            // Returns the nearest visible player not on cooldown, measured from each player's
            // center. Players no closer than the current best are skipped before any raycasts, and
            // on a tie the earlier player in the list is kept.
            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null || players.Count == 0) return null;

            PlayerAvatar best = null;
            float bestSq = float.MaxValue;
            Vector3 myPos = BodyTransform.position;

            foreach (var p in players)
            {
                if (p == null || p.isDisabled) continue;
                if (IsPlayerOnCooldown(p)) continue;

                Vector3 center = GetPlayerCenter(p);
                float sq = (center - myPos).sqrMagnitude;
                if (sq >= bestSq) continue;

                if (CanSeePlayer(p, checkHiding: true, checkFov: true))
                {
                    best = p;
                    bestSq = sq;
                }
            }
            return best;
        }

        /// <summary>
        /// Checks in this order: disabled player, range, cone, hiding, then rays. The range is
        /// VisionRange when the cone is checked and 1.35 times that otherwise; for example,
        /// VisionRange 20 gives 27 m while tracking. Eyes sit 1.35 m above the body.
        /// </summary>
        private bool CanSeePlayer(PlayerAvatar player, bool checkHiding, bool checkFov)
        {
            _lastBlockReason = "none";

            if (player == null || player.isDisabled)
            {
                _lastBlockReason = "player_disabled";
                return false;
            }

            Vector3 eyes = BodyTransform.position + Vector3.up * 1.35f;
            Vector3 visTarget = GetPlayerVisionPoint(player);

            Vector3 toTarget = visTarget - eyes;
            float distance = toTarget.magnitude;

            float maxDist = checkFov ? ZenrodorConfig.VisionRange.Value : ZenrodorConfig.VisionRange.Value * 1.35f;
            if (distance > maxDist)
            {
                _lastBlockReason = $"out_of_range({distance:F1}m>{maxDist:F1}m)";
                return false;
            }

            // FOV check — forward cone, 180° (a little behind the body too)
            if (checkFov && distance > 8f)
            {
                Vector3 forward = BodyTransform.forward;
                forward.y = 0f;
                Vector3 flatToTarget = new Vector3(toTarget.x, 0f, toTarget.z);
                if (forward.sqrMagnitude > 0.001f && flatToTarget.sqrMagnitude > 0.001f)
                {
                    float dot = Vector3.Dot(forward.normalized, flatToTarget.normalized);
                    // 180° cone = anything in front or within a 90° half-angle. dot >= -0.25 → ~104° half-angle
                    if (dot < -0.25f)
                    {
                        _lastBlockReason = $"outside_fov(dot={dot:F2})";
                        return false;
                    }
                }
            }

            // Hiding checks — a crouching or crawling player under overhead cover counts as hidden.
            if (checkHiding)
            {
                // A crouching or crawling player is hidden only when farther than 2.5 m and
                // something solid lies just above their vision point; nearer than that, cover does
                // not help.
                if (player.isCrawling || player.isCrouching)
                {
                    if (distance > 2.5f && HasOverheadCover(visTarget, player, out string overCover))
                    {
                        _lastBlockReason = $"overhead_cover('{overCover}')";
                        return false;
                    }
                }
            }

            // LOS — vision point ray, then body and low body rays (ray-to-ray, no CapsuleCast).
            if (HasClearRay(eyes, visTarget, player, out string losReason))
                return true;

            // The vision point may be blocked while the body is still visible.
            // Give Zenrodor alternate body rays; the vision point ray still runs first.
            if (!player.isCrawling && player.playerTransform != null)
            {
                Vector3 feet = player.playerTransform.position;
                Vector3 body = feet + Vector3.up * (player.isCrouching ? 0.5f : 0.95f);
                if (HasClearRay(eyes, body, player, out string bodyReason))
                    return true;

                if (!player.isCrouching)
                {
                    Vector3 low = feet + Vector3.up * 0.45f;
                    if (HasClearRay(eyes, low, player, out string lowReason))
                        return true;
                }
            }

            _lastBlockReason = losReason;
            return false;
        }

        /// <summary>
        /// Casts upward from 0.12 m above the point for 0.8 m, so only cover between 0.12 and 0.92
        /// m overhead counts. Any non-ignored hit is enough.
        /// </summary>
        private bool HasOverheadCover(Vector3 playerHeadPos, PlayerAvatar player, out string coverName)
        {
            coverName = "";
            Vector3 origin = playerHeadPos + Vector3.up * 0.12f;
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.up, 0.8f, _sightMask, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                if (hit.collider == null) continue;
                if (IsIgnoredSightCollider(hit.collider, player)) continue;
                coverName = hit.collider.name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Points closer than 0.25 m count as clear. For example, a 10 m gap is cast over 9.65 m,
        /// and never less than 0.1 m. Any non-ignored hit blocks; RaycastAll returns hits in no set
        /// order, so the reported collider may not be the nearest.
        /// </summary>
        private bool HasClearRay(Vector3 from, Vector3 to, PlayerAvatar player, out string blockedBy)
        {
            blockedBy = "";
            Vector3 delta = to - from;
            float totalDist = delta.magnitude;
            if (totalDist < 0.25f)
                return true;

            // Stop a little short of the target so a surface sitting on the endpoint
            // cannot block the ray.
            float rayLen = Mathf.Max(0.1f, totalDist - 0.35f);
            RaycastHit[] hits = Physics.RaycastAll(
                from,
                delta / totalDist,
                rayLen,
                _sightMask,
                QueryTriggerInteraction.Ignore);

            foreach (var hit in hits)
            {
                if (hit.collider == null) continue;
                if (IsIgnoredSightCollider(hit.collider, player)) continue;

                blockedBy = $"'{hit.collider.name}'(layer={LayerMask.LayerToName(hit.collider.gameObject.layer)},d={hit.distance:F1}m)";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Triggers, the player and Ignore Raycast layers, the enemy's own parts and any player
        /// component all count as see-through.
        /// </summary>
        private bool IsIgnoredSightCollider(Collider col, PlayerAvatar player)
        {
            if (col == null) return true;

            // Triggers are not cover.
            if (col.isTrigger) return true;

            int layer = col.gameObject.layer;
            if (layer == _playerLayer || layer == _ignoreRaycastLayer)
                return true;

            if (_ownColliders != null)
            {
                for (int i = 0; i < _ownColliders.Length; i++)
                {
                    if (_ownColliders[i] == col) return true;
                }
            }

            // The hierarchy test also covers colliders added to the enemy after the cache was
            // filled.
            if (EnemyParent != null && col.transform.IsChildOf(EnemyParent.transform))
                return true;

            // Player colliders and their controller parts.
            if (col.GetComponentInParent<PlayerAvatar>() != null) return true;
            if (col.GetComponentInParent<PlayerController>() != null) return true;
            if (col.GetComponentInParent<PlayerTumble>() != null) return true;
            if (col.GetComponentInParent<PlayerCollision>() != null) return true;
            if (col.GetComponentInParent<PlayerVisionTarget>() != null) return true;

            if (player != null)
            {
                if (col.transform.IsChildOf(player.transform)) return true;

                if (player.tumble != null && col.transform.IsChildOf(player.tumble.transform))
                    return true;

                // For the local player, the controller's own hierarchy is skipped as well.
                if (player.isLocal && PlayerController.instance != null &&
                    col.transform.IsChildOf(PlayerController.instance.transform))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Chooses the tumble rigidbody if tumbling, then the game's vision transform, then a fixed
        /// height above the feet: 0.3 m crawling, 0.68 m crouching, 1.3 m standing.
        /// </summary>
        private Vector3 GetPlayerVisionPoint(PlayerAvatar player)
        {
            if (player.isTumbling && player.tumble != null && player.tumble.rb != null)
                return player.tumble.rb.position;
            // Game's own explicit visual target wins over the hardcoded ratios.
            if (player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null)
                return player.PlayerVisionTarget.VisionTransform.position;
            float y = player.isCrawling ? 0.3f : (player.isCrouching ? 0.68f : 1.3f);
            Vector3 feet = player.playerTransform != null ? player.playerTransform.position : player.transform.position;
            return feet + Vector3.up * y;
        }

        /// <summary>
        /// Used for distances, facing, navigation goals and the hit position; it is the tumble
        /// rigidbody or 0.65 m above the feet.
        /// </summary>
        private Vector3 GetPlayerCenter(PlayerAvatar player)
        {
            if (player.isTumbling && player.tumble != null && player.tumble.rb != null)
                return player.tumble.rb.position;
            Vector3 feet = player.playerTransform != null ? player.playerTransform.position : player.transform.position;
            return feet + Vector3.up * 0.65f;
        }

        // =====================================================
        // ROAM POINT PICKING — uses level path points from the actual generator
        // =====================================================

        private void PickNewRoamPoint(Vector3? awayFrom = null)
        {
            LevelGenerator gen = LevelGenerator.Instance;
            if (gen == null || gen.LevelPathPoints == null || gen.LevelPathPoints.Count == 0) return;

            List<LevelPoint> points = gen.LevelPathPoints;
            Vector3 myPos = BodyTransform.position;

            LevelPoint chosen = null;
            float chosenScore = -1f;

            if (!awayFrom.HasValue)
            {
                _roamPickCounter++;
                if (_roamPickCounter % 3 != 0) // 2 of every 3 roams = ambush near a player
                {
                    PlayerAvatar playerPick = PickRandomActivePlayer();
                    if (playerPick != null)
                    {
                        Vector3 playerTarget = GetPlayerCenter(playerPick);
                        float bestAmbushDelta = float.MaxValue;
                        // Takes 28 random samples, so repeats are possible, and skips truck points
                        // and points within 3.5 m of the enemy. It keeps the point whose distance
                        // to the player is closest to 7 m; a point 5 m away (off by 2) beats one
                        // 10 m away (off by 3).
                        for (int i = 0; i < 28; i++)
                        {
                            LevelPoint lp = points[Random.Range(0, points.Count)];
                            if (lp == null || lp.Truck) continue;
                            Vector3 lpPos = lp.transform.position;
                            float dist = Vector3.Distance(lpPos, playerTarget);
                            float distFromMe = Vector3.Distance(lpPos, myPos);
                            if (distFromMe < 3.5f) continue;
                            float deltaFromIdeal = Mathf.Abs(dist - 7f);
                            if (deltaFromIdeal < bestAmbushDelta)
                            {
                                bestAmbushDelta = deltaFromIdeal;
                                chosen = lp;
                            }
                        }
                    }
                }
            }

            // Runs when the ambush search found nothing or when fleeing. Points within 4 m are
            // skipped; fleeing keeps the sample farthest from the flee point, and otherwise the
            // first valid sample is taken.
            if (chosen == null)
            {
                for (int i = 0; i < 24; i++)
                {
                    LevelPoint lp = points[Random.Range(0, points.Count)];
                    if (lp == null || lp.Truck) continue;
                    Vector3 lpPos = lp.transform.position;
                    float dist = Vector3.Distance(lpPos, myPos);
                    if (dist < 4f) continue;
                    if (awayFrom.HasValue)
                    {
                        float away = Vector3.Distance(lpPos, awayFrom.Value);
                        if (away > chosenScore) { chosenScore = away; chosen = lp; }
                    }
                    else
                    {
                        chosen = lp;
                        break;
                    }
                }
            }

            if (chosen != null)
            {
                Vector3 dest = chosen.transform.position;
                // Snaps to the NavMesh within 3 m; when no point is found, the raw level-point
                // position is used.
                if (NavMesh.SamplePosition(dest, out NavMeshHit hit, 3f, NavMesh.AllAreas))
                    dest = hit.position;
                _roamDest = dest;
                _hasRoamDest = true;
            }
        }

        /// <summary>
        /// Picks uniformly among enabled players who are not on cooldown, and returns null when
        /// none remain.
        /// </summary>
        private PlayerAvatar PickRandomActivePlayer()
        {
            List<PlayerAvatar> players = SemiFunc.PlayerGetAll();
            if (players == null || players.Count == 0) return null;
            List<PlayerAvatar> valid = new List<PlayerAvatar>(players.Count);
            foreach (var p in players)
            {
                if (p != null && !p.isDisabled && !IsPlayerOnCooldown(p))
                    valid.Add(p);
            }
            if (valid.Count == 0) return null;
            return valid[Random.Range(0, valid.Count)];
        }

        // =====================================================
        // ROTATION — slerps the render follow target toward the wanted direction.
        // =====================================================

        private void FaceMovementOrPoint(Vector3 fallbackPoint, float dt, float speed)
        {
            Vector3 dir = Vector3.zero;
            if (Enemy.NavMeshAgent != null && Enemy.NavMeshAgent.Agent != null)
            {
                if (Enemy.NavMeshAgent.Agent.velocity.sqrMagnitude > 0.05f)
                    dir = Enemy.NavMeshAgent.Agent.velocity;
                else
                    dir = fallbackPoint - BodyTransform.position;
            }
            else
            {
                dir = fallbackPoint - BodyTransform.position;
            }
            FaceDirection(dir, dt, speed);
        }

        private void FacePoint(Vector3 point, float dt, float speed)
        {
            FaceDirection(point - BodyTransform.position, dt, speed);
        }

        /// <summary>
        /// Rotates only around the vertical axis and turns the rigidbody's follow target, not this
        /// transform; nothing happens when there is no follow target. Each frame covers dt times
        /// turnSpeed of the remaining angle, for example 0.016 × 14 ≈ 22%.
        /// </summary>
        private void FaceDirection(Vector3 dir, float dt, float turnSpeed)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) return;
            Quaternion target = Quaternion.LookRotation(dir.normalized, Vector3.up);
            if (Enemy.Rigidbody != null && Enemy.Rigidbody.followTarget != null)
            {
                Enemy.Rigidbody.followTarget.rotation = Quaternion.Slerp(
                    Enemy.Rigidbody.followTarget.rotation, target, Mathf.Clamp01(dt * turnSpeed));
            }
        }

        /// <summary>
        /// Overwrites any earlier value, so a shorter cooldown can replace a longer one; set to 5 s
        /// at Time.time 100, it expires at 105.
        /// </summary>
        private void SetPlayerCooldown(PlayerAvatar player, float seconds)
        {
            if (player == null) return;
            _playerCooldowns[player.GetInstanceID()] = Time.time + seconds;
        }

        /// <summary>
        /// A null player counts as on cooldown, so callers skip it.
        /// </summary>
        private bool IsPlayerOnCooldown(PlayerAvatar player)
        {
            if (player == null) return true;
            return _playerCooldowns.TryGetValue(player.GetInstanceID(), out float t) && Time.time < t;
        }
    }
}
