/*
 * Builds two screen-side helpers for a television. The mouth animator takes the screen's 96x72
 * readable base texture, paints three copies with elliptical mouths at a fixed pixel, and swaps
 * between them per spoken character through a property block. The tuner assembles a knob, lamp and
 * bezel from primitives on the set's front, and each Sample call turns the knob, tints the lamp
 * and eases a looping static sound. Both create textures or objects that their Dispose methods
 * destroy.
 */
using TMPro;
using UnityEngine;

namespace DontBuyMilk.Story
{
internal sealed class TelevisionMouth
{
    private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
    /// <summary>
    /// Mouth centre in texture pixels; MakeFrame reads 8 pixels to its left and rewrites 7 either
    /// side.
    /// </summary>
    private const int MouthX = 51, MouthY = 33;
    private readonly Renderer screen;
    /// <summary>
    /// Index of the frame shown now; 0 is the unmodified texture.
    /// </summary>
    private int shape;
    private readonly Texture2D[] frames = new Texture2D[4];
    private readonly MaterialPropertyBlock properties = new();

    public TelevisionMouth(Renderer screen)
    {
        this.screen = screen;
        // Any other texture leaves every frame null, and Speak then does nothing.
        if (screen.sharedMaterial.GetTexture(BaseMap) is not Texture2D original || !original.isReadable || original.width != 96 || original.height != 72) return;
        frames[0] = original;
        // Half-sizes in pixels: 6x1 narrow, 7x3 open, 4x4 round.
        frames[1] = MakeFrame(original, 6, 1); frames[2] = MakeFrame(original, 7, 3); frames[3] = MakeFrame(original, 4, 4);
    }

    public void Speak(char character)
    {
        if (frames[0] == null) return;
        char value = char.ToLowerInvariant(character);
        // Non-letters and the lip-closing м, б, п close the mouth; о, у, ё, ю round it; а, я, е,
        // э, ы, и and digits open it; other letters give the narrow shape.
        int next = !char.IsLetterOrDigit(value) || "мбп".IndexOf(value) >= 0 ? 0 : "оуёю".IndexOf(value) >= 0 ? 3 : "аяеэыи".IndexOf(value) >= 0 || char.IsDigit(value) ? 2 : 1;
        if (next == shape) return;
        shape = next;
        // Reading the block first keeps other per-renderer overrides.
        screen.GetPropertyBlock(properties);
        properties.SetTexture(BaseMap, frames[shape]);
        screen.SetPropertyBlock(properties);
    }

