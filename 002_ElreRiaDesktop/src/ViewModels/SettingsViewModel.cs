/*
 * Settings page model: on each navigation it loads the stored shop settings, root categories,
 * installed printers, backup files and licence state into bindable properties, and the form edits
 * only those properties until a command writes them back. BuildAsync validates the text-bound
 * numbers and copies the stored settings with the edited values applied. SaveAsync and
 * TestPrintAsync both use that copy. Maintenance commands cover manual and USB backups, integrity
 * checks, restore with an application restart, a full activity reset behind two confirmations,
 * licence import and password change, most of them run through RunAsync, whose boolean result
 * gates the follow-up steps.
 */
using System.IO;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;
using ElreRia.Infrastructure;
using ElreRia.Licensing;

namespace ElreRia.Desktop.ViewModels;

/// <summary>
/// Paramètres de l'application : commerce, ticket, imprimante et maintenance.
/// </summary>
[RequiresPermission(Permission.Settings)]
public sealed partial class SettingsViewModel : ViewModelBase, INavigable
{
    /// <summary>
    /// Sentinel entry shown in both printer lists; BuildAsync stores it as a null printer name, and
    /// OnNavigatedToAsync maps a null name back to it.
    /// </summary>
    public const string DefaultPrinter = "Imprimante par défaut de Windows";

    private SettingsService settings;
    private ReceiptPrinter printer;
    private BackupService backups;
    private AppPaths paths;
    private LicenseService license;
    private AuthService auth;
    private ShellViewModel shell;
    private TimeProvider clock;
    private CatalogService catalog;
    private AdminService admin;
    private UserSession session;

    public SettingsViewModel(
        SettingsService settings,
        ReceiptPrinter printer,
        BackupService backups,
        AppPaths paths,
        LicenseService license,
        AuthService auth,
        ShellViewModel shell,
        TimeProvider clock,
        CatalogService catalog,
        AdminService admin,
        UserSession session)
    {
        this.settings = settings;
        this.printer = printer;
        this.backups = backups;
        this.paths = paths;
        this.license = license;
        this.auth = auth;
        this.shell = shell;
        this.clock = clock;
        this.catalog = catalog;
        this.admin = admin;
        this.session = session;
    }

    /// <summary>
    /// False when nobody is logged in, because the null-conditional yields null and null is not
    /// equal to true.
    /// </summary>
    public bool IsOwner => session.Current?.IsOwner == true;

    [RelayCommand]
    private async Task ResetActivityAsync()
    {
        // The first dialog can be cancelled with no effect; only after it is accepted does the
        // typed-word check run.
        if (!Dialogs.Confirm(
            "Tout supprimer",
            "Toutes les ventes, achats, retours, caisses et mouvements de stock seront effacés et tous les stocks remis à 0.\n\nCette action est irréversible (une sauvegarde est faite avant).",
            "Continuer",
            danger: true))
            return;

        // Une seconde confirmation explicite avant l'effacement définitif.
        string? typed = Dialogs.Prompt(
            "Confirmation finale",
            "Pour confirmer, tapez le mot SUPPRIMER en majuscules.",
            "Confirmation");
        // A null result means the prompt was dismissed, so it returns silently; any other text
        // must match exactly and case-sensitively, so "supprimer" is rejected with an error toast.
        if (typed == null) return;
        if (typed != "SUPPRIMER")
        {
            Toasts.Error("Confirmation incorrecte : rien n'a été supprimé.");
            return;
        }

        // The lambda captures the returned backup path; RunAsync reports failure as false, and the
        // method then stops before the list reload and the success dialog.
        string? backup = null;
        if (!await RunAsync(async () => backup = await admin.ResetActivityAsync())) return;

        // Reloaded so the safety backup made by the reset appears in the list before its path is
        // shown.
        LoadBackups();
        Dialogs.Alert(
            "Remise à zéro effectuée",
            "L'activité a été effacée et les stocks remis à 0.\n\nSauvegarde de sécurité :\n" + backup,
            MessageKind.Success);
        // Stock levels changed, so the shell's alerts are recomputed.
        await shell.RefreshAlertsAsync();
    }

