using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace FenviBex.Models;

public sealed class CustomerCnpjLookupPayload
{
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
