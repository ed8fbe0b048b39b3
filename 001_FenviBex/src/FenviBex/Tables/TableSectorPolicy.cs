/*
 * Returns the first problem it finds, or null when every sector is named, has a range starting at
 * 1 or above, and shares no table number with another sector.
 */
using FenviBex.Models;

namespace FenviBex.Tables;

/// <summary>
/// Valida o nome e a faixa de mesas de cada setor e impede faixas sobrepostas.
/// </summary>
public static class TableSectorPolicy
{
    public static string? Validate(IReadOnlyList<TableSector> sectors)
    {
        foreach (TableSector sector in sectors)
        {
            if (string.IsNullOrWhiteSpace(sector.Name))
            {
                return "Informe o nome do setor.";
            }
            if (sector.RangeStart < 1 || sector.RangeEnd < sector.RangeStart)
            {
                return "Informe uma faixa de mesas válida.";
            }
        }
        // After sorting, any overlap shows between neighbours. Bounds are inclusive, so 1–10 and
        // 11–20 pass while 1–10 and 10–20 fail.
        List<TableSector> ordered = sectors.OrderBy(sector => sector.RangeStart)
            .ThenBy(sector => sector.RangeEnd).ToList();
        for (int index = 1; index < ordered.Count; index++)
        {
            if (ordered[index].RangeStart <= ordered[index - 1].RangeEnd)
            {
                return $"A faixa do setor {ordered[index].Name} se sobrepõe ao setor {ordered[index - 1].Name}.";
            }
        }
        return null;
    }
}