    /// <summary>Catégories principales avec leur état d'affichage sur l'accueil.</summary>
    public ObservableCollection<HomeCategoryOption> HomeCategories { get; } = [];

    [RelayCommand]
    private void ShowAllHomeCategories()
    {
        // Only the in-memory toggles change here; the hidden IDs are derived from them in
        // BuildAsync and persisted only by SaveAsync.
        foreach (var category in HomeCategories)
            category.IsVisible = true;
    }

    [RelayCommand]
    private void HideAllHomeCategories()
    {
        foreach (var category in HomeCategories)
            category.IsVisible = false;
    }

    /// <summary>Une catégorie principale et son interrupteur d'affichage sur l'accueil.</summary>
    public sealed partial class HomeCategoryOption(Category category, bool visible) : ObservableObject
    {
        /// <summary>
        /// Values are copied once from the category at construction, so later edits to that
        /// Category object do not show here.
        /// </summary>
        public int Id { get; } = category.Id;
        public string Name { get; } = category.Name;
        public string? Icon { get; } = category.Icon;
        public string? Color { get; } = category.Color;
        /// <summary>
        /// The initial state comes from the constructor argument; the generated IsVisible property
        /// notifies the bound switch.
        /// </summary>
        [ObservableProperty] private bool isVisible = visible;
    }

    public ObservableCollection<string> Printers { get; } = [];
    public ObservableCollection<BackupRow> Backups { get; } = [];

    public string DataRoot => paths.Root;
    public string MachineCode => license.MachineCode;
    /// <summary>
    /// A null or blank folder means the internal backup directory; OnBackupFolderChanged raises
    /// this property's change because it is computed.
    /// </summary>
    public string BackupFolderDisplay => string.IsNullOrWhiteSpace(BackupFolder)
        ? "Dossier interne (" + paths.BackupsDir + ")"
        : BackupFolder;

    /// <summary>
    /// Runs on every visit and overwrites any unsaved edits with the stored values.
    /// </summary>
    public async Task OnNavigatedToAsync(object? parameter)
    {
        var s = await settings.GetAsync();
        ShopName = s.ShopName;
        Address = s.Address ?? "";
        Phone = s.Phone ?? "";
        LogoPath = s.LogoPath;
        Currency = s.Currency;

        // Catégories principales de l'accueil : seules les racines.
        HomeCategories.Clear();
        // Only root categories (no parent) are offered; each one starts visible unless its ID is
        // in the stored hidden list.
        var categories = (await catalog.ListCategoriesAsync(false))
            .Where(c => c.ParentId == null);
        foreach (var c in categories)
            HomeCategories.Add(new HomeCategoryOption(c, !s.HiddenHomeCategoryIds.Contains(c.Id)));

        // The sentinel comes first, then printers found on a thread-pool thread so the UI is not
        // blocked.
        Printers.Clear();
        Printers.Add(DefaultPrinter);
        foreach (var p in await Task.Run(ReceiptPrinter.AvailablePrinters))
            Printers.Add(p);
        // A saved printer that is no longer installed is appended so the selection still matches
        // an item; for example, saved "X" gives [default, installed printers…, X].
        if (s.PrinterName is { } saved && !Printers.Contains(saved))
            Printers.Add(saved);
        SelectedPrinter = s.PrinterName ?? DefaultPrinter;
        TicketWidth = s.TicketWidthMm;
        PrintAutomatically = s.PrintAutomatically;
        ReceiptFooter = s.ReceiptFooter;
        LowStockAlerts = s.LowStockAlerts;
        // Checked after the receipt printer was added, so when both saved names are the same it is
        // listed once.
        if (s.LabelPrinterName is { } savedLabel && !Printers.Contains(savedLabel))
            Printers.Add(savedLabel);
        SelectedLabelPrinter = s.LabelPrinterName ?? DefaultPrinter;
        // Numbers are shown as text so BuildAsync can reject bad input instead of failing in the
        // binding.
        LabelWidthText = s.LabelWidthMm.ToString();
        LabelHeightText = s.LabelHeightMm.ToString();
        BlockOutOfStockSales = s.BlockOutOfStockSales;
        ScanDuplicateMsText = s.ScanDuplicateMs.ToString();
        AutoBackupEnabled = s.AutoBackupEnabled;
        AutoBackupHoursText = s.AutoBackupHours.ToString();
        BackupKeepCountText = s.BackupKeepCount.ToString();
        BackupFolder = s.BackupFolder;
        LastBackupAt = s.LastBackupAt;

        LoadBackups();
        // Uses the licence check already held by the service, and runs a new check only when there
        // is none.
        ShowLicense(license.Current ?? await license.CheckAsync());
    }

