namespace FenviBex.Fiscal;

/// <summary>Describes the conservative action available for a remembered fiscal status.</summary>
public static class FiscalCancellationPolicy
{
    public static FiscalCancellationStep Decide(string? status, string errorCode = "") => status switch
    {
        "autorizada" => FiscalCancellationStep.CancelAtSefaz,
        "normal_cancelamento_pendente"
            or "retorno_desconhecido" or "transmitindo" or "contingencia_sem_resposta" => FiscalCancellationStep.Query,
        // A pending inutilization or a number confirmed as nonexistent is voided.
        "normal_inutilizacao_pendente" or "normal_inexistente_confirmada" => FiscalCancellationStep.VoidNumber,
        "inutilizada" or "cancelada" => FiscalCancellationStep.CancelLocal,
        "rejeitada" or "erro" or "pendente_ajuste" or "contingencia_rejeitada" => FiscalCancellationStep.Query,
        // Empty or missing means this PDV never transmitted/remembered the document. It can be
        // removed locally without creating a fiscal footprint.
        null or "" => FiscalCancellationStep.CancelLocal,
        _ => FiscalCancellationStep.Block,
    };


    /// <summary>
    /// A rejection with code 539 lets the sale be transmitted again at the current next-number.
    /// </summary>
    public static bool CanReissueNext(string? status, string errorCode)
        => errorCode == "539" && status is "rejeitada" or "erro" or "pendente_ajuste" or "contingencia_rejeitada";

    /// <summary>Any rejection except 539 may still have a historical SEFAZ authorization to void.</summary>
    public static bool CanVoidRejected(string? status, string errorCode)
        => errorCode != "539" && status is "rejeitada" or "erro" or "pendente_ajuste" or "contingencia_rejeitada";

    public static bool IsVoidAuthorized(int code, string? protocol)
        => code == 102 || (code == 563 && !string.IsNullOrWhiteSpace(protocol));
    public static bool RequiresQueryAfterVoid(int code) => code == 241;
    public static bool IsAlreadyCancelled(int code) => code is 101 or 151;
    public static bool IsAlreadyInutilized(int code) => code == 206;
    public static bool IsCancellationAuthorized(int code) => code is 135 or 155;
}

public enum FiscalCancellationStep
{
    CancelAtSefaz,
    Query,
    VoidNumber,
    CancelLocal,
    Block
}
