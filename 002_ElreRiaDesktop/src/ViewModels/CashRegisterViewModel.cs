/*
 * Drives the cash register screen. It loads the open session's summary and expenses plus past
 * closed sessions, and lets the user open a session with a float, record expenses, close with a
 * count, and reprint or export any closed session's report. Each action runs through RunAsync and
 * then calls LoadAsync, so Summary, Expenses and History are rebuilt from the service rather than
 * patched locally. Closing hands the counting to a CashCloseViewModel dialog. ReportRows builds
 * one set of label/value rows that both printing and PDF export use.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>
/// Caisse : ouverture avec fonds initial, dépenses, clôture avec comptage
/// (écart), historique des clôtures et ré-édition (impression) + export PDF des rapports.
/// </summary>
[RequiresPermission(Permission.CashManage)]
public sealed partial class CashRegisterViewModel : ViewModelBase, INavigable
{
    private readonly CashService _cash;
    private readonly ReceiptPrinter _printer;
    private readonly SettingsService _settings;

    public CashRegisterViewModel(CashService cash, ReceiptPrinter printer, SettingsService settings)
    {
        _cash = cash; _printer = printer; _settings = settings;
    }

    /// <summary>
    /// A null Summary means no session is open; IsOpen is derived from it and is re-notified
    /// whenever Summary changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOpen))]
    private CashSummary? _summary;
    [ObservableProperty] private string _openingFloatText = "";
    [ObservableProperty] private string _currency = "DA";

    public ObservableCollection<CashExpense> Expenses { get; } = [];
    public ObservableCollection<HistoryRow> History { get; } = [];
    public bool IsOpen => Summary is not null;

    public Task OnNavigatedToAsync(object? parameter) => LoadAsync();

    private async Task LoadAsync()
    {
        Currency = (await _settings.GetAsync()).Currency;
        var current = await _cash.CurrentAsync();
        // The summary is only fetched when a session is open, so IsOpen turns false as soon as the
        // service reports no current session.
        Summary = current is null ? null : await _cash.SummaryAsync(current.Id);

        Expenses.Clear();
        // Expenses are listed newest first, while the PDF export lists them oldest first.
        if (Summary is not null)
            foreach (var e in Summary.Session.ExpensesList.OrderByDescending(e => e.CreatedAt))
                Expenses.Add(e);

        History.Clear();
        // Only sessions with IsOpen false go into History, so the current open session never
        // appears in the list.
        foreach (var session in (await _cash.HistoryAsync(60)).Where(s => !s.IsOpen))
            History.Add(new HistoryRow(session));
    }

    public sealed record HistoryRow(CashSession Session)
    {
        /// <summary>
        /// Difference is nullable; a null value makes both flags false. A difference of -150 marks
        /// the row short, +20 marks it over.
        /// </summary>
        public bool IsShort => Session.Difference is < 0;
        public bool IsOver => Session.Difference is > 0;
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(LoadAsync);

    [RelayCommand]
    private Task OpenAsync() => RunAsync(async () =>
    {
        // A blank field counts as an opening float of zero; any other text that fails to parse
        // stops the opening with a BusinessException.
        if (!ImportService.TryParseDecimal(string.IsNullOrWhiteSpace(OpeningFloatText) ? "0" : OpeningFloatText, out var amount))
            throw new BusinessException("Fonds initial invalide.");
        await _cash.OpenAsync(amount);
        OpeningFloatText = "";
        await LoadAsync();
    }, "Caisse ouverte.");

    [RelayCommand]
    private async Task AddExpenseAsync()
    {
        var amount = Dialogs.PromptNumber("Nouvelle dépense",
            "Montant sorti de la caisse.", $"Montant ({Currency})");
        // Cancelling either prompt returns without recording anything.
        if (amount is null) return;
        var reason = Dialogs.Prompt("Nouvelle dépense", "Motif de la dépense.", "Motif");
        if (reason is null) return;

        await RunAsync(async () =>
        {
            await _cash.AddExpenseAsync(amount.Value, reason);
            await LoadAsync();
        }, "Dépense enregistrée.");
    }

    [RelayCommand]
    private async Task CloseRegisterAsync()
    {
        if (Summary is null) return;

        // Un vendeur peut encaisser pendant que la fenêtre est ouverte : on recharge
        // le bilan d'abord pour compter le montant attendu à jour.
        if (!await RunAsync(LoadAsync) || Summary is null) return;

        var vm = App.Services.GetRequiredService<CashCloseViewModel>();
        vm.Init(Summary, Currency);
        // The flow goes on only when the dialog returned true and the dialog produced a closed
        // session summary.
        if (Dialogs.Show(vm) != true || vm.Closed is not { } closed) return;

        Toasts.Success("Caisse clôturée.");
        // The screen is reloaded before printing or exporting, and both use the closed summary
        // returned by the dialog.
        await RunAsync(LoadAsync);

        if (vm.PrintReport) await PrintAsync(closed);
        if (vm.ExportPdf) await RunAsync(() => ExportAsync(closed));
    }

    /// <summary>Ré-imprime le rapport d'une clôture passée.</summary>
    [RelayCommand]
    private async Task ReprintAsync(CashSession? session)
    {
        CashSummary? s = null;
        // The summary is captured inside the lambda and printed only if the load succeeded and
        // returned a value.
        if (await RunAsync(async () => s = await _cash.SummaryAsync(session!.Id)) && s is not null)
            await PrintAsync(s);
    }

    [RelayCommand]
    private Task ExportSessionAsync(CashSession? session) => RunAsync(async () =>
    {
        var s = await _cash.SummaryAsync(session!.Id);
        await ExportAsync(s);
    });

    private async Task PrintAsync(CashSummary s)
    {
        // The success toast appears only when the printer call returns true.
        if (await _printer.PrintSummaryAsync("RAPPORT DE CLÔTURE", ReportRows(s, Currency)))
            Toasts.Success("Rapport envoyé à l'imprimante.");
    }

    private async Task ExportAsync(CashSummary s)
    {
        // The suggested file name is built from the session's opening time in yyyyMMdd_HHmm form.
        // Cancelling the save dialog exports nothing.
        var path = Dialogs.SaveFile("PDF (*.pdf)|*.pdf", $"cloture_caisse_{s.Session.OpenedAt:yyyyMMdd_HHmm}.pdf");
        if (path is null) return;

        var shop = (await _settings.GetAsync()).ShopName;
        var expenses = new ExportService.Section("Dépenses",
            ["Date", "Motif", "Montant"],
            s.Session.ExpensesList.OrderBy(e => e.CreatedAt)
                .Select(e => (IReadOnlyList<object?>)[e.CreatedAt.ToString("dd/MM/yyyy HH:mm"), e.Reason,
                    Money.Format(e.Amount, Currency)]).ToList());
        // The PDF is written on a thread-pool thread so the UI stays responsive during generation.
        await Task.Run(() => ExportService.ToPdf(path, shop, "Rapport de clôture de caisse",
            ReportRows(s, Currency), [expenses]));
        Toasts.Success("Rapport PDF exporté.");
    }

    public static List<(string, string)> ReportRows(CashSummary s, string currency)
    {
        string M(decimal v) => Money.Format(v, currency);
        var session = s.Session;
        var rows = new List<(string, string)>
        {
            ("Ouverture", $"{session.OpenedAt:dd/MM/yyyy HH:mm}"),
            ("Ouverte par", session.OpenedBy?.DisplayName ?? "—"),
        };
        // Closing time and closer rows are added only for sessions that have a ClosedAt value.
        if (session.ClosedAt is { } closedAt) { rows.Add(("Clôture", $"{closedAt:dd/MM/yyyy HH:mm}")); rows.Add(("Clôturée par", session.ClosedBy?.DisplayName ?? "—")); }
        rows.AddRange(
        [
            ("Nombre de ventes", $"{s.SaleCount}"),
            ("Fonds initial", M(session.OpeningFloat)),
            ("Ventes espèces", M(s.CashSales)),
            ("Paiements carte", M(s.CardSales)),
            ("Autres paiements", M(s.OtherSales)),
            ("Remboursements", "-" + M(s.Refunds)),
            ("Dépenses", "-" + M(s.Expenses)),
            ("TOTAL THÉORIQUE", M(s.ExpectedCash)),
        ]);
        if (session.CountedCash is { } counted) rows.Add(("Montant compté", M(counted)));
        // Only a positive difference gets an explicit plus; for example, 200 shows as "+" followed
        // by the formatted 200. A negative difference is left to Money.Format.
        if (session.Difference is { } diff) rows.Add(("ÉCART", (diff > 0 ? "+" : "") + M(diff)));
        // Notes are added only when they contain non-blank text.
        if (!string.IsNullOrWhiteSpace(session.Notes)) rows.Add(("Notes", session.Notes!));
        return rows;
    }
}
