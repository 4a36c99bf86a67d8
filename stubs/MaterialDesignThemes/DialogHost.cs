// Stand-in for MaterialDesignThemes.Wpf.DialogHost: a ContentControl that, found by its Identifier,
// shows a dialog's content over its own content (through the adorner layer) until Close is called;
// while a dialog is open the host's content is disabled, so focus and keys reach only the dialog.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class DialogHost : ContentControl
{
    public static readonly DependencyProperty IdentifierProperty =
        DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost));

    /// <summary>The hosts now in a window; Show and Close look the identifier up among them.</summary>
    private static readonly HashSet<DialogHost> LoadedHosts = [];

    private DialogAdorner? _dialog;
    private TaskCompletionSource<object?>? _closed;

    public DialogHost()
    {
        Loaded += (_, _) => LoadedHosts.Add(this);
        Unloaded += (_, _) => LoadedHosts.Remove(this);
    }

    public object? Identifier
    {
        get => GetValue(IdentifierProperty);
        set => SetValue(IdentifierProperty, value);
    }

    /// <summary>
    /// Shows <paramref name="content"/> over the content of the host whose Identifier equals
    /// <paramref name="identifier"/>; the task completes when Close is called for that identifier.
    /// </summary>
    public static Task<object?> Show(object content, object identifier)
    {
        var host = FindHost(identifier);
        if (host._dialog is not null)
        {
            throw new InvalidOperationException($"DialogHost '{identifier}' is already open.");
        }

        var layer = AdornerLayer.GetAdornerLayer(host)
            ?? throw new InvalidOperationException($"DialogHost '{identifier}' has no adorner layer.");
        host._dialog = new DialogAdorner(host, content);
        host._closed = new TaskCompletionSource<object?>();
        layer.Add(host._dialog);
        SetContentEnabled(host, false);
        return host._closed.Task;
    }

    /// <summary>
    /// Closes the dialog open in the host whose Identifier equals <paramref name="identifier"/>;
    /// does nothing when no dialog is open there.
    /// </summary>
    public static void Close(object identifier)
    {
        var host = FindHost(identifier);
        if (host._dialog is null)
        {
            return;
        }

        AdornerLayer.GetAdornerLayer(host)?.Remove(host._dialog);
        host._dialog = null;
        SetContentEnabled(host, true);
        host._closed!.TrySetResult(null);
    }

    private static void SetContentEnabled(DialogHost host, bool enabled)
    {
        if (host.Content is UIElement content)
        {
            content.IsEnabled = enabled;
        }
    }

    private static DialogHost FindHost(object identifier) =>
        LoadedHosts.FirstOrDefault(h => Equals(h.Identifier, identifier))
        ?? throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{identifier}'.");

    /// <summary>A dimmed layer over the host with the dialog's content in a white box at its centre.</summary>
    private sealed class DialogAdorner : Adorner
    {
        private readonly Border _overlay;

        public DialogAdorner(UIElement host, object content) : base(host)
        {
            _overlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
                Child = new Border
                {
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new ContentPresenter { Content = content }
                }
            };
            AddVisualChild(_overlay);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _overlay;

        protected override Size MeasureOverride(Size constraint)
        {
            _overlay.Measure(AdornedElement.RenderSize);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _overlay.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
