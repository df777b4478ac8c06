// Stand-in for the Unity engine: audio clips and sources that hold their settings and play nothing.
namespace UnityEngine;

public class AudioClip : Object
{
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    /// <summary>A blank, named clip.</summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { m_name = name ?? "", samples = lengthSamples, channels = channels, frequency = frequency };
}

public class AudioSource : Behaviour
{
    public AudioClip clip;
    public float volume = 1f;
    public float pitch = 1f;
    public bool loop;
    public bool playOnAwake = true;

    public bool isPlaying { get; private set; }

    public void Play() => isPlaying = clip != null;
    public void Stop() => isPlaying = false;

    /// <summary>Plays nothing.</summary>
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }

    /// <summary>Plays nothing.</summary>
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
}
