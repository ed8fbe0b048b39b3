namespace FenviBex.Tables;

/// <summary>Dados do vendedor associado ao login do garçom.</summary>
public sealed record WaiterSeller(long Id, string Name);

/// <summary>Forma de pagamento habilitada para venda.</summary>
public sealed record WaiterPaymentMethod(int Id, string Name, string Kind);

/// <summary>Resultado do login do garçom na empresa atual.</summary>
public sealed record WaiterLoginResult(
    WaiterSeller Seller,
    string Register,
    decimal ServiceRate,
    string FiscalDocument,
    IReadOnlyList<WaiterPaymentMethod> PaymentMethods);
