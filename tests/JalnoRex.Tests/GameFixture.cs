/*
 * Builds one shared game session for every test class in the "Game" collection, and the Play
 * helpers those tests use for fresh levels, spawns, private-field access, injected network events
 * and config edits that can be undone. Console output is captured into a string buffer, so tests
 * search the plugin's log. They usually do this by saving Log.Length as a mark and reading only
 * the text after it. Parallel test runs are switched off because the fixture, the static Photon
 * flags and the config entries are global state that each test reads and changes in turn.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using JalnoRex;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoRex.Tests
{
    /// <summary>
    /// One game for all tests: a fresh game folder whose config already stores Health = 400 and
    /// DebugSpawnKey = F8, the plugin loaded through the loader, 2.5 s of menu with no vanilla enemy
    /// in memory (F8 pressed), then the vanilla enemies loaded and 2 s more, so the template is built.
    /// </summary>
    public sealed class GameFixture
    {
        /// <summary>
        /// The buffer only grows, so a Log.Length taken earlier is always a valid start index for
        /// LogSince.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// The GUID in "N" form makes a new folder for each fixture, so no config file from an
        /// earlier run is ever picked up.
        /// </summary>
        public readonly string GameDir = Path.Combine(Path.GetTempPath(), "jalnorex-" + Guid.NewGuid().ToString("N"));
        public string ConfigPath => Path.Combine(GameDir, "BepInEx", "config", "com.jalnorex.repo.cfg");
        public readonly bool BuiltWithoutVanillaSetup;
        public readonly string LogBeforeBuild;

        public GameFixture()
        {
            // The writer is installed before the loader starts, so load-time messages such as the
            // config, patch and audio lines are captured too.
            Console.SetOut(TextWriter.Synchronized(_log));
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The file is written before Chainloader.Start. That way the plugin's config binding
            // finds these stored values instead of writing defaults, which
            // StoredConfigValue_WinsOverDefault checks.
            File.WriteAllText(ConfigPath, "[Spawning]\nDebugSpawnKey = F8\n\n[Zenrodor]\nHealth = 400\n");
            string plugins = Path.Combine(GameDir, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // Copies the assembly that defines Plugin into the plugins folder, so the loader finds
            // it the same way it finds any other plugin.
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "JalnoRex.dll"));

            GameHost.StartMenu();
            Chainloader.Start(GameDir);
            Engine.Run(2.5f);
            Input.Press(KeyCode.F8);
            // One frame step lets the F8 press be handled. IsBuilt and the log are then recorded
            // before LoadEnemies makes vanilla enemies available.
            Engine.Step(1f / 60f);
            BuiltWithoutVanillaSetup = ZenrodorEnemy.IsBuilt;
            LogBeforeBuild = Log;
            GameHost.LoadEnemies();
            Engine.Run(2f);
        }

        public string Log => _log.ToString();
    }

    /// <summary>
    /// xUnit creates GameFixture once and passes the same instance to every class marked
    /// [Collection("Game")].
    /// </summary>
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>What the tests share: a fresh level, spawns, config changes that undo themselves.</summary>
    public static class Play
    {
        /// <summary>
        /// One 60 Hz frame, about 0.0167 s. Every helper loop steps by this amount.
        /// </summary>
        public const float Frame = 1f / 60f;

        /// <summary>
        /// The Photon flags are set before StartLevel, so the level starts as solo, client or host.
        /// The single frame step and the SentEvents clear come after, so events sent while the
        /// level was starting are never counted by a test.
        /// </summary>
        public static PlayerAvatar Level(bool inRoom = false, bool master = false, int enemySlots = 0)
        {
            PhotonNetwork.InRoom = inRoom;
            PhotonNetwork.IsMasterClient = master;
            GameHost.StartLevel(enemySlots);
            Engine.Step(Frame);
            PhotonNetwork.SentEvents.Clear();
            return PlayerAvatar.instance;
        }

        public static EnemyParent Spawn(EnemySetup setup, Vector3 position)
        {
            LevelGenerator.Instance.EnemySpawn(setup, position);
            // Relies on the spawn appending its new parent to enemiesSpawned, so the last entry is
            // the one just created.
            return EnemyDirector.instance.enemiesSpawned.Last();
        }

        public static ZenrodorBrain SpawnZenrodor(Vector3 position)
            => Spawn(ZenrodorEnemy.ZenrodorSetup, position).GetComponentInChildren<ZenrodorBrain>();

        /// <summary>Runs frames until the condition holds; false if it doesn't within the seconds.</summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            // The condition is checked before each step and once more after the loop. A 0.1 s
            // limit therefore gives about six steps and one check more than that.
            for (float t = 0f; t < seconds; t += Frame)
            {
                if (condition()) return true;
                Engine.Step(Frame);
            }
            return condition();
        }

        /// <summary>
        /// The mark must be a Log.Length taken earlier in the same fixture.
        /// </summary>
        public static string LogSince(GameFixture fx, int mark) => fx.Log.Substring(mark);

        /// <summary>
        /// GetField searches only the runtime type's own non-public instance fields. An unknown
        /// name makes GetField return null, and the call then throws.
        /// </summary>
        public static T Field<T>(object target, string name)
            => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>
        /// Passes null as the target because the field is static.
        /// </summary>
        public static void SetStatic(Type type, string name, object value)
            => type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);

        /// <summary>
        /// Hands the event straight to the networking client's OnEvent as if it had been received,
        /// so nothing goes through the send path or SentEvents.
        /// </summary>
        public static void Deliver(byte code, object content)
            => PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, CustomData = content });

        /// <summary>The audio sources that the action started.</summary>
        public static AudioSource[] NewSources(Action action)
        {
            // The snapshot before the action is compared with the one after, so only source
            // instances created by the action are returned. Sources the action destroys again do
            // not appear.
            var before = Resources.FindObjectsOfTypeAll<AudioSource>();
            action();
            return Resources.FindObjectsOfTypeAll<AudioSource>().Except(before).ToArray();
        }

        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            // The old value is captured before the write. Used in a using block, the Undo restores
            // it even when an assertion throws, so later tests see the original config.
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _action;
            public Undo(Action action) { _action = action; }
            public void Dispose() => _action();
        }
    }
}
