namespace FenviBex.Models;

/// <summary>Registro auditável de um consentimento por permissão.</summary>
public sealed class PermissionGrantRecord {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Chave da permissão consentida, guardada como texto.</summary>
    public string Permission { get; set; } = "";

    public string Content { get; set; } = "";

    public long OperatorId { get; set; }

    public string OperatorName { get; set; } = "";

    public long AuthorizerId { get; set; }

    public string AuthorizerName { get; set; } = "";

    public string Terminal { get; set; } = "";

    public DateTimeOffset GrantedAt { get; set; } = DateTimeOffset.UtcNow;
}
