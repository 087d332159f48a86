/*
 * Drives five facial surfaces (two eyes, a mouth and two brows) through per-renderer material
 * property blocks built from public blend values, a timed blink and a mouth driver. Each setter
 * clamps its input and calls Apply. Apply folds in the blink phase, converts the values into a
 * frame index, gaze, widening, dilation and brow raise/tilt, and passes each surface to
 * SetSurface. In play mode, LateUpdate schedules blinks and eases drivenMouth towards a target
 * taken from the manual value, a synthetic talking wave or the RMS of the speech source's output;
 * in edit mode it only reapplies inspector values. OnDisable writes neutral values back.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives expressive surfaces that sit above the model's original face. These
/// transparent surfaces provide graded eyelids, gaze, brows and a controlled
/// mouth-opening through material property blocks.
///
/// Facial movement is kept shader-local; body/head animation is untouched.
/// </summary>
[DisallowMultipleComponent][ExecuteAlways]
public sealed class CharacterFace2D:MonoBehaviour
{
    [Header("Eyes — 0 closed, 1 open")]
    [Range(0f,1f)]public float leftEyeOpen=1f;
    [Range(0f,1f)]public float rightEyeOpen=1f;
    public bool automaticBlink=true;
    /// <summary>
    /// Seconds between blinks: x is the minimum and y the maximum. OnValidate keeps x at least 0.2
    /// and y no less than x.
    /// </summary>
    public Vector2 blinkInterval=new Vector2(2.5f,6f);
    [Min(0.06f)]public float blinkDuration=0.16f;

    [Header("Facial surfaces (bound to the original skeleton)")]
    [SerializeField]Renderer leftEye;
    [SerializeField]Renderer rightEye;
    [SerializeField]Renderer mouth;
    [SerializeField]Renderer leftBrow;
    [SerializeField]Renderer rightBrow;
    [Tooltip("Hiding this body/head renderer also hides the facial surfaces.")]
    [SerializeField]Renderer visibilitySource;

    [Tooltip("Horizontal / vertical eye movement. Range -1 to 1.")]
    public Vector2 gaze;
    [Header("Pupils — move independently inside fixed eyelids")]
    public Vector2 leftGazeOffset;
    public Vector2 rightGazeOffset;
    [Range(0.5f,1.6f)]public float pupilDilation=1f;
    [Header("Wide eyes — independent of blinking")]
    [Range(0f,1f)]public float leftEyeWide;
    [Range(0f,1f)]public float rightEyeWide;

    [Header("Eyebrows — -1 lowered, 0 neutral, +1 raised")]
    [Range(-1f,1f)]public float leftBrowHeight;
    [Range(-1f,1f)]public float rightBrowHeight;
    [Range(-1f,1f)]public float leftBrowTilt;
    [Range(-1f,1f)]public float rightBrowTilt;

    [Header("Mouth — 0 closed, 1 open")]
    public MouthControl mouthControl;
    [Range(0f,1f)]public float mouthOpen;
    [Min(1f)]public float talkingSpeed=7f;
    [Min(1f)]public float audioSensitivity=18f;
    [Range(0f,1f)]public float roundedMouth;
    [Range(0f,0.1f)]public float silenceThreshold=0.006f;
    [Min(1f)]public float mouthResponse=24f;
    public AudioSource speechSource;

    public enum MouthControl{Manual,Talking,Audio}
    public enum Expression{Neutral,Surprised,Angry,Sad,Sleepy}
    static readonly int Frame=Shader.PropertyToID("_Frame"),Gaze=Shader.PropertyToID("_Gaze"),
        Wide=Shader.PropertyToID("_EyeWide"),Dilation=Shader.PropertyToID("_PupilDilation"),
        BrowRaise=Shader.PropertyToID("_BrowRaise"),BrowTilt=Shader.PropertyToID("_BrowTilt");

    MaterialPropertyBlock properties;
    /// <summary>
    /// Holds the last state written to each renderer in play mode so unchanged surfaces are
    /// skipped. It is cleared on enable and disable so the next Apply writes every surface.
    /// </summary>
    readonly Dictionary<Renderer,(Vector4 shape,Vector4 direction,float tilt)> appliedSurfaces=new Dictionary<Renderer,(Vector4,Vector4,float)>(5);
    /// <summary>
    /// The buffer length sets the 256-sample window over which the audio RMS is measured.
    /// </summary>
    readonly float[] samples=new float[256];
    /// <summary>
    /// blinkStart begins far in the past so no blink is in progress until Blink sets it.
    /// </summary>
    float nextBlink,blinkStart=-100f,drivenMouth;
    MouthControl previousControl;
    public bool IsConfigured=>leftEye!=null&&rightEye!=null&&mouth!=null&&leftBrow!=null&&rightBrow!=null;
    /// <summary>
    /// Talking and Audio modes report the smoothed value, not the inspector value.
    /// </summary>
    public float CurrentMouthOpen=>mouthControl==MouthControl.Manual?Mathf.Clamp01(mouthOpen):drivenMouth;
    public Renderer[] FacialRenderers=>new[]{leftEye,rightEye,mouth,leftBrow,rightBrow};

    public void Configure(Renderer left,Renderer right,Renderer mouthRenderer,Renderer source=null,
        Renderer browLeft=null,Renderer browRight=null)
    {
        leftEye=left;rightEye=right;mouth=mouthRenderer;visibilitySource=source;
        // Brows are optional here. SetSurface skips null surfaces, but IsConfigured stays false
        // without them.
        leftBrow=browLeft;rightBrow=browRight;Apply(1f,CurrentMouthOpen);
    }
    void OnEnable(){if(properties==null)properties=new MaterialPropertyBlock();appliedSurfaces.Clear();blinkStart=-100f;drivenMouth=0f;previousControl=mouthControl;ScheduleBlink();Apply(1f,CurrentMouthOpen);}
    void OnValidate()
    {
        leftEyeOpen=Mathf.Clamp01(leftEyeOpen);rightEyeOpen=Mathf.Clamp01(rightEyeOpen);mouthOpen=Mathf.Clamp01(mouthOpen);roundedMouth=Mathf.Clamp01(roundedMouth);
        blinkDuration=Mathf.Max(0.06f,blinkDuration);blinkInterval.x=Mathf.Max(0.2f,blinkInterval.x);blinkInterval.y=Mathf.Max(blinkInterval.x,blinkInterval.y);
        gaze=new Vector2(Mathf.Clamp(gaze.x,-1f,1f),Mathf.Clamp(gaze.y,-1f,1f));leftGazeOffset=ClampGaze(leftGazeOffset);rightGazeOffset=ClampGaze(rightGazeOffset);pupilDilation=Mathf.Clamp(pupilDilation,0.5f,1.6f);leftEyeWide=Mathf.Clamp01(leftEyeWide);rightEyeWide=Mathf.Clamp01(rightEyeWide);leftBrowHeight=Mathf.Clamp(leftBrowHeight,-1f,1f);rightBrowHeight=Mathf.Clamp(rightBrowHeight,-1f,1f);leftBrowTilt=Mathf.Clamp(leftBrowTilt,-1f,1f);rightBrowTilt=Mathf.Clamp(rightBrowTilt,-1f,1f);
        Apply(1f,CurrentMouthOpen);
    }
    void LateUpdate()
    {
        // Edit mode does no blinking or mouth driving, and Apply also ignores blink timing outside
        // play mode.
        if(!Application.isPlaying){Apply(1f,Mathf.Clamp01(mouthOpen));return;}
        if(automaticBlink&&Time.time>=nextBlink)Blink();
        // Changing mode drops the mouth to closed so it eases open from zero under the new driver.
        if(previousControl!=mouthControl){drivenMouth=0f;previousControl=mouthControl;}
        float target=EvaluateMouthTarget(Time.time);
        // Exponential approach at rate mouthResponse: at 24 and 60 fps, each frame closes 1-e^-0.4
        // ≈ 33% of the gap.
        drivenMouth=Mathf.Lerp(drivenMouth,target,1f-Mathf.Exp(-Mathf.Max(1f,mouthResponse)*Time.deltaTime));
        // Snapping to exactly zero lets the per-renderer cache see an unchanged state instead of
        // rewriting a tiny value each frame.
        if(target==0f&&drivenMouth<0.005f)drivenMouth=0f;
        Apply(1f,mouthControl==MouthControl.Manual?mouthOpen:drivenMouth);
    }
    public float EvaluateMouthTarget(float time)
    {
        if(mouthControl==MouthControl.Manual)return Mathf.Clamp01(mouthOpen);
        if(mouthControl==MouthControl.Audio)
        {
            if(speechSource==null||!speechSource.isPlaying||speechSource.mute||speechSource.volume<=0f)return 0f;
            // Fills samples with the latest output of channel 0.
            speechSource.GetOutputData(samples,0);float sum=0f;
            for(int i=0;i<samples.Length;i++)sum+=samples[i]*samples[i];
            // The threshold is subtracted from the RMS and the rest is scaled: an RMS of 0.05 with
            // the defaults gives (0.05-0.006)*18 ≈ 0.79, and anything at or below 0.006 gives 0.
            return Mathf.Clamp01((Mathf.Sqrt(sum/samples.Length)-silenceThreshold)*audioSensitivity);
        }
        // wave completes one cycle per unit of cycle, so 7 times a second at the default speed.
        // chew shuts the mouth whenever sin(cycle*0.43) exceeds 0.82, giving periodic pauses.
        float cycle=time*Mathf.Max(1f,talkingSpeed),chew=Mathf.Sin(cycle*0.43f)>0.82f?0:1,wave=Mathf.Sin(cycle*Mathf.PI*2f);
        // Peaks at (1+0.15)*0.82 ≈ 0.94 and clamps the lower part of the wave to 0.
        return Mathf.Clamp01((wave+0.15f)*0.82f)*chew;
    }
    /// <summary>
    /// Repeats OnValidate's interval clamping in case the fields were set from code.
    /// </summary>
    void ScheduleBlink(){nextBlink=Time.time+Random.Range(Mathf.Max(0.2f,blinkInterval.x),Mathf.Max(blinkInterval.x,blinkInterval.y));}
    [ContextMenu("Blink")]
    public void Blink(){blinkStart=Time.time;ScheduleBlink();}
    public void SetEyesOpen(bool open){SetEyeOpenings(open?1:0,open?1:0);}
    public void SetEyeOpenings(float left,float right){leftEyeOpen=Mathf.Clamp01(left);rightEyeOpen=Mathf.Clamp01(right);Apply(1f,CurrentMouthOpen);}
    public void SetGaze(Vector2 direction){gaze=Vector2.Max(-Vector2.one,Vector2.Min(Vector2.one,direction));Apply(1f,CurrentMouthOpen);}
    static Vector2 ClampGaze(Vector2 value)=>Vector2.Max(-Vector2.one,Vector2.Min(Vector2.one,value));
    public void SetPupilDirections(Vector2 left,Vector2 right){gaze=Vector2.zero;leftGazeOffset=ClampGaze(left);rightGazeOffset=ClampGaze(right);Apply(1f,CurrentMouthOpen);}
    public void SetEyesWide(float amount){SetEyeWidening(amount,amount);}
    public void SetEyeWidening(float left,float right){leftEyeWide=Mathf.Clamp01(left);rightEyeWide=Mathf.Clamp01(right);Apply(1f,CurrentMouthOpen);}
    public void SetBrowHeights(float left,float right){leftBrowHeight=Mathf.Clamp(left,-1f,1f);rightBrowHeight=Mathf.Clamp(right,-1f,1f);Apply(1f,CurrentMouthOpen);}
    public void SetBrowTilts(float left,float right){leftBrowTilt=Mathf.Clamp(left,-1f,1f);rightBrowTilt=Mathf.Clamp(right,-1f,1f);Apply(1f,CurrentMouthOpen);}
    public void SetPupilDilation(float amount){pupilDilation=Mathf.Clamp(amount,0.5f,1.6f);Apply(1f,CurrentMouthOpen);}
    public void SetExpression(Expression expression)
    {
        // Each preset starts from neutral, so fields a case leaves alone do not carry over from an
        // earlier expression.
        leftEyeOpen=rightEyeOpen=1f;leftEyeWide=rightEyeWide=0f;leftBrowHeight=rightBrowHeight=leftBrowTilt=rightBrowTilt=0f;pupilDilation=1f;gaze=leftGazeOffset=rightGazeOffset=Vector2.zero;roundedMouth=0f;
        float open=0f;
        switch(expression)
        {
            case Expression.Surprised:leftEyeWide=rightEyeWide=1f;leftBrowHeight=rightBrowHeight=1f;pupilDilation=0.75f;roundedMouth=1f;open=0.8f;break;
            case Expression.Angry:leftBrowHeight=rightBrowHeight=-0.8f;leftBrowTilt=rightBrowTilt=-0.8f;leftEyeOpen=rightEyeOpen=0.8f;break;
            case Expression.Sad:leftBrowTilt=rightBrowTilt=0.8f;leftBrowHeight=rightBrowHeight=0.2f;leftEyeOpen=rightEyeOpen=0.8f;break;
            case Expression.Sleepy:leftEyeOpen=rightEyeOpen=0.4f;leftBrowHeight=rightBrowHeight=-0.3f;break;
        }
        // SetMouthOpen switches the mouth to Manual and applies every value.
        SetMouthOpen(open);
    }
    public void SetMouthOpen(float amount){mouthControl=MouthControl.Manual;mouthOpen=Mathf.Clamp01(amount);drivenMouth=mouthOpen;Apply(1f,mouthOpen);}
    /// <summary>
    /// Enabling talking keeps mouthOpen and leaves LateUpdate to drive the mouth. Disabling it
    /// closes the mouth at once in Manual mode.
    /// </summary>
    public void SetTalking(bool talking){mouthControl=talking?MouthControl.Talking:MouthControl.Manual;if(!talking){mouthOpen=drivenMouth=0f;Apply(1f,0f);}}
    public void PlaySpeech(AudioClip clip)
    {
        if(clip==null){StopSpeech();return;}
        // Falls back to an AudioSource on this object, adding one when none exists.
        if(speechSource==null)speechSource=GetComponent<AudioSource>();
        if(speechSource==null)speechSource=gameObject.AddComponent<AudioSource>();
        speechSource.playOnAwake=false;speechSource.loop=false;speechSource.clip=clip;
        mouthControl=MouthControl.Audio;drivenMouth=0f;speechSource.Play();
    }
    public void StopSpeech(){if(speechSource!=null)speechSource.Stop();SetTalking(false);}
    void Apply(float eyelid,float opening)
    {
        // In play mode, the eyelid argument is replaced by the blink curve. The phase p runs from
        // 0 to 1 over blinkDuration, and |2p-1| shuts the lids at mid-blink; 0.04 s into a 0.16 s
        // blink, p is 0.25 and the lids are half open.
        if(Application.isPlaying){float blink=(Time.time-blinkStart)/Mathf.Max(0.06f,blinkDuration);eyelid=blink>=0f&&blink<1f?Mathf.Abs(blink*2f-1f):1f;}
        if(properties==null)properties=new MaterialPropertyBlock();
        // Frame 0 is fully open and 2 fully closed, so leftEyeOpen 0.8 without a blink gives frame
        // 0.4. The per-eye offset adds to the shared gaze before clamping.
        SetSurface(leftEye,2f*(1f-Mathf.Clamp01(leftEyeOpen*eyelid)),true,leftEyeWide,ClampGaze(gaze+leftGazeOffset));
        SetSurface(rightEye,2f*(1f-Mathf.Clamp01(rightEyeOpen*eyelid)),true,rightEyeWide,ClampGaze(gaze+rightGazeOffset));
        // The mouth frame runs from 0 to 2 with opening and is pulled towards 3 by roundedMouth
        // weighted by opening, so a closed mouth stays at 0. Opening 0.8 with roundedMouth 1 gives
        // Lerp(1.6,3,0.8)=2.72.
        SetSurface(mouth,Mathf.Lerp(Mathf.Clamp01(opening)*2f,3f,Mathf.Clamp01(roundedMouth)*Mathf.Clamp01(opening)),false);
        SetSurface(leftBrow,0f,false,0f,default,leftBrowHeight,leftBrowTilt);
        SetSurface(rightBrow,0f,false,0f,default,rightBrowHeight,rightBrowTilt);
    }
    void SetSurface(Renderer surface,float frame,bool eye,float wide=0f,Vector2 direction=default,float brow=0f,float tilt=0f)
    {
        if(surface==null)return;
        // Hides every facial surface whenever the visibility renderer is disabled or inactive.
        // This is checked on each Apply, including in edit mode.
        bool hidden=visibilitySource!=null&&(!visibilitySource.enabled||!visibilitySource.gameObject.activeInHierarchy);
        if(surface.forceRenderingOff!=hidden)surface.forceRenderingOff=hidden;
        var shape=new Vector4(frame,Mathf.Clamp01(wide),Mathf.Clamp(pupilDilation,.5f,1.6f),Mathf.Clamp(brow,-1f,1f));
        // The cache applies only in play mode, so edit-mode changes are written on every call.
        var dir=eye?new Vector4(direction.x,direction.y,0f,0f):Vector4.zero;float clampedTilt=Mathf.Clamp(tilt,-1f,1f);if(Application.isPlaying){var state=(shape,dir,clampedTilt);if(appliedSurfaces.TryGetValue(surface,out var previous)&&previous.Equals(state))return;appliedSurfaces[surface]=state;}
        // Reading the existing block first keeps other properties already set on the renderer.
        surface.GetPropertyBlock(properties);properties.SetFloat(Frame,shape.x);properties.SetVector(Gaze,dir);properties.SetFloat(Wide,shape.y);properties.SetFloat(Dilation,shape.z);properties.SetFloat(BrowRaise,shape.w);properties.SetFloat(BrowTilt,clampedTilt);
        surface.SetPropertyBlock(properties);
    }
    void OnDisable()
    {
        appliedSurfaces.Clear();
        if(properties==null)return;
        // Resets each surface to frame 0, no gaze or widening, dilation 1 and flat brows, and
        // lifts any forced hiding.
        foreach(var r in FacialRenderers)if(r!=null){r.GetPropertyBlock(properties);properties.SetFloat(Frame,0f);properties.SetVector(Gaze,Vector4.zero);properties.SetFloat(Wide,0f);properties.SetFloat(Dilation,1f);properties.SetFloat(BrowRaise,0f);properties.SetFloat(BrowTilt,0f);r.SetPropertyBlock(properties);r.forceRenderingOff=false;}
    }
}
