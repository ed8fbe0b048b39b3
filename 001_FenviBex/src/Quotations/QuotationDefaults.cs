using System;

namespace FenviBex.Quotations;

/// <summary>Filtro padrão: 1º dia do mês corrente até hoje, 200 linhas.</summary>
public static class QuotationDefaults
{
    public const int Limit = 200;

    public static DateOnly From => new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public static QuotationFilter Filter(long branchId) => new(
        BranchId: branchId,
        From: From,
        To: DateOnly.FromDateTime(DateTime.Today),
        Search: "",
        Status: null,
        Offset: 0,
        Limit: Limit);
}
