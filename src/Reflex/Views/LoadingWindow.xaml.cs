/*
 * Shows a sign-in splash window with a greeting, an animated logo, drifting speckles and a
 * progress bar that moves through three fixed captions on a timer. PlayAsync plays those steps,
 * then waits for the caller's task and finishes on "Ready" with a full bar. FadeAsync then fades
 * the stage and the speckle layer out. Quick mode shortens every pause. The intro and speckle
 * animations start only once the window has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Reflex.Views;

public partial class LoadingWindow : Window
{
    /// <summary>
    /// Full bar width in pixels; Fill scales fractions by it, so 0.52 becomes 145.6.
    /// </summary>
    private const double BarWidth = 280;
    private readonly bool _quick;

    public LoadingWindow(string username, bool quick = false)
    {
        InitializeComponent();
        _quick = quick;
        Hello.Text = string.IsNullOrWhiteSpace(username) ? "Welcome" : "Welcome, " + username;
        // Deferred to Loaded so the named elements exist and Sparks can read the window's measured
        // size.
        Loaded += (_, _) => { Intro(); Sparks(); };
    }

    /// Runs the fixed sign-in timeline, then waits for the shared check.
    public async Task PlayAsync(Task work)
    {
        // Three steps give about 2.34 s of timeline normally, or 0.72 s in quick mode, before the
        // work is awaited.
        int stepMs = _quick ? 240 : 780;
        (string Text, double Target)[] steps =
        {
            ("Signing you in", 0.24), ("Checking your access", 0.52), ("Warming up the engine", 0.82)
        };

        foreach (var (text, target) in steps)
        {
            Step.Text = text;
            Fill(target, stepMs);
            await Task.Delay(stepMs);
        }

        // The work runs alongside the timeline and only adds delay if still unfinished; its
        // failure is swallowed so the window always reaches "Ready".
        try { await work; } catch { }
        Step.Text = "Ready";
        Step.Foreground = (Brush)FindResource("AccentBrush");
        Fill(1, 240);
        await Task.Delay(_quick ? 260 : 480);
    }

    public async Task FadeAsync()
    {
        // Each fade has no From value, so it starts at the current opacity and ends at 0.
        Stage.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(220)));
        Dust.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(220)));
        // Waits 10 ms longer than the 220 ms fades so they have finished before the caller
        // continues.
        await Task.Delay(230);
    }

    /// <summary>
    /// Without a From value each call starts from the bar's current animated width, so steps chain
    /// smoothly even if the previous fill has not finished.
    /// </summary>
    private void Fill(double part, int ms) =>
        Bar.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(part * BarWidth, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });

    private void Intro()
    {
        // One animation drives both axes so the logo scales uniformly; BackEase makes it overshoot
        // slightly past 1 before settling.
        var grow = new DoubleAnimation(.8, 1, TimeSpan.FromMilliseconds(620))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .45 }
        };
        LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        LogoHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(380)));
        // The text starts fading in 220 ms after the logo, finishing at 640 ms.
        Words.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)) { BeginTime = TimeSpan.FromMilliseconds(220) });
    }

    /// Faint speckles drifting upward behind the card.
    private void Sparks()
    {
        var rng = new Random();
        var fill = (Brush)FindResource("AccentBrush");
        // Falls back to 600 by 400 when the window has not been measured yet.
        double width = Math.Max(ActualWidth, 600), height = Math.Max(ActualHeight, 400);

        for (int i = 0; i < 26; i++)
        {
            double size = 1.5 + rng.NextDouble() * 2.5;
            var shift = new TranslateTransform();
            var dot = new Ellipse { Width = size, Height = size, Fill = fill, Opacity = 0, RenderTransform = shift };
            Canvas.SetLeft(dot, rng.NextDouble() * width);
            // Start height ranges from 25% to 105% of the height; at 400 that is 100 to 420, so
            // some dots begin below the bottom edge.
            Canvas.SetTop(dot, height * (.25 + rng.NextDouble() * .8));
            Dust.Children.Add(dot);

            var lifetime = TimeSpan.FromSeconds(3.5 + rng.NextDouble() * 4);
            var begin = TimeSpan.FromSeconds(rng.NextDouble() * 3);

            shift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, -(140 + rng.NextDouble() * 220), lifetime)
                { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever });
            // Opacity runs for half the lifetime and auto-reverses, so each dot fades in and out
            // once per upward drift, peaking between 0.25 and 0.70.
            dot.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, .25 + rng.NextDouble() * .45, TimeSpan.FromTicks(lifetime.Ticks / 2))
                { BeginTime = begin, AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}
