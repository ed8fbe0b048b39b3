using System;

namespace FenviBex.Fiscal;

/// <summary>
/// Ids match when instants share the same millisecond, or differ by exactly a century.
/// </summary>
public static class FiscalEventIdentifiers
{
    // A 15-digit batch id, unique to the millisecond.
    public static string BatchId(DateTime instant) => instant.ToString("yyMMddHHmmssfff");
}
