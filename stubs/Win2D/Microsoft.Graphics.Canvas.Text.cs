// Stand-in for Win2D's Microsoft.Graphics.Canvas.Text: text formats and layouts, measured and drawn
// by SkiaSharp with the fonts that fontconfig finds on this machine.
using SkiaSharp;
using Windows.Foundation;
using Windows.UI.Text;

namespace Microsoft.Graphics.Canvas.Text;

/// <summary>
/// Lays text out by breaking each paragraph at spaces and placing its lines by the format's
/// alignments, for a drawing session to draw through SkiaSharp. This word wrapping enum has only
/// Wrap, where Win2D also offers NoWrap, WholeWord, Character and EmergencyBreak.
/// </summary>
public enum CanvasWordWrapping { Wrap }

/// <summary>
/// Win2D's Justified alignment is missing here.
/// </summary>
public enum CanvasHorizontalAlignment { Left, Right, Center }

public enum CanvasVerticalAlignment { Top, Center, Bottom }

public sealed class CanvasTextFormat : IDisposable
{
    public string FontFamily { get; set; } = "Segoe UI";
    public float FontSize { get; set; } = 20;
    public FontWeight FontWeight { get; set; } = new(400);
    public FontStyle FontStyle { get; set; }
    public CanvasWordWrapping WordWrapping { get; set; }
    public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
    public CanvasVerticalAlignment VerticalAlignment { get; set; }

    public void Dispose() { }
}

/// <summary>Text laid out in a box: its words wrapped into the box's width, and its lines aligned
/// in the box.</summary>
public sealed class CanvasTextLayout : IDisposable
{
    private readonly SKFont _font;
    private readonly SKFontMetrics _metrics;
    private readonly List<(int Start, string Text, float X, float Width)> _lines = [];
    private readonly bool[] _underlined;
    private readonly float _top;

    public CanvasTextLayout(CanvasDrawingSession resourceCreator, string textString, CanvasTextFormat textFormat,
        float requestedWidth, float requestedHeight)
    {
        var style = new SKFontStyle(textFormat.FontWeight.Weight, (int)SKFontStyleWidth.Normal,
            textFormat.FontStyle == FontStyle.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        // fontconfig answers with the machine's default font where the family isn't installed.
        _font = new SKFont(SKTypeface.FromFamilyName(textFormat.FontFamily, style), textFormat.FontSize);
        _font.GetFontMetrics(out _metrics);
        _underlined = new bool[textString.Length];

        var start = 0;
        foreach (var paragraph in textString.Split('\n'))
        {
            Wrap(paragraph, start, requestedWidth, textFormat.HorizontalAlignment);
            start += paragraph.Length + 1;
        }
        var height = _lines.Count * LineHeight;
        _top = textFormat.VerticalAlignment switch
        {
            CanvasVerticalAlignment.Top => 0,
            CanvasVerticalAlignment.Bottom => requestedHeight - height,
            _ => (requestedHeight - height) / 2,
        };
        var left = _lines.Min(line => line.X);
        LayoutBounds = new Rect(left, _top, _lines.Max(line => line.X + line.Width) - left, height);
    }

    /// <summary>The laid-out text's box, relative to the layout's origin.</summary>
    public Rect LayoutBounds { get; }

    private float LineHeight => _metrics.Descent - _metrics.Ascent + _metrics.Leading;

    public void SetUnderline(int characterIndex, int characterCount, bool hasUnderline) =>
        Array.Fill(_underlined, hasUnderline, characterIndex, characterCount);

    /// <summary>Breaks a paragraph between words, so each line fits the width where its first word
    /// does.</summary>
    private void Wrap(string paragraph, int start, float width, CanvasHorizontalAlignment alignment)
    {
        var (lineStart, line, offset) = (start, "", start);
        foreach (var word in paragraph.Split(' '))
        {
            var longer = line.Length == 0 ? word : line + " " + word;
            // A word wider than the box stays whole on a line of its own and overflows the box,
            // unlike Win2D's Wrap, which breaks such a word across lines.
            if (line.Length > 0 && _font.MeasureText(longer) > width)
            {
                AddLine(lineStart, line, width, alignment);
                (lineStart, longer) = (offset, word);
            }
            line = longer;
            offset += word.Length + 1;
        }
        AddLine(lineStart, line, width, alignment);
    }

    private void AddLine(int start, string text, float width, CanvasHorizontalAlignment alignment)
    {
        var lineWidth = _font.MeasureText(text);
        var spare = width - lineWidth;
        _lines.Add((start, text, alignment switch
        {
            CanvasHorizontalAlignment.Left => 0,
            CanvasHorizontalAlignment.Right => spare,
            _ => spare / 2,
        }, lineWidth));
    }

    internal void Draw(SKCanvas canvas, float x, float y, SKColor color)
    {
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        var position = _metrics.UnderlinePosition ?? _font.Size / 10;
        var thickness = _metrics.UnderlineThickness ?? _font.Size / 15;
        for (var i = 0; i < _lines.Count; i++)
        {
            var (start, text, left, _) = _lines[i];
            var baseline = y + _top + i * LineHeight - _metrics.Ascent;
            canvas.DrawText(text, x + left, baseline, SKTextAlign.Left, _font, paint);
            // Each run of underlined characters gets one bar under it.
            for (var end = 0; end < text.Length;)
            {
                var from = end;
                while (from < text.Length && !_underlined[start + from]) from++;
                for (end = from; end < text.Length && _underlined[start + end];) end++;
                if (end == from) continue;
                var barLeft = _font.MeasureText(text[..from]);
                canvas.DrawRect(x + left + barLeft, baseline + position, _font.MeasureText(text[..end]) - barLeft, thickness, paint);
            }
        }
    }

    public void Dispose() => _font.Dispose();
}
