/*
 * Holds the add-on's sound clips in static properties and plays them positionally.
 * EnsureInitialized synthesizes three clips once per process and, on its first call with a runner,
 * starts a coroutine that loads nice_shot.ogg from the plugin folder. NiceShotClip stays null
 * until that load succeeds. PlayPositional goes through the game's Sound system with falloff
 * scaled to the requested range, and falls back to a temporary AudioSource when that system is
 * missing or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace JalnoRex
{
    /// <summary>
    /// SFX: procedural synth clips for pinball ricochet FX + file clip for swing/ping.
    /// </summary>
    public static class ModAudio
    {
        /// <summary>
        /// Set before the coroutine starts, so a failed load is never retried in the same process.
        /// </summary>
        private static bool _loadingStarted;
        private static bool _synthBuilt;

        /// <summary>Baseball hit ping.</summary>
        public static AudioClip NiceShotClip { get; private set; }

        /// <summary>Dry bat crack.</summary>
        public static AudioClip BatCrackClip { get; private set; }

        /// <summary>Wall/floor ricochet boing.</summary>
        public static AudioClip RicochetBoingClip { get; private set; }

        /// <summary>Heavy metal slam on enemy.</summary>
        public static AudioClip ImpactSlamClip { get; private set; }

        /// <summary>
        /// Synthesis runs even when runner is null; only the file load needs a runner, and it is
        /// attempted once.
        /// </summary>
        public static void EnsureInitialized(MonoBehaviour runner, string pluginDir)
        {
            if (!_synthBuilt)
            {
                _synthBuilt = true;
                BatCrackClip = BuildBatCrackClip();
                RicochetBoingClip = BuildRicochetBoingClip();
                ImpactSlamClip = BuildImpactSlamClip();
                Plugin.Log.LogInfo($"[ModAudio] Synthesized SFX clips: BatCrack ({BatCrackClip.length:F2}s), Boing ({RicochetBoingClip.length:F2}s), Slam ({ImpactSlamClip.length:F2}s)");
            }

            if (_loadingStarted || runner == null) return;
            _loadingStarted = true;

            string path = Path.Combine(pluginDir, "nice_shot.ogg");
            runner.StartCoroutine(LoadOggCoroutine(path));
        }

        /// <summary>
        /// A missing file, a failed request or a null clip each log an error and leave NiceShotClip
        /// null.
        /// </summary>
        private static IEnumerator LoadOggCoroutine(string path)
        {
            if (!File.Exists(path))
            {
                Plugin.Log.LogError($"[ModAudio] Audio file not found: {path}");
                yield break;
            }

            // UnityWebRequest needs a URI, so the local path is turned into a file URI.
            string uri = new System.Uri(path).AbsoluteUri;
            // The using block disposes the request after the clip has been taken from it.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogError($"[ModAudio] Failed loading '{path}': {req.error}");
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null)
                {
                    Plugin.Log.LogError($"[ModAudio] DownloadHandlerAudioClip returned null for '{path}'");
                    yield break;
                }

                clip.name = "Zenrodor_NiceShot";
                // HideAndDontSave keeps the clip out of the hierarchy and away from scene unloads
                // and unused-asset cleanup.
                clip.hideFlags = HideFlags.HideAndDontSave;
                NiceShotClip = clip;
                Plugin.Log.LogInfo($"[ModAudio] Loaded 'nice_shot.ogg' successfully: duration={clip.length:F2}s, channels={clip.channels}, freq={clip.frequency}");
            }
        }

        /// <summary>
        /// A null clip plays nothing; every call builds a fresh Sound object.
        /// </summary>
        public static void PlayPositional(AudioClip clip, Vector3 position, float volume, float rangeMetres, float pitch = 1f, Transform follow = null)
        {
            if (clip == null) return;

            try
            {
                var am = AudioManager.instance;
                if (am != null && am.AudioDefault != null)
                {
                    // The 18 m default is replaced by the default source's maxDistance when that
                    // is above 0.1.
                    float defaultMax = 18f;
                    var defaultSrc = am.AudioDefault.GetComponent<AudioSource>();
                    if (defaultSrc != null && defaultSrc.maxDistance > 0.1f)
                        defaultMax = defaultSrc.maxDistance;

                    // FalloffMultiplier is the requested range over the default range, clamped to
                    // 0.25–4; with an 18 m default, 36 m gives 2 and 2 m gives 0.11, which is
                    // raised to 0.25.
                    Sound sound = new Sound
                    {
                        Sounds = new[] { clip },
                        Type = global::AudioManager.AudioType.Default,
                        Volume = volume,
                        VolumeRandom = 0f,
                        Pitch = pitch,
                        PitchRandom = 0f,
                        SpatialBlend = 1f,
                        Doppler = 0f,
                        ReverbMix = 1f,
                        FalloffMultiplier = Mathf.Clamp(rangeMetres / defaultMax, 0.25f, 4f),
                        OffscreenVolume = 1f,
                        OffscreenFalloff = 1f,
                        LowPassIgnoreColliders = new List<Collider>(),
                    };

                    if (follow != null)
                        sound.Play(follow);
                    else
                        sound.Play(position);
                    // Returning here means the fallback runs only when AudioManager or
                    // AudioDefault is missing or Sound.Play throws.
                    return;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[ModAudio] Native Sound.Play failed, using 3D AudioSource fallback: {e.Message}");
            }

            PlayFallback3D(clip, position, volume, rangeMetres, pitch);
        }

        /// <summary>
        /// Creates a one-off object with logarithmic rolloff from 2 m to the larger of 5 m and the
        /// range, destroyed after clip length ÷ |pitch| + 0.25 s; a 0.24 s clip at pitch 2 lives
        /// 0.37 s, and the 0.1 floor keeps a zero pitch from dividing by zero.
        /// </summary>
        private static void PlayFallback3D(AudioClip clip, Vector3 position, float volume, float rangeMetres, float pitch)
        {
            var go = new GameObject("JalnoRex_AudioFallback");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            src.pitch = pitch;
            src.spatialBlend = 1f;
            src.minDistance = 2f;
            src.maxDistance = Mathf.Max(5f, rangeMetres);
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            // Routes through the game's master sound group when it exists, otherwise the source
            // plays unrouted.
            if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
                src.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, Mathf.Abs(pitch)) + 0.25f);
        }

        // ── Procedural SFX ───────────────────────────────────────────────────

        private static AudioClip BuildBatCrackClip()
        {
            // Builds a 0.42 s mono clip of 18522 samples; the fixed seed makes the noise identical
            // on every run. Three layers are summed: a fast-decaying bright crack, a hollow tail
            // and a dry vibration.
            const int sampleRate = 44100;
            int count = (int)(sampleRate * 0.42f);
            var data = new float[count];
            var rng = new System.Random(1337);

            for (int i = 0; i < count; i++)
            {
                float t = i / (float)sampleRate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);

                // Initial transient crack (very fast decay)
                float crackEnv = Mathf.Exp(-t * 75f);
                // Crisp high frequency snap
                float crackOsc = (Mathf.Sin(10555.752f * t) * 0.55f
                           + Mathf.Sin(17844.246f * t) * 0.35f
                           + noise * 0.55f) * crackEnv;

                // Hollow ringing tail
                float tailFreq = 55f + 135f * Mathf.Exp(-t * 28f);
                // The tail's frequency glides from 190 Hz at the start down toward 55 Hz, while
                // its envelope decays more slowly than the crack.
                float tailEnv = Mathf.Exp(-t * 14f);
                float tailOsc = Mathf.Sin(2.0f * Mathf.PI * tailFreq * t) * tailEnv * 0.9f;

                // Mechanical wood vibration (crisp dry overtone)
                float vibEnv = Mathf.Clamp01(t / 0.03f) * Mathf.Exp(-t * 9.5f);
                // The vibration ramps in over the first 30 ms before decaying; its frequency term
                // rises with time, mixed with a little noise.
                float vibOsc = (Mathf.Sin(2.0f * Mathf.PI * (420f + 350f * t) * t) * 0.2f + noise * 0.12f) * vibEnv;

                // The mix is scaled by 0.95 and clamped to ±0.98 so every sample stays inside the
                // -1 to 1 range.
                data[i] = Mathf.Clamp((crackOsc + tailOsc + vibOsc) * 0.95f, -0.98f, 0.98f);
            }

            // Creates a mono clip that is not streamed, then writes all samples from offset 0.
            var clip = AudioClip.Create("Zenrodor_BatCrack", count, 1, sampleRate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        /// <summary>
        /// Builds a 0.24 s mono clip of 10584 samples: a pitch-sweeping tone plus a short noise
        /// thud.
        /// </summary>
        private static AudioClip BuildRicochetBoingClip()
        {
            const int sampleRate = 44100;
            int count = (int)(sampleRate * 0.24f);
            var data = new float[count];
            var rng = new System.Random(4242);
            float phase = 0f;

            for (int i = 0; i < count; i++)
            {
                float t = i / (float)sampleRate;

                // Wobbly "boing": pitch rises quickly then settles
                float freq = 220f + 440f * (1f - Mathf.Exp(-t * 22f))
                           + 35f * Mathf.Sin(38f * t * Mathf.PI * 2f);
                // Phase is accumulated sample by sample, so the waveform stays continuous while
                // the frequency rises from 220 toward 660 Hz and wobbles by ±35 Hz at 38 Hz.
                phase += 2f * Mathf.PI * freq / sampleRate;

                float env = Mathf.Exp(-t * 13f);
                float tone = Mathf.Sin(phase) * env * 0.65f;

                // The noise decays at e^(-110t), so it is nearly gone after about 40 ms and only
                // colours the attack.
                float thud = (float)(rng.NextDouble() * 2.0 - 1.0)
                           * Mathf.Exp(-t * 110f) * 0.55f;

                data[i] = Mathf.Clamp(tone + thud, -0.95f, 0.95f);
            }

            var clip = AudioClip.Create("Zenrodor_RicochetBoing", count, 1, sampleRate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        /// <summary>
        /// Builds a 0.32 s mono clip of 14112 samples: a deep falling thud plus a quickly fading
        /// rattle.
        /// </summary>
        private static AudioClip BuildImpactSlamClip()
        {
            const int sampleRate = 44100;
            int count = (int)(sampleRate * 0.32f);
            var data = new float[count];
            var rng = new System.Random(9001);

            for (int i = 0; i < count; i++)
            {
                float t = i / (float)sampleRate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);

                // Deep downward pitch thud
                float thudFreq = 48f + 95f * Mathf.Exp(-t * 24f);
                // The thud's frequency falls from 143 Hz at the start toward 48 Hz as its
                // amplitude decays.
                float thud = Mathf.Sin(2f * Mathf.PI * thudFreq * t) * Mathf.Exp(-t * 11f) * 0.9f;

                // Metallic rattle
                float clank = (noise * 0.6f + Mathf.Sin(5780.531f * t) * 0.3f) * Mathf.Exp(-t * 36f);

                // The sum is scaled by 0.95 and clamped to ±0.98, the same headroom the bat crack
                // uses.
                data[i] = Mathf.Clamp((thud + clank) * 0.95f, -0.98f, 0.98f);
            }

            var clip = AudioClip.Create("Zenrodor_ImpactSlam", count, 1, sampleRate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
