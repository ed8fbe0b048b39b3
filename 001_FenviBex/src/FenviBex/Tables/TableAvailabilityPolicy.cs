using FenviBex.Models;

namespace FenviBex.Tables;

/// <summary>
/// Regras puras de disponibilidade entre Balcão e Mesa.
/// </summary>
public static class TableAvailabilityPolicy
{
    /// <summary>Com o controle de mesas ativo, é preciso escolher o tipo de operação.</summary>
    public static bool RequiresOperationChoice(TableControlSettings settings)
        => settings.Enabled;

    /// <summary>Balcão está sempre disponível.</summary>
    public static bool CanUseCounterSale(TableControlSettings settings, TableConnectionState state)
        => true;
}
