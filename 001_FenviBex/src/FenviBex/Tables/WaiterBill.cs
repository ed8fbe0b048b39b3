/*
 * Immutable record holding a table number, status, minutes, decimal subtotal and its item list;
 * record equality compares the list by reference.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace FenviBex.Tables
{
public sealed record WaiterBill(
    int Table, string Status, int Minutes, decimal Subtotal,
    IReadOnlyList<WaiterBillItem> Items);
}
