/*
 * Checks the Zenrodor template that is cloned from the vanilla animal once that animal exists, the
 * OBJ and PNG loaders that build its visuals, and the fallbacks and log messages when asset or
 * audio files are missing or broken. Tests share the "Game" fixture, which records the log and
 * whether the build happened before the vanilla setup was present. Static "loaded" flags are reset
 * by reflection so that the once-per-process loaders run again against an empty folder.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JalnoRex.Tests
{
    [Collection("Game")]
    public class TemplateTests
    {
        private readonly GameFixture _fx;
        public TemplateTests(GameFixture fx) { _fx = fx; }

        [Fact]
        public void Template_IsBuiltFromVanillaAnimal_AfterItAppears()
        {
            // The fixture marks whether the template was built before the vanilla setup existed,
            // and that must never have happened.
            Assert.False(_fx.BuiltWithoutVanillaSetup);
            Assert.True(ZenrodorEnemy.IsBuilt);
            var template = ZenrodorEnemy.TemplatePrefab;
            Assert.Equal("Enemy - Zenrodor", template.name);
            // The template sits under a hidden, unsaved holder and stays inactive, so it never
            // runs as a live enemy.
            Assert.Equal("JalnoRex_TemplateHolder", template.transform.parent.name);
            Assert.Equal(HideFlags.HideAndDontSave, template.transform.parent.gameObject.hideFlags);
            Assert.False(template.activeInHierarchy);

            var vanilla = (GameObject)Resources.Load(GameHost.AnimalPath, typeof(GameObject));
            // The vanilla prefab keeps its visible renderers, 100 health and grab force of 3,
            // which shows the template edits went to a copy and not to the shared prefab.
            Assert.All(vanilla.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
            Assert.Equal(100, vanilla.GetComponentInChildren<EnemyHealth>(true).health);
            Assert.Equal(3f, vanilla.GetComponentInChildren<EnemyRigidbody>(true).grabForceNeeded.amount);

            var parent = template.GetComponent<EnemyParent>();
            var enemy = parent.Enemy;
            Assert.Equal("Zenrodor", parent.enemyName);
            Assert.True(enemy.transform.IsChildOf(template.transform));
            // The clone is raised to 400 health, current health included, and its grab force is
            // halved to 1.5.
            Assert.Equal(400, enemy.Health.health);
            Assert.Equal(400, enemy.Health.healthCurrent);
            Assert.Equal(1.5f, enemy.Rigidbody.grabForceNeeded.amount);
            Assert.NotNull(enemy.GetComponent<ZenrodorBrain>());
            // Every Animator and EnemyAnimalAnim on the template is disabled, so the stock
            // animation does not drive it.
            Assert.All(template.GetComponentsInChildren<Animator>(true), a => Assert.False(a.enabled));
            Assert.All(template.GetComponentsInChildren<EnemyAnimalAnim>(true), a => Assert.False(a.enabled));

            var visual = template.GetComponentInChildren<ZenrodorVisualController>(true);
            Assert.Equal("ZenrodorVisualRoot", visual.name);
            Assert.Same(enemy.Rigidbody.transform, visual.transform.parent);
            Assert.Equal(-0.6f, visual.transform.localPosition.y, 3);
            Assert.Equal(1f, visual.transform.localScale.x);
            // A renderer is enabled exactly when it sits under the visual root, so the inherited
            // animal body is hidden.
            foreach (var r in template.GetComponentsInChildren<Renderer>(true))
                Assert.Equal(r.transform.IsChildOf(visual.transform), r.enabled);
            var parts = template.GetComponentsInChildren<MeshFilter>(true).Where(f => f.transform.IsChildOf(visual.transform)).ToArray();
            // The visual parts appear in order body, head and bat, which is why index 2 below is
            // the bat.
            Assert.Equal(new[] { "ZenrodorBody", "ZenrodorHead", "ZenrodorBat" }, parts.Select(p => p.name));
            Assert.Equal("ZenrodorBatMesh", parts[2].sharedMesh.name);
            // The mesh's 24 vertices match the "24 verts, 12 tris" line the loader logs.
            Assert.Equal(24, parts[2].sharedMesh.vertices.Length);
            Assert.Equal(8, parts[2].GetComponent<MeshRenderer>().sharedMaterial.mainTexture.width);
            Assert.Contains("Loaded 'ZenrodorBatMesh': 24 verts, 12 tris", _fx.Log);
            Assert.Contains("Loaded texture 'ZenrodorBatTex': 8x8", _fx.Log);

            var setup = ZenrodorEnemy.ZenrodorSetup;
            Assert.Equal("Enemy - Zenrodor", setup.name);
            // The setup's only spawn object uses the path that the Resources.Load redirect answers
            // with the template.
            Assert.Equal("Enemies/Enemy - Zenrodor", setup.spawnObjects.Single().ResourcePath);
            Assert.Same(GameHost.LoadEnemies().spawnObjects[0].Prefab, vanilla);
        }

        [Fact]
        public void ObjLoader_ReadsQuadsIndexFormsAndSharesCorners()
        {
            // Worked example: the quad is fan-split into 0,1,2 and 0,2,3. The negative indices -4,
            // -2 and -1 count back from the fourth vertex to vertices 1, 3 and 4, and since they
            // carry no UV they form three new corners, 4 to 6. The last face reuses the first
            // face's keys and maps back to 0, 2 and 3, for 7 vertices in total.
            string path = Path.Combine(_fx.GameDir, "quad.obj");
            File.WriteAllText(path, "o Quad\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 1\nvn 0 0 1\n" +
                "f 1/1/1 2/2/1 3/2/1 4/1/1\nf -4//1 -2//1 -1//1\nf 1/1/1 3/2/1 4/1/1\n");

            var mesh = ObjLoader.LoadObj(path, "Quad");

            Assert.Equal(7, mesh.vertices.Length);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 0, 2, 3 }, mesh.triangles);
            Assert.Equal(new Vector3(1f, 1f, 0f), mesh.vertices[5]);
            // Corners written without a vt index get a zero UV.
            Assert.Equal(0f, mesh.uv[4].x);
            Assert.Equal(1f, mesh.uv[2].y);
            Assert.All(mesh.normals, n => Assert.Equal(Vector3.forward, n));
            Assert.Equal(new Vector3(1f, 1f, 0f), mesh.bounds.size);

            // Texture loading and material creation are checked on a real plugin asset, with the
            // smoothness value passed through as _Glossiness.
            var tex = ObjLoader.LoadPng(Path.Combine(Plugin.PluginDir, "zenrodor_head.png"), "Head");
            Assert.Equal(8, tex.height);
            var mat = ObjLoader.CreateTexturedMaterial(tex, "HeadMat", 0.22f);
            Assert.Same(tex, mat.mainTexture);
            Assert.Equal(0.22f, mat.GetFloat("_Glossiness"));
        }

        [Fact]
        public void MissingOrBrokenFiles_GiveNullsFallbackCapsulesAndLoggedErrors()
        {
            string empty = Directory.CreateDirectory(Path.Combine(_fx.GameDir, "empty")).FullName;
            string broken = Path.Combine(empty, "broken.png");
            File.WriteAllText(broken, "not an image");
            int mark = _fx.Log.Length;

            // A missing file or undecodable PNG gives null and a logged error, not an exception.
            Assert.Null(ObjLoader.LoadObj(Path.Combine(empty, "none.obj"), "None"));
            Assert.Null(ObjLoader.LoadPng(Path.Combine(empty, "none.png"), "None"));
            Assert.Null(ObjLoader.LoadPng(broken, "Broken"));
            Assert.Contains("Missing OBJ file", Play.LogSince(_fx, mark));
            Assert.Contains("ImageConversion.LoadImage failed", Play.LogSince(_fx, mark));

            // Assets and the clip load once a process: start them over from a folder without them.
            Play.SetStatic(typeof(JalnoRexel), "_loaded", false);
            // With no asset files in the folder, loading reports false, and the visuals fall back
            // to primitives.
            Assert.False(JalnoRexel.EnsureAssetsLoaded(empty));
            using (Play.Set(ZenrodorConfig.ZenrodorScale, 5f))
            {
                var visual = JalnoRexel.AttachVisuals(new GameObject("Body").transform, -0.45f);
                // A scale setting of 5 gives a local scale of 2.5.
                Assert.Equal(2.5f, visual.transform.localScale.y);
                var body = visual.BodyPivot.GetChild(0);
                Assert.Equal("ZenrodorBody", body.name);
                Assert.NotNull(body.GetChild(0).GetComponent<MeshRenderer>());
                // The fallback body keeps its renderer but has no collider.
                Assert.Null(body.GetChild(0).GetComponent<Collider>());
            }

            Play.SetStatic(typeof(ModAudio), "_loadingStarted", false);
            // The clip held before the failed loads is captured so the last check can show it
            // stays unchanged.
            var clip = ModAudio.NiceShotClip;
            // A new component is passed in as the runner for the load, and a frame is stepped so
            // it can report the missing file.
            ModAudio.EnsureInitialized(new GameObject("Runner").AddComponent<LevelPoint>(), empty);
            Engine.Step(Play.Frame);
            Assert.Contains($"Audio file not found: {Path.Combine(empty, "nice_shot.ogg")}", Play.LogSince(_fx, mark));
            // A file that is present but not a Vorbis stream makes the audio loader log a null
            // clip and leave the earlier clip in place.
            File.WriteAllText(Path.Combine(empty, "nice_shot.ogg"), "not a vorbis stream");
            Play.SetStatic(typeof(ModAudio), "_loadingStarted", false);
            ModAudio.EnsureInitialized(new GameObject("Runner").AddComponent<LevelPoint>(), empty);
            Engine.Run(0.1f);
            Assert.Contains("DownloadHandlerAudioClip returned null", Play.LogSince(_fx, mark));
            Assert.Same(clip, ModAudio.NiceShotClip);
        }
    }
}
