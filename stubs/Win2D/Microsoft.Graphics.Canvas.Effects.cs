// Stand-in for Win2D's Microsoft.Graphics.Canvas.Effects: the blur and opacity effects, which a
// drawing session applies through SkiaSharp when it draws them.
using Windows.Graphics.Effects;

namespace Microsoft.Graphics.Canvas.Effects;

public enum EffectBorderMode { Hard }

public enum EffectOptimization { Speed }

/// <summary>Blurs its source; BlurAmount is the standard deviation in pixels at 96 dpi.</summary>
public sealed class GaussianBlurEffect : ICanvasImage
{
    public IGraphicsEffectSource? Source { get; set; }
    public float BlurAmount { get; set; } = 3;
    public EffectBorderMode BorderMode { get; set; }
    public EffectOptimization Optimization { get; set; }

    public void Dispose() { }
}

/// <summary>Fades its source to the given opacity.</summary>
public sealed class OpacityEffect : ICanvasImage
{
    public IGraphicsEffectSource? Source { get; set; }
    public float Opacity { get; set; } = 1;

    public void Dispose() { }
}
