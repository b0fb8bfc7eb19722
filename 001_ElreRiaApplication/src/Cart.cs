using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ElreRia.Domain;

namespace ElreRia.Application;

/// <summary>Ligne de panier en mémoire (la base n'est écrite qu'au paiement).
/// Implémente INotifyPropertyChanged pour que la vue principale se mette à jour tout seul.</summary>
public sealed class CartLine : INotifyPropertyChanged
{
    private decimal _quantity, _discount;

    public required int VariantId { get; init; }
    public int ProductId { get; init; }
    public required string Name { get; init; }
    public string VariantLabel { get; init; } = "";
    /// <summary>« nom — libellé » quand il y a un libellé, sinon le nom seul.</summary>
    public string DisplayName => VariantLabel.Length == 0 ? Name : $"{Name} — {VariantLabel}";
    public string? Barcode { get; init; }
    public required decimal UnitPrice { get; init; }

    /// <summary>
    /// Setting the quantity also announces Gross and LineTotal because both are computed from it.
    /// </summary>
    public decimal Quantity { get => _quantity; set { _quantity = value; Changed(nameof(Quantity)); Changed(nameof(Gross)); Changed(nameof(LineTotal)); } }
    public decimal Discount { get => _discount; set { _discount = value; Changed(nameof(Discount)); Changed(nameof(LineTotal)); } }
    /// <summary>Montant brut de la ligne : quantité × prix (TTC normal), arrondi au centime.</summary>
    public decimal Gross => Money.Round(Quantity * UnitPrice);
    /// <summary>
    /// The discount is subtracted from the rounded gross, so with quantity 3 at 3.335 the gross is
    /// 10.01 (rounded) and a 1.00 discount gives 9.01.
    /// </summary>
    public decimal LineTotal => Gross - Discount;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

/// <summary>Panier temporaire : aucune écriture base tant que la vente n'est pas payée.
/// Implémente INotifyPropertyChanged pour que les totaux affichés bougent à chaque changement.</summary>
public sealed class Cart : INotifyPropertyChanged
{
    public Cart()
    {
        Lines.CollectionChanged += (_, e) =>
        {
            // Only lines added later get the handler; lines removed by Clear raise no event items,
            // so they are not unsubscribed.
            foreach (CartLine line in e.NewItems ?? Array.Empty<CartLine>())
                line.PropertyChanged += (_, _) => RaiseTotals();
            RaiseTotals();
        };
    }
    /// <summary>Vente mise en attente chargée dans le panier (annulée/remplacée au paiement).</summary>
    public int? HeldSaleId { get; set; }
    /// <summary>Client rattaché à la vente.</summary>
    public int? CustomerId { get; set; }
    public Guid SaleGuid { get; private set; } = Guid.NewGuid();
    public ObservableCollection<CartLine> Lines { get; } = new();

    public decimal Subtotal => Lines.Sum(l => l.Gross);
    public decimal DiscountTotal => Lines.Sum(l => l.Discount);
    public decimal Total => Subtotal - DiscountTotal;
    public decimal ItemCount => Lines.Sum(l => l.Quantity);
    public bool IsEmpty => Lines.Count == 0;

    public CartLine Add(ProductVariant variant, decimal quantity = 1m, string? barcode = null)
    {
        // Whole pieces only: 1.5 or 0 is refused before the basket is touched.
        if (quantity <= 0 || quantity != decimal.Truncate(quantity))
            throw new BusinessException("Quantité invalide : pièces entières uniquement.");
        var existing = Lines.FirstOrDefault(l => l.VariantId == variant.Id);
        if (existing is not null)
        {
            // The same variant scanned twice adds to the existing line rather than creating a
            // second line.
            existing.Quantity += quantity;
            var i = Lines.IndexOf(existing);
            if (i > 0) Lines.Move(i, 0); // remonte en tête de liste (visibilité du dernier ajouté)
            return existing;
        }
        var line = new CartLine
        {
            VariantId = variant.Id,
            ProductId = variant.ProductId,
            Name = variant.Product?.Name ?? "",
            VariantLabel = variant.Label,
            Barcode = barcode ?? variant.Barcode,
            UnitPrice = variant.Price,
            Quantity = quantity,
        };
        Lines.Insert(0, line); // dernier ajouté visible tout de suite
        return line;
    }

    /// <summary>Quantité 0 (ou négative) retire la ligne.</summary>
    public void SetQuantity(CartLine line, decimal quantity)
    {
        // A zero or negative quantity removes the line instead of being refused.
        if (quantity <= 0) { Remove(line); return; }
        if (quantity != decimal.Truncate(quantity))
            throw new BusinessException("Quantité en pièces entières uniquement.");
        line.Quantity = quantity;
        // Lowering the quantity can bring the gross below the discount; the discount is then
        // capped at the new gross so LineTotal never goes negative.
        if (line.Discount > line.Gross)
            line.Discount = line.Gross;
    }

    /// <summary>Remise en montant sur la ligne (validée : jamais négative, jamais au-delà du brut).</summary>
    public void SetDiscount(CartLine line, decimal amount)
    {
        if (amount < 0) throw new BusinessException("La remise ne peut pas être négative.");
        // The cap is checked on the raw amount before rounding to the cent.
        if (amount > line.Gross) throw new BusinessException("La remise dépasse le montant de la ligne.");
        line.Discount = Money.Round(amount);
    }

    public void Remove(CartLine line) => Lines.Remove(line);

    /// <summary>Vide le panier et prépare un nouvel identifiant de vente.</summary>
    public void Clear()
    {
        Lines.Clear();
        // A new SaleGuid per basket means a cleared basket never reuses the previous sale's
        // identifier.
        SaleGuid = Guid.NewGuid();
        HeldSaleId = null;
        CustomerId = null;
        RaiseTotals();
    }

    public SaleRequest ToRequest(int paymentMethodId, decimal amountReceived) => new(
        SaleGuid,
        // Les lignes sont stockées du plus récent au plus ancien : les relire à rebours
        // rend l'ordre d'ajout.
        Lines.Reverse().Select(l => new SaleRequestLine(l.VariantId, l.Quantity, l.Discount, l.Barcode)).ToList(),
        paymentMethodId,
        amountReceived,
        CustomerId,
        HeldSaleId);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void RaiseTotals()
    {
        foreach (var p in new[] { nameof(Subtotal), nameof(DiscountTotal), nameof(Total), nameof(ItemCount), nameof(IsEmpty) })
            PropertyChanged?.Invoke(this, new(p));
    }
}
