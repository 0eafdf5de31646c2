// Stand-in for UnityEngine (gradients and curves): plain working behaviour written from the mod's callers.
namespace UnityEngine
{

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha;
    public float time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

public class Gradient
{
    public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
    public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = (GradientColorKey[])colorKeys.Clone();
        this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
    }
}

public class AnimationCurve
{
    internal float timeStart, valueStart, timeEnd, valueEnd;
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        => new AnimationCurve { timeStart = timeStart, valueStart = valueStart, timeEnd = timeEnd, valueEnd = valueEnd };
}
}
