/*
 * Changes to FilePath or IsPdf run Refresh, which updates the empty panel and, in image mode,
 * loads the bitmap and writes its pixel size to ImageSizeText. Changes to ImageZoom only resize
 * the image already shown. Zoom never reloads the file: ApplyImageZoom derives a width from the
 * scroll viewport and the clamped zoom factor. In PDF mode the image is cleared and the inner
 * control handles the file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EasyGeneratePaper.App.Views.Controls;

/// <summary>
/// 源文件预览控件：根据 IsPdf 切换显示 PdfPreviewControl 或图片预览。
/// 空态由 EmptyPanel 展示；IsPdf 时把 FilePath 透传给内部 PdfPreviewControl，
/// 否则加载 FilePath 指向的图片文件（BitmapImage + 按宽度缩放）。
/// </summary>
public partial class SourceFilePreviewControl : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty FilePathProperty =
        DependencyProperty.Register(nameof(FilePath), typeof(string), typeof(SourceFilePreviewControl),
            new PropertyMetadata(null, OnFilePathChanged));

    public static readonly DependencyProperty IsPdfProperty =
        DependencyProperty.Register(nameof(IsPdf), typeof(bool), typeof(SourceFilePreviewControl),
            new PropertyMetadata(false, OnIsPdfChanged));

    /// <summary>
    /// Values outside 0.10 to 5.00 are stored as given but clamped when applied.
    /// </summary>
    public static readonly DependencyProperty ImageZoomProperty =
        DependencyProperty.Register(nameof(ImageZoom), typeof(double), typeof(SourceFilePreviewControl),
            new PropertyMetadata(1.0, OnImageZoomChanged));

    /// <summary>
    /// Written by this control as "width × height" in pixels, or empty when no image is shown.
    /// </summary>
    public static readonly DependencyProperty ImageSizeTextProperty =
        DependencyProperty.Register(nameof(ImageSizeText), typeof(string), typeof(SourceFilePreviewControl),
            new PropertyMetadata(string.Empty));

    public string? FilePath
    {
        get => (string?)GetValue(FilePathProperty);
        set => SetValue(FilePathProperty, value);
    }

    public bool IsPdf
    {
        get => (bool)GetValue(IsPdfProperty);
        set => SetValue(IsPdfProperty, value);
    }

    public double ImageZoom
    {
        get => (double)GetValue(ImageZoomProperty);
        set => SetValue(ImageZoomProperty, value);
    }

    public string ImageSizeText
    {
        get => (string)GetValue(ImageSizeTextProperty);
        set => SetValue(ImageSizeTextProperty, value);
    }

    public SourceFilePreviewControl()
    {
        InitializeComponent();
        // FilePath is still null here, so the empty panel starts visible.
        UpdateEmptyState();
    }

    private static void OnFilePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SourceFilePreviewControl self)
        {
            self.Refresh();
        }
    }

    private static void OnIsPdfChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SourceFilePreviewControl self)
        {
            // Switching modes re-evaluates the same path in the other mode.
            self.Refresh();
        }
    }

    private static void OnImageZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SourceFilePreviewControl self)
        {
            self.ApplyImageZoom();
        }
    }

    private void Refresh()
    {
        UpdateEmptyState();

        if (IsPdf)
        {
            // PDF 由内部 PdfPreviewControl 通过 DP 绑定自行刷新
            // 清空图片源，避免内存残留
            PreviewImage.Source = null;
            ImageSizeText = string.Empty;
            return;
        }

        LoadImage(FilePath);
    }

    private void UpdateEmptyState()
    {
        // Checked in both modes, so a missing file shows the empty panel for PDFs and images
        // alike.
        var hasFile = !string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath);
        EmptyPanel.Visibility = hasFile ? Visibility.Collapsed : Visibility.Visible;
    }

    private void LoadImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            PreviewImage.Source = null;
            ImageSizeText = string.Empty;
            return;
        }

        try
        {
            // BitmapCacheOption.OnLoad 加载后立即释放文件句柄，
            // 避免打开后从外部系统再删除/移动该文件时 IO 异常。
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // UriKind.Absolute makes a relative path throw, which the catch turns into an empty
            // preview.
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from other threads.
            bitmap.Freeze();

            PreviewImage.Source = bitmap;
            // Pixel size, not device-independent size, e.g. "1920 × 1080".
            ImageSizeText = $"{bitmap.PixelWidth} × {bitmap.PixelHeight}";

            // Applied right after loading so a new image takes the current zoom.
            ApplyImageZoom();
        }
        catch (Exception ex)
        {
            GetLogger()?.LogWarning(ex, "源文件图片加载失败：{FilePath}", path);
            PreviewImage.Source = null;
            ImageSizeText = string.Empty;
        }
    }

    /// <summary>
    /// 通过渲染宽度实现缩放：图片自身按 ImageZoom 放大/缩小，超出 ScrollViewer 时出现滚动条。
    /// 设置 Width 而非使用 ScaleTransform。
    /// </summary>
    private void ApplyImageZoom()
    {
        if (PreviewImage.Source is not BitmapSource bitmap)
        {
            return;
        }

        // Example: ImageZoom 8 becomes 5.00 and 0.05 becomes 0.10.
        var zoom = Math.Clamp(ImageZoom, 0.10, 5.00);
        // 以 ScrollViewer 的可用宽度作为基准，保证缩放 100% 时图片不会超过视口宽度
        // 视口宽度在加载时可能为 0，此时退回图片像素宽度（极少数瞬时情况）
        var viewportWidth = ImageScroll.ActualWidth;
        // Example: an 824-wide viewport and zoom 1.5 give (824 - 24) × 1.5 = 1200; before layout,
        // a 1000-pixel image at zoom 1 gets width 1000.
        var baseWidth = viewportWidth > 0 ? viewportWidth - 24 : bitmap.PixelWidth;

        PreviewImage.Width = baseWidth * zoom;
    }

    private static ILogger? GetLogger()
    {
        try
        {
            // Looked up on each call; returns null when no logger factory is registered, so
            // callers skip logging.
            if (Ioc.Default.GetService(typeof(ILoggerFactory)) is ILoggerFactory factory)
            {
                return factory.CreateLogger(nameof(SourceFilePreviewControl));
            }
        }
        catch
        {
            // Ioc 未初始化或服务未注册时静默
        }

        return null;
    }
}
