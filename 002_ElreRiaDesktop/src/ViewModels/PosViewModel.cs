/*
 * Turns scanner input and search picks into cart lines, then hands the cart to the sale service at
 * checkout. On navigation it loads settings, rebuilds a barcode-to-variant cache from the catalog,
 * refreshes the till status and customer list, and may prompt to open the till. A scan is
 * normalized, filtered by a duplicate debouncer, handled one at a time under a semaphore, resolved
 * through the cache and then the catalog, and added to the cart. An unknown code can start product
 * creation. Checkout needs an open till, runs the payment dialog, completes the sale, clears the
 * cart, refreshes status and may print; held tickets park and resume the cart through the sale
 * service.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ElreRia.Application;
using ElreRia.Desktop.Services;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels;

/// <summary>The point-of-sale screen: scanning, carts, payment, held sales.</summary>
[RequiresPermission(Permission.Sales)]
public sealed partial class PosViewModel : ViewModelBase, INavigable
{
    private readonly CatalogService _catalog;
    private readonly SaleService _sales;
    private readonly CashService _cash;
    private readonly SettingsService _settings;
    private readonly UserSession _session;
    private readonly ReceiptPrinter _printer;
    /// <summary>
    /// One permit, so a scan that awaits a catalog lookup finishes updating the cache and cart
    /// before the next scan starts.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);

    /// <summary>Active variants by normalized barcode.</summary>
    private readonly Dictionary<string, ProductVariant> _byBarcode = new(StringComparer.Ordinal);
    /// <summary>
    /// The 120 ms window only applies until OnNavigatedToAsync replaces it with the ScanDuplicateMs
    /// setting.
    /// </summary>
    private readonly ScanDebouncer _debouncer = new(120);

    public PosViewModel(CatalogService catalog, SaleService sales, CashService cash,
        SettingsService settings, UserSession session, ReceiptPrinter printer)
    {
        _catalog = catalog;
        _sales = sales;
        _cash = cash;
        _settings = settings;
        _session = session;
        _printer = printer;
        // Any Cart property change re-evaluates CanCheckout, so the checkout command is enabled
        // once the cart holds a line.
        Cart.PropertyChanged += (_, _) => CheckoutCommand.NotifyCanExecuteChanged();
        // HasSearchResults is computed, so it is raised by hand whenever the collection changes.
        SearchResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasSearchResults));
    }

    public Cart Cart { get; } = new();
    public ObservableCollection<ProductVariant> SearchResults { get; } = [];
    public ObservableCollection<Customer> Customers { get; } = [];

    [ObservableProperty] private CartLine? _selectedLine;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string? _lastScanMessage;
    [ObservableProperty] private bool _lastScanError;
    [ObservableProperty] private bool _cashOpen;
    [ObservableProperty] private int _heldCount;
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _nextNumber = "";
    [ObservableProperty] private string _currency = "DA";

    public bool HasSearchResults => SearchResults.Count > 0;

    /// <summary>Raised when the scan field should take keyboard focus again.</summary>
    public event Action? FocusScanRequested;

    /// <summary>
    /// These four are computed from the session or cart and are not notified on their own; callers
    /// raise them after a login or cart change.
    /// </summary>
    public string CashierName => _session.Current?.DisplayName ?? "";
    public bool HasOpenTicket => !Cart.IsEmpty;
    public bool CanDiscount => _session.Has(Permission.ApplyDiscount);
    public bool CanManageCash => _session.Has(Permission.CashManage);

    public async Task OnNavigatedToAsync(object? parameter)
    {
        var settings = await _settings.GetAsync();
        ShopName = settings.ShopName;
        Currency = settings.Currency;
        _debouncer.WindowMs = settings.ScanDuplicateMs;
        OnPropertyChanged(nameof(CashierName));
        OnPropertyChanged(nameof(CanDiscount));
        OnPropertyChanged(nameof(CanManageCash));

        // RefreshStatusAsync must run before the CashOpen check below, which reads the flag it
        // sets.
        await ReloadCacheAsync();
        await RefreshStatusAsync();
        Customers.Clear();
        foreach (var c in await _catalog.ListCustomersAsync())
            Customers.Add(c);

        if (!CashOpen && CanManageCash)
            await OpenCashAsync();        // prompts for the till float; Cancel leaves it closed
        FocusScanRequested?.Invoke();
    }

    private async Task ReloadCacheAsync()
    {
        // Cleared before the permission check, so a user without ViewCatalog gets an empty cache
        // and every scan falls back to FindByBarcodeAsync.
        _byBarcode.Clear();
        if (!_session.Has(Permission.ViewCatalog)) return;
        // Loads every product; inactive variants are left out, so scanning one misses the cache
        // and goes to the catalog lookup instead.
        foreach (var product in await _catalog.SearchProductsAsync(take: int.MaxValue))
            foreach (var variant in product.Variants.Where(v => v.IsActive))
            {
                // AddToCart dereferences variant.Product, so the back-reference is filled in here
                // when it is missing.
                variant.Product ??= product;
                // If two active variants share a barcode, the one loaded last wins.
                _byBarcode[variant.Barcode] = variant;
            }
    }

    private async Task RefreshStatusAsync()
    {
        var cash = await _cash.CurrentAsync();
        CashOpen = cash is not null;
        HeldCount = (await _sales.HeldAsync()).Count;
        NextNumber = await _sales.PeekNextNumberAsync();
    }

    // ---------- scanning ----------

    public async Task ScanAsync(string raw)
    {
        // Trimmed before normalizing, so a code made only of whitespace returns early.
        var code = Barcodes.NormalizeScan(raw.Trim());
        if (code.Length == 0) return;
        // The debouncer is fed the elapsed time converted from Stopwatch ticks to TimeSpan ticks
        // (100 ns units), so the duplicate window in milliseconds does not depend on the machine's
        // timer frequency; GetElapsedTime converts without the overflow of a long multiplication.
        if (!_debouncer.Accept(code, Stopwatch.GetElapsedTime(0).Ticks))
            return;                                  // swallow the 2nd of a same-barcode pair

        await _scanLock.WaitAsync();
        try
        {
            // An optional "N*" prefix requests a quantity for this one scan.
            var qty = 1m;
            // For "3*123456", star is 1, qty becomes 3 and code becomes "123456". A leading "*"
            // (star 0), an unparsable prefix or a prefix of zero or less leaves the whole code,
            // star included, to be looked up.
            var star = code.IndexOf('*');
            if (star > 0 && ImportService.TryParseDecimal(code[..star], out var q) && q > 0)
            {
                qty = q;
                code = code[(star + 1)..].Trim();
            }

            if (!_byBarcode.TryGetValue(code, out var variant))
            {
                var hit = await _catalog.FindByBarcodeAsync(code);  // cache may be stale (just-created variant)
                if (hit is null) { await UnknownCodeAsync(code, qty); return; }
                // Stored under the variant's own barcode, so the next scan of it hits the cache.
                variant = _byBarcode[hit.Barcode] = hit;
            }

            // The barcode passed on is the scanned code with any quantity prefix removed.
            AddToCart(variant, qty, code);
        }
        finally { _scanLock.Release(); }
    }

    private void AddToCart(ProductVariant variant, decimal qty, string barcode)
    {
        // Relies on Product being set; the cache loader fills it for cached variants.
        var product = variant.Product!;
        if (!product.IsActive || !variant.IsActive) { ScanError($"« {variant.FullName} » est désactivé."); return; }
        if (product.Category is { IsActive: false }) { ScanError($"La catégorie de « {product.Name} » est désactivée."); return; }

        try
        {
            var line = Cart.Add(variant, qty, barcode);
            SelectedLine = line;
            LastScanError = false;
            LastScanMessage = $"✓ {variant.FullName} — {Money.Format(variant.Price, Currency)}";
            // Over-selling still adds the line and only warns: with Available 2 and a line
            // quantity of 3, 2 − 3 = −1 and the note is appended.
            if (variant.Available - line.Quantity < 0)
                LastScanMessage += "  ·  stock insuffisant";
            OnPropertyChanged(nameof(HasOpenTicket));
        }
        catch (BusinessException ex)
        {
            ScanError(ex.Message);
        }
    }

    private void ScanError(string message)
    {
        LastScanError = true;
        LastScanMessage = message;
        System.Media.SystemSounds.Hand.Play();
    }

    /// <summary>A scanned code that isn't in the catalog — offer to create it on the spot, without losing the ticket.</summary>
    private async Task UnknownCodeAsync(string code, decimal qty)
    {
        // The error is shown first, so a user without ManageCatalog sees it and nothing more.
        ScanError($"Code inconnu : {code}");
        if (!_session.Has(Permission.ManageCatalog)) return;
        if (!Dialogs.Confirm("Article inconnu",
                $"Le code-barres {code} n'existe pas.\nVoulez-vous créer cet article maintenant ?", "Créer l'article")) return;

        var editor = App.Services.GetRequiredService<ProductEditorViewModel>();
        await editor.LoadAsync(null, code);
        if (Dialogs.Show(editor) != true) { FocusScanRequested?.Invoke(); return; }

        // The variant is read back from the catalog after the editor saves, then cached and added
        // with the quantity that was scanned.
        var variant = await _catalog.FindByBarcodeAsync(code);
        if (variant is null) { FocusScanRequested?.Invoke(); return; }
        _byBarcode[variant.Barcode] = variant;
        AddToCart(variant, qty, code);
        FocusScanRequested?.Invoke();
    }

    // ---------- search ----------

    partial void OnSearchTextChanged(string value) => _ = SearchAsync(value);

    /// <summary>
    /// Started fire-and-forget from OnSearchTextChanged; both catch blocks report failures as
    /// toasts.
    /// </summary>
    private async Task SearchAsync(string text)
    {
        // Fewer than two non-blank characters clears the results without querying.
        if (text.Trim().Length < 2) { SearchResults.Clear(); return; }
        try
        {
            var results = await _catalog.SearchVariantsAsync(text, 12);
            // An older query that finishes late is dropped because its text no longer matches
            // SearchText.
            if (text != SearchText) return;          // the user typed on
            SearchResults.Clear();
            foreach (var variant in results)
                SearchResults.Add(variant);
        }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
        catch (Exception ex) { Toasts.Error("Recherche impossible : " + ex.Message); }
    }

    [RelayCommand]
    private void AddProduct(ProductVariant variant)
    {
        // Picking from search adds one unit and resets the search, giving focus back to the scan
        // field.
        AddToCart(variant, 1, variant.Barcode);
        SearchText = "";
        SearchResults.Clear();
        FocusScanRequested?.Invoke();
    }

    // ---------- cart ----------

    [RelayCommand]
    private void Increase(CartLine line) => Cart.SetQuantity(line, line.Quantity + 1);

    [RelayCommand]
    private void Decrease(CartLine line)
    {
        Cart.SetQuantity(line, line.Quantity - 1);
        // HasOpenTicket depends on Cart.IsEmpty and is not raised by Cart, so it is raised after
        // each cart change.
        OnPropertyChanged(nameof(HasOpenTicket));
    }

    [RelayCommand]
    private void Remove(CartLine line)
    {
        Cart.Remove(line);
        OnPropertyChanged(nameof(HasOpenTicket));
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private void EditQuantity(CartLine line)
    {
        // A null result means the prompt was cancelled and the quantity is left as it was.
        var qty = Dialogs.PromptNumber("Quantité", line.DisplayName, "Quantité (pièces)", line.Quantity);
        if (qty is not null)
            try { Cart.SetQuantity(line, qty.Value); }
            catch (BusinessException ex) { Toasts.Error(ex.Message); }
        OnPropertyChanged(nameof(HasOpenTicket));
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private void EditDiscount(CartLine line)
    {
        var me = _session.Current!;
        if (!me.Has(Permission.ApplyDiscount)) { Toasts.Error("Vous n'êtes pas autorisé à accorder des remises."); return; }
        // Non-owners share one ceiling across the ticket: with MaxDiscount 500 and DiscountTotal
        // 300, of which 100 is this line, the line may take up to 500 − 200 = 300, capped at its
        // gross. Owners are capped only by gross.
        var maxLine = me.IsOwner ? line.Gross : Math.Min(line.Gross, me.MaxDiscount - (Cart.DiscountTotal - line.Discount));
        // Max(…, 0) keeps the displayed ceiling from going negative when other lines already use
        // up the allowance.
        var amount = Dialogs.PromptNumber("Remise", $"{line.DisplayName}\nRemise maximale autorisée : {Money.Format(Math.Max(maxLine, 0), Currency)}",
            "Montant de la remise (DA)", line.Discount);
        if (amount is not null)
        {
            // The ceiling is checked after entry; an amount over it leaves the line's discount as
            // it was.
            if (amount.Value > maxLine) Toasts.Error("Remise supérieure à votre plafond autorisé.");
            else
                try { Cart.SetDiscount(line, amount.Value); }
                catch (BusinessException ex) { Toasts.Error(ex.Message); }
        }
        FocusScanRequested?.Invoke();
    }

    // ---------- checkout ----------

    private bool CanCheckout() => !Cart.IsEmpty;

    [RelayCommand(CanExecute = nameof(CanCheckout))]
    private async Task CheckoutAsync()
    {
        // Repeats the CanExecute test, since the command can still be invoked directly.
        if (Cart.IsEmpty) return;
        if (!CashOpen)
        {
            if (!CanManageCash) { Toasts.Error("La caisse n'est pas ouverte. Demandez à un responsable de l'ouvrir."); return; }
            await OpenCashAsync();
            // The float prompt may have been cancelled, in which case checkout stops.
            if (!CashOpen) return;
        }

        var methods = await _sales.PaymentMethodsAsync();
        var settings = await _settings.GetAsync();
        // The dialog works on the total at this moment, and the print toggle starts from the saved
        // setting.
        var payment = new PaymentViewModel(Cart.Total, methods, Currency) { PrintTicket = settings.PrintAutomatically };
        if (Dialogs.Show(payment) != true) { FocusScanRequested?.Invoke(); return; }

        if (payment.PrintTicket != settings.PrintAutomatically)     // remember the toggle for next time
        {
            settings.PrintAutomatically = payment.PrintTicket;
            await _settings.SaveInternalAsync(settings, _session.Current?.Id);
        }

        Sale? sale = null;
        // RunAsync reports success as a bool; the sale comes out through the closure.
        var ok = await RunAsync(async () =>
        {
            // SelectedMethod is assumed set once the dialog has returned true.
            sale = await _sales.CompleteAsync(Cart.ToRequest(payment.SelectedMethod!.Id, payment.Received));
        });
        if (!ok || sale is null) { FocusScanRequested?.Invoke(); return; }

        // The cart is cleared only after the sale is recorded; on failure the ticket stays for
        // another try.
        Cart.Clear();
        OnPropertyChanged(nameof(HasOpenTicket));
        LastScanError = false;
        LastScanMessage = sale.ChangeGiven > 0
            ? $"Vente {sale.Number} enregistrée · Monnaie à rendre : {Money.Format(sale.ChangeGiven, Currency)}"
            : $"Vente {sale.Number} enregistrée";
        Toasts.Success(LastScanMessage);
        // Refreshes the till flag, held count and next sale number after the sale.
        await RefreshStatusAsync();

        if (payment.PrintTicket)
        {
            var lines = await _sales.GetAsync(sale.Id);
            // The receipt is built from the sale re-read by id, and it is marked printed only when
            // the printer reports success.
            if (lines is not null && await _printer.PrintReceiptAsync(Receipt.From(lines, settings), automatic: true))
                await _sales.MarkPrintedAsync(sale.Id);
        }
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private async Task HoldAsync()
    {
        if (Cart.IsEmpty) return;
        var label = Dialogs.Prompt("Mettre en attente", "Le ticket sera conservé et pourra être repris plus tard.",
            "Nom ou repère (facultatif)", "", required: false);
        if (label is null) { FocusScanRequested?.Invoke(); return; }
        // The cart is cleared only if the hold succeeds.
        if (await RunAsync(() => _sales.HoldAsync(Cart, label), "Ticket mis en attente."))
        {
            Cart.Clear();
            OnPropertyChanged(nameof(HasOpenTicket));
            await RefreshStatusAsync();
        }
        FocusScanRequested?.Invoke();
    }

    /// <summary>Park the ticket before closing the session.</summary>
    public async Task HoldForExitAsync()
    {
        if (Cart.IsEmpty) return;
        // Not wrapped in RunAsync, so a failure reaches the caller and the cart is not cleared.
        await _sales.HoldAsync(Cart, "Session " + CashierName);
        Cart.Clear();
    }

    [RelayCommand]
    private async Task ShowHeldAsync()
    {
        var vm = new HeldSalesViewModel(_sales);
        await vm.LoadAsync();
        if (Dialogs.Show(vm) == true && vm.ResumeId is { } id)
        {
            // Confirmation is asked only when there is a ticket to park.
            if (!Cart.IsEmpty && !Dialogs.Confirm("Ticket en cours",
                    "Le ticket actuel sera mis en attente avant de reprendre l'autre. Continuer ?", "Confirmer"))
                return;
            // The current ticket is parked under the cashier's name before the resumed one is
            // loaded into the same Cart.
            if (!Cart.IsEmpty) await _sales.HoldAsync(Cart, "Session " + CashierName);
            await RunAsync(() => _sales.ResumeAsync(id, Cart));
            OnPropertyChanged(nameof(HasOpenTicket));
        }
        // Runs whether or not a ticket was resumed, so the held count matches the list after the
        // dialog.
        await RefreshStatusAsync();
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private void CancelTicket()
    {
        if (Cart.IsEmpty) return;
        if (Dialogs.Confirm("Annuler le ticket", "Vider le ticket en cours ? Aucune vente n'a encore été enregistrée.", "Vider le ticket", danger: true))
        {
            Cart.Clear();
            // Clearing the message removes the last scan's feedback for the emptied ticket.
            LastScanMessage = null;
            OnPropertyChanged(nameof(HasOpenTicket));
        }
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private async Task OpenCashAsync()
    {
        // If a till is already open, the flag is synced without prompting for a float.
        if (await _cash.CurrentAsync() is not null) { CashOpen = true; return; }
        var amount = Dialogs.PromptNumber("Ouverture de caisse", "Comptez le fonds de caisse avant de commencer les ventes.", "Fonds initial (DA)", 0);
        if (amount is null) return;                  // cancelled — leave the till closed for now
        // CashOpen is set only when opening succeeds; RunAsync shows the confirmation message.
        if (await RunAsync(() => _cash.OpenAsync(amount.Value), "Caisse ouverte."))
            CashOpen = true;
        FocusScanRequested?.Invoke();
    }
}
