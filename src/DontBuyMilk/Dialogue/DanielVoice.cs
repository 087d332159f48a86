/*
 * Maps dialogue text to audio clips: Find returns the clip of the first serialized entry whose
 * text matches exactly by ordinal comparison, or null.
 */
using UnityEngine;

namespace DontBuyMilk.Dialogue {
    public sealed class DanielVoice : ScriptableObject {
        [SerializeField] Entry[] entries = System.Array.Empty<Entry>();
        internal AudioClip Find(string text) {
            foreach (var entry in entries) if (string.Equals(entry.text, text, System.StringComparison.Ordinal)) return entry.clip;
            return null;
        }
        [System.Serializable] struct Entry { public string text; public AudioClip clip; }
    }
}
