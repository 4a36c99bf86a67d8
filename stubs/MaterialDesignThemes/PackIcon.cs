// Stand-in for MaterialDesignThemes.Wpf.PackIcon. The icon font is not rebuilt: the icon is drawn
// plainly, as a circle holding the first letter of its Kind, in Foreground and at Width x Height.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIcon()
    {
        // 16 x 16 unless the caller sets Width and Height; a new Foreground redraws the icon.
        WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        ForegroundProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0)
        {
            return;
        }

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var radius = size / 2 * 0.9;
        drawingContext.DrawEllipse(null, new Pen(Foreground, size / 12), center, radius, radius);

        var letter = new FormattedText(Kind.ToString()[..1], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), size / 2, Foreground,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawingContext.DrawText(letter, new Point(center.X - letter.Width / 2, center.Y - letter.Height / 2));
    }
}
