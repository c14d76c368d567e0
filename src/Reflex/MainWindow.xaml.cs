using System.Windows;
using App.Desktop;

namespace Reflex;

/// <summary>
/// The main window: the pages the access decision allows, with the notice stack over them.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(SettingsStore settings)
    {
        InitializeComponent();
        Width = settings.Settings.WindowWidth;
        Height = settings.Settings.WindowHeight;
        // Every resize is written back, debounced by the store's autosave.
        SizeChanged += (_, e) =>
        {
            settings.Settings.WindowWidth = e.NewSize.Width;
            settings.Settings.WindowHeight = e.NewSize.Height;
            settings.StartAutosave();
        };
    }

    /// <summary>
    /// Shows the pages when the decision allows, else the locked page, and brings the window up.
    /// </summary>
    public void Open(AccessDecision decision)
    {
        Tabs.Visibility = decision.Allowed ? Visibility.Visible : Visibility.Collapsed;
        Locked.Visibility = decision.Allowed ? Visibility.Collapsed : Visibility.Visible;
        Show();
        Activate();
    }
}
