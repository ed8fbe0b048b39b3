/*
 * Immutable records for a waiter's view: each table's status, total and minutes, a table list with
 * a cash-open flag, and bill line items.
 */
using System.Collections.Generic;

namespace FenviBex.Tables;

public sealed record WaiterTable(int Number, string Status, decimal Total, int Minutes);

public sealed record WaiterTables(bool CashOpen, IReadOnlyList<WaiterTable> Tables);

/// <summary>
/// Quantity is decimal, so it can hold fractional amounts.
/// </summary>
public sealed record WaiterBillItem(
    string Id,
    int ProductId,
    string Name,
    decimal Quantity,
    decimal Total,
    IReadOnlyList<string> Options,
    string Notes,
    string Seller);
