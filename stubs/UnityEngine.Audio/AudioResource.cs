// Stand-in for the audio resources of the Unity engine (not the engine): the base class of clips.
namespace UnityEngine.Audio;

public abstract class AudioResource : Object { }
