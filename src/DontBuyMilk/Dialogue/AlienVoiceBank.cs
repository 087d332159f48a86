/*
 * Picks a vocal clip for one line of dialogue. A hash of the speaker name chooses a pool: named
 * speakers map to fixed pools and anyone else is placed by hash. The hash then continues over the
 * text to seed a small random offset for each clip, and the clip whose length plus offset is
 * nearest the target duration wins. The same speaker, text and pools give the same clip.
 */
using System;
using UnityEngine;

namespace DontBuyMilk.Dialogue
{
    /// <summary>Alien vocalisation clips, grouped into voice pools chosen by speaker.</summary>
public sealed class AlienVoiceBank : ScriptableObject
{
    [SerializeField] private AudioClip[] clips = Array.Empty<AudioClip>();
    [SerializeField] private AudioClip[] low = Array.Empty<AudioClip>(), high = Array.Empty<AudioClip>(), slow = Array.Empty<AudioClip>(), fast = Array.Empty<AudioClip>();

    /// <summary>Choose a deterministic clip per speaker and sentence, closest to the preferred or estimated speech length.</summary>
    internal AudioClip Pick(string speaker, string text, float preferredSeconds = 0f)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // With no preferred length, the estimate is 30 characters per second, clamped to 1–5.6 s;
        // for example, 90 characters gives 3 s.
        float speechSeconds = Mathf.Clamp(preferredSeconds > 0 ? preferredSeconds : text.Length / 30f, 1, 5.6f);
        uint seed = 2166136261u;
        // 32-bit FNV-1a over the speaker name; a null speaker hashes as empty.
        foreach (char character in speaker ?? "") seed = (seed ^ character) * 16777619u;
        AudioClip[] candidates = speaker switch
        {
            "Глот" or "glot" or "Пах" or "pah" => low,
            "Тири" or "tiri" or "Приёмник" => high,
            "Лифт" or "lift" => slow,
            "Куф" or "kuf" or "Умный дом" or "fridge" => fast,
            _ => (seed % 5u) switch { 1u => low, 2u => high, 3u => slow, 4u => fast, _ => clips },
        };
        // An empty special pool falls back to the general clips.
        if (candidates.Length == 0) candidates = clips;

        // Hashing on into the text makes different sentences from one speaker break ties
        // differently.
        foreach (char character in text) seed = (seed ^ character) * 16777619u;
        AudioClip best = null;
        float bestDifference = float.PositiveInfinity;
        foreach (var clip in candidates)
        {
            if (clip == null) continue;
            seed = seed * 1664525u + 1013904223u;
            // The tie offset lies in [0, 0.45) s, so clips within about half a second of each
            // other can swap rank.
            float tie = (seed >> 16) * (.45f / 65536f);
            float difference = Mathf.Abs(clip.length - speechSeconds) + tie;
            if (difference < bestDifference)
            {
                best = clip;
                bestDifference = difference;
            }
        }
        // Null when the pool holds no non-null clip.
        return best;
    }
}
}
