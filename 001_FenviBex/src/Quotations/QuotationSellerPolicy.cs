using FenviBex.Models;

namespace FenviBex.Quotations;

/// <summary>Filtra os usuários ativos com perfil de vendedor, ordenados por nome.</summary>
public static class QuotationSellerPolicy
{
    public static IReadOnlyList<PdvUser> Filter(IEnumerable<PdvUser> users) =>
        users.Where(user => user.Active && user.Profiles.Contains("vendedor", StringComparer.OrdinalIgnoreCase)).OrderBy(user => user.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(user => user.Id).ToArray();
}
