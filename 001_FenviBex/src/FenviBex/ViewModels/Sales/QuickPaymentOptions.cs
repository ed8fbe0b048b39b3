/*
 * Holds a quick-payment slot bound to a payment method id, with an optional shortcut.
 */
using FenviBex.Models;

namespace FenviBex.Data;

public sealed record QuickPaymentSlot(
    int Position,
    string Label,
    long PaymentMethodId,
    string? Shortcut = null,
    bool ConfirmBeforeFinish = false);
