/*
 * Declares private nested data types that the Main component uses for payments, cart display,
 * price choices and scale-label checks; they carry values only and hold no logic.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Models;
using FenviBex.Services;
using FenviBex.Tables;
using Product = FenviBex.Models.Product;

namespace FenviBex.Components;

public partial class Main : IWaiterBackend
{
    /// <summary>
    /// Method is fixed but Amount is settable, so an entry's amount can change in place without
    /// replacing the entry.
    /// </summary>
    private sealed class PaymentEntry(PaymentOption method, decimal amount)
    {
        public PaymentOption Method { get; } = method;

        public decimal Amount { get; set; } = amount;
    }

    private sealed record PendingCreditReceipt(string Method, decimal Received, int? MethodId, decimal Total, int ItemCount);

    private sealed record PaymentOption(int Id, string Name, string FiscalCode, string Icon);

    private readonly record struct CartDisplayLine(CartItem Item, bool Canceled, int Number);

    private sealed record CanceledCartLine(CartItem Item, int Position, int SaleNumber);

    private sealed record PriceChoiceOption(string Label, decimal Price);

    /// <summary>
    /// ScaleKg is nullable, so a divergence can be recorded even without a scale reading.
    /// </summary>
    private sealed record ScaleLabelDivergence(Product Product, decimal LabelKg, decimal? ScaleKg);
}
