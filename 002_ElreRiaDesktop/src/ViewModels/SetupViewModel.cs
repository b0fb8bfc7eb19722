/*
 * Drives a two-step first-run wizard. Step 1 collects the shop details and advances only when a
 * shop name is given; step 2 collects the owner account. Finishing validates the owner fields,
 * saves the shop settings, creates the owner, logs in with the same credentials and opens the
 * shell. The order matters because the login uses the account that was just created.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Assistant de premier démarrage : boutique puis propriétaire.</summary>
public sealed partial class SetupViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly AuthService _auth;
    private readonly SettingsService _settingsService;

    /// <summary>
    /// Value 1 shows the shop form and 2 the owner form; only Next and Back change it.
    /// </summary>
    [ObservableProperty] private int _step = 1;

    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private int _ticketWidth = 80;

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _confirm = "";

    [ObservableProperty] private string? _error;

    public SetupViewModel(MainViewModel main, AuthService auth, SettingsService settings)
    {
        _main = main;
        _auth = auth;
        _settingsService = settings;
    }

    [RelayCommand]
    private void Next()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(ShopName))
        {
            Error = "Indiquez le nom du commerce.";
            return;
        }

        Step = 2;
    }

    [RelayCommand]
    private void Back()
    {
        Error = null;
        Step = 1;
    }

    [RelayCommand]
    private Task FinishAsync() => RunAsync(async () =>
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(Username))
        {
            Error = "Choisissez un nom d'utilisateur.";
            return;
        }

        // The confirmation check runs before the length check, so a mismatch is reported even for
        // a short password; DisplayName is not validated here.
        if (Password != Confirm)
        {
            Error = "Les mots de passe ne correspondent pas.";
            return;
        }

        if (Password.Length < 6)
        {
            Error = "Le mot de passe du propriétaire doit contenir au moins 6 caractères.";
            return;
        }

        var shop = await _settingsService.GetAsync();
        shop.ShopName = ShopName.Trim();
        // Blank optional fields are stored as null rather than as empty strings; the shop name is
        // trimmed here but was only checked for non-blank content at step 1.
        shop.Address = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
        shop.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
        shop.TicketWidthMm = TicketWidth;
        await _settingsService.SaveInternalAsync(shop);

        await _auth.CreateOwnerAsync(Username, DisplayName, Password);
        await _auth.LoginAsync(Username, Password);
        Toasts.Success("Bienvenue dans ELRERIA !");
        await _main.ShowShellAsync();
    });
}
