/*
 * Muffles a spatial AudioSource by casting three rays from the active AudioListener to the source
 * and turning the blocked share into lost volume and a lower low-pass cutoff. Prepare attaches the
 * component and probes at once. After that, LateUpdate re-probes every 0.075 s of unscaled time
 * while the source plays, eases the smoothed amount towards the probed target and applies it.
 * Apply and OnDisable track the volume they last wrote, so volume changes made by other code
 * become the new base instead of being overwritten.
 */
using UnityEngine;

/// <summary>Gently muffles spatial dialogue when obstacles stand between the emitter and the listener.</summary>
[DisallowMultipleComponent][RequireComponent(typeof(AudioSource),typeof(AudioLowPassFilter))]
public sealed class AudioOcclusion:MonoBehaviour
{
    const float ProbeInterval=0.075f;
    const float OpenCutoff=22000f,BlockedCutoff=1200f,BlockedVolume=0.52f;
    [Tooltip("Optional body of the emitter, whose own colliders are ignored.")][SerializeField]Transform emitterRoot;
    [SerializeField]LayerMask obstacleMask=Physics.DefaultRaycastLayers;
    /// <summary>
    /// Shared by all instances and searched for again only when it is null or no longer active and
    /// enabled.
    /// </summary>
    static AudioListener listener;
    AudioSource source;
    AudioLowPassFilter filter;
    float baseVolume,appliedVolume,nextProbe,amount,target;
    /// <summary>
    /// A full buffer makes IsBlocked fall back to an allocating RaycastAll, so hits beyond 24 are
    /// not dropped.
    /// </summary>
    readonly RaycastHit[] hits=new RaycastHit[24];
    internal static AudioSource CreateVoice(Transform origin){return CreateSource(origin,"Spatial voice",2.5f);}
    internal static AudioSource CreateSource(Transform origin,string name,float minDistance)
    {var go=new GameObject(name);go.transform.SetParent(origin,false);var voice=go.AddComponent<AudioSource>();voice.playOnAwake=false;voice.spatialBlend=1f;voice.minDistance=minDistance;voice.dopplerLevel=0f;return voice;}
    internal static void Prepare(AudioSource voice,Transform body)
    {
        // Non-spatial or effect-bypassed voices never receive the component.
        if(voice.spatialBlend<=0f||voice.bypassEffects)return;
        if(!voice.TryGetComponent<AudioOcclusion>(out var sampler))sampler=voice.gameObject.AddComponent<AudioOcclusion>();
        sampler.emitterRoot=body;if(!sampler.isActiveAndEnabled)return;
        sampler.ProbeImmediately();
    }
    void Awake(){source=GetComponent<AudioSource>();filter=GetComponent<AudioLowPassFilter>();}
    /// <summary>
    /// A nextProbe of zero tells LateUpdate that no probe has run yet.
    /// </summary>
    void OnEnable(){baseVolume=appliedVolume=source.volume;nextProbe=amount=target=0f;filter.enabled=false;}
    void LateUpdate()
    {
        if(!source.isPlaying)return;
        if(nextProbe==0f){ProbeImmediately();return;} // start at the measured occlusion instead of fading towards it
        if(Time.unscaledTime>=nextProbe)Probe();
        // Frame-rate independent smoothing: at 60 fps, blend is 1-e^-0.233 ≈ 0.21 of the remaining
        // gap per frame.
        float blend=1f-Mathf.Exp(-14f*Time.unscaledDeltaTime);amount=Mathf.Lerp(amount,target,blend);
        if(Mathf.Abs(amount-target)<0.001f)amount=target;
        Apply();
    }
    void ProbeImmediately(){Probe();amount=target;Apply();}
    void Probe()
    {
        nextProbe=Time.unscaledTime+ProbeInterval;target=0f;
        if(source.spatialBlend<=0f||source.bypassEffects)return;
        if(listener==null||!listener.isActiveAndEnabled)
            foreach(var candidate in Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                if(candidate.isActiveAndEnabled){listener=candidate;break;}
        if(listener==null||!listener.isActiveAndEnabled)return;
        var head=listener.transform;var controller=listener.GetComponentInParent<CharacterController>();
        var playerBody=controller!=null?controller.transform:head;
        var npcBody=emitterRoot!=null?emitterRoot:transform;
        // A horizontal offset of 0.24 units, perpendicular to the head-to-source line. It is zero
        // when the source is straight above or below, so all three rays then coincide.
        var voiceSource=transform.position;var side=Vector3.Cross(Vector3.up,voiceSource-head.position).normalized*0.24f;
        // The centre ray weighs 0.5 and each side ray 0.25, so the centre plus one side blocked
        // gives 0.75 before scaling by spatialBlend.
        if(IsBlocked(head.position,voiceSource,playerBody,npcBody))target+=0.50f;
        if(IsBlocked(head.position+side,voiceSource,playerBody,npcBody))target+=0.25f;
        if(IsBlocked(head.position-side,voiceSource,playerBody,npcBody))target+=0.25f;
        target*=source.spatialBlend;
    }
    bool IsBlocked(Vector3 start,Vector3 end,Transform listenerBody,Transform sourceBody)
    {
        var delta=end-start;float distance=delta.magnitude;if(distance<0.01f)return false;
        var direction=delta/distance;
        int found=Physics.RaycastNonAlloc(start,direction,hits,distance,obstacleMask,QueryTriggerInteraction.Ignore);
        var activeHits=hits;
        if(found==hits.Length){activeHits=Physics.RaycastAll(start,direction,distance,obstacleMask,QueryTriggerInteraction.Ignore);found=activeHits.Length;}
        for(int i=0;i<found;i++)
        {
            var hitTransform=activeHits[i].collider.transform;
            // Colliders under the emitter body or the player's body are ignored. Any other hit
            // counts as blocked.
            if(!hitTransform.IsChildOf(sourceBody)&&!hitTransform.IsChildOf(listenerBody))return true;
        }
        return false;
    }
    void Apply()
    {
        // A volume that differs from the last written one was set elsewhere, so it becomes the new
        // unoccluded base.
        if(!Mathf.Approximately(source.volume,appliedVolume))baseVolume=source.volume;
        appliedVolume=baseVolume*Mathf.Lerp(1f,BlockedVolume,amount);source.volume=appliedVolume;
        // Interpolation is exponential in amount: 0.5 gives 22000*sqrt(1200/22000) ≈ 5138 Hz.
        filter.cutoffFrequency=OpenCutoff*Mathf.Pow(BlockedCutoff/OpenCutoff,amount);
        filter.enabled=amount>0f;
    }
    /// <summary>
    /// The base volume is restored only if no other code changed the volume since the last Apply.
    /// </summary>
    void OnDisable(){if(Mathf.Approximately(source.volume,appliedVolume))source.volume=baseVolume;filter.enabled=false;}
}