    /// <summary>
    /// Starts at 1 because frame 0 is the material's own texture, not a copy.
    /// </summary>
    public void Dispose() { for (int i = 1; i < frames.Length; i++) if (frames[i] != null) Object.Destroy(frames[i]); }
    private static Texture2D MakeFrame(Texture2D source, int halfWidth, int halfHeight)
    {
        var pixels = source.GetPixels32();
        var glow = pixels[MouthY * source.width + MouthX];
        for (int dy = -halfHeight; dy <= halfHeight; dy++)
        {
            int row = (MouthY + dy) * source.width;
            // Pixels inside the 15-wide box but outside the ellipse are refilled with the colour 8
            // pixels left on the same row.
            var surround = pixels[row + MouthX - 8];
            for (int dx = -7; dx <= 7; dx++)
            {
                // A value of 1 or less is inside the ellipse; for example, with half-sizes 4x4, dx
                // 2 and dy 3 give 0.8125.
                float edge = dx * (float)dx / (halfWidth * halfWidth) + dy * (float)dy / (halfHeight * halfHeight);
                // The second row from the top gets a fixed colour, except its outer columns, but
                // only when the half-height exceeds 1, so the narrow frame has none.
                Color32 color = dy == -halfHeight + 1 && Mathf.Abs(dx) < halfWidth - 1 && halfHeight > 1 ? new(107, 99, 86, 255) : glow;
                // Rows whose index divides by 4 are scaled to 78% brightness.
                if ((MouthY + dy) % 4 == 0) color = new((byte)(color.r * .78f), (byte)(color.g * .78f), (byte)(color.b * .78f), 255);
                pixels[row + MouthX + dx] = edge <= 1 ? color : surround;
            }
        }
        var result = Object.Instantiate(source);
        // Uploads without mipmaps and drops the CPU-side copy.
        result.SetPixels32(pixels); result.Apply(false, true);
        return result;
    }
}

/// <summary>Tuner hardware built onto a television. Its static sound is local to that television.</summary>
internal sealed class TelevisionTuner : System.IDisposable
{
    private static readonly int ColorId = Shader.PropertyToID("_BaseColor");
    private readonly GameObject assembly;
    private readonly Material hardware, indicator;
    private readonly Transform knob;
    private readonly AudioSource staticSource;
    public TelevisionTuner(Transform television, Vector3 glassCenter, AudioClip staticClip)
    {
        assembly = new("Earth channel tuner");
        assembly.transform.SetParent(television, false);
        // Starts at the glass centre in world space, then shifts in the television's local space.
        assembly.transform.position = glassCenter;
        // Placed on the front lower-right bezel, clear of screen and LED.
        assembly.transform.localPosition += new Vector3(.080f, -.168f, .104f);
        hardware = new(Shader.Find("Universal Render Pipeline/Unlit"));
        hardware.SetColor(ColorId, new(.104f, .066f, .054f));
        // A separate lamp material keeps colour changes off the bezel and knob.
        indicator = new(hardware);
        Part("Bakelite bezel", PrimitiveType.Cube, assembly.transform, Vector3.zero, new(.15f, .056f, .025f), hardware);
        Part("Signal lamp", PrimitiveType.Sphere, assembly.transform, new(-.043f, .002f, .018f), new(.032f, .032f, .023f), indicator);
        knob = Part("Frequency knob", PrimitiveType.Cylinder, assembly.transform, new(.037f, .001f, .026f), new(.039f, .009f, .039f), hardware);
        // As a child of the knob, the notch turns with it; its offsets are in the knob's scaled
        // space.
        Part("Ivory notch", PrimitiveType.Cube, knob, new(0, 1.02f, .28f), new(.12f, .1f, .22f), indicator);
        if (staticClip != null)
        {
            staticSource = AudioOcclusion.CreateSource(assembly.transform, "TV static", 2.5f);
            // Starts silent; Sample raises the volume.
            staticSource.clip = staticClip; staticSource.loop = true; staticSource.volume = 0; staticSource.Play();
        }
    }
    private static Transform Part(string name, PrimitiveType type, Transform parent, Vector3 position, Vector3 scale, Material material)
    {
        var value = GameObject.CreatePrimitive(type);
        value.name = name; value.transform.SetParent(parent, false); value.transform.localPosition = position; value.transform.localScale = scale;
        value.GetComponent<Collider>().enabled = false; value.GetComponent<Renderer>().sharedMaterial = material;
        return value.transform;
    }
    public void Sample(float frequency, float reception, bool locked)
    {
        // Frequency 0–1 sweeps the knob from 135° to -135°, so 0.5 points it straight.
        knob.localRotation = Quaternion.Euler(90, 0, Mathf.Lerp(135, -135, frequency));
        var full = new Color(1, .56f, .19f);
        // Squaring dims weak signals: a reception of 0.5 lights the lamp only a quarter of the
        // way.
        var lit = Color.Lerp(new Color(.14f, .045f, .009f), full, reception * reception);
        indicator.SetColor(ColorId, locked ? full * 2.25f : lit);
        // The target runs from 0.5 with no signal to 0.025 at full, and changes by at most 3 per
        // second.
        if (staticSource != null) staticSource.volume = Mathf.MoveTowards(staticSource.volume, Mathf.Lerp(.5f, .025f, reception), 3 * Time.deltaTime);
    }
    public void Dispose()
    {
        if (staticSource != null) staticSource.Stop();
        Object.Destroy(assembly); Object.Destroy(hardware); Object.Destroy(indicator);
    }
}
}
