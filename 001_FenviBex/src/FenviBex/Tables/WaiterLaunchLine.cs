/*
 * Immutable record for one line: product id, decimal (possibly fractional) quantity, option ids
 * and notes.
 */
using System.Collections.Generic;

namespace FenviBex.Tables
{
public sealed record WaiterLaunchLine(
    int ProductId, decimal Quantity,
    IReadOnlyList<int> Options, string Notes);
}
