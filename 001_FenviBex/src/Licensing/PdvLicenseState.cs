namespace FenviBex.Licensing;

/// <summary>Estado da licença deste caixa, gravado no banco local (state 'pdvplus-license').</summary>
public sealed class PdvLicenseState
{
    public bool Enforced { get; set; }
    public string Status { get; set; } = "";
    public int? Slot { get; set; }
    public string Key { get; set; } = "";
    public string Message { get; set; } = "";
    public DateOnly? LastSeenDate { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public string Source { get; set; } = "";

    /// <summary>Antes da primeira leitura do banco local ou do servidor.</summary>
    public static PdvLicenseState Unknown() => new();
}

/// <summary>
/// Código de liberação do caixa. O esquema das chaves pertence ao servidor de licenças e não está
/// neste código: nenhuma chave é reconhecida, e uma licença exigida continua bloqueada.
/// </summary>
public static class PdvLicenseKey
{
    public static DateOnly? Decode(string? document, int slot, string? key) => null;
}
