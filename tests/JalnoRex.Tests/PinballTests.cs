/*
 * Drives ZenrodorPinballManager directly through Launch, with no swing involved. The tests cover
 * launch speed and bounciness, staying inside the level, the speed ceiling, stall kicks and void
 * rescue, the ride's end, and damage protection for the local player. They also check the damage
 * formula, enemy slams with cooldown and source exclusion, friendly fire carried by an event, and
 * cleanup when a level changes. Each test starts its own level, and config edits go through
 * Play.Set so they are undone.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace JalnoRex.Tests
{
    [Collection("Game")]
    public class PinballTests
    {
        private readonly GameFixture _fx;
        public PinballTests(GameFixture fx) { _fx = fx; }

        /// <summary>
        /// The ride starts from the body's current position. sourceViewId names an enemy the ride
        /// is expected to spare, as the second half of the enemy-hit test shows.
        /// </summary>
        private static Rigidbody Launch(PlayerAvatar player, Vector3 direction, int sourceViewId = 0)
        {
            var rb = player.tumble.rb;
            ZenrodorPinballManager.StartPinball(player, direction, sourceViewId, rb.position);
            return rb;
        }

        [Fact]
        public void Ride_LaunchesBouncesWithinLimitsAndEnds()
        {
            var player = Play.Level();
            var collider = player.tumble.colliders[0];
            var dir = new Vector3(1f, 0.45f, 0.3f).normalized;
            int mark = _fx.Log.Length;
            var rb = Launch(player, dir);

            // Launch speed is 20 along the given direction: a dot product of 1 to 3 decimals means
            // the same heading. The collider gets a fully bouncy material.
            Assert.Equal(20f, rb.linearVelocity.magnitude, 3);
            Assert.Equal(1f, Vector3.Dot(rb.linearVelocity.normalized, dir), 3);
            Assert.Equal(1f, collider.sharedMaterial.bounciness);
            float fastest = 0f;
            for (float t = 0f; t < 4.5f; t += Play.Frame)
            {
                Engine.Step(Play.Frame);
                fastest = Math.Max(fastest, rb.linearVelocity.magnitude);
                // For 4.5 s the body stays within x ±20 and y 0 to 5. Bounces keep it inside the
                // level instead of flying out.
                Assert.InRange(rb.position.x, -20f, 20f);
                Assert.InRange(rb.position.y, 0f, 5f);
            }
            // Peak speed rises above 27 through bounces yet stays under 38.5, which is the
            // MaxBounceSpeed of 38 plus a small tolerance.
            Assert.InRange(fastest, 27f, 38.5f);
            // The ride must finish within 0.7 s more, log more than five bounces, remove the
            // bouncy material, and let the tumble end within 0.3 s after that.
            Assert.True(Play.RunUntil(() => Play.LogSince(_fx, mark).Contains("Pinball ride complete"), 0.7f));
            var bounces = int.Parse(Regex.Match(Play.LogSince(_fx, mark), @"complete after (\d+) bounces").Groups[1].Value);
            Assert.True(bounces > 5);
            Assert.True(collider.sharedMaterial == null);
            Assert.True(Play.RunUntil(() => !player.isTumbling, 0.3f));
        }

        [Fact]
        public void Ride_KicksAStalledBody_AndRescuesItFromTheVoid()
        {
            var player = Play.Level();
            var rb = Launch(player, Vector3.up);
            Vector3 launch = rb.position;
            Engine.Run(0.5f);

            // Puts the body at rest mid-air. After 0.1 s it is still slow, then within 0.1 s more
            // it reaches 90% of MinBounceSpeed as the stall kick lands.
            rb.position = new Vector3(0f, 2.5f, 0f);
            rb.linearVelocity = Vector3.zero;
            Engine.Run(0.1f);
            Assert.True(rb.linearVelocity.magnitude < 11.52f);
            Assert.True(Play.RunUntil(() => rb.linearVelocity.magnitude >= 0.9f * ZenrodorConfig.MinBounceSpeed.Value, 0.1f));

            int mark = _fx.Log.Length;
            // 11 units below the launch point no rescue happens. At 20 below, a rescue must fire
            // within 0.1 s and bring the body back to between 1 unit below launch and y 5.
            rb.position = launch + Vector3.down * 11f;
            Engine.Run(0.1f);
            Assert.DoesNotContain("Void rescue", Play.LogSince(_fx, mark));
            rb.position = launch + Vector3.down * 20f;
            Assert.True(Play.RunUntil(() => Play.LogSince(_fx, mark).Contains("Void rescue triggered"), 0.1f));
            Assert.InRange(rb.position.y, launch.y - 1f, 5f);
        }

        [Fact]
        public void Protection_GuardsOnlyTheLocalPlayer_DuringRideAndGrace()
        {
            var player = Play.Level();
            // The last argument false creates a non-local teammate, used to show that protection
            // covers only the local player.
            var mate = PlayerAvatar.Create("Mate", new Vector3(5f, 0f, -12f), false);
            Launch(player, Vector3.up);
            Engine.Step(Play.Frame);

            // Zeroing the game's own invulnerability timer makes sure any blocked damage comes
            // from pinball protection.
            player.playerHealth.invincibleTimer = 0f;
            player.playerHealth.Hurt(30, false);
            // Death and PlayerDeath are both called so that each route is shown blocked for the
            // protected local player, while the teammate takes 30 and dies.
            player.playerHealth.Death();
            player.PlayerDeath(-1);
            Assert.Equal(100, player.playerHealth.health);
            Assert.False(player.isDisabled);
            mate.playerHealth.Hurt(30, false);
            Assert.Equal(70, mate.playerHealth.health);
            mate.playerHealth.Death();
            Assert.True(mate.isDisabled);

            // Protection outlasts the ride by more than a second but ends within 1.2 s more. After
            // that, 30 damage lands: 100 to 70.
            Engine.Run(ZenrodorConfig.RicochetDuration.Value + 1f);
            Assert.True(ZenrodorPinballManager.IsLocalPlayerProtected);
            player.playerHealth.invincibleTimer = 0f;
            player.playerHealth.Hurt(30, false);
            Assert.Equal(100, player.playerHealth.health);
            Engine.Run(1.2f);
            Assert.False(ZenrodorPinballManager.IsLocalPlayerProtected);
            player.playerHealth.Hurt(30, false);
            Assert.Equal(70, player.playerHealth.health);
        }

        [Fact]
        public void ExponentialDamage_HasAMinimumAMassFactorAndACap()
        {
            // Arguments are speed and mass. Under 5 deals 0 and 5 deals 6. At mass 1.5, 20 deals
            // 49, and 10 at mass 3 gives the same 49. Mass 0.3 at 10 deals 9. Speed 38 or mass 100
            // both reach 500, the cap the test name refers to.
            Assert.Equal(0, ZenrodorPinballManager.ComputeExponentialDamage(4.9f, 1.5f));
            Assert.Equal(6, ZenrodorPinballManager.ComputeExponentialDamage(5f, 1.5f));
            Assert.Equal(49, ZenrodorPinballManager.ComputeExponentialDamage(20f, 1.5f));
            Assert.Equal(49, ZenrodorPinballManager.ComputeExponentialDamage(10f, 3f));
            Assert.Equal(9, ZenrodorPinballManager.ComputeExponentialDamage(10f, 0.3f));
            Assert.Equal(500, ZenrodorPinballManager.ComputeExponentialDamage(38f, 1.5f));
            Assert.Equal(500, ZenrodorPinballManager.ComputeExponentialDamage(20f, 100f));
        }

        [Fact]
        public void EnemyHit_DamagesStunsAndKnocksBack_OnceInACooldown_SparingTheSource()
        {
            var player = Play.Level();
            var animal = Play.Spawn(GameHost.LoadEnemies(), new Vector3(0f, 0f, -7f)).Enemy;
            // The enemy can't walk away, and its health is raised to 1000 so a hit of 49 or more
            // can't kill it.
            animal.NavMeshAgent.DefaultSpeed = 0f;
            animal.Health.health = animal.Health.healthCurrent = 1000;
            Vector3 body = animal.Rigidbody.rb.position;
            int mark = _fx.Log.Length;

            float pushed = 0f;
            Launch(player, Vector3.forward);
            Assert.True(Play.RunUntil(() =>
            {
                // Records the largest +z shift of the enemy's body to confirm knockback in the
                // launch direction.
                pushed = Math.Max(pushed, animal.Rigidbody.rb.position.z - body.z);
                return Play.LogSince(_fx, mark).Contains("Host applying");
            }, 0.5f));
            int damage = int.Parse(Regex.Match(Play.LogSince(_fx, mark), @"Host applying (\d+)").Groups[1].Value);
            Assert.True(damage >= 49);
            Assert.Equal(1000 - damage, animal.Health.healthCurrent);
            Assert.True(animal.IsStunned());
            Assert.True(pushed > 0.15f);
            Engine.Run(0.3f);
            // After 0.3 s more there is still exactly one slam, so the cooldown stops repeat hits
            // while the body stays in contact.
            Assert.Single(Regex.Matches(Play.LogSince(_fx, mark), "Slammed enemy"));

            player = Play.Level();
            animal = Play.Spawn(GameHost.LoadEnemies(), new Vector3(0f, 0f, -7f)).Enemy;
            animal.NavMeshAgent.DefaultSpeed = 0f;
            mark = _fx.Log.Length;
            // A fresh enemy passed as the ride's source is never slammed and keeps its starting
            // 100 health.
            Launch(player, Vector3.forward, animal.PhotonView.ViewID);
            Engine.Run(0.4f);
            Assert.DoesNotContain("Slammed enemy", Play.LogSince(_fx, mark));
            Assert.Equal(100, animal.Health.healthCurrent);
        }

        [Fact]
        public void FriendlyFire_HurtsTheTeammateOnItsOwnClient_UnlessProtectedOrOff()
        {
            // Runs inside a using block so the 0.25 multiplier is restored afterwards. Host and
            // teammate share a room, and the teammate stands 8 units ahead.
            using (Play.Set(ZenrodorConfig.FriendlyFireMultiplier, 0.25f))
            {
                var player = Play.Level(inRoom: true, master: true);
                var mate = PlayerAvatar.Create("Mate", new Vector3(0f, 0f, -8f), false);
                Launch(player, Vector3.forward);
                Assert.True(Play.RunUntil(() => PhotonNetwork.SentEvents.Any(e => e.Code == ZenrodorNetwork.EV_PINBALL_FRIENDLY_FIRE), 0.5f));
                var sent = PhotonNetwork.SentEvents.First(e => e.Code == ZenrodorNetwork.EV_PINBALL_FRIENDLY_FIRE);
                var payload = (object[])sent.Content;
                Assert.Equal(ReceiverGroup.All, sent.Receivers);
                Assert.True(sent.Reliable);
                Assert.Equal(mate.photonView.ViewID, payload[1]);
                int damage = (int)payload[2];
                // Slot 4 carries the impact speed. The sent damage equals the formula at mass 1.5
                // times 0.25, rounded. Neither health changes on the sender: the damage is applied
                // by the client that owns the target.
                Assert.Equal(Mathf.RoundToInt(ZenrodorPinballManager.ComputeExponentialDamage((float)payload[4], 1.5f) * 0.25f), damage);
                Assert.Equal(100, player.playerHealth.health);
                Assert.Equal(100, mate.playerHealth.health);

                // Retargets the same payload at the local player. While still protected the hit is
                // only logged as blocked. After protection and tumbling end (within 8 s), it deals
                // the full damage and starts a tumble.
                payload[1] = player.photonView.ViewID;
                int mark = _fx.Log.Length;
                Play.Deliver(ZenrodorNetwork.EV_PINBALL_FRIENDLY_FIRE, payload);
                Assert.Contains("blocked because local player is also pinball-protected", Play.LogSince(_fx, mark));
                Assert.True(Play.RunUntil(() => !ZenrodorPinballManager.IsLocalPlayerProtected && !player.isTumbling, 8f));
                Play.Deliver(ZenrodorNetwork.EV_PINBALL_FRIENDLY_FIRE, payload);
                Assert.Equal(100 - damage, player.playerHealth.health);
                Assert.True(player.isTumbling);
            }

            // With friendly fire turned off, half a second of the same ride sends no friendly-fire
            // event.
            using (Play.Set(ZenrodorConfig.FriendlyFireEnabled, false))
            {
                var player = Play.Level(inRoom: true, master: true);
                PlayerAvatar.Create("Mate", new Vector3(0f, 0f, -8f), false);
                Launch(player, Vector3.forward);
                Engine.Run(0.5f);
                Assert.DoesNotContain(PhotonNetwork.SentEvents, e => e.Code == ZenrodorNetwork.EV_PINBALL_FRIENDLY_FIRE);
            }
        }

        [Fact]
        public void LevelChange_EndsTheRideAndClearsProtection()
        {
            var player = Play.Level();
            Launch(player, Vector3.up);
            Engine.Step(Play.Frame);
            Assert.True(ZenrodorPinballManager.IsLocalPlayerProtected);
            var collider = player.tumble.colliders[0];
            Assert.NotNull(collider.sharedMaterial);
            // Keeps the old tumble object alive across the next Play.Level, so its collider can be
            // checked after the level change. DestroyImmediate removes it at the end.
            UnityEngine.Object.DontDestroyOnLoad(player.tumble.gameObject);

            var next = Play.Level();
            // The new level must clear protection and the grace timer, let damage land normally,
            // and strip the bouncy material from the old collider.
            Assert.False(ZenrodorPinballManager.IsLocalPlayerProtected);
            int health = next.playerHealth.health;
            next.playerHealth.Hurt(25, false);
            Assert.Equal(health - 25, next.playerHealth.health);
            Assert.Equal(0f, ZenrodorPinballManager.GraceTimer);
            Assert.True(collider.sharedMaterial == null);
            UnityEngine.Object.DestroyImmediate(collider.gameObject);
        }
    }
}
