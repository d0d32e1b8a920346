/*
 * Entry point of the mod: Awake wires up logging, config, Harmony patches, audio and networking,
 * and Update drives the work done each frame. Each frame it ticks the protection timers and resets
 * the pinball state when a different LevelGenerator instance appears. It retries building the
 * enemy template every two seconds until that succeeds, then keeps it injected into the current
 * level, and finally checks the debug spawn key.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JalnoRex
{
    /// <summary>
    /// Simple animation state machine for Zenrodor.
    /// </summary>
    public enum ZenrodorAnimState : byte
    {
        /// <summary>
        /// The underlying type is byte and values follow declaration order from 0 to 6, so
        /// reordering changes the number each state maps to.
        /// </summary>
        Roam,
        Warning,
        Charge,
        Swing,
        WalkAway,
        Idle,
        Walk
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.jalnorex.repo";
        public const string PluginName = "JalnoRex";
        public const string PluginVersion = "1.0.0";

        public static ManualLogSource Log { get; private set; }
        public static string PluginDir { get; private set; }

        private Harmony _harmony;
        private float _buildRetryTimer;

        void Awake()
        {
            // Log is set first because the loaders and patches write through Plugin.Log.
            Log = Logger;
            // PluginDir is the folder of this assembly, which is where the model and texture files
            // are looked up.
            PluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            ZenrodorConfig.Bind(Config);

            _harmony = new Harmony(PluginGuid);
            // PatchAll applies every HarmonyPatch class in this assembly, so all prefixes and
            // postfixes are active from here on.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            ModAudio.EnsureInitialized(this, PluginDir);

            ZenrodorNetwork.EnsureRegistered();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded from '{PluginDir}'.");
        }

        private int _lastLevelId = -1;

        void Update()
        {
            float dt = Time.deltaTime;
            ZenrodorNetwork.EnsureRegistered();

            // Treat a new LevelGenerator instance as a level change.
            var gen = LevelGenerator.Instance;
            // A value of -1 stands for no generator and is also the starting value of
            // _lastLevelId, so having no generator at startup triggers no reset, while the first
            // generator seen does.
            int genId = gen != null ? gen.GetInstanceID() : -1;
            if (genId != _lastLevelId)
            {
                _lastLevelId = genId;
                ZenrodorPinballManager.ResetOnLevelChange();
            }
            ZenrodorPinballManager.TickTimers(dt);

            if (!ZenrodorEnemy.IsBuilt)
            {
                _buildRetryTimer += dt;
                // The first attempt comes after two seconds of accumulated frame time, and then
                // one every two seconds until IsBuilt turns true.
                if (_buildRetryTimer >= 2f)
                {
                    _buildRetryTimer = 0f;
                    ZenrodorEnemy.TryBuildTemplate(PluginDir);
                }
            }
            else
            {
                ZenrodorEnemy.EnsureInjectedForCurrentLevel();
            }

            KeyCode dbg = ZenrodorConfig.DebugSpawnKey.Value;
            // Setting the key to KeyCode.None turns the debug spawn off.
            if (dbg != KeyCode.None && Input.GetKeyDown(dbg))
            {
                ZenrodorEnemy.DebugSpawnNearLocalPlayer();
            }
        }
    }
}
