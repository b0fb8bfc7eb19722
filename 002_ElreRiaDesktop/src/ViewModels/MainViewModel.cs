using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;
using ElreRia.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace ElreRia.Desktop.ViewModels;

/// <summary>
/// Écran principal de la fenêtre : bascule entre activation de licence, création du propriétaire
/// et connexion, puis affiche la coquille une fois la session ouverte.
/// </summary>
public sealed partial class MainViewModel(
    IServiceProvider services, LicenseService license, AuthService auth) : ViewModelBase
{
    [ObservableProperty] private object? _screen;

    public Toasts ToastHost => Toasts;

    /// <summary>Point d'entrée après le chargement de la base : la licence gouverne tout le reste.</summary>
    public async Task StartAsync()
    {
        var check = await license.CheckAsync();
        // While the licence check fails, only the activation screen is shown and login and setup
        // stay out of reach.
        if (!check.IsValid) { Screen = new ActivationViewModel(this, license, check); return; }
        await AfterLicenseAsync();
    }

    /// <summary>Licence valide : création du propriétaire au premier lancement, sinon connexion.</summary>
    public async Task AfterLicenseAsync()
    {
        // With no owner yet, setup comes first, and login is offered only once an owner exists.
        if (await auth.HasOwnerAsync())
            await ShowLoginScreenAsync();
        else
            Screen = services.GetRequiredService<SetupViewModel>();
    }

    private async Task ShowLoginScreenAsync()
    {
        var login = services.GetRequiredService<LoginViewModel>();
        await login.LoadAsync();
        Screen = login;
    }

    public async Task ShowShellAsync()
    {
        var shell = services.GetRequiredService<ShellViewModel>();
        // The shell is shown before InitializeAsync runs, so its menu and page fill in after it
        // appears.
        Screen = shell;
        await shell.InitializeAsync();
    }

    /// <summary>Retour à l'écran de connexion (déconnexion volontaire).</summary>
    public async Task ShowLoginAsync()
    {
        // The point-of-sale page gets to hold its work before the session is closed, because that
        // step may still need the current user.
        await services.GetRequiredService<PosViewModel>().HoldForExitAsync();
        auth.Logout();
        await ShowLoginScreenAsync();
    }
}

/// <summary>Saisie ou remplacement de la licence : affiche le code PC à transmettre au vendeur.</summary>
public sealed partial class ActivationViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly LicenseService _license;

    public ActivationViewModel(MainViewModel main, LicenseService license, LicenseCheck check)
    {
        _main = main;
        _license = license;
        StatusMessage = check.Message;
        // Shop name and expiry date are shown only when the failed check still came with licence
        // data.
        LicensedTo = check.Data is { } d ? $"{d.ShopName} — expirée le {d.ExpiryDate:dd/MM/yyyy}" : null;
    }

    public string MachineCode => _license.MachineCode;
    public string StatusMessage { get; }
    public string? LicensedTo { get; }

    [RelayCommand]
    private void CopyCode()
    {
        System.Windows.Clipboard.SetText(MachineCode);
        Toasts.Success("Code PC copié.");
    }

    [RelayCommand]
    private Task ImportAsync() => RunAsync(async () =>
    {
        var path = Dialogs.OpenFile(
            "Licence ELRERIA (*.modaclic)|*.modaclic", "Importer le fichier de licence");
        // A cancelled file dialog ends the import with no message.
        if (path is null) return;
        var check = await _license.ImportAsync(path);
        // A rejected file throws a BusinessException carrying the check message, which stops the
        // import before it moves on to setup or login.
        if (!check.IsValid) throw new BusinessException(check.Message);
        Toasts.Success($"Licence activée pour {check.Data!.ShopName}.");
        await _main.AfterLicenseAsync();
    });
}
