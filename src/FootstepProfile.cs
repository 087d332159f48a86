using UnityEngine;

/// <summary>
/// Footstep clips for one kind of ground, with the pitch range and volume they play at.
/// </summary>
public sealed class FootstepProfile : ScriptableObject
{
    [SerializeField] private AudioClip[] clips = System.Array.Empty<AudioClip>();
    [Range(0.1f, 3f)] public float minimumPitch = 0.95f;
    [Range(0.1f, 3f)] public float maximumPitch = 1.05f;
    [Range(0f, 1f)] public float volume = 1f;

    /// <summary>
    /// A random clip other than the previous one. The previous clip is only repeated when the
    /// profile holds nothing else, and an empty profile returns null.
    /// </summary>
    public AudioClip ChooseClip(AudioClip previous)
    {
        int others = 0;
        foreach (AudioClip clip in clips)
            if (clip != previous)
                others++;
        if (others == 0)
            return clips.Length > 0 ? clips[0] : null;
        // Counts down to the chosen one among the clips that differ from the previous.
        int pick = Random.Range(0, others);
        foreach (AudioClip clip in clips)
            if (clip != previous && pick-- == 0)
                return clip;
        return null;
    }
}
