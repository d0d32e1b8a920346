// Plain stand-in for the game's level, enemy director and host start: a level is a closed room of
// box colliders with path points (one at the truck), the local player and a director that spawns an
// enemy for each of its slots. GameHost is the host's side: the menu, the enemy assets, a new level.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static List<PlayerAvatar> PlayerGetAll() => PlayerAvatar.All.Where(p => p).ToList();
    // Camera shake belongs to the renderer.
    public static void CameraShakeImpact(float strength, float duration) { }
    /// <summary>
    /// Does nothing here, so neither shake moves any camera. The game's version shakes the local
    /// camera, more weakly the farther it is from the position, between the two distance limits.
    /// </summary>
    public static void CameraShakeImpactDistance(Vector3 position, float strength, float duration, float distanceMin, float distanceMax) { }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        foreach (var prefabRef in enemySetup.spawnObjects)
        {
            var prefab = prefabRef.Prefab;
            if (prefab == null) continue;
            var go = Instantiate(prefab, position, Quaternion.identity);
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true)) view.ViewID = GameHost.NextViewID();
            var parent = go.GetComponent<EnemyParent>();
            if (parent != null && EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Add(parent);
            foreach (var animal in go.GetComponentsInChildren<EnemyAnimal>(true)) animal.OnSpawn();
        }
    }
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

