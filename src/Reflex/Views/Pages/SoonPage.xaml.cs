/*
 * Placeholder page whose icon, heading, eyebrow, pitch and three points are dependency properties.
 * Markup that places the page can set or bind them, and the page's own markup can display them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Reflex.Views.Pages;

public partial class SoonPage : UserControl
{
    public SoonPage() => InitializeComponent();

    /// <summary>
    /// Registered without metadata, so each of these properties defaults to null until it is set.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(ImageSource), typeof(SoonPage));
    public static readonly DependencyProperty HeadingProperty =
        DependencyProperty.Register(nameof(Heading), typeof(string), typeof(SoonPage));
    public static readonly DependencyProperty EyebrowProperty =
        DependencyProperty.Register(nameof(Eyebrow), typeof(string), typeof(SoonPage));
    public static readonly DependencyProperty PitchProperty =
        DependencyProperty.Register(nameof(Pitch), typeof(string), typeof(SoonPage));
    /// <summary>
    /// Three fixed slots rather than a list, so the page holds at most three points.
    /// </summary>
    public static readonly DependencyProperty Point1Property =
        DependencyProperty.Register(nameof(Point1), typeof(string), typeof(SoonPage));
    public static readonly DependencyProperty Point2Property =
        DependencyProperty.Register(nameof(Point2), typeof(string), typeof(SoonPage));
    public static readonly DependencyProperty Point3Property =
        DependencyProperty.Register(nameof(Point3), typeof(string), typeof(SoonPage));

    /// <summary>
    /// WPF sets and binds these through the registered properties directly, not through these
    /// wrappers, so logic added to a setter would not run for XAML-assigned values.
    /// </summary>
    public ImageSource Icon { get => (ImageSource)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public string Heading { get => (string)GetValue(HeadingProperty); set => SetValue(HeadingProperty, value); }
    public string Eyebrow { get => (string)GetValue(EyebrowProperty); set => SetValue(EyebrowProperty, value); }
    public string Pitch { get => (string)GetValue(PitchProperty); set => SetValue(PitchProperty, value); }
    public string Point1 { get => (string)GetValue(Point1Property); set => SetValue(Point1Property, value); }
    public string Point2 { get => (string)GetValue(Point2Property); set => SetValue(Point2Property, value); }
    public string Point3 { get => (string)GetValue(Point3Property); set => SetValue(Point3Property, value); }
}
