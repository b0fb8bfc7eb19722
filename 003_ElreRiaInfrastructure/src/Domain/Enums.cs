namespace ElreRia.Domain;

/// <summary>Rights of an account.</summary>
[Flags]
public enum Permission
{
    None = 0,
    Sales = 1 << 0,
    ApplyDiscount = 1 << 1,
    Reprint = 1 << 2,
    Cancel = 1 << 3,
    Returns = 1 << 4,
    SalesHistory = 1 << 5,
    ViewCatalog = 1 << 6,
    ManageCatalog = 1 << 7,
    Stock = 1 << 8,
    // Purchases belong to the stock right; bit 9 stays free so stored rights keep their bits.
    ManageSuppliers = 1 << 10,
    ViewCustomers = 1 << 11,
    CashManage = 1 << 12,
    ViewReports = 1 << 13,
    SeeCost = 1 << 14,
    Settings = 1 << 15,
    SellAndDiscount = Sales | ApplyDiscount,
    All = (1 << 16) - 1,
}

public enum StockMovementType
{
    Sale,
    SaleVoid,
    SaleReturn,
    Purchase,
    AdjustmentIn,
    AdjustmentOut,
    Correction,
    Inventory,
    OpeningStock,
}

public enum StockState
{
    InStock,
    Low,
    OutOfStock,
}

public enum SizeGridKind
{
    Clothing,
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

/// <summary>The single rights with their French labels, in the order of the rights matrix.</summary>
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
