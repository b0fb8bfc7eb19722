using CommunityToolkit.Mvvm.ComponentModel;
using ElreRia.Application;
using ElreRia.Domain;

namespace ElreRia.Desktop.ViewModels
{
    /// <summary>A sold line together with the quantity the cashier enters.</summary>
    public sealed partial class ReturnLineItem : ObservableObject
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Quantity), nameof(Amount), nameof(IsInvalid))]
        private string _quantityText;

        [ObservableProperty]
        private bool _restock;

        public ReturnLineItem(SaleLine line)
        {
            Line = line;
            _quantityText = "0";
            _restock = true;
        }

        public SaleLine Line { get; }

        /// <summary>Quantity that can still be returned.</summary>
        public decimal Remaining => Line.Quantity - Line.ReturnedQuantity;

        /// <summary>Whether something remains to return.</summary>
        public bool CanReturn => Remaining > 0;

        /// <summary>Returned quantity, if the entry is valid.</summary>
        public decimal? Quantity
            => ImportService.TryParseDecimal(QuantityText, out decimal value) ? value : null;

        /// <summary>True when the quantity is incorrect.</summary>
        public bool IsInvalid
            => Quantity is not { } q || q < 0 || q > Remaining;

        /// <summary>Amount restored to the customer.</summary>
        public decimal Amount
        {
            get
            {
                // An invalid, empty or zero entry refunds nothing, and a line with zero quantity
                // is skipped so the division cannot fail.
                if (IsInvalid || Quantity is not { } q || q == 0 || Line.Quantity == 0) return 0;

                // The service's own computation, so the screen shows what the return will refund.
                return SaleService.RefundAmount(Line, q);
            }
        }

        /// <summary>Fills in the whole of what remains to be returned.</summary>
        public void ReturnAll() => QuantityText = Remaining.ToString("0.###");
    }
}
