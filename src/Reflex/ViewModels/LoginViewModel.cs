/*
 * Drives a sign-in screen by submitting typed credentials through LoginAsync or resuming a stored
 * session through TryResumeAsync. Both paths end in Finish, which raises LoggedIn on success or
 * sets Error otherwise. IsBusy blocks both commands while a request runs and is reset in finally
 * even if the call throws. The saved username is read once at construction and prefills Username.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reflex.Authentication;
using Reflex.Models;

namespace Reflex.ViewModels;

public sealed partial class LoginViewModel : ObservableObject {
    private readonly AccountService _account;

    public event Action<LicenseSession, string?>? LoggedIn;

    [ObservableProperty] private string _username = "";
    /// <summary>
    /// Each change re-evaluates CanAct for both commands, so they are disabled while a request is
    /// in flight.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand)), NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string _error = "";
    [ObservableProperty] private bool _remember = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSaved))] private string? _savedUsername;
    /// <summary>
    /// The private getter means only this class can read the password back.
    /// </summary>
    public string Password { private get; set; } = "";
    public bool HasError => Error.Length > 0;
    public bool HasSaved => !string.IsNullOrEmpty(SavedUsername);

    public LoginViewModel(AccountService account) {
        _account = account;
        SavedUsername = account.SavedUsername;
        Username = SavedUsername ?? "";
    }

    private bool CanAct() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task SignInAsync() {
        IsBusy = true;
        Error = "";
        try { Finish(await _account.LoginAsync(Username, Password, Remember)); }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task ContinueAsync() {
        IsBusy = true;
        Error = "";
        try {
            var result = await _account.TryResumeAsync();
            // Only a missing or expired session clears the saved account from the view; other
            // failures keep it offered.
            if (result is { IsOk: false, Code: AuthResultCode.NoSavedSession or AuthResultCode.SessionExpired })
                SavedUsername = null;
            Finish(result);
        } finally { IsBusy = false; }
    }

    private void Finish(AuthResult result) {
        // Success needs both IsOk and a non-null Session; an OK result without a session falls
        // through to the error path.
        if (result.IsOk && result.Session is { } s) LoggedIn?.Invoke(s, result.Message);
        else Error = result.Message ?? "Couldn't sign in. Try again.";
    }

    [RelayCommand] private void UseAnotherAccount() { SavedUsername = null; Username = ""; }
    [RelayCommand] private static void ForgotPassword() => MainViewModel.Open(AuthConfig.ForgotPasswordUrl.ToString());
    [RelayCommand] private static void GetPulse() => MainViewModel.Open(AuthConfig.ServerUrl.ToString());
}
