/*
 * Builds WPF picture elements: a shared frozen camera geometry drawn as an icon, a corner badge, a
 * square thumbnail, a file-open dialog, and the Picker tile that swaps between a placeholder and
 * an image. Colors are set as resource references, so a theme change repaints existing elements.
 * The badge and the Picker share the private OnClick press-and-release logic.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Talrivo.Desktop.Data;
using Microsoft.Win32;

namespace Talrivo.Desktop.Ui;

/// <summary>Picture affordances: image picking, the corner badge, the camera icon and the square thumb.</summary>
public static class PictureUi
{
    /// <summary>
    /// Freezing makes the single geometry immutable, so every icon can share it.
    /// </summary>
    private static readonly Geometry CameraGeometry = Frozen(Geometry.Parse(
        "F0 M4,6 L7,6 L9,3.5 L15,3.5 L17,6 L20,6 Q22,6 22,8 L22,18 Q22,20 20,20 L4,20 Q2,20 2,18 L2,8 Q2,6 4,6 Z " +
        "M12,8.5 A4.5,4.5 0 1 0 12,17.5 A4.5,4.5 0 1 0 12,8.5 Z " +
        "M12,10.5 A2.5,2.5 0 1 1 12,15.5 A2.5,2.5 0 1 1 12,10.5 Z"));

    private static Geometry Frozen(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }

    public static Path CameraIcon(double size, string brushKey)
    {
        var path = new Path { Data = CameraGeometry, Width = size, Height = size, Stretch = Stretch.Uniform };
        // A resource reference rather than a fixed brush lets Theme.Apply recolor the icon after
        // creation.
        path.SetResourceReference(Shape.FillProperty, brushKey);
        return path;
    }

    /// <summary>Round green button pinned to a card's corner. Handles its own click so the card
    /// underneath never sees it.</summary>
    public static Border Badge(string tooltip, Action onClick)
    {
        var badge = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = Brushes.White, BorderThickness = new Thickness(1.5),
            Cursor = Cursors.Hand, ToolTip = tooltip,
            Child = CameraIcon(13, "BrandBrush"),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.25 }
        };
        badge.SetResourceReference(Border.BorderBrushProperty, "BrandBrush");
        OnClick(badge, onClick);
        return badge;
    }

    /// <summary>Square picture preview with a camera placeholder when there is no image.</summary>
    public static Border Thumb(BitmapSource? picture, double size)
    {
        // Without a picture the frame shows a soft brand background and a camera icon at 45% of
        // its size.
        var frame = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(8), ClipToBounds = true };
        if (picture == null)
        {
            frame.SetResourceReference(Border.BackgroundProperty, "BrandSoftBrush");
            frame.Child = CameraIcon(size * 0.45, "MutedBrush");
        }
        else
        {
            var image = new Image { Source = picture, Stretch = Stretch.Uniform };
            // Uniform stretch keeps the aspect ratio; high-quality scaling smooths downsized
            // photos.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            frame.Child = image;
        }
        return frame;
    }

    public static string? PickFile(Window owner, string title)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = ProductImages.FileFilter };
        // ShowDialog returns a nullable bool, and only true means a file was chosen; cancel gives
        // null.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>Click that does not steal a button/pill inside the element.</summary>
    private static void OnClick(UIElement element, Action action)
    {
        // The flag is captured by all three handlers, so a click needs both press and release on
        // the element. Leaving it in between cancels the click.
        var pressed = false;
        // Marking the press handled stops the bubbling event before it reaches ancestors such as
        // the card.
        element.MouseLeftButtonDown += (_, e) => { pressed = true; e.Handled = true; };
        element.MouseLeave += (_, _) => pressed = false;
        element.MouseLeftButtonUp += (_, e) => { if (!pressed) return; pressed = false; e.Handled = true; action(); };
    }

    /// <summary>The big "add image" tile: a dashed brand-colored frame with a camera and a caption.
    /// Swaps to the picture in place.</summary>
    public sealed class Picker
    {
        /// <summary>
        /// _frame holds whatever Show last put in it: a picture or the placeholder.
        /// </summary>
        private readonly Border _frame;
        private readonly Grid _view;

        public Picker(double size, string caption, Action onClick)
        {
            _view = new Grid
            {
                Width = size, Height = size, Cursor = Cursors.Hand, ToolTip = "Resim seç",
                Background = Brushes.Transparent
            };
            // A dashed, rounded, tinted rectangle sits behind the frame as the tile's outline.
            var border = new Rectangle
            {
                RadiusX = 10, RadiusY = 10, StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 }
            };
            border.SetResourceReference(Shape.StrokeProperty, "BrandBrush");
            border.SetResourceReference(Shape.FillProperty, "BrandHoverBrush");

            // The 4-unit margin keeps the content inside the dashed stroke.
            _frame = new Border { Margin = new Thickness(4), CornerRadius = new CornerRadius(8), ClipToBounds = true };

            _view.Children.Add(border);
            _view.Children.Add(_frame);

            // Caption must be set before Show(null), which reads it for the placeholder label.
            Caption = caption;
            Show(null);
            OnClick(_view, onClick);
        }

        private string Caption { get; }

        public FrameworkElement View => _view;

        public void Show(BitmapSource? picture)
        {
            if (picture != null)
            {
                var image = new Image { Source = picture, Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                _frame.Child = image;
                return;
            }

            var hint = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
            };
            // The icon is capped at 26 units: a 60-unit tile gets 21.6, while 100 gets 26.
            hint.Children.Add(PictureUi.CameraIcon(Math.Min(26, _view.Width * 0.36), "BrandBrush"));
            var label = new TextBlock
            {
                Text = Caption, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "BrandDarkBrush");
            hint.Children.Add(label);
            // Replacing the child discards any previously shown picture.
            _frame.Child = hint;
        }
    }
}
