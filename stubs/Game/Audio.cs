// Plain stand-in for the game's audio manager and Sound: a Sound starts an AudioSource with one of its
// clips at a point or on a transform, its range the default source's times FalloffMultiplier.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Default }

    public static AudioManager instance;
    public GameObject AudioDefault;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake()
    {
        instance = this;
        AudioDefault = new GameObject("AudioDefault");
        AudioDefault.transform.SetParent(transform, false);
        AudioDefault.AddComponent<AudioSource>().maxDistance = 20f;
        SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

[System.Serializable]
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 0.5f, VolumeRandom, Pitch = 1f, PitchRandom, SpatialBlend = 1f, Doppler, ReverbMix;
    public float FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f;
    public List<Collider> LowPassIgnoreColliders = new List<Collider>();

    public AudioSource Play(Vector3 position) => Start(position, null);
    public AudioSource Play(Transform follow) => Start(follow.position, follow);

    private AudioSource Start(Vector3 position, Transform follow)
    {
        if (Sounds == null || Sounds.Length == 0 || AudioManager.instance == null) return null;
        var defaults = AudioManager.instance.AudioDefault.GetComponent<AudioSource>();
        var go = new GameObject("Sound");
        if (follow != null) go.transform.SetParent(follow, false);
        else go.transform.position = position;
        var source = go.AddComponent<AudioSource>();
        source.clip = Sounds[Random.Range(0, Sounds.Length)];
        source.volume = Volume + Random.Range(-VolumeRandom, VolumeRandom);
        source.pitch = Pitch + Random.Range(-PitchRandom, PitchRandom);
        source.spatialBlend = SpatialBlend;
        source.minDistance = defaults.minDistance;
        source.maxDistance = defaults.maxDistance * FalloffMultiplier;
        source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        source.Play();
        Object.Destroy(go, source.clip.length / Mathf.Max(0.1f, Mathf.Abs(source.pitch)));
        return source;
    }
}
