/*
 * Defines the records that carry one synchronization batch (users, products, customers, prices,
 * stock, departments, payment methods, images) and a startup rule for whether to block on the
 * first sync.
 */
namespace FenviBex.Sync;

public static class StartupSynchronizationPolicy
{
    /// <summary>
    /// Waits only when the connection is verified and no local user is active: verified with 0
    /// users gives true, verified with 2 gives false, and unverified always gives false.
    /// </summary>
    public static bool MustWaitForInitialSync(bool connectionVerified, int activeLocalUsers)
        => connectionVerified && activeLocalUsers <= 0;
}

public sealed record SyncBatch(
    IReadOnlyList<SyncUser> Usuarios,
    IReadOnlyList<SyncProduct> Produtos,
    IReadOnlyList<SyncCustomer> Clientes,
    IReadOnlyList<SyncPrice> Precos,
    IReadOnlyList<SyncStock> Estoque,
    IReadOnlyList<SyncDepartment> Departamentos,
    IReadOnlyList<SyncPaymentMethod> FormasPagamento,
    IReadOnlyList<SyncImage> Imagens);

public sealed record SyncUser(
    long Id,
    string Nome,
    string Usuario,
    string PinHash,
    IReadOnlyList<string> Perfis,
    IReadOnlyList<string> Permissoes,
    bool Ativo);

public sealed record SyncProduct(
    long Id,
    string Codigo,
    string Descricao,
    string Unidade,
    string Ncm,
    string? Cest,
    string Cfop,
    string CstIcms,
    string? Csosn,
    string CstPis,
    string CstCofins,
    int Origem);

public sealed record SyncCustomer(long Id, string Documento, string Nome);
