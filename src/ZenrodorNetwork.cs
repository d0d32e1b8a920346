/*
 * Keeps Zenrodor's visuals, swing hits, "nice shot" callouts, pinball collision damage and pinball
 * sounds in step across clients using Photon custom events, and applies the same effects on the
 * local machine. Most Send methods apply their effect locally and then raise an event to the other
 * clients. Enemy hits are routed to the master client instead, and friendly-fire hits go to every
 * client in the room. OnPhotonEvent dispatches on the event code to a matching Handle method,
 * which reads the object array in the order its sender built it. EnsureRegistered must have
 * succeeded before any of these events can be received.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace JalnoRex
{
    /// <summary>
    /// Custom multiplayer networking for the Jalnorex.
    ///
    /// Uses PhotonNetwork.RaiseEvent directly with custom event codes (no Photon View required
    /// on the broadcast side), with explicit ViewID lookup on the receiving side.
    /// </summary>
    public static class ZenrodorNetwork
    {
        /// <summary>
        /// Each code is shared by one sender and one case in OnPhotonEvent, so the values must stay
        /// distinct and in step on both sides.
        /// </summary>
        public const byte EV_ZENRODOR_STATE       = 171;
        public const byte EV_ZENRODOR_NICE_SHOT   = 172;
        public const byte EV_ZENRODOR_SWING_HIT   = 173;
        public const byte EV_PINBALL_ENEMY_HIT = 174;
        public const byte EV_PINBALL_FRIENDLY_FIRE = 175;
        public const byte EV_PINBALL_SFX      = 176;

        /// <summary>
        /// Sound kinds carried in the SFX payload; HandlePinballSfx plays the ricochet clip for any
        /// kind other than SFX_SLAM.
        /// </summary>
        public const byte SFX_RICOCHET = 1;
        public const byte SFX_SLAM     = 2;

        /// <summary>
        /// Set only after the event handler is attached, so the handler is attached at most once
        /// while this flag stays true.
        /// </summary>
        private static bool _hooked;

        public static void EnsureRegistered()
        {
            // If NetworkingClient was null or subscribing threw, the flag is still false and a
            // later call tries again.
            if (_hooked) return;
            try
            {
                if (PhotonNetwork.NetworkingClient != null)
                {
                    PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
                    _hooked = true;
                    Plugin.Log.LogInfo("[ZenrodorNetwork] Subscribed to PhotonNetworkingClient.EventReceived.");
                }
            }
            catch (System.Exception ex)
            {
                // Failure is only logged, so the next EnsureRegistered call retries the
                // subscription.
                Plugin.Log.LogWarning($"[ZenrodorNetwork] Could not subscribe yet: {ex.Message}");
            }
        }

        // ---------------- Outgoing senders ----------------

        public static void SendZenrodorState(ZenrodorBrain zenrodor, ZenrodorAnimState state)
        {
            if (zenrodor == null) return;
            // The state is applied before the multiplayer check, so singleplayer and offline play
            // still see it.
            zenrodor.ApplySyncedVisualState(state);

            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            // Payload order is view ID, then the state as a byte; HandleZenrodorState converts the
            // byte back to the enum.
            object[] payload = new object[] { zenrodor.ViewID, (byte)state };
            RaiseToOthers(EV_ZENRODOR_STATE, payload);
        }

        public static void SendNiceShot(ZenrodorBrain zenrodor, Vector3 pos)
        {
            // Local play
            var body = zenrodor != null ? zenrodor.BodyTransform : null;
            // Same effect as HandleNiceShot on receivers. The sound follows the body transform
            // when one exists, otherwise it plays at pos.
            if (zenrodor != null) zenrodor.ApplySyncedVisualState(ZenrodorAnimState.Warning);
            ModAudio.PlayPositional(ModAudio.NiceShotClip, body != null ? body.position : pos, ZenrodorConfig.NiceShotVolume.Value, ZenrodorConfig.NiceShotRange.Value, 1f, body);

            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            // A missing brain is sent as 0, and FindZenrodor on the receiving side then falls back
            // to the first active instance.
            int viewId = zenrodor != null ? zenrodor.ViewID : 0;
            object[] payload = new object[] { viewId, pos };
            RaiseToOthers(EV_ZENRODOR_NICE_SHOT, payload);
        }

        public static void SendSwingHit(ZenrodorBrain zenrodor, PlayerAvatar targetPlayer, int targetPlayerViewId, Vector3 hitPos, Vector3 launchDir)
        {
            int zenrodorViewId = zenrodor != null ? zenrodor.ViewID : 0;

            // Local play
            if (zenrodor != null) zenrodor.TriggerSwingVisual();
            // Pitch is randomized between 0.95 and 1.05 with a fixed 28 m range, matching
            // HandleSwingHit.
            ModAudio.PlayPositional(ModAudio.BatCrackClip, hitPos, ZenrodorConfig.SfxVolume.Value, 28f, Random.Range(0.95f, 1.05f));
            // Shake the local camera whenever someone in the same map gets hit by Zenrodor
            // (for the local player, this is the launch impact; for other players near us, it's
            // still a relevant moment to feel).
            try { SemiFunc.CameraShakeImpactDistance(hitPos, 6f, 0.35f, 2f, 16f); } catch { }

            // Apply local player effect only if target is actually US, matched either by avatar
            // or by PhotonView.ViewID.
            var localPlayer = PlayerAvatar.instance;
            if (localPlayer != null)
            {
                bool matchesAvatar = targetPlayer == localPlayer;
                // Requiring a non-zero ID stops an unset target ID from matching a local view
                // whose ViewID is also 0.
                bool matchesViewId = localPlayer.photonView != null && localPlayer.photonView.ViewID == targetPlayerViewId && targetPlayerViewId != 0;
                if (matchesAvatar || matchesViewId)
                {
                    // Only the targeted machine launches itself; other clients make the same check
                    // by view ID in HandleSwingHit.
                    ZenrodorPinballManager.StartPinball(localPlayer, launchDir, zenrodorViewId, hitPos);
                }
            }

            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            // Receivers can only match the target by view ID, because the avatar reference itself
            // is not part of the payload.
            object[] payload = new object[] { zenrodorViewId, targetPlayerViewId, hitPos, launchDir };
            RaiseToOthers(EV_ZENRODOR_SWING_HIT, payload);
        }

        public static void SendPinballEnemyHit(int enemyViewId, int damage, Vector3 hitDir, float speed, Vector3 hitPos)
        {
            // Built once and used by both paths; HandlePinballEnemyHit reads enemy ID, damage,
            // direction, speed and position in this order.
            object[] payload = new object[] { enemyViewId, damage, hitDir, speed, hitPos };

            // Host (or singleplayer) applies directly
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // The master client, or a singleplayer game, applies damage immediately without a
                // network round trip.
                HandlePinballEnemyHit(payload);
                return;
            }

            // Clients send to host
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            {
                // Sent only to the master client, and OnPhotonEvent applies it only if the
                // receiver is master. A client that is not in a room sends nothing.
                PhotonNetwork.RaiseEvent(EV_PINBALL_ENEMY_HIT, payload,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                    SendOptions.SendReliable);
            }
        }

        public static void SendFriendlyFireHit(int attackerViewId, int victimViewId, int damage, Vector3 hitDir, float speed, Vector3 hitPos)
        {
            // Payload order is attacker, victim, damage, direction, speed, position, as
            // HandleFriendlyFireHit expects.
            object[] payload = new object[] { attackerViewId, victimViewId, damage, hitDir, speed, hitPos };

            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom)
            {
                // Offline, the hit is handled directly; the handler still applies it only if the
                // victim ID is the local player's.
                HandleFriendlyFireHit(payload);
                return;
            }

            // ReceiverGroup.All includes the sender, so every client runs HandleFriendlyFireHit
            // and only the victim's client goes past its ID check.
            PhotonNetwork.RaiseEvent(EV_PINBALL_FRIENDLY_FIRE, payload,
                new RaiseEventOptions { Receivers = ReceiverGroup.All },
                SendOptions.SendReliable);
        }

        public static void SendPinballSfx(byte kind, Vector3 pos, float pitch)
        {
            // Payload order is kind, position and pitch.
            object[] payload = new object[] { kind, pos, pitch };

            // Play locally first
            HandlePinballSfx(payload);

            // Sent unreliably, so a dropped packet only loses one sound on that client.
            RaiseToOthers(EV_PINBALL_SFX, payload, reliable: false);
        }

        // ---------------- Helpers ----------------

        private static void RaiseToOthers(byte code, object[] payload, bool reliable = true)
        {
            // Offline or outside a room this returns silently, so callers can call it without
            // checking first.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            try
            {
                // Others excludes the sender, which has already applied the effect itself.
                PhotonNetwork.RaiseEvent(code, payload,
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[ZenrodorNetwork] RaiseEvent {code} failed: {ex.Message}");
            }
        }

        private static void OnPhotonEvent(EventData ev)
        {
            // Codes not listed in the switch are ignored. A CustomData value that is not an object
            // array becomes null through the as cast, and each handler then returns early.
            if (ev == null) return;
            try
            {
                switch (ev.Code)
                {
                    case EV_ZENRODOR_STATE:
                        HandleZenrodorState(ev.CustomData as object[]);
                        break;
                    case EV_ZENRODOR_NICE_SHOT:
                        HandleNiceShot(ev.CustomData as object[]);
                        break;
                    case EV_ZENRODOR_SWING_HIT:
                        HandleSwingHit(ev.CustomData as object[]);
                        break;
                    case EV_PINBALL_ENEMY_HIT:
                        // Only host applies enemy damage
                        if (SemiFunc.IsMasterClientOrSingleplayer())
                            HandlePinballEnemyHit(ev.CustomData as object[]);
                        break;
                    case EV_PINBALL_FRIENDLY_FIRE:
                        HandleFriendlyFireHit(ev.CustomData as object[]);
                        break;
                    case EV_PINBALL_SFX:
                        HandlePinballSfx(ev.CustomData as object[]);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // Bad payload types, such as a failed Vector3 unboxing, are logged here with the
                // event code instead of being thrown into Photon's dispatch.
                Plugin.Log.LogError($"[ZenrodorNetwork] Error handling event {ev.Code}: {ex}");
            }
        }

        private static ZenrodorBrain FindZenrodor(int viewId)
        {
            // A zero or negative ID, such as the 0 sent when no brain was given, selects the first
            // active instance, or null if the list is empty.
            if (viewId <= 0)
            {
                return ZenrodorBrain.ActiveMatts.Count > 0 ? ZenrodorBrain.ActiveMatts[0] : null;
            }
            foreach (var m in ZenrodorBrain.ActiveMatts)
            {
                if (m != null && m.ViewID == viewId) return m;
            }
            // Fall back to PhotonView lookup
            var view = PhotonView.Find(viewId);
            // Falls back to the Photon view for brains that are not in ActiveMatts: it walks up to
            // the EnemyParent and then searches its children for the brain.
            if (view != null)
            {
                var enemy = view.GetComponentInParent<EnemyParent>();
                if (enemy != null) return enemy.GetComponentInChildren<ZenrodorBrain>();
            }
            return null;
        }

        private static void HandleZenrodorState(object[] data)
        {
            if (data == null || data.Length < 2) return;
            int viewId = System.Convert.ToInt32(data[0]);
            // The byte converted back to the enum; a value with no named member still casts
            // without error.
            ZenrodorAnimState state = (ZenrodorAnimState)System.Convert.ToByte(data[1]);

            var m = FindZenrodor(viewId);
            if (m != null) m.ApplySyncedVisualState(state);
        }

        private static void HandleNiceShot(object[] data)
        {
            if (data == null || data.Length < 2) return;
            int viewId = System.Convert.ToInt32(data[0]);
            // Direct unboxing: a payload item that is not a Vector3 throws, and OnPhotonEvent
            // catches and logs it.
            Vector3 pos = (Vector3)data[1];

            var m = FindZenrodor(viewId);
            var body = m != null ? m.BodyTransform : null;
            if (m != null) m.ApplySyncedVisualState(ZenrodorAnimState.Warning);
            ModAudio.PlayPositional(ModAudio.NiceShotClip, body != null ? body.position : pos, ZenrodorConfig.NiceShotVolume.Value, ZenrodorConfig.NiceShotRange.Value, 1f, body);
        }

        private static void HandleSwingHit(object[] data)
        {
            if (data == null || data.Length < 4) return;
            int zenrodorViewId = System.Convert.ToInt32(data[0]);
            int targetViewId = System.Convert.ToInt32(data[1]);
            Vector3 hitPos = (Vector3)data[2];
            Vector3 launchDir = (Vector3)data[3];

            var m = FindZenrodor(zenrodorViewId);
            if (m != null) m.TriggerSwingVisual();
            ModAudio.PlayPositional(ModAudio.BatCrackClip, hitPos, ZenrodorConfig.SfxVolume.Value, 28f, Random.Range(0.95f, 1.05f));
            try { SemiFunc.CameraShakeImpactDistance(hitPos, 6f, 0.35f, 2f, 16f); } catch { }

            // Apply pinball locally if we are the target identified by targetViewId
            var localPlayer = PlayerAvatar.instance;
            // Matches the target only by view ID, unlike the sender, which also compares avatars.
            if (localPlayer != null && localPlayer.photonView != null && localPlayer.photonView.ViewID == targetViewId)
            {
                ZenrodorPinballManager.StartPinball(localPlayer, launchDir, zenrodorViewId, hitPos);
            }
        }

        private static void HandlePinballEnemyHit(object[] data)
        {
            if (data == null || data.Length < 5) return;
            int enemyViewId = System.Convert.ToInt32(data[0]);
            // The damage from a client is clamped on the host to the range from 0 to
            // MaxImpactDamage. For example, with a maximum of 100, a value of 500 becomes 100 and
            // a value of -5 becomes 0.
            int damage = Mathf.Clamp(System.Convert.ToInt32(data[1]), 0, ZenrodorConfig.MaxImpactDamage.Value);
            Vector3 hitDir = (Vector3)data[2];
            float speed = System.Convert.ToSingle(data[3]);
            Vector3 hitPos = (Vector3)data[4];

            var view = PhotonView.Find(enemyViewId);
            if (view == null) return;
            // The Enemy is taken from the view's EnemyParent when there is one, otherwise from the
            // view's own object.
            var enemy = view.GetComponentInParent<EnemyParent>()?.Enemy ?? view.GetComponent<Enemy>();
            // Missing or dead targets are skipped, and in that case no slam sound is sent.
            if (enemy == null || enemy.Health == null || enemy.Health.dead) return;

            Plugin.Log.LogInfo($"[ZenrodorPinball] Host applying {damage} exponential momentum dmg (speed={speed:F1} m/s) to '{enemy.EnemyParent?.enemyName ?? enemy.name}'");

            enemy.Health.Hurt(damage, hitDir.normalized);

            if (enemy.HasStateStunned && enemy.StateStunned != null && speed >= 10f)
            {
                // Stun time is (speed - 8) × 0.12, clamped to the range from 0.8 to 3 seconds. At
                // speed 10 this gives 0.24, raised to 0.8; at 20 it gives 1.44; at 40 it gives
                // 3.84, capped at 3.
                float stunTime = Mathf.Clamp((speed - 8f) * 0.12f, 0.8f, 3.0f);
                enemy.StateStunned.Set(stunTime);
            }

            if (enemy.HasRigidbody && enemy.Rigidbody != null && enemy.Rigidbody.rb != null)
            {
                // An upward component of 0.35 is added before normalizing. A flat hit direction of
                // (1,0,0) becomes about (0.94, 0.33, 0).
                Vector3 kickDir = (hitDir.normalized + Vector3.up * 0.35f).normalized;
                // The speed factor is speed / 16, clamped to the range from 0.6 to 2.5. Speed 16
                // gives the configured force unchanged, speed 8 gives 0.6 times, and speed 48 or
                // more gives 2.5 times.
                float kickForce = ZenrodorConfig.ImpactKnockbackForce.Value * Mathf.Clamp(speed / 16f, 0.6f, 2.5f);
                enemy.Rigidbody.rb.AddForce(kickDir * kickForce, ForceMode.Impulse);
            }

            // Pitch rises by 0.015 per m/s from 0.8, up to 1.4; speed 20 gives 1.1. SendPinballSfx
            // plays the sound on the host and raises it to the others.
            SendPinballSfx(SFX_SLAM, hitPos, Mathf.Clamp(0.8f + speed * 0.015f, 0.8f, 1.4f));
        }

        private static void HandleFriendlyFireHit(object[] data)
        {
            if (data == null || data.Length < 6) return;
            int attackerViewId = System.Convert.ToInt32(data[0]);
            int victimViewId = System.Convert.ToInt32(data[1]);
            // Clamped in the same way as enemy damage, so a client cannot send more than
            // MaxImpactDamage.
            int damage = Mathf.Clamp(System.Convert.ToInt32(data[2]), 0, ZenrodorConfig.MaxImpactDamage.Value);
            Vector3 hitDir = (Vector3)data[3];
            float speed = System.Convert.ToSingle(data[4]);
            Vector3 hitPos = (Vector3)data[5];

            var localPlayer = PlayerAvatar.instance;
            // Every client receives this event, and all but the victim's client stop here.
            if (localPlayer == null || localPlayer.photonView == null || localPlayer.photonView.ViewID != victimViewId) return;
            if (localPlayer.isDisabled || localPlayer.playerHealth == null) return;

            // A victim that is itself ricocheting or in landing grace takes no damage and no
            // knockback.
            if (ZenrodorPinballManager.IsLocalPlayerProtected)
            {
                Plugin.Log.LogInfo($"[ZenrodorPinball] Friendly-fire hit ({damage} dmg) blocked because local player is also pinball-protected.");
                return;
            }

            Plugin.Log.LogInfo($"[ZenrodorPinball] Local player hit by pinballing teammate (view={attackerViewId})! Taking {damage} friendly-fire dmg at speed={speed:F1} m/s");

            localPlayer.playerHealth.invincibleTimer = 0f;
            localPlayer.playerHealth.Hurt(damage, false, -1, false);

            if (localPlayer.tumble != null)
            {
                localPlayer.tumble.TumbleRequest(true, false);
                // Tumble time is 0.8 + 0.04 × speed, clamped to the range from 1 to 2.5 seconds.
                // Speed 5 gives 1.0, speed 10 gives 1.2, and speed 50 gives 2.5.
                localPlayer.tumble.TumbleOverrideTime(Mathf.Clamp(0.8f + speed * 0.04f, 1.0f, 2.5f));

                Vector3 dir = (hitDir.normalized + Vector3.up * 0.35f).normalized;
                // Same upward bias as the enemy kick, but scaled by speed / 14, clamped to the
                // range from 0.7 to 2.4, so speed 14 gives exactly the configured force.
                localPlayer.tumble.TumbleForce(dir * (ZenrodorConfig.ImpactKnockbackForce.Value * Mathf.Clamp(speed / 14f, 0.7f, 2.4f)));
                localPlayer.tumble.TumbleTorque(Random.onUnitSphere * 12f);
            }

            try { SemiFunc.CameraShakeImpact(7f, 0.35f); } catch { }
            // Same pitch curve as the enemy slam, but with a floor of 0.85.
            SendPinballSfx(SFX_SLAM, hitPos, Mathf.Clamp(0.85f + speed * 0.015f, 0.85f, 1.4f));
        }

        private static void HandlePinballSfx(object[] data)
        {
            if (data == null || data.Length < 3) return;
            byte kind = System.Convert.ToByte(data[0]);
            Vector3 pos = (Vector3)data[1];
            float pitch = System.Convert.ToSingle(data[2]);

            // Slam uses a 26 m range and ricochet a 22 m range.
            var clip = kind == SFX_SLAM ? ModAudio.ImpactSlamClip : ModAudio.RicochetBoingClip;
            ModAudio.PlayPositional(clip, pos, ZenrodorConfig.SfxVolume.Value, kind == SFX_SLAM ? 26f : 22f, pitch);
        }
    }
}