    private void LoadBackups()
    {
        Backups.Clear();
        foreach (var file in backups.List())
            Backups.Add(new BackupRow(file));
    }

    private void ShowLicense(LicenseCheck check)
    {
        // With no licence data, every detail field falls back to a dash.
        LicenseValid = check.IsValid;
        LicenseStatus = check.Message;
        var data = check.Data;
        LicenseShop = data?.ShopName ?? "—";
        LicenseOwner = data?.OwnerName ?? "—";
        LicenseEdition = data?.Edition ?? "—";
        LicenseStart = data?.StartDate.ToString("dd/MM/yyyy") ?? "—";
        LicenseExpiry = data == null
            ? "—"
            : data.IsLifetime ? "Licence permanente (à vie)" : data.ExpiryDate.ToString("dd/MM/yyyy");
        // Lifetime licences read "Illimité"; otherwise a negative day count is clamped, so -3
        // shows "0 jour(s)", and a null count shows a dash.
        LicenseDaysLeft = data is { IsLifetime: true }
            ? "Illimité"
            : check.DaysLeft(clock.GetLocalNow().DateTime) is { } days ? $"{Math.Max(days, 0)} jour(s)" : "—";
    }

    /// <summary>
    /// Validation stops at the first failing rule: it sets Error, shows a toast and returns null,
    /// which callers treat as "do nothing".
    /// </summary>
    private async Task<ShopSettings?> BuildAsync()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(ShopName))
        {
            Error = "Le nom du commerce est obligatoire.";
            Toasts.Error(Error);
            return null;
        }
        // The conditions short-circuit, so the height is parsed only once the width is valid;
        // bounds are inclusive, so 20 is accepted and 19 is rejected.
        if (!int.TryParse(LabelWidthText, out var labelWidth) || labelWidth is < 20 or > 120
            || !int.TryParse(LabelHeightText, out var labelHeight) || labelHeight is < 15 or > 120)
        {
            Error = "Format d'étiquette invalide (largeur 20 à 120 mm, hauteur 15 à 120 mm).";
            Toasts.Error(Error);
            return null;
        }
        if (!int.TryParse(ScanDuplicateMsText, out var scanMs) || scanMs is < 0 or > 5000)
        {
            Error = "Délai anti double-lecture invalide (0 à 5000 ms).";
            Toasts.Error(Error);
            return null;
        }
        if (!int.TryParse(AutoBackupHoursText, out var hours) || hours is < 1 or > 720)
        {
            Error = "Intervalle de sauvegarde invalide (1 à 720 heures).";
            Toasts.Error(Error);
            return null;
        }
        if (!int.TryParse(BackupKeepCountText, out var keep) || keep is < 1 or > 1000)
        {
            Error = "Nombre de sauvegardes conservées invalide (1 à 1000).";
            Toasts.Error(Error);
            return null;
        }

        // Copie profonde pour ne pas modifier l'instance mise en cache du service.
        var json = System.Text.Json.JsonSerializer.Serialize(await settings.GetAsync());
        // The JSON round trip keeps the stored values of any settings this form does not edit,
        // such as LastBackupAt.
        var s = System.Text.Json.JsonSerializer.Deserialize<ShopSettings>(json)!;
        s.ShopName = ShopName.Trim();
        s.Address = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
        s.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
        s.LogoPath = LogoPath;
        // A blank currency falls back to "DA".
        s.Currency = string.IsNullOrWhiteSpace(Currency) ? "DA" : Currency.Trim();
        // The sentinel becomes null here; the same mapping is used for the label printer.
        s.PrinterName = SelectedPrinter == DefaultPrinter ? null : SelectedPrinter;
        s.TicketWidthMm = TicketWidth;
        s.PrintAutomatically = PrintAutomatically;
        s.ReceiptFooter = ReceiptFooter.Trim();
        s.LowStockAlerts = LowStockAlerts;
        s.LabelPrinterName = SelectedLabelPrinter == DefaultPrinter ? null : SelectedLabelPrinter;
        s.LabelWidthMm = labelWidth;
        s.LabelHeightMm = labelHeight;
        s.BlockOutOfStockSales = BlockOutOfStockSales;
        s.ScanDuplicateMs = scanMs;
        s.AutoBackupEnabled = AutoBackupEnabled;
        s.AutoBackupHours = hours;
        s.BackupKeepCount = keep;
        // A blank folder is stored as null, which selects the internal backup directory.
        s.BackupFolder = string.IsNullOrWhiteSpace(BackupFolder) ? null : BackupFolder;
        // Stores the IDs whose switch is off; for example, hiding categories 3 and 7 saves [3, 7].
        s.HiddenHomeCategoryIds = HomeCategories.Where(c => !c.IsVisible).Select(c => c.Id).ToList();
        return s;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        var s = await BuildAsync();
        if (s == null) return;
        await settings.SaveAsync(s);
        Toasts.Success("Paramètres enregistrés.");
    });

    [RelayCommand]
    private void BrowseLogo()
    {
        // A cancelled dialog returns null and leaves the logo unchanged.
        var path = Dialogs.OpenFile("Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp", "Logo du commerce");
        if (path == null) return;
        // Copie dans le dossier de données pour ne pas dépendre de l'emplacement d'origine.
        var dest = Path.Combine(paths.ImagesDir, $"logo_{Guid.NewGuid():N}{Path.GetExtension(path)}");
        File.Copy(path, dest);
        LogoPath = dest;
    }

    /// <summary>
    /// This only clears the field; the stored logo changes when the settings are saved.
    /// </summary>
    [RelayCommand]
    private void ClearLogo() => LogoPath = null;

    [RelayCommand]
    private Task TestPrintAsync() => RunAsync(async () =>
    {
        // The test ticket uses the unsaved form values, so it reflects edits such as the width
        // before they are saved.
        var s = await BuildAsync();
        if (s == null) return;
        var saved = await settings.GetAsync();
        // A changed printer selection must be saved first; the test is refused while it differs
        // from the stored name.
        if (saved.PrinterName != s.PrinterName)
        {
            Toasts.Warning("Enregistrez les paramètres pour imprimer sur l'imprimante sélectionnée.");
            return;
        }
        // PrintReceiptAsync returns a success flag, and the toast appears only when it is true.
        if (await printer.PrintReceiptAsync(Receipt.Test(s), automatic: false))
            Toasts.Success("Ticket de test envoyé à l'imprimante.");
    });

    /// <summary>
    /// Opens the category management page through the shell's navigation.
    /// </summary>
    [RelayCommand]
    private Task OpenCategoriesAsync() => shell.GoAsync(nameof(CategoriesViewModel));

    [RelayCommand]
    private void PickBackupFolder()
    {
        // Cancelling leaves the current folder as it is.
        var folder = Dialogs.PickFolder("Dossier des sauvegardes automatiques");
        if (folder != null)
            BackupFolder = folder;
    }

    [RelayCommand]
    private void ResetBackupFolder() => BackupFolder = null;

    [RelayCommand]
    private Task BackupNowAsync() => RunAsync(async () =>
    {
        // Created with the label "manuelle" and a null destination, then the list is reloaded to
        // show the new file.
        var file = await backups.CreateBackupAsync("manuelle", null);
        LoadBackups();
        Toasts.Success("Sauvegarde créée : " + Path.GetFileName(file));
    });

    [RelayCommand]
    private async Task ExportUsbAsync()
    {
        var folder = Dialogs.PickFolder("Choisissez la clé USB ou le dossier de destination");
        if (folder == null) return;
        await RunAsync(async () =>
        {
            // Writes to the chosen folder with the label "usb"; the list is not reloaded here.
            var file = await backups.CreateBackupAsync("usb", folder);
            Dialogs.Alert("Sauvegarde exportée", "La sauvegarde a été copiée et vérifiée :\n" + file, MessageKind.Success);
        });
    }

    /// <summary>
    /// Checks the live database file in place.
    /// </summary>
    [RelayCommand]
    private Task CheckCurrentDatabaseAsync() => CheckIntegrityAsync(paths.DatabasePath, "Base de données actuelle");

    [RelayCommand]
    private async Task CheckFileAsync()
    {
        var file = Dialogs.OpenFile(
            "Sauvegarde ELRERIA (*.db)|*.db|Tous les fichiers (*.*)|*.*",
            "Fichier à vérifier");
        if (file != null)
            await CheckIntegrityAsync(file, Path.GetFileName(file));
    }

    [RelayCommand]
    private Task CheckBackupAsync(BackupRow row) => CheckIntegrityAsync(row.File.FullName, row.Name);

    private Task CheckIntegrityAsync(string file, string label) => RunAsync(async () =>
    {
        // Only the exact string "ok" counts as healthy; any other text is shown to the user as the
        // problem found.
        var result = await DatabaseInitializer.IntegrityCheckAsync(file);
        if (result == "ok")
            Dialogs.Alert("Intégrité vérifiée", label + " : aucune anomalie détectée.", MessageKind.Success);
        else
            Dialogs.Alert("Fichier endommagé", label + " : " + result, MessageKind.Danger);
    });

    [RelayCommand]
    private async Task RestoreFileAsync()
    {
        var file = Dialogs.OpenFile("Sauvegarde ELRERIA (*.db)|*.db", "Sauvegarde à restaurer");
        if (file != null)
            await RestoreAsync(file);
    }

    [RelayCommand]
    private Task RestoreBackupAsync(BackupRow row) => RestoreAsync(row.File.FullName);

    private async Task RestoreAsync(string file)
    {
        // Declining the confirmation leaves the data untouched.
        if (!Dialogs.Confirm(
            "Restaurer une sauvegarde",
            "Toutes les données actuelles seront remplacées par celles de :\n" + Path.GetFileName(file) +
            "\n\nUne sauvegarde de sécurité de la base actuelle sera faite automatiquement avant la restauration. " +
            "L'application redémarrera ensuite.",
            "Restaurer", danger: true))
            return;

        // If the restore fails, the app keeps running on its current data.
        if (!await RunAsync(() => backups.RestoreAsync(file)))
            return;

        Dialogs.Alert("Restauration terminée", "Les données ont été restaurées. ELRERIA va redémarrer.", MessageKind.Success);
        // Starts a new instance of the current executable before shutting this one down, so the
        // app comes back with the restored data.
        System.Diagnostics.Process.Start(Environment.ProcessPath!);
        System.Windows.Application.Current.Shutdown();
    }

    [RelayCommand]
    private void CopyMachineCode()
    {
        // Puts the machine code shown on the page on the clipboard.
        System.Windows.Clipboard.SetText(MachineCode);
        Toasts.Success("Code PC copié.");
    }

    [RelayCommand]
    private async Task ImportLicenseAsync()
    {
        // After import the licence panel is refreshed whether or not the licence is valid, and an
        // invalid result shows the check's own message as a warning.
        var file = Dialogs.OpenFile("Licence ELRERIA (*.modaclic)|*.modaclic", "Fichier de licence ou de révocation");
        if (file == null) return;
        await RunAsync(async () =>
        {
            var check = await license.ImportAsync(file);
            ShowLicense(check);
            if (check.IsValid) Toasts.Success("Licence importée.");
            else Toasts.Warning(check.Message);
        });
    }

    [RelayCommand]
    private Task ChangePasswordAsync() => RunAsync(async () =>
    {
        // These exceptions are thrown inside RunAsync and abort before the service call.
        if (string.IsNullOrEmpty(CurrentPassword) || string.IsNullOrEmpty(NewPassword))
            throw new BusinessException("Saisissez l'ancien et le nouveau mot de passe.");
        if (NewPassword != ConfirmPassword)
            throw new BusinessException("La confirmation ne correspond pas au nouveau mot de passe.");
        await auth.ChangeOwnPasswordAsync(CurrentPassword, NewPassword);
        // The fields are cleared only after the change succeeds; the success message is RunAsync's
        // second argument.
        CurrentPassword = NewPassword = ConfirmPassword = "";
    }, "Mot de passe modifié.");

    /// <summary>
    /// These defaults apply only until OnNavigatedToAsync loads the stored settings.
    /// </summary>
    [ObservableProperty] private string shopName = "";
    [ObservableProperty] private string address = "";
    [ObservableProperty] private string phone = "";
    [ObservableProperty] private string? logoPath;
    [ObservableProperty] private string currency = "DA";
    [ObservableProperty] private string selectedPrinter = DefaultPrinter;
    [ObservableProperty] private int ticketWidth = 80;
    [ObservableProperty] private bool printAutomatically;
    [ObservableProperty] private string receiptFooter = "";
    [ObservableProperty] private bool lowStockAlerts;
    [ObservableProperty] private string selectedLabelPrinter = DefaultPrinter;
    /// <summary>
    /// Label sizes, the scan delay and the backup settings are bound as text and parsed and
    /// range-checked in BuildAsync.
    /// </summary>
    [ObservableProperty] private string labelWidthText = "50";
    [ObservableProperty] private string labelHeightText = "30";
    [ObservableProperty] private bool blockOutOfStockSales;
    [ObservableProperty] private string scanDuplicateMsText = "120";

    // Sauvegardes automatiques.
    [ObservableProperty] private bool autoBackupEnabled;
    [ObservableProperty] private string autoBackupHoursText = "24";
    [ObservableProperty] private string backupKeepCountText = "30";
    [ObservableProperty] private string? backupFolder;
    /// <summary>
    /// Shown for display only; BuildAsync never writes it back.
    /// </summary>
    [ObservableProperty] private DateTime? lastBackupAt;

    partial void OnBackupFolderChanged(string? value) => OnPropertyChanged(nameof(BackupFolderDisplay));

    [ObservableProperty] private string licenseStatus = "";
    [ObservableProperty] private bool licenseValid;
    [ObservableProperty] private string licenseShop = "—";
    [ObservableProperty] private string licenseOwner = "—";
    [ObservableProperty] private string licenseEdition = "—";
    [ObservableProperty] private string licenseStart = "—";
    [ObservableProperty] private string licenseExpiry = "—";
    [ObservableProperty] private string licenseDaysLeft = "—";

    [ObservableProperty] private string currentPassword = "";
    [ObservableProperty] private string newPassword = "";
    [ObservableProperty] private string confirmPassword = "";
    /// <summary>
    /// Set by BuildAsync to the latest validation message and cleared at the start of each build.
    /// </summary>
    [ObservableProperty] private string? error;

    /// <summary>Sauvegarde listée dans la page.</summary>
    public sealed record BackupRow(FileInfo File)
    {
        public string Name => File.Name;
        /// <summary>
        /// This is the file's creation time, not its last write time.
        /// </summary>
        public DateTime Date => File.CreationTime;
        /// <summary>
        /// Below 1 MiB the size is shown in whole kilobytes, so 512000 bytes gives "500 Ko"; above
        /// that it uses one decimal, so 3145728 bytes gives "3.0 Mo" (the separator follows the
        /// current culture).
        /// </summary>
        public string Size => File.Length < 1024 * 1024
            ? $"{File.Length / 1024.0:0} Ko"
            : $"{File.Length / 1024.0 / 1024.0:0.0} Mo";
    }
}
