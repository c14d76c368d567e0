/*
 * Provides a helper that opens a URL through the shell, an option model for picking an autopilot
 * mode, and PreviewMark, which turns PreviewMarkData into bindable position, size, colour and
 * label for a preview overlay. Set can be called again on an existing mark to update it in place.
 */
using System.Diagnostics;
using System.Runtime;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Desktop;
using Reflex.Localization;

namespace Reflex.ViewModels;

public sealed partial class MainViewModel : ObservableObject {
    /// <summary>Opens <paramref name="url"/> in the default browser.</summary>
    public static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}

public sealed partial class AutopilotModeOption(string key, string title, string hint, ICommand pick) : ObservableObject {
    public string Key { get; } = key;
    public string Title { get; } = title;
    public string Hint { get; } = hint;
    public ICommand Pick { get; } = pick;
    [ObservableProperty] private bool _isSelected;
}

public sealed partial class PreviewMark : ObservableObject {
    /// <summary>
    /// Freezing makes each brush immutable, so these shared statics can be used by every mark and
    /// across threads.
    /// </summary>
    private static readonly SolidColorBrush Green = Frozen(61, 220, 151), Gold = Frozen(255, 210, 122), Red = Frozen(255, 46, 85), Violet = Frozen(167, 139, 250), White = Frozen(255, 255, 255), Cyan = Frozen(46, 230, 255);
    private static Brush? _accent;
    /// <summary>
    /// The resource lookup happens once and is cached; Cyan is used when there is no application or
    /// no AccentBrush resource.
    /// </summary>
    private static Brush Accent => _accent ??= (Application.Current?.TryFindResource("AccentBrush") as Brush) ?? Cyan;
    private static SolidColorBrush Frozen(byte r, byte g, byte b) {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
    [ObservableProperty] private double _x, _y, _width, _height;
    public PreviewMark(PreviewMarkData m) => Set(m);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LabelShift))] private double _font = 12;
    /// <summary>
    /// The shift scales with font size, so at the default size of 12 the label sits 22.8 units
    /// above the mark.
    /// </summary>
    public double LabelShift => -(Font * 1.9);

    public void Set(PreviewMarkData m) {
        // Both sizes are floored at 2 so a zero or negative size still renders, for example W=0
        // becomes 2.
        X = m.X; Y = m.Y; Width = Math.Max(2, m.W); Height = Math.Max(2, m.H);
        IsAim = m.Kind == "aim";
        // A ring shows fill only when Value is non-negative; Fill is clamped to 0..1, so 1.4
        // becomes 1 (label 100%) and 0.456 gives 46%.
        HasFill = m.Kind == "ring" && m.Value >= 0;
        Fill = HasFill ? Math.Clamp(m.Value, 0, 1) : 0;
        (Brush, Label) = m.Kind switch {
            "zone"    => ((Brush)Green, ""),
            "perfect" => ((Brush)Gold, ""),
            "marker"  => (Accent, ""),
            "aim"     => ((Brush)White, ""),
            "ring"    => ((Brush)Violet, HasFill ? Loc.F("autopilot.mark_ring_fill", ("pct", (int)Math.Round(Fill * 100))) : Loc.T("autopilot.mark_ring")),
            "arrow"   => ((Brush)Red, (ArrowKey)(int)m.Value switch {
                ArrowKey.Left  => "← " + Loc.T("autopilot.key_left"),
                ArrowKey.Right => "→ " + Loc.T("autopilot.key_right"),
                ArrowKey.Up    => "↑ " + Loc.T("autopilot.key_up"),
                _              => "↓ " + Loc.T("autopilot.key_down"),
            }),
            _ => ((Brush)White, ""),
        };
    }
    [ObservableProperty] private string _label = "";
    [ObservableProperty] private Brush _brush = White;
    [ObservableProperty] private bool _isAim;
    [ObservableProperty] private double _fill;
    [ObservableProperty] private bool _hasFill;
    [ObservableProperty] private double _line = 2;
}
