/*
 * Checks what loading the plugin into the shared fixture left behind: the config file it wrote,
 * its Harmony patches, its synthesized and file-loaded audio clips, its log lines, and that values
 * stored before load win over defaults. No level is started; only fixture state is read.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace JalnoRex.Tests
{
    [Collection("Game")]
    public class LoadTests
    {
        private readonly GameFixture _fx;
        public LoadTests(GameFixture fx) { _fx = fx; }

        [Fact]
        public void Load_WritesConfig_PatchesMethods_BuildsClips_LoadsOgg()
        {
            string cfg = File.ReadAllText(_fx.ConfigPath);
            // Each of the five sections must have its bracketed header somewhere in the written
            // file.
            foreach (var section in new[] { "Spawning", "Zenrodor", "Pinball", "Damage", "Audio" })
                Assert.Contains($"[{section}]", cfg);
            // Multiline anchors count 30 "key = " lines at line starts, and the next assertion
            // counts the same number of "## " description lines.
            Assert.Equal(30, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Equal(30, Regex.Matches(cfg, @"^## \S", RegexOptions.Multiline).Count);
            // The description must sit directly above its key, joined by a single newline.
            Assert.Contains("## Probability (0..1) per level that Zenrodor replaces one enemy slot.\nSpawnChancePerLevel = 0.75", cfg);
            Assert.Contains("MaxBounceSpeed = 38", cfg);
            Assert.Contains("FriendlyFireEnabled = True", cfg);

            // Counts only patched methods whose patch owners include the plugin's GUID, so patches
            // from any other owner are ignored.
            Assert.Equal(13, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid)));

            Assert.Contains("Synthesized SFX clips: BatCrack (0.42s), Boing (0.24s), Slam (0.32s)", _fx.Log);
            // The third argument compares to 3 decimal places.
            Assert.Equal(0.42f, ModAudio.BatCrackClip.length, 3);
            Assert.Contains($"JalnoRex v1.0.0 loaded from '{Plugin.PluginDir}'", _fx.Log);
            Assert.Contains("Subscribed to PhotonNetworkingClient.EventReceived", _fx.Log);
            Assert.Contains("Loaded 'nice_shot.ogg' successfully: duration=0.50s, channels=1, freq=44100", _fx.Log);
            Assert.Equal(44100, ModAudio.NiceShotClip.frequency);
        }

        [Fact]
        public void StoredConfigValue_WinsOverDefault()
        {
            Assert.Equal(400, ZenrodorConfig.ZenrodorHealth.Value);
            Assert.Equal(UnityEngine.KeyCode.F8, ZenrodorConfig.DebugSpawnKey.Value);
            // 22 comes from the default, because the pre-written file has no VisionRange entry.
            Assert.Equal(22f, ZenrodorConfig.VisionRange.Value);
            string cfg = File.ReadAllText(_fx.ConfigPath);
            Assert.Contains("Health = 400", cfg);
            Assert.Contains("DebugSpawnKey = F8", cfg);
        }
    }
}
