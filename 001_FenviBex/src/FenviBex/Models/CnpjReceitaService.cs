/*
 * Looks up a CNPJ on an external HTTP service and maps the JSON reply either into a cart customer
 * or into company settings. The payload class binds the service's Portuguese snake_case field
 * names to properties, and ToCustomer turns it into a CustomerData for the cart.
 * CnpjLookupClient.LookupAsync checks the document, sends GET {address}/{cnpj} using the address
 * from the PDV_CNPJ_URL environment variable, and copies the payload fields into a
 * CompanySettings. A bad document, a missing address, a non-success status or a null body each
 * raise an InvalidOperationException with a Portuguese message.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace FenviBex.Models;

public sealed class CustomerCnpjLookupPayload
{
    /// <summary>
    /// Every property starts as an empty string, so a field absent from the JSON stays "" instead
    /// of null.
    /// </summary>
    [JsonPropertyName("cnpj")] public string Document { get; set; } = "";
    [JsonPropertyName("razao_social")] public string LegalName { get; set; } = "";
    [JsonPropertyName("nome_fantasia")] public string TradeName { get; set; } = "";
    [JsonPropertyName("inscricao_estadual")] public string StateRegistration { get; set; } = "";
    [JsonPropertyName("cep")] public string Cep { get; set; } = "";
    [JsonPropertyName("logradouro")] public string Street { get; set; } = "";
    [JsonPropertyName("numero")] public string Number { get; set; } = "";
    [JsonPropertyName("complemento")] public string Complement { get; set; } = "";
    [JsonPropertyName("bairro")] public string District { get; set; } = "";
    [JsonPropertyName("cidade")] public string City { get; set; } = "";
    [JsonPropertyName("uf")] public string Uf { get; set; } = "";
    [JsonPropertyName("codigo_ibge")] public string CityCode { get; set; } = "";
    [JsonPropertyName("telefone")] public string Phone { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";

    /// <summary>Converte o retorno do servidor para o snapshot de cliente do carrinho.</summary>
    public CustomerData ToCustomer() => new()
    {
        Type = "cnpj",
        Document = Document,
        Name = LegalName,
        TradeName = TradeName,
        Ie = StateRegistration,
        // Com inscrição estadual declarada é contribuinte de ICMS (1);
        // sem ela é não contribuinte (9).
        IndIEDest = string.IsNullOrWhiteSpace(StateRegistration) ? "9" : "1",
        Cep = Cep,
        Street = Street,
        Number = Number,
        Complement = Complement,
        District = District,
        City = City,
        Uf = Uf,
        CityCode = CityCode,
        Phone = Phone,
        Email = Email
    };
}

/// <summary>
/// Consulta pública de CNPJ (Receita), usada para preencher os dados da própria filial quando a
/// retaguarda não responde. Endereço em PDV_CNPJ_URL (GET {endereço}/{cnpj}, resposta no formato acima).
/// </summary>
public static class CnpjLookupClient
{
    /// <summary>
    /// A single client is shared by all lookups. The 15-second timeout applies to each request, and
    /// when it expires it surfaces as a cancellation exception, not the InvalidOperationException
    /// used below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task<CompanySettings> LookupAsync(string document, CancellationToken token = default)
    {
        // Only a normalized value of exactly 14 characters is accepted. The normalized form, not
        // the raw input, is what goes into the request path.
        var clean = TerminalSettings.NormalizeDocument(document);
        if (clean.Length != 14)
            throw new InvalidOperationException("Informe um CNPJ válido para consultar.");
        // The variable is read on every call. If it is unset or empty, the method throws before
        // any request is sent.
        var address = Environment.GetEnvironmentVariable("PDV_CNPJ_URL") is { Length: > 0 } url ? url
            : throw new InvalidOperationException("Endereço da consulta de CNPJ não configurado (variável PDV_CNPJ_URL).");
        // TrimEnd makes an address with a trailing '/' and one without it build the same path. The
        // using statement disposes the response once the body has been read.
        using var response = await Http.GetAsync(address.TrimEnd('/') + "/" + clean, token);
        // A 404 gets its own not-found message. Any other failing status reports its numeric code;
        // for example, 500 becomes "HTTP 500".
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(response.StatusCode == System.Net.HttpStatusCode.NotFound
                ? "CNPJ não encontrado na Receita."
                : $"Falha na consulta do CNPJ: HTTP {(int)response.StatusCode}.");
        // A literal JSON null deserializes to no payload and is rejected here. Malformed JSON
        // throws from the deserializer instead.
        var data = await response.Content.ReadFromJsonAsync<CustomerCnpjLookupPayload>(token)
                   ?? throw new InvalidOperationException("A consulta do CNPJ não retornou dados.");
        // Copies the names, registration, address and contact fields. The Document is not copied,
        // and unlike ToCustomer, no IndIEDest is derived.
        return new CompanySettings
        {
            LegalName = data.LegalName,
            TradeName = data.TradeName,
            StateRegistration = data.StateRegistration,
            Cep = data.Cep,
            Street = data.Street,
            Number = data.Number,
            Complement = data.Complement,
            District = data.District,
            City = data.City,
            CityCode = data.CityCode,
            Uf = data.Uf,
            Phone = data.Phone,
            Email = data.Email
        };
    }
}
