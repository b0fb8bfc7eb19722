using ElreRia.Domain;

namespace ElreRia.Application;

/// <summary>
/// One line being returned, referring to the original sale line; Restock controls whether the
/// quantity goes back into stock.
/// </summary>
public sealed record ReturnRequestLine(int SaleLineId, decimal Quantity, bool Restock);

/// <summary>A return or exchange against an existing sale, refunded via the chosen payment kind.</summary>
public sealed record ReturnRequest(int SaleId, IReadOnlyList<ReturnRequestLine> Lines, ReturnType Type,
    string Reason, PaymentKind RefundKind = PaymentKind.Cash);
