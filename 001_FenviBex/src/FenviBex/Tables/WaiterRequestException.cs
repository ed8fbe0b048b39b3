using System;

namespace FenviBex.Tables
{
/// <summary>
/// Erro de negócio do endpoint: carrega o status e a mensagem.
/// </summary>
public sealed class WaiterRequestException(int status, string message)
    : Exception(message)
{
    /// <summary>
    /// Fixed at construction; the message goes to the base Exception.
    /// </summary>
    public int Status { get; } = status;
}
}
