using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>
/// The end-of-shift count: what is in the till against what the day said should be there.
/// </summary>
public sealed partial class CashCloseViewModel : DialogViewModelBase
{
    private readonly CashService _cash;

    /// <summary>Builds the view model.</summary>
    public CashCloseViewModel(CashService cash)
    {
        // The backing fields are set directly, so no change notifications fire during
        // construction.
        _cash = cash;
        // The currency starts as "DA" until Init passes in the real one.
        _currency = "DA";
        _countedText = "";
        _notes = "";
        // The Z-report prints by default, while the PDF export stays off.
        _printReport = true;
    }

    /// <inheritdoc />
    public override string Title => "Clôturer la caisse";

    /// <inheritdoc />
    public override double DialogWidth => 560d;

    /// <summary>The close once it has happened, so the window can print and export the report.</summary>
    public CashSummary? Closed { get; private set; }

    /// <summary>What the day's figures say ought to be in the till.</summary>
    [ObservableProperty]
    private decimal _expected;

    /// <summary>The currency symbol.</summary>
    [ObservableProperty] private string _currency;

    /// <summary>What was actually counted, as typed.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Difference), "HasCounted", nameof(IsShort), nameof(IsOver), nameof(DifferenceLabel))]
    private string _countedText;

    /// <summary>Why the difference exists, where there is one.</summary>
    [ObservableProperty] private string _notes;

    /// <summary>Whether the Z-report prints.</summary>
    [ObservableProperty] private bool _printReport;

    /// <summary>Whether it is also saved as a PDF.</summary>
    [ObservableProperty] private bool _exportPdf;

    /// <summary>What stops the close, if anything.</summary>
    [ObservableProperty] private string? _error;

    /// <summary>The counted amount, or <c>null</c> while none has been keyed in.</summary>
    private decimal? Counted => ImportService.TryParseDecimal(CountedText, out var parsed) && parsed >= 0 ? parsed : null;

    public bool HasCounted => Counted is not null;

    /// <summary>The difference once something has been counted in.</summary>
    public decimal? Difference => Counted is { } counted ? counted - Expected : null;

    /// <summary>Whether there is a shortfall to account for.</summary>
    public bool IsShort => Difference is < 0;

    /// <summary>Whether there is a surplus to account for.</summary>
    public bool IsOver => Difference is > 0;

    /// <summary>"Short", "Over" or "Level", for the panel above the figures.</summary>
    public string DifferenceLabel => Difference switch
    {
        null => "Saisissez le montant compté",
        < 0 => "Manquant",
        0 => "Caisse juste",
        _ => "Excédent",
    };

    /// <summary>Loads the day's figures into the screen.</summary>
    public void Init(CashSummary summary, string currency)
    {
        // The expected figure comes from the summary, and the close compares the counted cash
        // against it.
        Expected = summary.ExpectedCash;
        Currency = currency;
    }

    [RelayCommand]
    private Task ConfirmAsync() => RunAsync(async () =>
    {
        // Clears the last failure so a retry does not show a stale message.
        Error = null;
        // Counted is null for empty, unparseable or negative input, so those never reach the
        // service.
        if (Counted is not { } counted)
        {
            Error = "Montant compté invalide.";
            return;
        }

        // The user sees the signed difference before the close becomes final, for example 1000
        // expected and 950 counted gives an écart of -50.
        if (!Dialogs.Confirm("Clôturer la caisse",
                $"Montant théorique : {Money.Format(Expected, Currency)}\n" +
                $"Montant compté : {Money.Format(counted, Currency)}\n" +
                $"Écart : {Money.Format(counted - Expected, Currency)}\n\nLa clôture est définitive. Continuer ?",
                "Clôturer", danger: false))
        {
            // Declining leaves the dialog open and closes nothing.
            return;
        }

        // Only BusinessException is turned into an on-screen message, and anything else goes on to
        // RunAsync.
        try
        {
            // Closed is set before Close(true) so the window can print or export the report.
            Closed = await _cash.CloseAsync(counted, Notes);
        }
        catch (BusinessException ex)
        {
            // The dialog stays open so the user can correct the count or the notes and retry.
            Error = ex.Message;
            return;
        }

        // The dialog closes with a true result only after the service has recorded the close.
        Close(true);
    });

    /// <summary>
    /// Closing with false leaves Closed null, so the caller can tell that nothing was recorded.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Close(false);
}
