namespace ElreRia.Domain;

/// <summary>
/// Rights of an account. Several names stand for one right because the screens were written with
/// different words for it; each alias carries the canonical value.
/// </summary>
[Flags]
public enum Permission
{
    None = 0,
    Sales = 1 << 0,
    Sell = Sales,
    PosSell = Sales,
    ApplyDiscount = 1 << 1,
    PosDiscount = ApplyDiscount,
    Reprint = 1 << 2,
    Cancel = 1 << 3,
    Returns = 1 << 4,
    SalesHistory = 1 << 5,
    ViewHistory = SalesHistory,
    ViewOwnSales = SalesHistory,
    ViewCatalog = 1 << 6,
    CatalogRead = ViewCatalog,
    ViewProducts = ViewCatalog,
    ManageCatalog = 1 << 7,
    ManageProducts = ManageCatalog,
    ProductsManage = ManageCatalog,
    CatalogWrite = ManageCatalog,
    ReferencesManage = ManageCatalog,
    Stock = 1 << 8,
    ManageStock = Stock,
    ViewStock = Stock,
    // Purchases belong to the stock right (bit 9 stays free so stored rights keep their bits).
    Purchases = Stock,
    ManagePurchases = Stock,
    ReceivePurchases = Stock,
    ManageSuppliers = 1 << 10,
    ViewCustomers = 1 << 11,
    ManageCustomers = ViewCustomers,
    Customers = ViewCustomers,
    CashManage = 1 << 12,
    UseCashRegister = CashManage,
    CashSession = CashManage,
    ViewReports = 1 << 13,
    Reports = ViewReports,
    SeeCost = 1 << 14,
    ViewCost = SeeCost,
    Settings = 1 << 15,
    ManageSettings = Settings,
    SellAndDiscount = Sales | ApplyDiscount,
    PrintBarcodeLabels = SellAndDiscount,
    All = (1 << 16) - 1,
}

public enum StockMovementType
{
    Sale,
    SaleVoid,
    CancellationIn = SaleVoid,
    SaleReturn,
    Return = SaleReturn,
    Purchase,
    AdjustmentIn,
    Restock = AdjustmentIn,
    AdjustmentOut,
    Correction,
    Adjustment = Correction,
    Inventory,
    InventoryCount = Inventory,
    OpeningStock,
    Initial = OpeningStock,
    ReceiptAdjustment = OpeningStock,
}

public enum StockState
{
    InStock,
    Normal = InStock,
    Healthy = InStock,
    Low,
    OutOfStock,
    Out = OutOfStock,
}

public enum SizeGridKind
{
    Clothing,
    VetementStandard = Clothing,
    Shoes,
    Kids,
    Suits,
    OneSize,
    Custom,
}

public enum Gender { Unisex, Men, Women, Kids }

public enum SaleStatus { Draft, Held, Completed, Cancelled }

public enum PaymentKind { Cash, Card, Other }

public enum ReturnType { Refund, Exchange }

/// <summary>The canonical single rights with their French labels, in the order of the rights matrix.</summary>
public static class PermissionCatalog
{
    public static readonly IReadOnlyList<(Permission, string)> Items =
    [
        (Permission.Sales, "Vendre à la caisse"),
        (Permission.ApplyDiscount, "Accorder des remises"),
        (Permission.Reprint, "Réimprimer un ticket"),
        (Permission.Cancel, "Annuler une vente"),
        (Permission.Returns, "Retours et échanges"),
        (Permission.SalesHistory, "Historique des ventes"),
        (Permission.ViewCatalog, "Consulter les articles"),
        (Permission.ManageCatalog, "Gérer les articles et référentiels"),
        (Permission.Stock, "Gérer le stock et les achats"),
        (Permission.ManageSuppliers, "Fournisseurs"),
        (Permission.ViewCustomers, "Clients"),
        (Permission.CashManage, "Caisse (ouverture, dépenses, clôture)"),
        (Permission.ViewReports, "Rapports"),
        (Permission.SeeCost, "Voir les prix d'achat et les marges"),
        (Permission.Settings, "Paramètres"),
    ];
}
