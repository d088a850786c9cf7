/*
 * Covers its area with a tiled, rotated, semi-transparent image that lets clicks pass through,
 * rebuilding every tile whenever the control's size changes.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ZalvaRel;

/// <summary>满屏 Logo 水印（30% 不透明度、-20° 旋转平铺、不拦截点击）。</summary>
public sealed class Watermark : UserControl
{
    private readonly Canvas _c = new();
    private readonly BitmapImage _src = new(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "bg_logo.png")));

    public Watermark()
    {
        IsHitTestVisible = false;
        Content = _c;
        SizeChanged += (_, e) => Rebuild(e.NewSize);
    }

    private void Rebuild(Windows.Foundation.Size s)
    {
        _c.Children.Clear();
        // Sizes under 10 in either dimension leave the canvas empty.
        if (s.Width < 10 || s.Height < 10) return;
        // The clip hides the parts of the oversized rotated layer that spill outside the control.
        _c.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, s.Width, s.Height) };
        const double w = 190;
        const double h = w * 79 / 540; // 按原图 540x79 比例
        // The gaps of 50 horizontally and 64 vertically give a grid step of 240 × about 91.8.
        const double dx = w + 50;
        const double dy = h + 64;
        // The layer is a square with the control's diagonal as its side, centered on the control,
        // so it still covers every corner after rotation. For example, 1200×780 gives a side of
        // about 1431.
        var diag = Math.Sqrt(s.Width * s.Width + s.Height * s.Height);
        var layer = new Canvas
        {
            Width = diag,
            Height = diag,
            Opacity = 0.3,
            RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            RenderTransform = new RotateTransform { Angle = -20 },
        };
        Canvas.SetLeft(layer, (s.Width - diag) / 2);
        Canvas.SetTop(layer, (s.Height - diag) / 2);
        var row = 0;
        for (double y = 0; y < diag; y += dy)
        {
            // Odd rows shift by half a step to form a brick pattern, and starting one step left of
            // zero fills the left edge after rotation.
            var x0 = (row % 2 == 0 ? 0 : dx / 2) - dx;
            for (var x = x0; x < diag; x += dx)
            {
                var img = new Image { Width = w, Height = h, Source = _src };
                Canvas.SetLeft(img, x);
                Canvas.SetTop(img, y);
                layer.Children.Add(img);
            }

            row++;
        }

        _c.Children.Add(layer);
    }
}
