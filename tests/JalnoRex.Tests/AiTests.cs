/*
 * Drives the Zenrodor enemy through the engine's fixed steps and checks what it does: it spots and
 * warns the player, charges, swings, walks away from a player who hides or stays out of sight,
 * keeps to its vision rules, and stands still when dead, stunned, grabbed or on a client; its
 * visual rig's walk, taunt and swing poses are checked too. Most tests build a level with
 * Play.Level, spawn the enemy at a set point and note the log length as a mark, so that
 * Play.LogSince reads only the lines written after it. Config values are overridden inside using
 * blocks around Play.Set.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace JalnoRex.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so they never drive the shared
    /// engine and log at the same time.
    /// </summary>
    [Collection("Game")]
    public class AiTests
    {
        private readonly GameFixture _fx;
        public AiTests(GameFixture fx) { _fx = fx; }

        /// <summary>
        /// Gives the heading, in degrees, of the rotated forward vector about y, measured from +z
        /// toward +x; a forward turned to (1, 0, 0) gives Atan2(1, 0) = 90.
        /// </summary>
        private static float Yaw(Quaternion q) { var f = q * Vector3.forward; return (float)(Math.Atan2(f.x, f.z) * 180.0 / Math.PI); }

        [Fact]
        public void Zenrodor_SeesWarnsChargesAndSwings()
        {
            var player = Play.Level();
            var brain = Play.SpawnZenrodor(new Vector3(0f, 0f, -5f));
            // The mark is the log length before the enemy can act, so its state changes are
            // searched for only in lines written after spawning.
            int mark = _fx.Log.Length;
            string tag = $"[Zenrodor:{brain.ViewID}] State: ";

            Assert.True(Play.RunUntil(() => brain.Enemy.CurrentState == EnemyState.ChaseBegin, 2f));
            Assert.Contains(tag + "Roam -> Warning (target=Player)", Play.LogSince(_fx, mark));
            Assert.Contains(Resources.FindObjectsOfTypeAll<AudioSource>(), s => s.clip == ModAudio.NiceShotClip && s.isPlaying && s.transform.IsChildOf(brain.BodyTransform));
            Vector3 start = brain.BodyTransform.position;

            Assert.True(Play.RunUntil(() => brain.Enemy.CurrentState == EnemyState.Chase, ZenrodorConfig.WarningDuration.Value + 0.1f));
            // While warning, the body must stay within 0.2 of where it first saw the player, yet
            // it must face the player (dot product above 0.95) when the charge starts.
            Assert.True(Vector3.Distance(start, brain.BodyTransform.position) < 0.2f);
            Vector3 toPlayer = (player.playerTransform.position - brain.BodyTransform.position).normalized;
            Assert.True(Vector3.Dot(brain.BodyTransform.forward, toPlayer) > 0.95f);
            Engine.Run(0.25f);
            // The xUnit precision argument 1 compares after rounding to one decimal place, so the
            // agent's speed a quarter second into the charge must match ChargeSpeed to about 0.05.
            Assert.Equal(ZenrodorConfig.ChargeSpeed.Value, brain.Enemy.NavMeshAgent.Agent.velocity.magnitude, 1);

            Assert.True(Play.RunUntil(() => Play.LogSince(_fx, mark).Contains("BAT HIT on 'Player'"), 2f));
            string log = Play.LogSince(_fx, mark);
            // The warning must hand over to the charge before the charge hands over to the swing,
            // judged by where each line first appears in the log.
            Assert.True(log.IndexOf(tag + "Warning -> Charge") < log.IndexOf(tag + "Charge -> Swing"));
            Assert.True(player.isTumbling);
            Assert.True(ZenrodorPinballManager.IsLocalPlayerProtected);
            Assert.True(Play.RunUntil(() => Play.LogSince(_fx, mark).Contains(tag + "Swing -> WalkAway"), 1f));
        }

        [Fact]
        public void Zenrodor_WalksAwayFromAPlayerWhoHides()
        {
            // Each pass hides the player in a different way, first crouching under a table at
            // height 1.3, then standing behind a 4 by 4 wall, and both must end the warning in
            // WalkAway with no charge and no tumble.
            foreach (bool crouchUnderCover in new[] { true, false })
            {
                var player = Play.Level();
                var brain = Play.SpawnZenrodor(new Vector3(0f, 0f, -5f));
                int mark = _fx.Log.Length;
                Assert.True(Play.RunUntil(() => brain.Enemy.CurrentState == EnemyState.ChaseBegin, 2f));
                var level = LevelGenerator.Instance.gameObject;
                if (crouchUnderCover)
                {
                    player.isCrouching = true;
                    GameHost.Box(level, "Table", new Vector3(0f, 1.3f, -12f), new Vector3(1f, 0.2f, 1f));
                }
                else GameHost.Box(level, "Wall", new Vector3(0f, 2f, -8.5f), new Vector3(4f, 4f, 0.4f));

                Engine.Run(ZenrodorConfig.WarningDuration.Value + 0.2f);
                string log = Play.LogSince(_fx, mark);
                Assert.Contains("'Player' hid in time", log);
                Assert.Contains($"[Zenrodor:{brain.ViewID}] State: Warning -> WalkAway", log);
                Assert.DoesNotContain("CHARGING", log);
                Assert.False(player.isTumbling);
            }
        }

        [Fact]
        public void Charge_GivesUpAfterItsTimeoutOrFiveSecondsOutOfSight()
        {
            // Each pass brackets one limit. With a 1 s timeout, nothing gives up by 0.9 s and the
            // log shows t=1.0s by 1.1 s. With the timeout at 10 s and a wall raised, the loss of
            // sight gives up between 4.9 s and 5.1 s.
            foreach (bool behindWall in new[] { false, true })
            {
                using (Play.Set(ZenrodorConfig.ChargeSpeed, 0.5f))
                using (Play.Set(ZenrodorConfig.ChargeTimeout, behindWall ? 10f : 1f))
                {
                    Play.Level();
                    var brain = Play.SpawnZenrodor(new Vector3(0f, 0f, -5f));
                    Assert.True(Play.RunUntil(() => brain.Enemy.CurrentState == EnemyState.Chase, 4f));
                    if (behindWall) GameHost.Box(LevelGenerator.Instance.gameObject, "Wall", new Vector3(0f, 2f, -8.5f), new Vector3(4f, 4f, 0.4f));
                    int mark = _fx.Log.Length;
                    Engine.Run(behindWall ? 4.9f : 0.9f);
                    Assert.DoesNotContain("Charge gave up", Play.LogSince(_fx, mark));
                    Engine.Run(0.2f);
                    Assert.Contains(behindWall ? "losLost=5.0s" : "Charge gave up (t=1.0s", Play.LogSince(_fx, mark));
                    Assert.Contains($"[Zenrodor:{brain.ViewID}] State: Charge -> WalkAway", Play.LogSince(_fx, mark));
                }
            }
        }

        [Fact]
        public void HiddenPlayer_IsLeftAloneForFourSeconds()
        {
            // RoamSpeed 0 keeps the enemy in place, so once the wall is gone the only thing that
            // delays a new sighting is the cooldown for a player who hid, expected at about 4 s
            // after the hide (3.9 to 4.3).
            using (Play.Set(ZenrodorConfig.WalkAwayDuration, 0.5f))
            using (Play.Set(ZenrodorConfig.RoamSpeed, 0f))
            {
                Play.Level();
                var brain = Play.SpawnZenrodor(new Vector3(0f, 0f, -5f));
                Assert.True(Play.RunUntil(() => brain.Enemy.CurrentState == EnemyState.ChaseBegin, 2f));
                var wall = GameHost.Box(LevelGenerator.Instance.gameObject, "Wall", new Vector3(0f, 2f, -8.5f), new Vector3(4f, 4f, 0.4f));
                int mark = _fx.Log.Length;
                Assert.True(Play.RunUntil(() => Play.LogSince(_fx, mark).Contains("hid in time"), 3.5f));
                UnityEngine.Object.DestroyImmediate(wall.gameObject);
                float hidAt = Time.time;
                Assert.True(Play.RunUntil(() => brain.Enemy.CurrentState == EnemyState.ChaseBegin, 5f));
                Assert.InRange(Time.time - hidAt, 3.9f, 4.3f);
            }
        }

        [Fact]
        public void Vision_KeepsToRangeConeCoverAndWalls()
        {
            var player = Play.Level();
            var brain = Play.SpawnZenrodor(Vector3.zero);
            // The brain is turned off after one frame so that its own update can't turn the body,
            // and the follow target is reset to identity so that the enemy faces +z.
            Engine.Step(Play.Frame);
            brain.enabled = false;
            brain.Enemy.Rigidbody.followTarget.rotation = Quaternion.identity;
            Engine.Run(0.1f);
            var canSee = typeof(ZenrodorBrain).GetMethod("CanSeePlayer", BindingFlags.Instance | BindingFlags.NonPublic);
            // CanSeePlayer is private, so it is called through reflection with the player and two
            // flags, passed in the order named hiding and cone.
            Func<bool, bool, bool> sees = (hiding, cone) => (bool)canSee.Invoke(brain, new object[] { player, hiding, cone });
            Action<float, bool> stand = (z, crouch) =>
            {
                player.playerTransform.position = new Vector3(0f, 0f, z);
                player.isCrouching = crouch;
                Engine.Step(Play.Frame);
            };

            // The player stands 12 behind the enemy, so the cone check fails there while the check
            // without a cone still passes; at 12 in front, a VisionRange of 10 fails only the
            // check with the cone.
            stand(-12f, false);
            Assert.False(sees(true, true));
            Assert.True(sees(true, false));
            stand(12f, false);
            Assert.True(sees(true, true));
            using (Play.Set(ZenrodorConfig.VisionRange, 10f))
            {
                Assert.False(sees(true, true));
                Assert.True(sees(true, false));
            }

            var level = LevelGenerator.Instance.gameObject;
            stand(12f, true);
            // A table at height 1.3 over a crouched player at 12 hides them only when the hiding
            // flag is set; when moved over a player at 2, it no longer hides them.
            var table = GameHost.Box(level, "Table", new Vector3(0f, 1.3f, 12f), new Vector3(1f, 0.2f, 1f));
            Assert.False(sees(true, true));
            Assert.True(sees(false, true));
            stand(2f, true);
            table.transform.position = new Vector3(0f, 1.3f, 2f);
            Assert.True(sees(true, true));

            stand(12f, false);
            // A 4 by 5 wall at z 6 between the enemy and a standing player at 12 blocks sight even
            // with both flags off.
            GameHost.Box(level, "Wall", new Vector3(0f, 2.5f, 6f), new Vector3(4f, 5f, 0.4f));
            Assert.False(sees(false, false));
        }

        [Fact]
        public void DeadStunnedOrGrabbedZenrodor_StandsStill_AndAClientOnlyShowsSentStates()
        {
            // The first three cases make the enemy dead, stunned or grabbed; the fourth changes
            // nothing but runs with inRoom set, and every case has master false. Each must log no
            // state change and move less than 0.01 over 4 s.
            var cases = new Action<Enemy>[] { e => e.Health.dead = true, e => e.StateStunned.Set(10f), e => e.Rigidbody.grabbed = true, e => { } };
            for (int i = 0; i < cases.Length; i++)
            {
                bool client = i == cases.Length - 1;
                Play.Level(inRoom: client, master: false);
                var brain = Play.SpawnZenrodor(new Vector3(0f, 0f, -5f));
                Engine.Step(Play.Frame);
                cases[i](brain.Enemy);
                Vector3 start = brain.BodyTransform.position;
                int mark = _fx.Log.Length;
                Engine.Run(4f);
                Assert.DoesNotContain($"[Zenrodor:{brain.ViewID}] State:", Play.LogSince(_fx, mark));
                Assert.True(Vector3.Distance(start, brain.BodyTransform.position) < 0.01f);
            }
        }

        [Fact]
        public void VisualController_WalksTauntsAndSwingsInThreePhases()
        {
            // The second argument sets the rig's local height, which the next line checks is -0.5.
            var visual = JalnoRexel.AttachVisuals(new GameObject("Rig").transform, -0.5f);
            Assert.Equal(-0.5f, visual.transform.localPosition.y);
            visual.SetAnimState(ZenrodorAnimState.Walk);
            float maxBob = 0f, maxSway = 0f;
            // Sixty ticks of 0.02 s at 2.2 give 1.2 s of walking, in which the body must bob up to
            // between 0.05 and 0.06 and tilt sideways more than 0.05.
            for (int i = 0; i < 60; i++)
            {
                visual.TickVisual(2.2f, 0.02f);
                maxBob = Math.Max(maxBob, visual.BodyPivot.localPosition.y);
                maxSway = Math.Max(maxSway, Math.Abs((visual.BodyPivot.localRotation * Vector3.up).x));
            }
            Assert.InRange(maxBob, 0.05f, 0.06f);
            Assert.True(maxSway > 0.05f);

            visual.SetAnimState(ZenrodorAnimState.Warning);
            Quaternion bat = visual.BatPivot.localRotation;
            // After 1 s of warning, the body must have turned to a yaw of -18, sunk to at most
            // 0.02, and moved the bat from its pose before the warning.
            for (int i = 0; i < 50; i++) visual.TickVisual(0f, 0.02f);
            Assert.Equal(-18f, Yaw(visual.BodyPivot.localRotation), 0);
            Assert.True(visual.BodyPivot.localPosition.y <= 0.02f);
            Assert.NotEqual(bat.x, visual.BatPivot.localRotation.x);

            // The swing is read at set times: at 0.03 s the yaw is -21, at 0.12 s it is 48, at 0.5
            // s it is between 40 and 55, and after 0.75 s the pose still changes on the next tick.
            visual.TriggerSwing();
            visual.TickVisual(0f, 0.03f);
            Assert.Equal(-21f, Yaw(visual.BodyPivot.localRotation), 0);
            visual.TickVisual(0f, 0.09f);
            Assert.Equal(48f, Yaw(visual.BodyPivot.localRotation), 0);
            visual.TickVisual(0f, 0.38f);
            Assert.InRange(Yaw(visual.BodyPivot.localRotation), 40f, 55f);
            visual.TickVisual(0f, 0.25f);
            Quaternion afterSwing = visual.BodyPivot.localRotation;
            visual.TickVisual(0f, 0.02f);
            Assert.NotEqual(afterSwing.y, visual.BodyPivot.localRotation.y);
        }
    }
}
