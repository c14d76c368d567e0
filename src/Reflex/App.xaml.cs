using System.ComponentModel;
using System.Windows;
using App.Desktop;
using Reflex.Authentication;
using Reflex.Localization;
using Reflex.Models;
using Reflex.ViewModels;
using Reflex.Views;

namespace Reflex;

/// <summary>
/// The start: creates the program's parts once for the run and hands them to each other.
/// </summary>
public partial class App : Application
{
    private readonly NoticeCenter _notices = new();
    private SingleInstanceGuard? _guard;
    private SettingsStore? _settings;
    private AccountService? _account;
    private LoginViewModel? _loginModel;
    private LoginWindow? _login;
    private MainWindow? _main;
    private TrayIcon? _tray;
    private bool _quitting;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _guard = new SingleInstanceGuard(TimeSpan.FromSeconds(2));
        if (!_guard.IsFirstInstance)
        {
            // Another copy runs: bring it forward and leave.
            _guard.Signal();
            Quit();
            return;
        }
        _guard.ListenForActivation(() => Dispatcher.InvokeAsync(BringForward));

        if (e.Args.Contains(SelfUpdater.UpdatedFlag))
            SelfUpdater.ScheduleDeleteOnExit();

        _settings = new SettingsStore();
        Loc.Use(null);
        Resources["AccentBrush"] = ThemeManager.ParseBrush(ThemeCatalog.Get(_settings.Settings.Theme).Accent);

        if (SelfUpdater.CanSelfUpdate)
        {
            using var updater = new SelfUpdater();
            var update = new UpdateWindow(updater);
            update.Show();
            bool restart = await update.RunAsync();
            update.Close();
            if (restart)
            {
                SelfUpdater.Restart();
                Quit();
                return;
            }
        }

        _account = new AccountService();
        _account.SessionRevoked += message => Dispatcher.InvokeAsync(() => OnSessionRevoked(message));
        _loginModel = new LoginViewModel(_account);
        _loginModel.LoggedIn += (session, message) => _ = EnterAsync(session, message);
        _login = new LoginWindow(_loginModel);
        // The sign-in window closed by the user, before any sign-in, ends the program.
        _login.Closed += (_, _) => Quit();
        _main = new MainWindow(_settings);
        _main.NoticeStack.ItemsSource = _notices.Items;
        _main.Closing += OnMainClosing;
        _login.Show();
    }

    /// <summary>
    /// After a sign-in: the loading screen runs the account check, then the main window opens on
    /// what the account may use.
    /// </summary>
    private async Task EnterAsync(LicenseSession session, string? message)
    {
        _login!.Hide();
        var loading = new LoadingWindow(session.Username);
        loading.Show();
        Task<AccountInfoBody?> check = _account!.GetAccountInfoAsync();
        await loading.PlayAsync(check);
        AccessDecision decision = AccessEvaluator.Evaluate(check.IsCompletedSuccessfully ? check.Result : null);
        await loading.FadeAsync();
        loading.Close();

        _main!.Open(decision);
        if (_tray is null)
        {
            _tray = new TrayIcon();
            _tray.OpenRequested += BringForward;
            _tray.QuitRequested += Quit;
            if (_settings!.LoadProblem is { } problem)
                _notices.Show(NoticeLevel.Warning, problem);
            if (_settings.TakePendingNotice() is { } notice)
                _notices.Show(NoticeLevel.Info, notice);
        }
        if (message is not null)
            _notices.Show(NoticeLevel.Warning, message);
    }

    /// <summary>
    /// The session ended by itself: back to the sign-in window, which says why.
    /// </summary>
    private void OnSessionRevoked(string message)
    {
        _main?.Hide();
        _login!.ClearPassword();
        _loginModel!.Error = message;
        _login.Show();
        _login.Activate();
    }

    private void BringForward()
    {
        Window? window = _account?.IsLoggedIn == true ? _main : _login;
        if (window is null)
            return;
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void OnMainClosing(object? sender, CancelEventArgs e)
    {
        if (_quitting)
            return;
        e.Cancel = true;
        if (_settings!.Settings.CloseToTray)
            _main!.Hide();
        else
            Quit();
    }

    private void Quit()
    {
        if (_quitting)
            return;
        _quitting = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A pending settings save runs here.
        _settings?.Dispose();
        _account?.Dispose();
        _tray?.Dispose();
        _guard?.Dispose();
        base.OnExit(e);
    }
}
