using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>Une variante avec son nombre d'étiquettes à imprimer.</summary>
public sealed partial class LabelRow(ProductVariant variant, Action changed) : ObservableObject
{
    /// <summary>
    /// A negative stock quantity is clamped to zero, so the default is never a negative label
    /// count.
    /// </summary>
    [ObservableProperty] private string _copiesText = Math.Max(0, variant.Quantity).ToString("0");

    public ProductVariant Variant { get; } = variant;

    /// <summary>Nombre demandé pour cette ligne, ou <c>null</c> si le champ est vide ou invalide.</summary>
    public int? Copies => int.TryParse(CopiesText, out var n) && n >= 0 ? n : null;

    /// <summary>
    /// Every edit recomputes the dialog total through the callback supplied by the owning view
    /// model.
    /// </summary>
    partial void OnCopiesTextChanged(string value) => changed();
}

/// <summary>
/// Feuille « choisir les variantes à imprimer et combien d'étiquettes chacune ». Le défaut est le
/// stock actuel ; l'ouvrière peut ramener à 1 (un exemplaire par teinte) en deux clics.
/// </summary>
public sealed partial class LabelsViewModel(LabelService labels, LabelPrinter printer) : DialogViewModelBase
{
    private readonly LabelService _labels = labels;
    private readonly LabelPrinter _printer = printer;

    [ObservableProperty] private string _articleName = "";
    [ObservableProperty] private int _total;
    [ObservableProperty] private string? _error;

    public override string Title => "Imprimer les étiquettes";
    public override double DialogWidth => 640;

    public ObservableCollection<LabelRow> Rows { get; } = [];

    /// <summary>Charge les variantes d'un article. Appelé juste après l'ouverture du dialogue.</summary>
    public async Task LoadAsync(int productId)
    {
        foreach (var v in await _labels.VariantsAsync(productId))
            Rows.Add(new LabelRow(v, Recount));
        // An article with no variants leaves the name empty instead of failing.
        ArticleName = Rows.FirstOrDefault()?.Variant.Product?.Name ?? "";
        Recount();
    }

    /// <summary>
    /// Invalid rows count as zero here, so the total stays displayable while the user is typing.
    /// </summary>
    private void Recount() => Total = Rows.Sum(r => r.Copies ?? 0);

    [RelayCommand] private void AllOne() { foreach (var r in Rows) r.CopiesText = "1"; }

    [RelayCommand] private void AllStock() { foreach (var r in Rows) r.CopiesText = Math.Max(0, r.Variant.Quantity).ToString("0"); }

    [RelayCommand]
    private Task PrintAsync() => RunAsync(async () =>
    {
        Error = null;
        // Printing stops at the first invalid row, and its label is named in the error; nothing is
        // sent while any count is bad.
        var bad = Rows.FirstOrDefault(r => r.Copies is null);
        if (bad is not null) { Error = $"Nombre invalide pour « {bad.Variant.Label} »."; return; }
        List<LabelData> data;
        try
        {
            // Copies is non-null here because the check above returned when any row had null.
            data = await _labels.BuildAsync(Rows.Select(r => (r.Variant, r.Copies!.Value)));
        }
        catch (BusinessException ex) { Error = ex.Message; return; }
        // The dialog closes only when the printer reports success; otherwise it stays open with
        // its counts unchanged.
        if (await _printer.PrintAsync(data))
        {
            Toasts.Success($"{data.Count} étiquette(s) envoyée(s) à l'imprimante.");
            Close(true);
        }
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
