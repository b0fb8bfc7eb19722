using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>
/// Import d'articles depuis un fichier (Excel ou CSV) : aperçu, colonnes reconnues, lignes invalides
/// signalées (raison affichée), puis import des lignes valides d'un seul tenant.
/// </summary>
public sealed partial class ImportProductsViewModel(ImportService import) : DialogViewModelBase
{
    private readonly ImportService _import = import;

    /// <summary>En-tête du modèle CSV téléchargeable — noms reconnus par l'import, dans l'ordre conseillé.</summary>
    public const string TemplateHeader = "Nom;Taille;Couleur;Code-barres;Référence;Catégorie;Marque;Prix achat;Prix vente;Quantité;Stock min";

    [ObservableProperty] private string? _fileName;
    [ObservableProperty] private int _readyCount;
    [ObservableProperty] private int _errorCount;
    [ObservableProperty] private int _duplicateCount;

    public override string Title => "Importer des produits";
    public override double DialogWidth => 920;

    public ObservableCollection<ImportRow> Rows { get; } = [];
    public bool HasRows => Rows.Count > 0;
    public string ImportLabel => ReadyCount == 1 ? "Importer 1 ligne" : $"Importer {ReadyCount} lignes";

    /// <summary>Le client remplit ce modèle (Excel ou éditeur de texte) avant de revenir l'importer.</summary>
    [RelayCommand]
    private void DownloadTemplate()
    {
        var path = Dialogs.SaveFile("Fichier CSV (*.csv)|*.csv", "modele-articles-elreria.csv");
        if (path is null) return;

        try
        {
            // UTF-8 avec BOM : Excel détecte bien les caractères accentués du nom et des couleurs.
            File.WriteAllText(path, TemplateHeader + "\r\n", new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            Toasts.Success("Modèle CSV enregistré.");
        }
        catch (IOException ex)
        {
            Toasts.Error("Impossible d'écrire le fichier : " + ex.Message);
        }
        catch (UnauthorizedAccessException)
        {
            Toasts.Error("Accès refusé à cet emplacement.");
        }
    }

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        var path = Dialogs.OpenFile("Excel ou CSV (*.xlsx;*.csv)|*.xlsx;*.csv", "Fichier de produits");
        if (path is null) return;
        await RunAsync(async () =>
        {
            List<ImportRow> rows;
            try { rows = await _import.PreviewAsync(path); }
            // Fichier verrouillé (Excel ouvert) ou introuvable : message clair, pas d'erreur technique.
            catch (IOException ex) { throw new BusinessException("Lecture impossible (fichier ouvert dans Excel ?) : " + ex.Message); }
            // Rows is replaced only after PreviewAsync succeeds, so a failed read keeps the
            // previous preview and counts.
            Rows.Clear();
            foreach (var r in rows) Rows.Add(r);
            FileName = Path.GetFileName(path);
            UpdateCounts();
        });
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private Task ImportAsync() => RunAsync(async () =>
    {
        // The whole list is passed, invalid and duplicate rows included; the returned count is
        // what gets reported, not ReadyCount.
        var count = await _import.CommitAsync(Rows.ToList());
        Toasts.Success(count == 1 ? "1 article importé." : $"{count} articles importés.");
        Close(true);
    });

    /// <summary>
    /// With zero ready rows, including before any file is chosen, Import stays disabled.
    /// </summary>
    private bool CanImport() => ReadyCount > 0;

    [RelayCommand]
    private void Cancel() => Close(false);

    private void UpdateCounts()
    {
        // Only rows with status Ready are importable; this count drives CanImport and the button
        // label, so it must be recomputed after every change to Rows.
        ReadyCount = Rows.Count(r => r.Status == ImportRowStatus.Ok);
        ErrorCount = Rows.Count(r => r.Status == ImportRowStatus.Error);
        DuplicateCount = Rows.Count(r => r.Status == ImportRowStatus.Duplicate);
        // HasRows and ImportLabel are computed properties, so they raise no change notification of
        // their own; without these calls the view keeps showing stale values.
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ImportLabel));
        // The command caches its CanExecute result; without this notification the Import button
        // stays disabled after a file with valid rows is loaded.
        ImportCommand.NotifyCanExecuteChanged();
    }
}
