// Plain stand-in for the game's enemy classes: an enemy walks straight to its navigation goal on the
// floor, its body follows the follow target, health, stun and the stock animal AI each do one plain
// thing. Methods that the plugin patches keep from being inlined.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public enum EnemyState { Roam, Spawn, Investigate, ChaseBegin, Chase, Stunned, Leave, Despawn }

public class GrabForce : ScriptableObject
{
    public float amount;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public Enemy Enemy;
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyRigidbody Rigidbody;
    public EnemyHealth Health;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyStateStunned StateStunned;
    public PhotonView PhotonView;
    public bool HasStateStunned, HasRigidbody;
    public LayerMask VisionMask;
    public EnemyState CurrentState;
    public PlayerAvatar TargetPlayerAvatar;

    public void SetChaseTarget(PlayerAvatar playerAvatar) => TargetPlayerAvatar = playerAvatar;
    public bool IsStunned() => StateStunned != null && StateStunned.stunTimer > 0f;
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public void Set(float time) => stunTimer = time;
    private void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
    public bool dead;
    public bool objectHurt;
    public float objectHurtMultiplier = 0.5f;
    public bool impactHurt;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead) return;
        healthCurrent -= damage;
        var animal = GetComponent<EnemyAnimal>();
        if (animal != null) animal.OnHurt();
        if (healthCurrent > 0) return;
        healthCurrent = 0;
        dead = true;
        if (animal != null) animal.OnDeath();
    }
}

/// <summary>Walks its object straight to the goal along the floor; halts while stopped, stunned or dead.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed = 2f;
    private Vector3 _destination;
    private bool _hasDestination;
    private float _stopTimer, _overrideTimer, _overrideSpeed;

    public void SetDestination(Vector3 destination) { _destination = destination; _hasDestination = true; }
    public void OverrideAgent(float speed, float acceleration, float time) { _overrideSpeed = speed; _overrideTimer = time; }
    public void Stop(float time) { _stopTimer = time; Agent.velocity = Vector3.zero; }
    public void ResetPath() => _hasDestination = false;

    private void Update()
    {
        float dt = Time.deltaTime;
        _stopTimer -= dt;
        _overrideTimer -= dt;
        var enemy = GetComponent<Enemy>();
        if (_stopTimer > 0f || !_hasDestination || (enemy != null && (enemy.IsStunned() || enemy.Health.dead)))
        {
            Agent.velocity = Vector3.zero;
            return;
        }
        Vector3 to = _destination - transform.position;
        to.y = 0f;
        float speed = _overrideTimer > 0f ? _overrideSpeed : DefaultSpeed;
        Vector3 move = to.normalized * Mathf.Min(speed * dt, to.magnitude);
        transform.position += move;
        if (NavMesh.SamplePosition(transform.position, out var hit, 1f, NavMesh.AllAreas)) transform.position = hit.position;
        Agent.velocity = dt > 0f ? move / dt : Vector3.zero;
    }
}

/// <summary>The enemy's physical body: it takes the follow target's position and rotation unless grabbed.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public Transform followTarget;
    public bool grabbed;
    public float yOffset;
    public GrabForce grabForceNeeded;
    private float _positionTimer, _positionSpeed, _rotationTimer, _rotationSpeed;

    public void OverrideFollowPosition(float time, float speed, float lerp) { _positionTimer = time; _positionSpeed = speed; }
    public void OverrideFollowRotation(float time, float speed) { _rotationTimer = time; _rotationSpeed = speed; }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        _positionTimer -= dt;
        _rotationTimer -= dt;
        if (grabbed)
        {
            rb.linearVelocity = Vector3.zero;
            return;
        }
        Vector3 velocity = (followTarget.position - rb.position) / dt;
        float maxSpeed = _positionTimer > 0f ? _positionSpeed : 20f;
        rb.linearVelocity = velocity.magnitude > maxSpeed ? velocity.normalized * maxSpeed : velocity;
        rb.transform.rotation = Quaternion.Slerp(rb.transform.rotation, followTarget.rotation, _rotationTimer > 0f ? _rotationSpeed * dt : 1f);
    }
}

/// <summary>The stock ground-animal AI: it roams between path points, and each handler sets one state.</summary>
public class EnemyAnimal : MonoBehaviour
{
    public Enemy enemy;
    private float _roamTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var level = LevelGenerator.Instance;
        _roamTimer -= Time.deltaTime;
        if (level == null || level.LevelPathPoints.Count == 0 || _roamTimer > 0f) return;
        _roamTimer = 4f;
        enemy.CurrentState = EnemyState.Roam;
        enemy.NavMeshAgent.SetDestination(level.LevelPathPoints[Random.Range(0, level.LevelPathPoints.Count)].transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSpawn() => enemy.CurrentState = EnemyState.Spawn;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnHurt() => enemy.CurrentState = EnemyState.Leave;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeath() => enemy.CurrentState = EnemyState.Despawn;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnVision() => enemy.CurrentState = EnemyState.ChaseBegin;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnInvestigate() => enemy.CurrentState = EnemyState.Investigate;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnGrabbed() => enemy.CurrentState = EnemyState.Stunned;
}

/// <summary>Drives the animal's Animator from its walking speed.</summary>
public class EnemyAnimalAnim : MonoBehaviour
{
    public Enemy enemy;
    public Animator animator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => animator.speed = enemy.NavMeshAgent.Agent.velocity.magnitude;
}
