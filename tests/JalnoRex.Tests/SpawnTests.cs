/*
 * Exercises how the Zenrodor enemy reaches levels through the EnemyDirector: difficulty-pool
 * injection, a per-level roll that takes over spawn slots, a spawn cap, the Resources.Load
 * redirect, an F8 debug spawn, and the suppression of stock animal handlers. Each test starts
 * levels with Play.Level and drives frames with Engine. Config values are changed through Play.Set
 * inside using blocks, so each change is limited to the block that needs it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace JalnoRex.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share one GameFixture and never run in parallel, which
    /// matters because the director and the config are global.
    /// </summary>
    [Collection("Game")]
    public class SpawnTests
    {
        private readonly GameFixture _fx;
        public SpawnTests(GameFixture fx) { _fx = fx; }

        [Fact]
        public void PoolInjection_OncePerLevel_HostOnly_AndOnlyWhenEnabled()
        {
            Play.Level();
            Engine.Run(0.5f);
            // Single rather than Contains checks that the setup was added exactly once, even after
            // the level has run for half a second.
            Assert.Single(EnemyDirector.instance.enemiesDifficulty1, s => s == ZenrodorEnemy.ZenrodorSetup);
            Assert.Single(EnemyDirector.instance.enemiesDifficulty2, s => s == ZenrodorEnemy.ZenrodorSetup);

            // With pool injection turned off, a freshly started level has no Zenrodor in its
            // pools.
            using (Play.Set(ZenrodorConfig.AddToDifficultyPools, false))
            {
                Play.Level();
                Assert.DoesNotContain(ZenrodorEnemy.ZenrodorSetup, EnemyDirector.instance.enemiesDifficulty1);
            }
            // A client in a room (not master) gets no injection, even with the option back at its
            // default.
            Play.Level(inRoom: true, master: false);
            Assert.DoesNotContain(ZenrodorEnemy.ZenrodorSetup, EnemyDirector.instance.enemiesDifficulty2);
        }

        [Fact]
        public void SpawnSlotOverride_FollowsTheLevelRoll()
        {
            // The pools are kept empty so the only way a Zenrodor can appear is the per-level
            // roll.
            using (Play.Set(ZenrodorConfig.AddToDifficultyPools, false))
            {
                // A chance of 1 makes the roll always succeed, so one of the three slots must be
                // taken over.
                using (Play.Set(ZenrodorConfig.SpawnChancePerLevel, 1f))
                    Play.Level(enemySlots: 3);
                var spawned = EnemyDirector.instance.enemiesSpawned;
                Assert.Equal(3, spawned.Count);
                var zenrodor = spawned.Single(p => p.enemyName == "Zenrodor");
                // The spawned Zenrodor must be an active clone, not the hidden template itself,
                // and its brain must register in ActiveMatts exactly once.
                Assert.NotSame(ZenrodorEnemy.TemplatePrefab, zenrodor.gameObject);
                Assert.True(zenrodor.gameObject.activeInHierarchy);
                Assert.True(zenrodor.GetComponentInChildren<ZenrodorBrain>().isActiveAndEnabled);
                Assert.Single(ZenrodorBrain.ActiveMatts);

                // A chance of 0 never succeeds, so all three slots fall back to the stock Animal.
                using (Play.Set(ZenrodorConfig.SpawnChancePerLevel, 0f))
                    Play.Level(enemySlots: 3);
                Assert.All(EnemyDirector.instance.enemiesSpawned, p => Assert.Equal("Animal", p.enemyName));
            }
        }

        [Fact]
        public void SpawnCap_CountsOverridesAliveAndSpawnedZenrodors()
        {
            using (Play.Set(ZenrodorConfig.AddToDifficultyPools, false))
            using (Play.Set(ZenrodorConfig.SpawnChancePerLevel, 1f))
            {
                Play.Level();
                var director = EnemyDirector.instance;
                var vanilla = GameHost.LoadEnemies();
                // Spawning one Zenrodor leaves it as the only entry in enemiesSpawned.
                var brain = Play.SpawnZenrodor(new Vector3(10f, 0f, 10f));

                var spawned = director.enemiesSpawned.Single();
                // With the list cleared, the alive brain alone still blocks the override.
                director.enemiesSpawned.Clear();
                Assert.Same(vanilla, director.GetEnemy());
                // The brain is disabled and the instance is put back in the list: ActiveMatts is
                // now empty, but the spawned entry alone still blocks the override.
                brain.enabled = false;
                director.enemiesSpawned.Add(spawned);
                Assert.Empty(ZenrodorBrain.ActiveMatts);
                Assert.Same(vanilla, director.GetEnemy());
                director.enemiesSpawned.Clear();
                // With nothing alive or spawned, one call hands out the Zenrodor setup and the
                // next call falls back to vanilla, so an override counts toward the cap as soon as
                // it is handed out.
                Assert.Same(ZenrodorEnemy.ZenrodorSetup, director.GetEnemy());
                Assert.Same(vanilla, director.GetEnemy());
                // A cap of 0 blocks the override from the first call of a new level.
                using (Play.Set(ZenrodorConfig.MaxMattsPerLevel, 0))
                {
                    Play.Level();
                    Assert.Same(vanilla, EnemyDirector.instance.GetEnemy());
                }
            }
        }

        [Fact]
        public void ResourcesLoad_HandsOutTheTemplateForItsPathOnly()
        {
            // Only a GameObject request for the Zenrodor path returns the template. Other types
            // get null, and other paths still load the game's own asset.
            Assert.Same(ZenrodorEnemy.TemplatePrefab, Resources.Load("Enemies/Enemy - Zenrodor", typeof(GameObject)));
            Assert.Null(Resources.Load("Enemies/Enemy - Zenrodor", typeof(AudioClip)));
            Assert.Equal("Enemy - Animal", Resources.Load(GameHost.AnimalPath, typeof(GameObject)).name);
        }

        [Fact]
        public void DebugSpawnKey_SpawnsAheadOfThePlayer_OrSaysWhyNot()
        {
            // The fixture records log output from before the template existed, so an early key
            // press is shown to log instead of spawning.
            Assert.Contains("Debug spawn requested before template was built.", _fx.LogBeforeBuild);

            var player = Play.Level();
            Input.Press(KeyCode.F8);
            Engine.Step(Play.Frame);
            var zenrodor = EnemyDirector.instance.enemiesSpawned.Single(p => p.enemyName == "Zenrodor");
            // The debug spawn is placed 8 units along world forward from the player, within 0.01.
            Assert.True((zenrodor.transform.position - (player.playerTransform.position + Vector3.forward * 8f)).magnitude < 0.01f);

            // The log length is noted so later checks only read lines written after this point.
            int mark = _fx.Log.Length;
            Play.Level(inRoom: true, master: false);
            Input.Press(KeyCode.F8);
            Engine.Step(Play.Frame);
            Assert.Contains("Debug spawn only works for host / singleplayer.", Play.LogSince(_fx, mark));

            Play.Level();
            // Destroying the level generator makes the level count as inactive.
            Object.DestroyImmediate(LevelGenerator.Instance.gameObject);
            Input.Press(KeyCode.F8);
            Engine.Step(Play.Frame);
            Assert.Contains("Cannot debug spawn: not in an active level.", Play.LogSince(_fx, mark));
            // Neither the client press nor the no-level press spawns anything.
            Assert.Null(EnemyDirector.instance.enemiesSpawned.FirstOrDefault());
        }

        [Fact]
        public void StockAnimalCode_IsSkippedForZenrodorOnly()
        {
            Play.Level();
            var animal = Play.Spawn(GameHost.LoadEnemies(), new Vector3(10f, 0f, 10f)).Enemy;
            var zenrodor = Play.Spawn(ZenrodorEnemy.ZenrodorSetup, new Vector3(-10f, 0f, 10f)).Enemy;
            // A Zenrodor skips the stock Spawn state and starts in Roam.
            Assert.Equal(EnemyState.Spawn, animal.CurrentState);
            Assert.Equal(EnemyState.Roam, zenrodor.CurrentState);

            // Each stock handler is paired with the state it drives a vanilla animal into. Both
            // enemies get every call through reflection, and only the animal changes state.
            var handlers = new (string name, EnemyState state)[]
            {
                ("OnHurt", EnemyState.Leave), ("OnDeath", EnemyState.Despawn), ("OnVision", EnemyState.ChaseBegin),
                ("OnInvestigate", EnemyState.Investigate), ("OnGrabbed", EnemyState.Stunned),
            };
            foreach (var (name, state) in handlers)
            {
                typeof(EnemyAnimal).GetMethod(name).Invoke(animal.GetComponent<EnemyAnimal>(), null);
                typeof(EnemyAnimal).GetMethod(name).Invoke(zenrodor.GetComponent<EnemyAnimal>(), null);
                Assert.Equal(state, animal.CurrentState);
                Assert.Equal(EnemyState.Roam, zenrodor.CurrentState);
            }

            // Even with its brain off and its anim component forced on, the Zenrodor is not moved
            // and its animator speed is not changed by stock code, while the animal walks away and
            // runs at double speed.
            zenrodor.GetComponent<ZenrodorBrain>().enabled = false;
            var zenrodorAnim = zenrodor.EnemyParent.GetComponentInChildren<EnemyAnimalAnim>(true);
            zenrodorAnim.enabled = true;
            Vector3 animalStart = animal.transform.position, zenrodorStart = zenrodor.transform.position;
            Engine.Run(1f);
            Assert.True(Vector3.Distance(animalStart, animal.transform.position) > 1f);
            Assert.Equal(2f, animal.EnemyParent.GetComponentInChildren<EnemyAnimalAnim>().animator.speed, 3);
            Assert.Equal(zenrodorStart, zenrodor.transform.position);
            Assert.Equal(1f, zenrodorAnim.animator.speed);
        }
    }
}
