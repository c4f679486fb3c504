// Stand-in for Win2D's Microsoft.Graphics.Canvas: bitmaps, render targets and drawing sessions,
// drawn by SkiaSharp on the CPU. Pixels are 8-bit BGRA, and sizes are in pixels: the stand-in draws
// at 96 dpi, where Win2D's device-independent pixels are pixels.
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Text;
using SkiaSharp;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.Effects;
using Windows.Graphics.Imaging;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

public enum CanvasAlphaMode { Premultiplied, Ignore }

public enum CanvasImageInterpolation { HighQualityCubic }

public enum CanvasBitmapFileFormat { Png }

/// <summary>What a drawing session can draw whole: a bitmap, or an effect over one.</summary>
public interface ICanvasImage : IGraphicsEffectSource, IDisposable;

/// <summary>SkiaSharp draws on the CPU, so the one device holds nothing.</summary>
public sealed class CanvasDevice
{
    private static readonly CanvasDevice Shared = new();

    public static CanvasDevice GetSharedDevice() => Shared;
}

public class CanvasBitmap : ICanvasImage
{
    private protected CanvasBitmap(SKBitmap pixels) => Pixels = pixels;

    internal SKBitmap Pixels { get; }

    public BitmapSize SizeInPixels => new((uint)Pixels.Width, (uint)Pixels.Height);

    /// <summary>Decodes a picture file; a file that isn't one throws ArgumentException.</summary>
    public static IAsyncOperation<CanvasBitmap> LoadAsync(CanvasDevice resourceCreator, string fileName) =>
        new AsyncWork<CanvasBitmap>(() => new CanvasBitmap(SKBitmap.Decode(fileName)
            ?? throw new ArgumentException($"{fileName} is not a picture that can be read.", nameof(fileName))));

    /// <summary>A bitmap of BGRA bytes, row by row; with the alpha ignored it is opaque.</summary>
    public static CanvasBitmap CreateFromBytes(CanvasDevice resourceCreator, byte[] bytes, int widthInPixels,
        int heightInPixels, DirectXPixelFormat format, float dpi, CanvasAlphaMode alpha)
    {
        var bitmap = new CanvasBitmap(new SKBitmap(new SKImageInfo(widthInPixels, heightInPixels, SKColorType.Bgra8888,
            alpha == CanvasAlphaMode.Ignore ? SKAlphaType.Opaque : SKAlphaType.Premul)));
        bitmap.SetPixelBytes(bytes);
        return bitmap;
    }

    public void SetPixelBytes(byte[] bytes)
    {
        Marshal.Copy(bytes, 0, Pixels.GetPixels(), Math.Min(bytes.Length, Pixels.ByteCount));
        Pixels.NotifyPixelsChanged();
    }

    /// <summary>The BGRA bytes, row by row.</summary>
    public byte[] GetPixelBytes() => Pixels.Bytes;

    public IAsyncAction SaveAsync(string fileName, CanvasBitmapFileFormat fileFormat) => new AsyncWork<bool>(() =>
    {
        using var file = File.Create(fileName);
        return Pixels.Encode(file, SKEncodedImageFormat.Png, 100);
    });

    public void Dispose() => Pixels.Dispose();
}

/// <summary>A bitmap to draw on, transparent until drawn.</summary>
public sealed class CanvasRenderTarget : CanvasBitmap
{
    public CanvasRenderTarget(CanvasDevice resourceCreator, float width, float height, float dpi)
        : base(new SKBitmap(new SKImageInfo((int)width, (int)height, SKColorType.Bgra8888, SKAlphaType.Premul))) { }

    public CanvasDrawingSession CreateDrawingSession() => new(new SKCanvas(Pixels));
}

public sealed class CanvasDrawingSession : IDisposable
{
    private readonly SKCanvas _canvas;
    private Matrix3x2 _transform = Matrix3x2.Identity;

    internal CanvasDrawingSession(SKCanvas canvas) => _canvas = canvas;

    /// <summary>Applied to everything drawn while it is set.</summary>
    public Matrix3x2 Transform
    {
        get => _transform;
        set
        {
            _transform = value;
            _canvas.SetMatrix(new SKMatrix(value.M11, value.M21, value.M31, value.M12, value.M22, value.M32, 0, 0, 1));
        }
    }

    public void Clear(Color color) => _canvas.Clear(Sk(color));

    public void FillRectangle(float x, float y, float w, float h, Color color)
    {
        using var paint = new SKPaint { Color = Sk(color), IsAntialias = true };
        _canvas.DrawRect(x, y, w, h, paint);
    }

    public void DrawImage(CanvasBitmap image, Rect destinationRectangle, Rect sourceRectangle, float opacity,
        CanvasImageInterpolation interpolation)
    {
        using var paint = new SKPaint { Color = SKColors.Black.WithAlpha(Alpha(opacity)) };
        _canvas.DrawBitmap(image.Pixels, Sk(sourceRectangle), Sk(destinationRectangle),
            new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
    }

    /// <summary>Draws an effect chain at the origin: its opacities multiply and its blurs add up.</summary>
    public void DrawImage(ICanvasImage image)
    {
        float opacity = 1, deviation = 0;
        IGraphicsEffectSource? source = image;
        while (true)
        {
            if (source is OpacityEffect fade) (opacity, source) = (opacity * fade.Opacity, fade.Source);
            else if (source is GaussianBlurEffect blur)
                (deviation, source) = (MathF.Sqrt(deviation * deviation + blur.BlurAmount * blur.BlurAmount), blur.Source);
            else break;
        }
        if (source is not CanvasBitmap bitmap)
            throw new ArgumentException("An effect chain has to end in a bitmap.", nameof(image));
        using var paint = new SKPaint
        {
            Color = SKColors.Black.WithAlpha(Alpha(opacity)),
            // The hard border extends the edge pixels rather than fading them to transparent.
            ImageFilter = deviation > 0 ? SKImageFilter.CreateBlur(deviation, deviation, SKShaderTileMode.Clamp) : null,
        };
        _canvas.DrawBitmap(bitmap.Pixels, 0, 0, SKSamplingOptions.Default, paint);
    }

    public void DrawTextLayout(CanvasTextLayout textLayout, float x, float y, Color color) =>
        textLayout.Draw(_canvas, x, y, Sk(color));

    public void Dispose() => _canvas.Dispose();

    private static byte Alpha(float opacity) => (byte)MathF.Round(255 * Math.Clamp(opacity, 0, 1));

    private static SKColor Sk(Color color) => new(color.R, color.G, color.B, color.A);

    private static SKRect Sk(Rect rect) => SKRect.Create((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
}
