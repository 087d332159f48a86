// Stand-in for the audio of the Unity engine (not the engine): sources play silent clips for their length in unscaled time; nothing sounds.
using UnityEngine.Audio;

namespace UnityEngine;

public sealed class AudioClip : AudioResource
{
    int samples, frequency;
    AudioClip() { }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
}

public class AudioBehaviour : Behaviour { }

public sealed class AudioListener : AudioBehaviour
{
    static bool paused;
    public static float volume { get; set; } = 1f;
    // Sources catch up on their playback before the pause changes, so paused time never counts.
    public static bool pause
    {
        get => paused;
        set { foreach (var source in AllLive<AudioSource>()) source.Advance(); paused = value; }
    }
}

public sealed class AudioLowPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 22000f;
}

// Playback keeps its own clock, which runs at |pitch| with unscaled time and stops while AudioListener.pause is set;
// a paused source still reports isPlaying, as its clip is not over; an inactive or disabled one does not.
public sealed class AudioSource : AudioBehaviour
{
    AudioClip current;
    float clock, last, playStart, oneShotEnd;
    bool playing;
    public bool loop { get; set; }
    public bool mute { get; set; }
    public bool playOnAwake { get; set; } = true;
    public bool bypassEffects { get; set; }
    public float volume { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public float dopplerLevel { get; set; } = 1f;
    float pitchValue = 1f;
    public float pitch { get => pitchValue; set { Advance(); pitchValue = value; } }
    public AudioClip clip { get => current; set { if (value != current) playing = false; current = value; } }

    bool Live => enabled && gameObject.activeInHierarchy;

    internal void Advance()
    {
        float now = Time.unscaledTime;
        if (now > last && !AudioListener.pause) clock += (now - last) * Mathf.Abs(pitchValue);
        last = now;
    }

    public bool isPlaying
    {
        get
        {
            Advance();
            return Live && (playing && current != null && (loop || clock - playStart < current.length) || clock < oneShotEnd);
        }
    }

    public void Play()
    {
        Advance(); playing = current != null && Live; playStart = clock;
        if (playing) Engine.Print($"sound: {current.name}");
    }
    public void Stop() { Advance(); playing = false; oneShotEnd = clock; }
    public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
    public void PlayOneShot(AudioClip clip, float volumeScale)
    {
        if (clip == null || !Live) return;
        Advance(); oneShotEnd = Mathf.Max(oneShotEnd, clock + clip.length);
        Engine.Print($"sound: {clip.name}");
    }
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
    {
        if (clip != null) Engine.Print($"sound: {clip.name}");
    }
    public void GetOutputData(float[] samples, int channel) => System.Array.Clear(samples);
}
