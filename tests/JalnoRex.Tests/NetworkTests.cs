/*
 * Tests the Photon side of the mod and its positional audio. The host sends state, nice-shot, hit
 * and sound events only while in a room. A client applies each received payload. Short, null or
 * unknown-target payloads are ignored. Positional sounds use the game's audio manager or fall back
 * to a self-removing 3D source. Outgoing events are read from PhotonNetwork.SentEvents, and
 * incoming ones are injected with Play.Deliver.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace JalnoRex.Tests
{
    [Collection("Game")]
    public class NetworkTests
    {
        private readonly GameFixture _fx;
        public NetworkTests(GameFixture fx) { _fx = fx; }

        /// <summary>
        /// Waits up to 6 s for a "BAT HIT" line written after the mark.
        /// </summary>
        private bool RunToHit(int mark) => Play.RunUntil(() => Play.LogSince(_fx, mark).Contains("BAT HIT"), 6f);

        [Fact]
        public void HostSendsStatesNiceShotHitsAndSounds_OnlyInARoom()
        {
            // First pass outside a room: the hit still happens, yet after one more second
            // SentEvents is still empty.
            Play.Level();
            Play.SpawnZenrodor(new Vector3(0f, 0f, -5f));
            Assert.True(RunToHit(_fx.Log.Length));
            Engine.Run(1f);
            Assert.Empty(PhotonNetwork.SentEvents);

            var player = Play.Level(inRoom: true, master: true);
            var brain = Play.SpawnZenrodor(new Vector3(0f, 0f, -5f));
            Assert.True(RunToHit(_fx.Log.Length));
            Engine.Run(1f);
            var sent = PhotonNetwork.SentEvents;
            // Payload slot 0 is the brain's ViewID and slot 1 the state as a byte. Casting the
            // state to byte matters because Equals on a boxed value fails across different numeric
            // types.
            Assert.Contains(sent, e => e.Code == ZenrodorNetwork.EV_ZENRODOR_STATE && e.Reliable && e.Receivers == ReceiverGroup.Others
                && ((object[])e.Content)[0].Equals(brain.ViewID) && ((object[])e.Content)[1].Equals((byte)ZenrodorAnimState.Warning));
            Assert.Contains(sent, e => e.Code == ZenrodorNetwork.EV_ZENRODOR_NICE_SHOT && e.Reliable && e.Receivers == ReceiverGroup.Others);
            Assert.Contains(sent, e => e.Code == ZenrodorNetwork.EV_ZENRODOR_SWING_HIT && e.Reliable && ((object[])e.Content)[1].Equals(player.photonView.ViewID));
            // Pinball sound events are the only ones here sent unreliably.
            Assert.Contains(sent, e => e.Code == ZenrodorNetwork.EV_PINBALL_SFX && !e.Reliable && e.Receivers == ReceiverGroup.Others);
        }

        [Fact]
        public void ClientAppliesReceivedEvents()
        {
            // A non-master client in a room. The vanilla setup returned by LoadEnemies spawns a
            // second enemy to receive a relayed hit.
            var player = Play.Level(inRoom: true, master: false);
            var brain = Play.SpawnZenrodor(new Vector3(0f, 0f, 5f));
            var animal = Play.Spawn(GameHost.LoadEnemies(), new Vector3(5f, 0f, 5f)).Enemy;
            Engine.Step(Play.Frame);
            Vector3 at = brain.BodyTransform.position;

            Play.Deliver(ZenrodorNetwork.EV_ZENRODOR_STATE, new object[] { brain.ViewID, (byte)ZenrodorAnimState.Charge });
            Assert.Equal(ZenrodorAnimState.Charge, Play.Field<ZenrodorAnimState>(brain.Visuals, "_state"));
            var sources = Play.NewSources(() => Play.Deliver(ZenrodorNetwork.EV_ZENRODOR_NICE_SHOT, new object[] { brain.ViewID, at }));
            Assert.Contains(sources, s => s.clip == ModAudio.NiceShotClip && s.transform.IsChildOf(brain.BodyTransform));
            Assert.Equal(ZenrodorAnimState.Warning, Play.Field<ZenrodorAnimState>(brain.Visuals, "_state"));

            // A hit naming another ViewID (own ID + 1) must neither tumble nor protect the local
            // player. Only the payload naming the local avatar does both.
            Play.Deliver(ZenrodorNetwork.EV_ZENRODOR_SWING_HIT, new object[] { brain.ViewID, player.photonView.ViewID + 1, at, Vector3.forward });
            Assert.False(ZenrodorPinballManager.IsLocalPlayerProtected);
            Play.Deliver(ZenrodorNetwork.EV_ZENRODOR_SWING_HIT, new object[] { brain.ViewID, player.photonView.ViewID, at, Vector3.forward });
            Assert.True(player.isTumbling);
            Assert.Equal(ZenrodorAnimState.Swing, Play.Field<ZenrodorAnimState>(brain.Visuals, "_state"));

            // Each sound code plays exactly one new source: ricochet uses the boing clip and slam
            // uses the slam clip.
            sources = Play.NewSources(() => Play.Deliver(ZenrodorNetwork.EV_PINBALL_SFX, new object[] { ZenrodorNetwork.SFX_RICOCHET, at, 1.2f }));
            Assert.Equal(ModAudio.RicochetBoingClip, sources.Single().clip);
            sources = Play.NewSources(() => Play.Deliver(ZenrodorNetwork.EV_PINBALL_SFX, new object[] { ZenrodorNetwork.SFX_SLAM, at, 1.2f }));
            Assert.Equal(ModAudio.ImpactSlamClip, sources.Single().clip);

            // From a client, the enemy hit goes only to the master. Delivering it while not master
            // leaves health at 100. After IsMasterClient is flipped, the same payload applies 30
            // damage: 100 - 30 = 70.
            ZenrodorNetwork.SendPinballEnemyHit(animal.PhotonView.ViewID, 30, Vector3.forward, 20f, at);
            Assert.Contains(PhotonNetwork.SentEvents, e => e.Code == ZenrodorNetwork.EV_PINBALL_ENEMY_HIT && e.Receivers == ReceiverGroup.MasterClient);
            Play.Deliver(ZenrodorNetwork.EV_PINBALL_ENEMY_HIT, new object[] { animal.PhotonView.ViewID, 30, Vector3.forward, 20f, at });
            Assert.Equal(100, animal.Health.healthCurrent);
            PhotonNetwork.IsMasterClient = true;
            Play.Deliver(ZenrodorNetwork.EV_PINBALL_ENEMY_HIT, new object[] { animal.PhotonView.ViewID, 30, Vector3.forward, 20f, at });
            Assert.Equal(70, animal.Health.healthCurrent);
        }

        [Fact]
        public void ShortOrUnknownEvents_DoNothing()
        {
            var player = Play.Level(inRoom: true, master: true);
            var brain = Play.SpawnZenrodor(new Vector3(0f, 0f, 5f));
            Engine.Step(Play.Frame);
            // Cleared after the extra frame, so only sends caused by the deliveries below would be
            // counted.
            PhotonNetwork.SentEvents.Clear();
            int mark = _fx.Log.Length;
            var sources = Play.NewSources(() =>
            {
                // Covers every code from the state event through the sound event, each with a
                // one-element payload and with null.
                for (byte code = ZenrodorNetwork.EV_ZENRODOR_STATE; code <= ZenrodorNetwork.EV_PINBALL_SFX; code++)
                {
                    Play.Deliver(code, new object[] { brain.ViewID });
                    Play.Deliver(code, null);
                }
                // 987654 stands for a ViewID that matches nothing in the level.
                Play.Deliver(ZenrodorNetwork.EV_ZENRODOR_STATE, new object[] { 987654, (byte)ZenrodorAnimState.Charge });
                Play.Deliver(ZenrodorNetwork.EV_PINBALL_ENEMY_HIT, new object[] { 987654, 30, Vector3.forward, 20f, Vector3.zero });
            });
            Assert.Empty(sources);
            Assert.Empty(PhotonNetwork.SentEvents);
            Assert.DoesNotContain("Error", Play.LogSince(_fx, mark));
            Assert.NotEqual(ZenrodorAnimState.Charge, Play.Field<ZenrodorAnimState>(brain.Visuals, "_state"));
            Assert.False(player.isTumbling);
        }

        [Fact]
        public void PositionalAudio_ScalesTheGameSound_OrFallsBackToA3DSource()
        {
            Play.Level();
            var clip = ModAudio.BatCrackClip;
            // With the audio manager present, the new source keeps the clip, position, volume and
            // pitch, uses a 40 maximum distance and routes to the game's master sound group.
            var sound = Play.NewSources(() => ModAudio.PlayPositional(clip, new Vector3(1f, 2f, 3f), 0.7f, 40f, 1.2f)).Single();
            Assert.Same(clip, sound.clip);
            Assert.Equal(40f, sound.maxDistance, 3);
            Assert.Equal(new Vector3(1f, 2f, 3f), sound.transform.position);
            Assert.Equal(0.7f, sound.volume);
            Assert.Equal(1.2f, sound.pitch);
            Assert.Same(AudioManager.instance.SoundMasterGroup, sound.outputAudioMixerGroup);
            Assert.True(sound.isPlaying);
            // A requested maximum of 2 comes out as 5. In the fallback below, 3 also becomes 5.
            Assert.Equal(5f, Play.NewSources(() => ModAudio.PlayPositional(clip, Vector3.zero, 1f, 2f)).Single().maxDistance, 3);

            // Destroying the manager forces the fallback path. StartMenu in finally runs even if
            // an assertion fails, so later tests start from a rebuilt menu.
            Object.DestroyImmediate(AudioManager.instance.gameObject);
            try
            {
                var fallback = Play.NewSources(() => ModAudio.PlayPositional(clip, new Vector3(1f, 2f, 3f), 0.5f, 3f, 2f)).Single();
                Assert.Equal("JalnoRex_AudioFallback", fallback.name);
                Assert.Equal(AudioRolloffMode.Logarithmic, fallback.rolloffMode);
                Assert.Equal(2f, fallback.minDistance);
                Assert.Equal(5f, fallback.maxDistance);
                Assert.Equal(2f, fallback.pitch);
                Assert.True(fallback.isPlaying);
                // The fallback object still exists after 0.4 s and is gone by 0.5 s. Unity's
                // overloaded == reports a destroyed object as null.
                Engine.Run(0.4f);
                Assert.True(fallback.gameObject != null);
                Engine.Run(0.1f);
                Assert.True(fallback.gameObject == null);
            }
            finally { GameHost.StartMenu(); }
        }
    }
}
