namespace FenviBex.Data;

/// <summary>
/// Um evento recebido e ainda não confirmado como processado.
/// </summary>
public sealed record PendingEvent(long Sequence, string Id, string Kind, string Payload);
