using FenviBex.Data;
using FenviBex.Models;

namespace FenviBex.Sync;

/// <summary>Resposta da API do PDV na retaguarda (pdv.php e realtime_ticket.php); só vale com ok = true.</summary>
public sealed class PdvApiResponse
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public string? AccessToken { get; set; }
    public string AckId { get; set; } = "";

    // bootstrap: filial, usuários, cadastros e formas de pagamento.
    public CompanySettings Company { get; set; } = new();
    public long BranchId { get; set; }
    public List<PdvUser> Users { get; set; } = [];
    public List<LocalDepartment> Departments { get; set; } = [];
    public List<LocalPaymentMethod> Payments { get; set; } = [];
    public LocalPaymentMethod? ExchangeCreditPayment { get; set; }
    public LocalPaymentMethod? CreditSalePayment { get; set; }
    public CashOperationSettings CashOperations { get; set; } = new();
    public List<DeliveryPriceRange> DeliveryPriceRanges { get; set; } = [];

    // catalog, customers, credits e receivables (páginas e cursores).
    public List<Product> Products { get; set; } = [];
    public List<CustomerData> Customers { get; set; } = [];
    public List<CustomerCreditBalance> Credits { get; set; } = [];
    public List<ReceivableTitle> Titles { get; set; } = [];
    public int? OpenCount { get; set; }
    public string Cursor { get; set; } = "";

    // consultas de cliente, troca e crédito.
    public CustomerCnpjLookupPayload CnpjLookup { get; set; } = new();
    public string Document { get; set; } = "";
    public CustomerData? Customer { get; set; }
    public string CustomerName { get; set; } = "";
    public decimal? CreditBalance { get; set; }
    public List<ExchangeSale> Sales { get; set; } = [];
    public ExchangeCouponMatch? Coupon { get; set; }
    public List<CreditStatementMovement> Movements { get; set; } = [];
}
