/*
 * Drives the checkout dialog, which offers the payment methods, works out the amount received and
 * the change, and closes with true only when the payment is valid. Next to it sit the held-sales
 * dialog, which lists sales set aside and either deletes one after confirmation or hands back the
 * id to resume, and the gender and colour options used by the size×colour grid. Each dialog ends
 * through Close, whose boolean tells the caller whether to act on the result.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>
/// Paiement : modes de paiement proposés, calcul du reçu et du rendu,
/// raccourcis espèces (montants ronds courants). Retourne un résultat
/// confirmé/annulé consommé par l'encaissement de la caisse.
/// </summary>
public sealed partial class PaymentViewModel : DialogViewModelBase
{
    /// <summary>
    /// Quick amounts start with the exact total, then round it up to the next multiple of 100, 500,
    /// 1000 and 2000. For a total of 1250 this gives 1250, 1300, 1500, 2000 and 2000, and Distinct
    /// leaves four buttons.
    /// </summary>
    public PaymentViewModel(decimal total, IReadOnlyList<PaymentMethod> methods, string currency)
    {
        Total = total;
        Currency = currency;
        Methods = methods;
        // Preselects the first method, or none when the list is empty, which Confirm then rejects.
        _selectedMethod = methods.FirstOrDefault();
        _amountText = total.ToString("0.##");

        // Raccourcis espèces : l'appoint exact + quelques hypothèses de billets/pièces au-dessus.
        QuickAmounts = new[]
        {
            total,
            Math.Ceiling(total / 100m) * 100m,
            Math.Ceiling(total / 500m) * 500m,
            Math.Ceiling(total / 1000m) * 1000m,
            Math.Ceiling(total / 2000m) * 2000m,
        }.Where(a => a >= total).Distinct().Take(5).ToList();
    }

    public override string Title => "Encaissement";
    public override double DialogWidth => 560;

    public decimal Total { get; }
    public string Currency { get; }
    public IReadOnlyList<PaymentMethod> Methods { get; }
    public IReadOnlyList<decimal> QuickAmounts { get; }

    /// <summary>
    /// Changing the method also refreshes the amounts, since Received switches between the typed
    /// text and the total.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCash), nameof(Change), nameof(Received), nameof(IsInsufficient))]
    private PaymentMethod? _selectedMethod;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Change), nameof(Received), nameof(IsInsufficient))]
    private string _amountText;

    [ObservableProperty] private string? _error;

    /// <summary>
    /// Ticket de caisse imprimé à la validation (coché par défaut).
    /// </summary>
    [ObservableProperty]
    private bool _printTicket = true;

    public bool IsCash => SelectedMethod?.Kind == PaymentKind.Cash;

    /// <summary>
    /// Non-cash methods are taken as paying the exact total. For cash, text that does not parse
    /// counts as zero received.
    /// </summary>
    public decimal Received =>
        IsCash
            ? ImportService.TryParseDecimal(AmountText, out var v) ? v : 0m
            : Total;
    /// <summary>
    /// Clamped so an underpaid cash amount shows zero change rather than a negative one.
    /// </summary>
    public decimal Change => Math.Max(0m, Received - Total);
    public bool IsInsufficient => IsCash && Received < Total;

    [RelayCommand]
    private void SetMethod(PaymentMethod m) => SelectedMethod = m;

    [RelayCommand]
    private void SetAmount(decimal amount) => AmountText = amount.ToString("0.##");

    [RelayCommand]
    private void Confirm()
    {
        if (SelectedMethod is null) { Error = "Choisissez un mode de paiement."; return; }
        // Repeats the IsInsufficient check so the dialog cannot close with cash short of the
        // total.
        if (IsCash && Received < Total) { Error = "Le montant reçu est inférieur au total."; return; }
        Close(true);
    }

    [RelayCommand]
    private void Cancel() => Close(false);
}

/// <summary>Tickets de caisse en attente (rappel) — mis de côté avant encaissement.</summary>
public sealed partial class HeldSalesViewModel : DialogViewModelBase
{
    private readonly SaleService _sales;

    public HeldSalesViewModel(SaleService sales)
    {
        _sales = sales;
        Items = [];
    }

    public override string Title => "Tickets en attente";
    public override double DialogWidth => 620;
    public ObservableCollection<Sale> Items { get; }
    /// <summary>
    /// Set only by Resume, just before the dialog closes with true.
    /// </summary>
    public int? ResumeId { get; private set; }

    public async Task LoadAsync()
    {
        // Cleared first so reloading does not duplicate held sales.
        Items.Clear();
        foreach (var s in await _sales.HeldAsync()) Items.Add(s);
    }

    [RelayCommand]
    private void Resume(Sale sale)
    {
        ResumeId = sale.Id;
        Close(true);
    }

    [RelayCommand]
    private async Task DeleteAsync(Sale sale)
    {
        if (!Dialogs.Confirm("Supprimer le ticket", "Supprimer définitivement ce ticket en attente ? (aucune vente n'a été enregistrée)", "Supprimer", danger: true)) return;
        await RunAsync(async () =>
        {
            await _sales.DeleteHeldAsync(sale.Id);
            // Runs only after the stored ticket is deleted; if DeleteHeldAsync throws, the list
            // keeps the entry.
            Items.Remove(sale);
        });
    }

    [RelayCommand]
    private void Cancel() => Close(false);
}

// ---------------------------------------------------------------------------
// Grille taille×coloris du textile
// ---------------------------------------------------------------------------
/// <summary>Genre affichable des variantes textile.</summary>
public sealed record GenderOption(Gender Value, string Label)
{
    /// <summary>Les 4 genres dans l'ordre d'affichage.</summary>
    public static IReadOnlyList<GenderOption> All { get; } =
    [
        new(Gender.Unisex, "Mixte"),
        new(Gender.Men, "Homme"),
        new(Gender.Women, "Femme"),
        new(Gender.Kids, "Enfant"),
    ];
}

/// <summary>Une couleur proposable dans la grille (sélection multi-coloris possible).</summary>
public sealed partial class ColorOption : ObservableObject
{
    private readonly Action _changed;

    public ColorOption(Color? color, Action changed)
    {
        _changed = changed;
        Color = color;
    }

    /// <summary>Couleur de référentiel, ou <c>null</c> pour « sans couleur ».</summary>
    public Color? Color { get; }
    public string Name => Color?.Name ?? "Sans couleur";
    /// <summary>
    /// Without a colour, the swatch falls back to white.
    /// </summary>
    public string Hex => Color?.Hex ?? "#FFFFFF";

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Every selection toggle calls the owner's callback, letting it react to the new set of chosen
    /// colours.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _changed();
}
