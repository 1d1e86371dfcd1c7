using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GallaVan.Models;
using GallaVan.Services;

namespace GallaVan.ViewModels;

/// <summary>
/// The sign-in / register form and the session behind it: AuthService talks to the server,
/// CredentialStore keeps the refresh token when the player asked to be remembered.
/// </summary>
public partial class AuthViewModel : ViewModelBase
{
    private readonly AuthService _service;
    private readonly CredentialStore _store;
    private DispatcherTimer? _cooldownTimer;

    /// <summary>
    /// What was last stored; compared after each server call so a rotated refresh token is saved
    /// again.
    /// </summary>
    private StoredSession? _session;

    public AuthViewModel()
        : this(new AuthService(), new CredentialStore()) { }

    public AuthViewModel(AuthService service, CredentialStore store)
    {
        _service = service;
        _store = store;
        // The cooldown label is built from a template, so it is rebuilt on a language switch.
        Loc.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ResendLabel));
    }

    /// <summary>Raised on every change of <see cref="IsSignedIn"/>.</summary>
    public event Action? SessionChanged;

    private static LocalizationService Loc => LocalizationService.Instance;

    [ObservableProperty]
    private bool _isSignedIn;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _username = string.Empty;

    /// <summary>yyyy-MM-dd, sent as typed; the server judges it.</summary>
    [ObservableProperty]
    private string _birthDate = string.Empty;

    [ObservableProperty]
    private bool _marketingOptIn;

    [ObservableProperty]
    private bool _rememberMe;

    [ObservableProperty]
    private bool _isRegisterMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanResend))]
    [NotifyCanExecuteChangedFor(nameof(ResendVerificationCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInfo))]
    private string _infoText = string.Empty;

    [ObservableProperty]
    private string _signedInName = string.Empty;

    [ObservableProperty]
    private bool _isVerificationPending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanResend), nameof(ResendLabel))]
    [NotifyCanExecuteChangedFor(nameof(ResendVerificationCommand))]
    private int _resendCooldown;

    public bool CanRemember => CredentialStore.IsPersistenceAvailable;

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public bool HasInfo => !string.IsNullOrEmpty(InfoText);

    public bool CanResend => ResendCooldown <= 0 && !IsBusy;

    public string ResendLabel =>
        ResendCooldown > 0
            ? string.Format(Loc["auth.resend.cooldown"], ResendCooldown)
            : Loc["auth.resend.button"];

    partial void OnIsSignedInChanged(bool value) => SessionChanged?.Invoke();

    /// <summary>
    /// Resumes a remembered session at start-up. A refused refresh token is forgotten; a network
    /// failure keeps it for the next start.
    /// </summary>
    public async Task TryRestoreSessionAsync()
    {
        var saved = _store.Load();

        if (saved == null)
        {
            return;
        }

        IsBusy = true;
        _session = saved;
        RememberMe = true;

        try
        {
            var resumed = await _service.ResumeAsync(saved.RefreshToken);
            // The old token is spent once the refresh succeeded, even if the profile call fails.
            SaveIfRotated();
            var profile = resumed.IsSuccess ? await _service.GetProfileAsync() : null;

            if (profile is { IsSuccess: true, Value: { } p })
            {
                Enter(p);
                return;
            }

            var error = profile?.Error ?? resumed.Error;

            if (error is AuthErrorCode.SessionExpired or AuthErrorCode.Unauthorized)
            {
                _store.Clear();
                _session = null;
            }

            Fail(error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The game's environment for one launch; null, with <see cref="ErrorText"/> set, when no
    /// launch ticket can be had.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> BuildGameEnvironmentAsync()
    {
        var ticket = await _service.CreateLaunchTicketAsync();
        SaveIfRotated();

        if (ticket is not { IsSuccess: true, Value: { } t })
        {
            Fail(ticket.Error);

            // A refused session cannot be resumed later either.
            if (ticket.Error is AuthErrorCode.SessionExpired or AuthErrorCode.Unauthorized)
            {
                _service.SignOutLocal();
                _store.Clear();
                _session = null;
                IsSignedIn = false;
            }

            return null;
        }

        return new Dictionary<string, string>
        {
            ["OBBETEC_LAUNCH_TICKET"] = t.Ticket,
            ["OBBETEC_ACCOUNT_ID"] = t.AccountId,
        };
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        Begin();

        try
        {
            var login = await _service.LoginAsync(Email.Trim(), Password, Loc.CurrentCode);

            if (!login.IsSuccess)
            {
                Fail(login.Error);
                return;
            }

            var profile = await _service.GetProfileAsync();

            if (profile is { IsSuccess: true, Value: { } p })
            {
                Enter(p);
            }
            else
            {
                Fail(profile.Error);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RegisterAsync()
    {
        Begin();

        try
        {
            var result = await _service.RegisterAsync(
                Email.Trim(),
                Username.Trim(),
                Password,
                BirthDate.Trim(),
                MarketingOptIn,
                Loc.CurrentCode
            );

            if (!result.IsSuccess)
            {
                Fail(result.Error);
                return;
            }

            // The account stays unverified until the mailed link is opened; the form waits in
            // sign-in mode with resend at hand.
            InfoText = Loc["auth.info.registered"];
            IsRegisterMode = false;
            IsVerificationPending = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanResend))]
    private async Task ResendVerificationAsync()
    {
        Begin();

        try
        {
            var result = await _service.ResendVerificationAsync(Email.Trim());

            if (result.IsSuccess)
            {
                InfoText = Loc["auth.info.verification_sent"];
                StartCooldown(AuthService.ResendCooldownSeconds);
                return;
            }

            Fail(result.Error);

            if (result.Error == AuthErrorCode.RateLimited)
            {
                StartCooldown(result.RetryAfter);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        Begin();

        try
        {
            // LogoutAsync clears the local session whatever the server answers.
            await _service.LogoutAsync();
        }
        finally
        {
            IsBusy = false;
        }

        _store.Clear();
        _session = null;
        Email = Password = Username = BirthDate = SignedInName = string.Empty;
        MarketingOptIn = IsVerificationPending = false;
        IsSignedIn = false;
    }

    [RelayCommand]
    private void ShowRegister()
    {
        ErrorText = InfoText = string.Empty;
        IsRegisterMode = true;
    }

    [RelayCommand]
    private void ShowSignIn()
    {
        ErrorText = InfoText = string.Empty;
        IsRegisterMode = false;
    }

    private void Begin()
    {
        IsBusy = true;
        ErrorText = InfoText = string.Empty;
    }

    private void Fail(AuthErrorCode code)
    {
        ErrorText = Loc[AuthErrors.LocaleKey(code)];

        if (code == AuthErrorCode.EmailNotVerified)
        {
            IsVerificationPending = true;
        }
    }

    private void Enter(AccountProfile profile)
    {
        _session = new StoredSession(
            _service.CurrentRefreshToken ?? string.Empty,
            profile.Id,
            profile.Username,
            profile.Email
        );
        _store.Save(_session, RememberMe);
        SignedInName = profile.Username;
        Password = string.Empty;
        IsVerificationPending = false;
        IsSignedIn = true;
    }

    /// <summary>
    /// Refresh tokens rotate on every refresh, so a remembered one is replaced once the service
    /// holds a newer one.
    /// </summary>
    private void SaveIfRotated()
    {
        if (_session != null && _service.CurrentRefreshToken is { } token && token != _session.RefreshToken)
        {
            _session = _session with { RefreshToken = token };
            _store.Save(_session, RememberMe);
        }
    }

    private void StartCooldown(int seconds)
    {
        ResendCooldown = seconds;

        if (seconds <= 0)
        {
            return;
        }

        if (_cooldownTimer == null)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) =>
            {
                if (--ResendCooldown <= 0)
                {
                    timer.Stop();
                }
            };
            _cooldownTimer = timer;
        }

        _cooldownTimer.Start();
    }
}
