// Plain stand-in for the game's players: an avatar stands where the host puts it; its tumble body is
// a kinematic sphere that follows it until a tumble, then the avatar follows the body until the
// tumble's override time has run out. Health, death and the patched methods keep from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> All = new List<PlayerAvatar>();

    public bool isLocal;
    public string playerName;
    public Transform playerTransform;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public bool isDisabled, isTumbling, isCrouching, isCrawling;
    public Camera localCamera;
    public PlayerVisionTarget PlayerVisionTarget;
    public float fallDamageResetTimer;

    private void Awake() => All.Add(this);
    private void OnDestroy()
    {
        All.Remove(this);
        if (instance == this) instance = null;
    }

    public void FallDamageResetSet(float time) => fallDamageResetTimer = time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex) => isDisabled = true;

    /// <summary>The eyes, and so the vision target, sit lower while crouching or crawling.</summary>
    private void Update()
    {
        if (fallDamageResetTimer > 0f) fallDamageResetTimer -= Time.deltaTime;
        PlayerVisionTarget.VisionTransform.localPosition = new Vector3(0f, isCrawling ? 0.4f : isCrouching ? 0.9f : 1.5f, 0f);
    }

    /// <summary>Host only: a player standing at the position, with its tumble body.</summary>
    public static PlayerAvatar Create(string playerName, Vector3 position, bool isLocal)
    {
        var go = new GameObject("Player " + playerName) { layer = 8 };
        go.transform.position = position;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = playerName;
        avatar.isLocal = isLocal;
        avatar.playerTransform = go.transform;
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.photonView.ViewID = GameHost.NextViewID();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.35f;
        go.AddComponent<PlayerCollision>();
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        var eyes = new GameObject("Vision") { layer = 8 };
        eyes.transform.SetParent(go.transform, false);
        eyes.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        avatar.PlayerVisionTarget = eyes.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = eyes.transform;
        if (isLocal)
        {
            instance = avatar;
            avatar.localCamera = eyes.AddComponent<Camera>();
            go.AddComponent<PlayerController>();
        }

        var body = new GameObject("Tumble " + playerName) { layer = 8 };
        body.transform.position = position + Vector3.up * 0.5f;
        var rb = body.AddComponent<Rigidbody>();
        rb.mass = 1.5f;
        rb.isKinematic = true;
        var sphere = body.AddComponent<SphereCollider>();
        sphere.radius = 0.4f;
        avatar.tumble = body.AddComponent<PlayerTumble>();
        avatar.tumble.rb = rb;
        avatar.tumble.colliders = new Collider[] { sphere };
        avatar.tumble.playerAvatar = avatar;
        return avatar;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;
    public float invincibleTimer;

    public void InvincibleSet(float time) => invincibleTimer = time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByOther = false)
    {
        if (invincibleTimer > 0f || health <= 0) return;
        health -= damage;
        if (health > 0) return;
        health = 0;
        Death();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death() => playerAvatar.PlayerDeath(-1);

    private void Update() { if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime; }
}

public class PlayerTumble : MonoBehaviour
{
    public Rigidbody rb;
    public Collider[] colliders;
    public PlayerAvatar playerAvatar;
    public bool isTumbling;
    public float tumbleOverrideTimer, tumbleStunTimer, impactHurtTimer, customGravityDisabledTimer;
    public int impactHurtDamage;

    public void TumbleRequest(bool tumbling, bool playerInput)
    {
        if (isTumbling == tumbling) return;
        isTumbling = playerAvatar.isTumbling = tumbling;
        rb.isKinematic = !tumbling;
        if (tumbling) return;
        rb.linearVelocity = rb.angularVelocity = Vector3.zero;
        playerAvatar.playerTransform.position = Physics.Raycast(rb.position, Vector3.down, out var floor, 50f, 1, QueryTriggerInteraction.Ignore)
            ? floor.point : rb.position + Vector3.down * 0.5f;
    }

    public void TumbleOverrideTime(float time) => tumbleOverrideTimer = time;
    public void TumbleStunTime(float time) => tumbleStunTimer = time;
    public void ImpactHurtSet(float time, int damage) { impactHurtTimer = time; impactHurtDamage = damage; }
    public void TumbleForce(Vector3 force) => rb.AddForce(force, ForceMode.Impulse);
    public void TumbleTorque(Vector3 torque) => rb.AddTorque(torque, ForceMode.Impulse);
    public void DisableCustomGravity(float time) => customGravityDisabledTimer = time;

    private void Update()
    {
        float dt = Time.deltaTime;
        tumbleOverrideTimer -= dt;
        tumbleStunTimer -= dt;
        impactHurtTimer -= dt;
        customGravityDisabledTimer -= dt;
        if (!isTumbling)
        {
            rb.position = playerAvatar.playerTransform.position + Vector3.up * 0.5f;
            return;
        }
        playerAvatar.playerTransform.position = rb.position + Vector3.down * 0.5f;
        if (tumbleOverrideTimer <= 0f) TumbleRequest(false, false);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    private void Awake() => instance = this;
}

public class PlayerCollision : MonoBehaviour { }

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}
