/*
 * Backs the sign-in screen. LoadAsync fills the shop name from saved settings. The login command
 * passes the typed credentials to the authentication service, then either shows its business error
 * or switches the main view model to the shell.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Écran de connexion.</summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AuthService _auth;
    private readonly SettingsService _settingsService;
    private readonly LicenseService _license;

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _shopName = "";

    public LoginViewModel(MainViewModel main, AuthService auth, SettingsService settings, LicenseService license)
    {
        _main = main;
        _auth = auth;
        _settingsService = settings;
        _license = license;
    }

    /// <summary>
    /// Shows the shop name and expiry label only when a current license exists, is valid and
    /// carries data; in every other case it falls back to the bare label.
    /// </summary>
    public string LicenseText
    {
        get
        {
            var lic = _license.Current;
            if (lic is not null && lic.IsValid && lic.Data is { } data)
            {
                return "Licence active · " + data.ShopName + " · " + data.ExpiryLabel;
            }

            return "Licence";
        }
    }

    public async Task LoadAsync()
    {
        var shop = await _settingsService.GetAsync();
        ShopName = shop.ShopName;
    }

    [RelayCommand]
    private Task LoginAsync() => RunAsync(async () =>
    {
        Error = null;
        try
        {
            await _auth.LoginAsync(Username, Password);
        }
        catch (BusinessException ex)
        {
            Error = ex.Message;
            Password = "";
            return;
        }

        // The password is cleared on success as well as on failure, so the typed password does not
        // stay bound after an attempt.
        Password = "";
        await _main.ShowShellAsync();
    });
}
