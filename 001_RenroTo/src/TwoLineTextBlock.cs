/*
 * A control that draws its text in at most two lines. The first line takes as many characters as
 * fit, preferring to break at the last space, and the remainder is cut with an ellipsis so it fits
 * on the second line. Measuring and rendering share one cached pair of formatted lines.
 * EnsureLayout rebuilds that pair when the width, DPI scale or UI culture changes, or after a text
 * or font property change has cleared the cached width.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenroTo;

public sealed class TwoLineTextBlock : Control
{
    public static readonly DependencyProperty TextProperty = TextBlock.TextProperty.AddOwner(
        typeof(TwoLineTextBlock), new FrameworkPropertyMetadata(string.Empty,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty TextAlignmentProperty = TextBlock.TextAlignmentProperty.AddOwner(
        typeof(TwoLineTextBlock), new FrameworkPropertyMetadata(TextAlignment.Left,
            FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty LineHeightProperty = TextBlock.LineHeightProperty.AddOwner(
        typeof(TwoLineTextBlock), new FrameworkPropertyMetadata(double.NaN,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    private double layoutWidth = double.NaN;
    private double pixelsPerDip;
    private CultureInfo? culture;
    private Typeface? typeface;
    private FormattedText? firstLine;
    private FormattedText? secondLine;

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public TextAlignment TextAlignment
    {
        get => (TextAlignment)GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    public double LineHeight
    {
        get => (double)GetValue(LineHeightProperty);
        set => SetValue(LineHeightProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Under an unbounded width the explicit Width is used; if Width is unset (NaN), the
        // control measures as zero.
        var width = double.IsInfinity(availableSize.Width) ? Width : availableSize.Width;
        if (string.IsNullOrEmpty(Text) || double.IsNaN(width) || width <= 0) return new Size(0, 0);

        // An unset LineHeight defaults to 1.2 × FontSize, e.g. 12 for a FontSize of 10, and the
        // height is one or two of those lines.
        var lineHeight = double.IsNaN(LineHeight) ? FontSize * 1.2 : LineHeight;
        EnsureLayout(width);
        return new Size(width, secondLine is null ? lineHeight : lineHeight * 2);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (string.IsNullOrEmpty(Text) || ActualWidth <= 0 || ActualHeight <= 0) return;
        var lineHeight = double.IsNaN(LineHeight) ? FontSize * 1.2 : LineHeight;
        EnsureLayout(ActualWidth);
        drawingContext.DrawText(firstLine!, new Point(0, 0));
        if (secondLine is not null) drawingContext.DrawText(secondLine, new Point(0, lineHeight));
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        // Setting layoutWidth to NaN forces the next EnsureLayout to rebuild, because NaN never
        // compares equal to any width.
        if (e.Property == TextProperty || e.Property == FontFamilyProperty || e.Property == FontSizeProperty ||
            e.Property == FontStyleProperty || e.Property == FontWeightProperty || e.Property == FontStretchProperty ||
            e.Property == ForegroundProperty || e.Property == FlowDirectionProperty ||
            e.Property == TextAlignmentProperty || e.Property == LineHeightProperty) layoutWidth = double.NaN;
        base.OnPropertyChanged(e);
    }

    private void EnsureLayout(double width)
    {
        var currentPixels = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (layoutWidth == width && pixelsPerDip == currentPixels && Equals(culture, CultureInfo.CurrentUICulture)) return;
        layoutWidth = width;
        pixelsPerDip = currentPixels;
        culture = CultureInfo.CurrentUICulture;
        // The culture and typeface must be set before GetLines, because MeasureText builds its
        // FormattedText from them.
        typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        var (first, second) = GetLines(width);
        firstLine = CreateLine(first, width);
        secondLine = string.IsNullOrEmpty(second) ? null : CreateLine(second, width);
    }

    private (string First, string Second) GetLines(double width)
    {
        var text = Text.Trim();
        var count = GetFittingLength(text, width);
        var first = text[..count];
        if (count < text.Length)
        {
            // When the text overflows, the break moves back to the last space in the fitted part;
            // with no space there, the word is split at the fitted length.
            var space = first.LastIndexOf(' ');
            if (space > 0)
            {
                count = space;
                first = text[..count];
            }
        }
        // TrimStart drops the space at the break, so "ab cd" with 4 characters fitting becomes
        // "ab" and "cd".
        text = text[count..].TrimStart();
        return (first, TrimWithEllipsis(text, width));
    }

    private int GetFittingLength(string text, double width)
    {
        var count = 0;
        for (var end = 1; end <= text.Length; end++)
        {
            if (MeasureText(text[..end]) > width) break;
            count = end;
        }
        // Non-empty text always yields at least one character, even if that character alone is
        // wider than the width, so the first line is never empty.
        return count > 0 ? count : (text.Length > 0 ? 1 : 0);
    }

    private string TrimWithEllipsis(string text, double width)
    {
        // Each step remeasures a longer prefix plus the ellipsis and stops at the first overflow;
        // if even the ellipsis alone is too wide, count stays 0 and only "…" is returned.
        if (text.Length == 0 || MeasureText(text) <= width) return text;
        const string ellipsis = "…";
        var count = 0;
        for (var end = 1; end <= text.Length; end++)
        {
            if (MeasureText(text[..end] + ellipsis) > width) break;
            count = end;
        }
        return text[..count].TrimEnd() + ellipsis;
    }

    /// <summary>
    /// Trailing whitespace is counted so that a prefix ending in a space is measured at its drawn
    /// width.
    /// </summary>
    private double MeasureText(string text) => CreateFormattedText(text).WidthIncludingTrailingWhitespace;

    private FormattedText CreateLine(string text, double width)
    {
        var line = CreateFormattedText(text);
        line.LineHeight = double.IsNaN(LineHeight) ? FontSize * 1.2 : LineHeight;
        // A single line capped at the layout width keeps FormattedText from wrapping the prepared
        // text again, and the alignment is applied within that width.
        line.MaxLineCount = 1;
        line.MaxTextWidth = width;
        line.TextAlignment = TextAlignment;
        return line;
    }

    private FormattedText CreateFormattedText(string text) => new(text, culture!, FlowDirection, typeface!, FontSize,
        Foreground, pixelsPerDip);
}
