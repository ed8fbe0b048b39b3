/*
 * Holds a PDV user's profiles, PIN hash and permission names, plus a record that reports sync
 * progress.
 */
namespace FenviBex.Models;

/// <summary>Usuário do PDV, recebido da retaguarda; entra com o PIN (hash BCrypt).</summary>
public sealed class PdvUser
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    public string PinHash { get; set; } = "";
    public bool Active { get; set; } = true;
    public List<string> Profiles { get; set; } = [];
    public List<string> Permissions { get; set; } = [];

    /// <summary>
    /// The match ignores case, so a stored "Vendas" grants Can("vendas").
    /// </summary>
    public bool Can(string permission) => Permissions.Contains(permission, StringComparer.OrdinalIgnoreCase);
}

public sealed record SyncProgress(string Stage, int Done, int Total, string Detail);
