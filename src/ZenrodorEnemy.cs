/*
 * Builds a hidden, reusable enemy template by cloning a vanilla ground-animal enemy prefab and its
 * EnemySetup, then swaps its visuals for the mod's model and points the setup copy at the clone.
 * It feeds that setup to the game's EnemyDirector in two ways: by appending it to the difficulty 1
 * and 2 pools once per level, and by replacing the enemy picked for a spawn slot after a single
 * chance roll per level. TryBuildTemplate must succeed first. Every other entry point checks
 * IsBuilt and also returns unless the game runs as master client or singleplayer, so only the host
 * decides spawns. Levels are told apart by the LevelGenerator instance ID, which is kept in static
 * fields that survive scene changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using BepInEx;

namespace JalnoRex
{
    public static class ZenrodorEnemy
    {
        /// <summary>
        /// ResourcePath is handed to PrefabRef.SetPrefab for the clone. SetupName names both the
        /// clone and the setup copy, and the source scan skips any setup with that name, so a copy
        /// built earlier is never chosen as its own base.
        /// </summary>
        public const string ResourcePath = "Enemies/Enemy - Zenrodor";
        public const string SetupName = "Enemy - Zenrodor";

        /// <summary>
        /// Inactive root, flagged HideAndDontSave and kept across scene loads. The clone is
        /// parented under it and so stays inactive in the hierarchy, which means the template's own
        /// scripts never run.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Instance ID of the LevelGenerator whose pools were last injected. It starts at -1 before
        /// the first level.
        /// </summary>
        private static int _injectedLevelId = -1;
        /// <summary>
        /// The per-level roll state used by MaybeOverrideGetEnemy. All three fields reset together
        /// whenever the LevelGenerator instance ID differs from _rolledLevelId.
        /// </summary>
        private static bool _rolledZenrodorThisLevel;
        private static int _rolledLevelId = -1;
        private static int _overridesThisLevel;

        public static GameObject TemplatePrefab { get; private set; }
        public static EnemySetup ZenrodorSetup { get; private set; }

        /// <summary>
        /// Both properties are assigned only together, at the very end of a successful
        /// TryBuildTemplate. Any earlier return leaves both null, and every entry point then bails
        /// out.
        /// </summary>
        public static bool IsBuilt => TemplatePrefab != null && ZenrodorSetup != null;

        /// <summary>
        /// Returns false when no EnemySetup in memory has a root prefab with an EnemyAnimal. That
        /// path creates nothing, so a later call can retry. A failed model load does not stop the
        /// build.
        /// </summary>
        public static bool TryBuildTemplate(string pluginDir)
        {
            // Once a build has succeeded, later calls do nothing, so the health and scale values
            // read during the build stay fixed for the session.
            if (IsBuilt) return true;

            // Best-effort load of OBJ assets. If something fails we still build
            // a usable template using fallback primitives, so the mod never
            // hard-fails at startup.
            if (!JalnoRexel.EnsureAssetsLoaded(pluginDir))
            {
                Plugin.Log.LogWarning("[ZenrodorEnemy] Some Zenrodor OBJ assets failed to load; fallback visuals will be used.");
            }

            EnemySetup sourceSetup = null;
            GameObject sourcePrefab = null;

            // Strategy: do NOT modify vanilla prefabs.
            // Clone the first vanilla enemy prefab that contains an EnemyAnimal
            // component and work on the clone only.
            EnemySetup[] allSetups = Resources.FindObjectsOfTypeAll<EnemySetup>();
            if (allSetups == null || allSetups.Length == 0) return false;

            foreach (var setup in allSetups)
            {
                if (setup == null) continue;
                if (setup.name == SetupName) continue;
                // The DontSave test also skips the HideAndDontSave copies this class makes.
                if ((setup.hideFlags & HideFlags.DontSave) != 0) continue;
                if (setup.spawnObjects == null || setup.spawnObjects.Count == 0) continue;

                foreach (var spawnObject in setup.spawnObjects)
                {
                    if (spawnObject == null) continue;

                    GameObject prefab = null;
                    // Any exception from the Prefab getter is swallowed and the entry is treated
                    // as missing, so the scan moves on.
                    try { prefab = spawnObject.Prefab; } catch { }
                    if (prefab == null) continue;
                    // Only root prefabs qualify, because the whole prefab is cloned below.
                    if (prefab.transform.parent != null) continue;

                    // Must be a ground animal (EnemyAnimal).
                    var animal = prefab.GetComponentInChildren<EnemyAnimal>(true);
                    if (animal != null)
                    {
                        sourceSetup = setup;
                        sourcePrefab = prefab;
                        break;
                    }
                }

                if (sourceSetup != null && sourcePrefab != null) break;
            }

            if (sourceSetup == null || sourcePrefab == null) return false;

            // Inactive holder that survives scene loads; the clone lives under it.
            if (_holder == null)
            {
                _holder = new GameObject("JalnoRex_TemplateHolder");
                _holder.SetActive(false);
                _holder.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(_holder);
            }

            // Instantiate from game prefab and parent into the inactive holder.
            var clone = Object.Instantiate(sourcePrefab, _holder.transform);
            clone.name = SetupName;
            clone.hideFlags = HideFlags.HideAndDontSave;

            var enemyParent = clone.GetComponent<EnemyParent>();
            if (enemyParent != null)
                enemyParent.enemyName = "Zenrodor";

            // Keep vanilla core, strip mesh renderers (we add our own baseball visuals).
            var enemy = enemyParent != null ? enemyParent.Enemy : clone.GetComponentInChildren<Enemy>(true);
            var rb = enemy != null ? enemy.Rigidbody : clone.GetComponentInChildren<EnemyRigidbody>(true);
            var health = enemy != null ? enemy.Health : clone.GetComponentInChildren<EnemyHealth>(true);

            // ---------- Physics: log vanilla values for diagnostics ----------
            if (rb != null)
            {
                Plugin.Log.LogInfo($"[ZenrodorEnemy] Vanilla base '{sourceSetup.name}' rb.yOffset={rb.yOffset:F3}, grabForce={(rb.grabForceNeeded != null ? rb.grabForceNeeded.amount.ToString("F2") : "null")}");
            }

            // Strip visual renderers before adding Zenrodor visuals.
            var renderers = clone.GetComponentsInChildren<Renderer>(true);
            // Renderers, Animators and EnemyAnimalAnim are disabled rather than destroyed, so
            // other vanilla components that reference them still find them.
            foreach (var r in renderers)
            {
                r.enabled = false;
            }

            var animators = clone.GetComponentsInChildren<Animator>(true);
            foreach (var a in animators) a.enabled = false;

            var animalAnims = clone.GetComponentsInChildren<EnemyAnimalAnim>(true);
            foreach (var a in animalAnims) a.enabled = false;

            // Colliders stay enabled. The floor height under the EnemyRigidbody
            // is measured from the lowest point of its solid colliders.
            const float FALLBACK_FLOOR_LOCAL_Y = -0.45f;
            float floorLocalY = FALLBACK_FLOOR_LOCAL_Y;
            if (rb != null)
            {
                var cols = rb.GetComponentsInChildren<Collider>(true);
                float minColBaseY = float.MaxValue;
                foreach (var col in cols)
                {
                    if (col == null || col.isTrigger) continue;

                    // For Box/Capsule/Sphere, the collider's local-space base
                    // (lowest point) is center minus half its height. It is then
                    // mapped into EnemyRigidbody-local space.
                    Vector3 baseLocal = Vector3.zero;
                    bool hasBase = false;
                    if (col is BoxCollider box)
                    {
                        baseLocal = box.center - new Vector3(0f, box.size.y * 0.5f, 0f);
                        hasBase = true;
                    }
                    else if (col is CapsuleCollider cap)
                    {
                        // Mathf.Max covers capsules shorter than twice their radius, which Unity
                        // treats as spheres. Example: height 1.4, radius 0.3 and center y 0.2 give
                        // half 0.7 and a base at y -0.5.
                        float half = Mathf.Max(cap.height * 0.5f, cap.radius);
                        baseLocal = cap.center - new Vector3(0f, half, 0f);
                        hasBase = true;
                    }
                    else if (col is SphereCollider sph)
                    {
                        baseLocal = sph.center - new Vector3(0f, sph.radius, 0f);
                        hasBase = true;
                    }

                    if (!hasBase) continue;

                    // Going through world space takes the scale and rotation of nested collider
                    // transforms into account before comparing heights in EnemyRigidbody space.
                    Vector3 baseAbsolute = col.transform.TransformPoint(baseLocal);
                    Vector3 baseInRbLocal = rb.transform.InverseTransformPoint(baseAbsolute);
                    if (baseInRbLocal.y < minColBaseY)
                        minColBaseY = baseInRbLocal.y;
                }
                if (minColBaseY < float.MaxValue)
                    floorLocalY = Mathf.Clamp(minColBaseY, -1.2f, 0.2f);
                Plugin.Log.LogInfo($"[ZenrodorEnemy] Computed Zenrodor floorLocalY={floorLocalY:F3} under EnemyRigidbody.");

                // Visuals are attached only when an EnemyRigidbody exists. The returned
                // ZenrodorVisualController is not kept here.
                JalnoRexel.AttachVisuals(rb.transform, floorLocalY);

                // ---------- GrabForce ScriptableObject ----------
                // Dedicated GrabForce so Zenrodor needs a small amount of grab force.
                var grab = ScriptableObject.CreateInstance<GrabForce>();
                grab.name = "ZenrodorGrabForce";
                grab.hideFlags = HideFlags.HideAndDontSave;
                grab.amount = 1.5f;
                rb.grabForceNeeded = grab;
            }

            // ---------- Health: bound under config ----------
            if (health != null)
            {
                Plugin.Log.LogInfo($"[ZenrodorEnemy] Vanilla health={health.health}, objectHurt={health.objectHurt}, impactHurt={health.impactHurt}");
                health.health = ZenrodorConfig.ZenrodorHealth.Value;
                health.healthCurrent = ZenrodorConfig.ZenrodorHealth.Value;
                health.objectHurt = true;
                // A vanilla multiplier above 1 is kept; anything lower is raised to 1.
                health.objectHurtMultiplier = Mathf.Max(health.objectHurtMultiplier, 1.0f);
                health.impactHurt = true;
            }

            // Brain pairs with this rigidbody root.
            var brainHost = enemy != null ? enemy.gameObject : clone;
            if (brainHost.GetComponent<ZenrodorBrain>() == null)
                brainHost.AddComponent<ZenrodorBrain>();

            // Dedicated setup instance so we never touch vanilla shared ScriptableObject pools.
            var setupCopy = Object.Instantiate(sourceSetup);
            setupCopy.name = SetupName;
            setupCopy.hideFlags = HideFlags.HideAndDontSave;
            var pr = new PrefabRef();
            pr.SetPrefab(clone, ResourcePath);
            setupCopy.spawnObjects = new List<PrefabRef> { pr };

            TemplatePrefab = clone;
            ZenrodorSetup = setupCopy;

            Plugin.Log.LogInfo("[Zenrodor] built from vanilla '" + sourceSetup.name + "' -> resourcePath='" + ResourcePath + "'");
            return true;
        }

        // ------------------------------------------------------------------
        // Level injection - host or singleplayer only, once per level.
        // Adds ZenrodorSetup to the vanilla EnemyDirector difficulty 1 & 2 pools.
        // ------------------------------------------------------------------
        public static void EnsureInjectedForCurrentLevel()
        {
            if (!IsBuilt || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!ZenrodorConfig.AddToDifficultyPools.Value) return;

            LevelGenerator lvl = LevelGenerator.Instance;
            EnemyDirector dir = EnemyDirector.instance;
            if (lvl == null || dir == null) return;

            int levelId = lvl.GetInstanceID();
            if (levelId == _injectedLevelId) return;
            _injectedLevelId = levelId;

            AddUnique(dir.enemiesDifficulty1, ZenrodorSetup);
            AddUnique(dir.enemiesDifficulty2, ZenrodorSetup);

            Plugin.Log.LogInfo($"[ZenrodorEnemy] Injected ZenrodorSetup into EnemyDirector difficulty 1 & 2 pools for level {levelId}.");
        }

        private static void AddUnique(List<EnemySetup> list, EnemySetup setup)
        {
            if (list == null || setup == null) return;
            if (!list.Contains(setup)) list.Add(setup);
        }

        // ------------------------------------------------------------------
        // Spawn-slot override: host or singleplayer only. The chance roll
        // happens once per level; overrides are capped by MaxMattsPerLevel.
        // ------------------------------------------------------------------
        public static EnemySetup MaybeOverrideGetEnemy(EnemySetup current)
        {
            if (!IsBuilt || !SemiFunc.IsMasterClientOrSingleplayer()) return current;

            LevelGenerator lvl = LevelGenerator.Instance;
            if (lvl == null) return current;

            int levelId = lvl.GetInstanceID();

            // New level: roll once and reset the override counter.
            if (levelId != _rolledLevelId)
            {
                _rolledLevelId = levelId;
                _overridesThisLevel = 0;
                // Clamp01 makes values outside 0..1 act like the nearest bound. A chance of 0
                // never passes, because Random.value is never below 0.
                float chance = Mathf.Clamp01(ZenrodorConfig.SpawnChancePerLevel.Value);
                _rolledZenrodorThisLevel = Random.value < chance;
                Plugin.Log.LogInfo($"[ZenrodorEnemy] Per-level spawn roll (level={levelId}, chance={chance:P0}): " +
                                   (_rolledZenrodorThisLevel ? "ZENRODOR WILL SPAWN" : "skipped"));
            }

            if (!_rolledZenrodorThisLevel) return current;
            if (_overridesThisLevel >= ZenrodorConfig.MaxMattsPerLevel.Value) return current;

            // Don't spawn more than MaxMattsPerLevel *currently alive*.
            if (ZenrodorBrain.ActiveMatts.Count >= ZenrodorConfig.MaxMattsPerLevel.Value) return current;

            // Also guard against double-spawn via the vanilla EnemyDirector list.
            EnemyDirector dir = EnemyDirector.instance;
            if (dir != null && dir.enemiesSpawned != null)
            {
                int existing = 0;
                foreach (var parent in dir.enemiesSpawned)
                {
                    if (parent == null) continue;
                    // Counting by EnemyParent.enemyName ('Zenrodor').
                    if (parent.enemyName == "Zenrodor") existing++;
                }
                if (existing >= ZenrodorConfig.MaxMattsPerLevel.Value) return current;
            }

            // The counter rises only when ZenrodorSetup is actually returned.
            _overridesThisLevel++;
            Plugin.Log.LogInfo($"[ZenrodorEnemy] Overriding EnemyDirector.GetEnemy() -> Zenrodor ({_overridesThisLevel}/{ZenrodorConfig.MaxMattsPerLevel.Value})!");
            return ZenrodorSetup;
        }

        // ------------------------------------------------------------------
        // Debug spawn (host/singleplayer only). Bypasses chance & cap entirely.
        // Mainly useful with DebugSpawnKey=F8 (or whatever) for testing.
        // ------------------------------------------------------------------
        public static void DebugSpawnNearLocalPlayer()
        {
            if (!IsBuilt)
            {
                Plugin.Log.LogWarning("[ZenrodorEnemy] Debug spawn requested before template was built.");
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                Plugin.Log.LogWarning("[ZenrodorEnemy] Debug spawn only works for host / singleplayer.");
                return;
            }
            LevelGenerator lvl = LevelGenerator.Instance;
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (lvl == null || avatar == null || avatar.playerTransform == null)
            {
                Plugin.Log.LogWarning("[ZenrodorEnemy] Cannot debug spawn: not in an active level.");
                return;
            }
            Vector3 fwd = avatar.localCamera != null ? avatar.localCamera.transform.forward : avatar.playerTransform.forward;
            fwd.y = 0f;
            // A camera pointing almost straight up or down flattens to nearly zero length, so the
            // code falls back to world forward.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();

            Vector3 target = avatar.playerTransform.position + fwd * 8f;

            // Project onto NavMesh so the spawn lands on walkable surface.
            NavMeshHit hit;
            // The point is snapped to the nearest NavMesh position within 6 m. If none is found,
            // the raw point is used.
            if (NavMesh.SamplePosition(target, out hit, 6f, NavMesh.AllAreas))
                target = hit.position;

            Plugin.Log.LogInfo($"[ZenrodorEnemy] Debug spawning Zenrodor at {target}");
            lvl.EnemySpawn(ZenrodorSetup, target);
        }
    }
}