[System.Serializable]
public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;

    public void SetPrefab(GameObject prefab, string resourcePath)
    {
        PrefabName = prefab.name;
        ResourcePath = resourcePath;
    }

    /// <summary>Resolved through Resources.Load, as networked spawns do.</summary>
    public GameObject Prefab => Resources.Load(ResourcePath, typeof(GameObject)) as GameObject;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public int enemySlots;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>At level start: one enemy for each slot, at a path point away from the truck.</summary>
    private void Start()
    {
        var level = LevelGenerator.Instance;
        var points = level.LevelPathPoints.Where(p => !p.Truck).ToList();
        for (int i = 0; i < enemySlots; i++)
        {
            var setup = GetEnemy();
            if (setup != null) level.EnemySpawn(setup, points[Random.Range(0, points.Count)].transform.position);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EnemySetup GetEnemy()
    {
        var pool = enemiesDifficulty1.Concat(enemiesDifficulty2).ToList();
        return pool.Count == 0 ? null : pool[Random.Range(0, pool.Count)];
    }
}

public static class GameHost
{
    public const string AnimalPath = "Enemies/Enemy - Animal";
    private static int _nextViewId = 1000;
    private static EnemySetup _animal;

    public static int NextViewID() => ++_nextViewId;

    /// <summary>The main menu: the audio manager, kept across levels.</summary>
    public static void StartMenu()
    {
        if (AudioManager.instance != null) return;
        var go = new GameObject("AudioManager");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<AudioManager>();
    }

    /// <summary>
    /// The vanilla ground animal: its setup in memory and its prefab in Resources. The prefab is an
    /// asset: an EnemyParent root over an Enemy and an EnemyRigidbody with a mesh child.
    /// </summary>
    public static EnemySetup LoadEnemies()
    {
        if (_animal) return _animal;
        var root = new GameObject("Enemy - Animal");
        root.MarkAsset();
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Animal";

        var enemyGo = new GameObject("Enemy");
        enemyGo.transform.SetParent(root.transform, false);
        var enemy = enemyGo.AddComponent<Enemy>();
        enemy.EnemyParent = parent;
        parent.Enemy = enemy;
        enemy.Health = enemyGo.AddComponent<EnemyHealth>();
        enemy.NavMeshAgent = enemyGo.AddComponent<EnemyNavMeshAgent>();
        enemy.NavMeshAgent.Agent = enemyGo.AddComponent<UnityEngine.AI.NavMeshAgent>();
        enemy.StateStunned = enemyGo.AddComponent<EnemyStateStunned>();
        enemy.HasStateStunned = true;
        enemy.PhotonView = enemyGo.AddComponent<PhotonView>();
        enemy.VisionMask = LayerMask.GetMask("Default", "PhysGrabObject");
        enemyGo.AddComponent<EnemyAnimal>().enemy = enemy;
        var follow = new GameObject("FollowTarget");
        follow.transform.SetParent(enemyGo.transform, false);
        follow.transform.localPosition = new Vector3(0f, 0.6f, 0f);

        var body = new GameObject("EnemyRigidbody");
        body.transform.SetParent(root.transform, false);
        body.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        var rb = body.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.mass = 2f;
        var capsule = body.AddComponent<CapsuleCollider>();
        capsule.radius = 0.35f;
        capsule.height = 1.2f;
        var enemyRb = body.AddComponent<EnemyRigidbody>();
        enemyRb.rb = rb;
        enemyRb.followTarget = follow.transform;
        enemyRb.yOffset = 0.6f;
        enemyRb.grabForceNeeded = ScriptableObject.CreateInstance<GrabForce>();
        enemyRb.grabForceNeeded.amount = 3f;
        enemy.Rigidbody = enemyRb;
        enemy.HasRigidbody = true;

        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(body.transform, false);
        mesh.AddComponent<MeshFilter>();
        mesh.AddComponent<MeshRenderer>();
        var anim = mesh.AddComponent<EnemyAnimalAnim>();
        anim.enemy = enemy;
        anim.animator = mesh.AddComponent<Animator>();

        Resources.Register(AnimalPath, root);
        _animal = ScriptableObject.CreateInstance<EnemySetup>();
        _animal.name = "Enemy - Animal";
        var prefabRef = new PrefabRef();
        prefabRef.SetPrefab(root, AnimalPath);
        _animal.spawnObjects.Add(prefabRef);
        return _animal;
    }

    /// <summary>
    /// A new level: a 40 m square room 5 m high, path points on a grid with one at the truck, the
    /// local player at (0, 0, -12), and a director with the vanilla animal in its pools.
    /// </summary>
    public static LevelGenerator StartLevel(int enemySlots)
    {
        Engine.NewScene();
        var level = new GameObject("Level");
        Box(level, "Floor", new Vector3(0f, -1f, 0f), new Vector3(44f, 2f, 44f));
        Box(level, "Ceiling", new Vector3(0f, 6f, 0f), new Vector3(44f, 2f, 44f));
        Box(level, "Wall East", new Vector3(21f, 2.5f, 0f), new Vector3(2f, 9f, 44f));
        Box(level, "Wall West", new Vector3(-21f, 2.5f, 0f), new Vector3(2f, 9f, 44f));
        Box(level, "Wall North", new Vector3(0f, 2.5f, 21f), new Vector3(44f, 9f, 2f));
        Box(level, "Wall South", new Vector3(0f, 2.5f, -21f), new Vector3(44f, 9f, 2f));
        var generator = level.AddComponent<LevelGenerator>();
        for (int x = -14; x <= 14; x += 14)
            for (int z = -14; z <= 14; z += 14)
                generator.LevelPathPoints.Add(PathPoint(level, new Vector3(x, 0f, z), false));
        generator.LevelPathPoints.Add(PathPoint(level, new Vector3(-17f, 0f, -17f), true));

        PlayerAvatar.Create("Player", new Vector3(0f, 0f, -12f), true);

        var director = new GameObject("EnemyDirector").AddComponent<EnemyDirector>();
        director.enemySlots = enemySlots;
        director.enemiesDifficulty1.Add(LoadEnemies());
        director.enemiesDifficulty2.Add(LoadEnemies());
        return generator;
    }

    public static BoxCollider Box(GameObject level, string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(level.transform, false);
        go.transform.localPosition = center;
        go.AddComponent<BoxCollider>().size = size;
        return go.GetComponent<BoxCollider>();
    }

    private static LevelPoint PathPoint(GameObject level, Vector3 position, bool truck)
    {
        var go = new GameObject(truck ? "LevelPoint Truck" : "LevelPoint");
        go.transform.SetParent(level.transform, false);
        go.transform.localPosition = position;
        var point = go.AddComponent<LevelPoint>();
        point.Truck = truck;
        return point;
    }
}
