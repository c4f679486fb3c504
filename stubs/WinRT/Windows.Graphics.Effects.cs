// Stand-in for WinRT's Windows.Graphics.Effects: what an effect can take as its source.
namespace Windows.Graphics.Effects;

/// <summary>A bitmap or an effect that another effect can draw from.</summary>
public interface IGraphicsEffectSource;
