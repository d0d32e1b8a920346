// Stand-in for the Unity engine's audio and web requests: clips keep their samples, sources keep
// their settings and play for the clip's length (no sound is made), and a file URI request loads an
// Ogg Vorbis file, decoded with the NVorbis package.
using System;
using System.IO;
using NVorbis;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float _playStart = float.NegativeInfinity;
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        public void Play() => _playStart = Time.time;
        public bool isPlaying => clip != null && Time.time - _playStart < clip.length / Math.Max(0.01f, Math.Abs(pitch));
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandlerAudioClip
    {
        internal byte[] data;

        /// <summary>Decodes the downloaded Ogg Vorbis data; null where it doesn't decode.</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            try
            {
                using (var reader = new VorbisReader(new MemoryStream(www.handler.data), true))
                {
                    var samples = new float[reader.TotalSamples * reader.Channels];
                    int read = reader.ReadSamples(samples, 0, samples.Length);
                    var clip = AudioClip.Create("", read / reader.Channels, reader.Channels, reader.SampleRate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
            }
            catch (Exception) { return null; }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string uri;
        internal DownloadHandlerAudioClip handler;
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Reads a file URI at once; the operation is done when it returns.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var u = new Uri(uri);
                if (!u.IsFile) throw new IOException("Cannot connect to destination host");
                handler.data = File.ReadAllBytes(u.LocalPath);
                result = Result.Success;
            }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest { uri = uri, handler = new DownloadHandlerAudioClip() };
    }
}
