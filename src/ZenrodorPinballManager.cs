using UnityEngine;

namespace JalnoRex
{
    /// <summary>
    /// End-to-end controller for the hit-by-Zenrodor ricochet.
    ///
    ///   - Player stays TUMBLING (controls locked) for the configured ricochet duration.
    ///   - During the ricochet, the player is invincible and fall damage is suppressed.
    ///   - After ricochet ends, the player has a short landing-grace window where they're
    ///     still invincible, so the enemy Zenrodor was chasing can't instantly insta-kill them.
    ///   - Protection state is exposed for other systems (friendly-fire protection).
    /// </summary>
    public static class ZenrodorPinballManager
    {
        public static float ActiveTimer { get; private set; }
        public static float GraceTimer { get; private set; }

        public static bool IsLocalPlayerProtected => ActiveTimer > 0f || GraceTimer > 0f;

        private static ZenrodorPinballBody _activeBody;

        /// <summary>Called every frame so protection timers decay.</summary>
        public static void TickTimers(float dt)
        {
            if (ActiveTimer > 0f)
            {
                ActiveTimer = Mathf.Max(0f, ActiveTimer - dt);
                if (ActiveTimer <= 0f)
                {
                    GraceTimer = Mathf.Max(GraceTimer, ZenrodorConfig.PostRicochetGraceDuration.Value);
                    Plugin.Log.LogInfo($"[ZenrodorPinball] Ricochet finished. Entering {GraceTimer:F1}s landing grace protection.");
                }
            }
            else if (GraceTimer > 0f)
            {
                GraceTimer = Mathf.Max(0f, GraceTimer - dt);
            }

            if (IsLocalPlayerProtected)
            {
                var local = PlayerAvatar.instance;
                if (local != null)
                {
                    if (local.playerHealth != null)
                        local.playerHealth.InvincibleSet(Mathf.Max(0.5f, ActiveTimer + GraceTimer));

                    local.FallDamageResetSet(Mathf.Max(0.5f, ActiveTimer + GraceTimer));

                    if (local.tumble != null)
                        local.tumble.ImpactHurtSet(0f, 0);
                }
            }
        }

        public static void StartPinball(PlayerAvatar localPlayer, Vector3 launchDir, int sourceZenrodorViewId, Vector3 hitPos)
        {
            if (localPlayer == null || localPlayer.tumble == null)
            {
                Plugin.Log.LogWarning("[ZenrodorPinball] StartPinball called but localPlayer or tumble is null.");
                return;
            }

            float duration = Mathf.Max(1f, ZenrodorConfig.RicochetDuration.Value);
            ActiveTimer = duration;
            GraceTimer = ZenrodorConfig.PostRicochetGraceDuration.Value;

            if (localPlayer.playerHealth != null)
            {
                localPlayer.playerHealth.InvincibleSet(duration + GraceTimer);
            }
            localPlayer.FallDamageResetSet(duration + GraceTimer + 0.5f);

            var tumble = localPlayer.tumble;
            tumble.ImpactHurtSet(0f, 0);
            tumble.TumbleRequest(true, false);
            tumble.TumbleOverrideTime(duration);
            tumble.TumbleStunTime(0f);

            var rbGo = tumble.rb != null ? tumble.rb.gameObject : tumble.gameObject;
            var body = rbGo.GetComponent<ZenrodorPinballBody>();
            if (body == null) body = rbGo.AddComponent<ZenrodorPinballBody>();
            _activeBody = body;
            body.Begin(localPlayer, tumble, launchDir, duration, sourceZenrodorViewId, hitPos);

            try { SemiFunc.CameraShakeImpact(10f, 0.45f); } catch { }

            Plugin.Log.LogInfo($"[ZenrodorPinball] Local player launched! duration={duration:F1}s launchDir={launchDir} initialSpeed={ZenrodorConfig.InitialLaunchSpeed.Value:F1} m/s");
        }

        /// <summary>Called on level reset / restart to drop all in-flight state.</summary>
        public static void ResetOnLevelChange()
        {
            ActiveTimer = 0f;
            GraceTimer = 0f;
            if (_activeBody != null)
            {
                _activeBody.ForceEnd();
            }
            _activeBody = null;
        }

        /// <summary>
        /// Exponential speed damage.
        ///   damage = Base * exp(rate * max(0, speed * massFactor - minSpeed))
        /// Returns 0 below MinDamageSpeed.
        /// Clamped [1, MaxImpactDamage] to prevent absurd values.
        /// </summary>
        public static int ComputeExponentialDamage(float speed, float mass)
        {
            float minSpeed = ZenrodorConfig.MinDamageSpeed.Value;
            if (speed < minSpeed) return 0;

            // Mass factor: a 1.5kg player is baseline; heavier or lighter amplifies or softens.
            // Clamped mild effect so it doesn't blow up with extreme masses.
            float massFactor = Mathf.Clamp(mass / 1.5f, 0.8f, 2.5f);
            float effectiveSpeed = speed * massFactor;
            float deltaFromMin = Mathf.Max(0f, effectiveSpeed - minSpeed);

            float baseD = ZenrodorConfig.BaseImpactDamage.Value;
            float rate = ZenrodorConfig.ExponentialDamageRate.Value;

            float exponent = rate * deltaFromMin;
            float raw = baseD * Mathf.Exp(exponent);

            return Mathf.Clamp(Mathf.RoundToInt(raw), 1, ZenrodorConfig.MaxImpactDamage.Value);
        }
    }
}
