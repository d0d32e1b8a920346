/*
 * Declares every tunable value of the mod as a BepInEx config entry and binds them all, with
 * defaults and descriptions, to one config file in a single call. The fields are public static and
 * stay null until Bind runs, so Bind must run before any code reads a .Value. Entries are grouped
 * into the Spawning, Zenrodor, Pinball, Damage and Audio sections. Nothing here checks ranges; the
 * code that reads a value clamps it where it needs to, for example the spawn chance to 0..1 and
 * the scale to 0.4..2.5.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace JalnoRex
{
    public static class ZenrodorConfig
    {
        /// <summary>
        /// ZenrodorEnemy.MaybeOverrideGetEnemy reads this once per level, clamps it to 0..1 and
        /// compares it with Random.value. With the default 0.75, roughly three levels in four roll
        /// a spawn; with 0 the roll never passes.
        /// </summary>
        public static ConfigEntry<float> SpawnChancePerLevel;
        /// <summary>
        /// MaybeOverrideGetEnemy checks this cap three times: against the overrides granted this
        /// level, against a count kept by ZenrodorBrain, and against spawned enemies named "Zenrodor".
        /// Reaching any one of them stops further overrides, and a value of 0 or less means it
        /// never overrides at all.
        /// </summary>
        public static ConfigEntry<int> MaxMattsPerLevel;
        /// <summary>
        /// When false, EnsureInjectedForCurrentLevel returns before touching the EnemyDirector
        /// pools, so only the per-level override path can place Zenrodor.
        /// </summary>
        public static ConfigEntry<bool> AddToDifficultyPools;
        public static ConfigEntry<KeyCode> DebugSpawnKey;

        /// <summary>
        /// AttachVisuals clamps this to 0.4..2.5 and applies it as a uniform scale on the visual
        /// root only, so the cloned enemy's colliders keep their vanilla size. AttachVisuals runs
        /// only during the one-time template build, so changing this value later has no effect on
        /// the already built template.
        /// </summary>
        public static ConfigEntry<float> ZenrodorScale;
        /// <summary>
        /// TryBuildTemplate writes this into both health and healthCurrent of the template's
        /// EnemyHealth. That build happens once per session, so a changed value only applies after
        /// a fresh build.
        /// </summary>
        public static ConfigEntry<int> ZenrodorHealth;
        public static ConfigEntry<float> VisionRange;
        public static ConfigEntry<float> RoamSpeed;
        public static ConfigEntry<float> WarningDuration;
        public static ConfigEntry<float> ChargeSpeed;
        public static ConfigEntry<float> ChargeTimeout;
        public static ConfigEntry<float> BatHitRange;
        public static ConfigEntry<float> PostHitPlayerCooldown;
        public static ConfigEntry<float> WalkAwayDuration;

        /// <summary>
        /// Pinball values. Taken at face value, repeated ricochets at the default 1.12 multiplier
        /// carry the 20 m/s launch past the 38 m/s cap after six bounces: 20, 22.4, 25.1, 28.1,
        /// 31.5, 35.2, 39.4.
        /// </summary>
        public static ConfigEntry<float> RicochetDuration;
        public static ConfigEntry<float> PostRicochetGraceDuration;
        public static ConfigEntry<float> InitialLaunchSpeed;
        public static ConfigEntry<float> MinBounceSpeed;
        public static ConfigEntry<float> MaxBounceSpeed;
        public static ConfigEntry<float> BounceSpeedMultiplier;

        /// <summary>
        /// By the formula quoted in the BaseImpactDamage description, with defaults of 6, 0.14 and
        /// 5 a 20 m/s impact gives 6*exp(0.14*15) ≈ 49. A 38 m/s impact gives 6*exp(4.62) ≈ 609,
        /// which MaxImpactDamage caps at 500.
        /// </summary>
        public static ConfigEntry<float> MinDamageSpeed;
        public static ConfigEntry<float> BaseImpactDamage;
        public static ConfigEntry<float> ExponentialDamageRate;
        public static ConfigEntry<int> MaxImpactDamage;
        public static ConfigEntry<bool> FriendlyFireEnabled;
        public static ConfigEntry<float> FriendlyFireMultiplier;
        public static ConfigEntry<float> ImpactKnockbackForce;

        public static ConfigEntry<float> NiceShotVolume;
        public static ConfigEntry<float> NiceShotRange;
        public static ConfigEntry<float> SfxVolume;

        /// <summary>
        /// Each cfg.Bind either creates the entry with its default or reads the value already
        /// stored in the file under that section and key; a stored value wins over the default.
        /// Binding the same section and key again returns the existing entry. Renaming a key
        /// therefore makes existing files fall back to the default.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // ---- Spawning ----
            SpawnChancePerLevel = cfg.Bind(
                "Spawning",
                "SpawnChancePerLevel",
                0.75f,
                "Probability (0..1) per level that Zenrodor replaces one enemy slot.");

            MaxMattsPerLevel = cfg.Bind(
                "Spawning",
                "MaxMattsPerLevel",
                1,
                "Maximum number of Matts that can spawn in a single level.");

            AddToDifficultyPools = cfg.Bind(
                "Spawning",
                "AddToDifficultyPools",
                true,
                "Also register Zenrodor into vanilla EnemyDirector difficulty 1 & 2 pools.");

            DebugSpawnKey = cfg.Bind(
                "Spawning",
                "DebugSpawnKey",
                KeyCode.None,
                "Optional hotkey (host/singleplayer only) to spawn Zenrodor ~8m in front of you for testing (e.g. F8). None disables.");

            // ---- Zenrodor baseball behaviour ----
            ZenrodorScale = cfg.Bind(
                "Zenrodor",
                "Scale",
                1.0f,
                "Visual scale multiplier for Zenrodor (1.0 = ~1.75m tall).");

            ZenrodorHealth = cfg.Bind(
                "Zenrodor",
                "Health",
                250,
                "Zenrodor's maximum hit points.");

            VisionRange = cfg.Bind(
                "Zenrodor",
                "VisionRange",
                22f,
                "Maximum sight range in metres when Zenrodor spots players.");

            RoamSpeed = cfg.Bind(
                "Zenrodor",
                "RoamSpeed",
                2.8f,
                "Zenrodor's walking speed while roaming or walking away (m/s).");

            WarningDuration = cfg.Bind(
                "Zenrodor",
                "WarningDuration",
                3.0f,
                "Seconds after 'Nice shot!' the player has to hide before Zenrodor charges.");

            ChargeSpeed = cfg.Bind(
                "Zenrodor",
                "ChargeSpeed",
                9.5f,
                "Zenrodor's sprint speed when charging a player who failed to hide (m/s).");

            ChargeTimeout = cfg.Bind(
                "Zenrodor",
                "ChargeTimeout",
                10.0f,
                "Seconds Zenrodor will chase before giving up and walking away.");

            BatHitRange = cfg.Bind(
                "Zenrodor",
                "BatHitRange",
                2.5f,
                "Distance in metres at which Zenrodor swings his bat at his target.");

            PostHitPlayerCooldown = cfg.Bind(
                "Zenrodor",
                "PostHitPlayerCooldown",
                12.0f,
                "Seconds Zenrodor ignores a player after batting them.");

            WalkAwayDuration = cfg.Bind(
                "Zenrodor",
                "WalkAwayDuration",
                6.0f,
                "Seconds Zenrodor calmly walks away after hitting a player or losing them.");

            // ---- Pinball ----
            RicochetDuration = cfg.Bind(
                "Pinball",
                "RicochetDuration",
                5.0f,
                "Seconds the batted player ricochets wildly off surfaces.");

            PostRicochetGraceDuration = cfg.Bind(
                "Pinball",
                "PostRicochetGraceDuration",
                1.4f,
                "Extra invincibility seconds after bouncing ends so landing cannot hurt or kill you.");

            InitialLaunchSpeed = cfg.Bind(
                "Pinball",
                "InitialLaunchSpeed",
                20f,
                "Initial launch speed off Zenrodor's bat (m/s).");

            MinBounceSpeed = cfg.Bind(
                "Pinball",
                "MinBounceSpeed",
                16f,
                "Minimum ricochet speed maintained during the 5s pinball bounce (m/s).");

            MaxBounceSpeed = cfg.Bind(
                "Pinball",
                "MaxBounceSpeed",
                38f,
                "Maximum ricochet speed cap (m/s).");

            BounceSpeedMultiplier = cfg.Bind(
                "Pinball",
                "BounceSpeedMultiplier",
                1.12f,
                "Speed multiplier applied on each surface ricochet (>1 builds wild momentum!).");

            // ---- Damage ----
            MinDamageSpeed = cfg.Bind(
                "Damage",
                "MinDamageSpeed",
                5f,
                "Minimum player speed (m/s) required to deal momentum collision damage.");

            BaseImpactDamage = cfg.Bind(
                "Damage",
                "BaseImpactDamage",
                6f,
                "Base damage coefficient in formula: Base * exp(Rate * (momentum - MinSpeed)).");

            ExponentialDamageRate = cfg.Bind(
                "Damage",
                "ExponentialDamageRate",
                0.14f,
                "Exponential growth rate per m/s of momentum above MinDamageSpeed.");

            MaxImpactDamage = cfg.Bind(
                "Damage",
                "MaxImpactDamage",
                500,
                "Upper cap on a single pinball collision hit.");

            FriendlyFireEnabled = cfg.Bind(
                "Damage",
                "FriendlyFireEnabled",
                true,
                "If true, bouncing into teammates also deals exponential momentum damage and knockback.");

            FriendlyFireMultiplier = cfg.Bind(
                "Damage",
                "FriendlyFireMultiplier",
                1.0f,
                "Damage multiplier applied to friendly-fire impacts.");

            ImpactKnockbackForce = cfg.Bind(
                "Damage",
                "ImpactKnockbackForce",
                14f,
                "Knockback impulse applied to enemies and teammates hit by the bouncing player.");

            // ---- Audio ----
            NiceShotVolume = cfg.Bind(
                "Audio",
                "NiceShotVolume",
                1.0f,
                "Volume of Zenrodor's 'Nice shot!' voice clip.");

            NiceShotRange = cfg.Bind(
                "Audio",
                "NiceShotRange",
                32f,
                "3D audible range in metres of Zenrodor's 'Nice shot!' clip.");

            SfxVolume = cfg.Bind(
                "Audio",
                "SfxVolume",
                0.9f,
                "Volume of bat crack, ricochet boing, and body slam SFX.");
        }
    }
}
