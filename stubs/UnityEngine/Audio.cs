// Stand-in for Unity's audio: clips hold their samples, sources hold their settings and whether
// they play; nothing is heard.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        float[] data = new float[0];
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        /// <summary>
        /// The stream argument is ignored here, unlike Unity, which streams such a clip in through
        /// its reader callback; every clip here keeps all its samples.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] d, int offsetSamples)
        {
            System.Array.Copy(d, 0, data, offsetSamples * channels, System.Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true, ignoreListenerVolume;
        public float volume = 1f, spatialBlend;
        bool playing, paused;
        public bool isPlaying { get { return playing && !paused; } }
        public void Play() { playing = clip != null; paused = false; }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { paused = true; }
        public void UnPause() { paused = false; }
    }
}
