/*
 * Holds a product's tax settings as string properties with fixed snake_case JSON names, and
 * converts them to and from JSON. ToJson writes each property under its JsonPropertyName.
 * FromLegacyJson reads such text back, but first flattens every top-level value to a string, so
 * numbers, booleans and nulls in older payloads still deserialize into the string properties. A
 * key that is absent leaves that property at its initializer default. Blank input, "{}" or
 * malformed JSON yields an instance made entirely of defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace FenviBex.Models;

public sealed class ProductFiscalData
{
    /// <summary>
    /// Web defaults make name matching case-insensitive when reading; the JsonPropertyName
    /// attributes override the naming policy, so they decide the names written. The same options
    /// serve both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static ProductFiscalData FromLegacyJson(string json)
    {
        // Blank text and a bare empty object skip parsing and return all defaults directly.
        if (string.IsNullOrWhiteSpace(json) || json == "{}") { return new(); }
        // Malformed JSON raises JsonException, which is caught below and turns into an all-default
        // instance.
        try
        {
            // The parsed document is disposed at the end of the try block, so every value is read
            // out into the dictionary before then.
            using var document = JsonDocument.Parse(json);
            // Assigning through the indexer means a key repeated in the input keeps its last value
            // rather than throwing.
            var flat = new Dictionary<string, string>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Strings pass through unchanged, null becomes empty, and any other kind becomes
                // its JSON text. For example, {"icms_aliquota_saida": 18} ends up as IcmsRate "18"
                // instead of failing on a number-to-string mismatch.
                flat[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString() ?? "",
                    JsonValueKind.Null => "",
                    _ => property.Value.ToString()
                };
            }

            // Serializing the flat dictionary and deserializing it again lets the attribute-based
            // mapping assign the properties; keys matching no property are ignored, and a null
            // result falls back to defaults.
            return JsonSerializer.Deserialize<ProductFiscalData>(JsonSerializer.Serialize(flat), JsonOptions) ?? new();
        }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Output uses the attribute names, so FromLegacyJson can read it back.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    [JsonPropertyName("codigo_interno")] public string InternalCode { get; set; } = "";
    [JsonPropertyName("codigo_ean")] public string Ean { get; set; } = "";
    /// <summary>
    /// Both units start as "UN", and rates and reductions start as "0" rather than empty, so an
    /// unfilled product still carries numeric-looking zeros.
    /// </summary>
    [JsonPropertyName("unidade_sigla")] public string CommercialUnit { get; set; } = "UN";
    [JsonPropertyName("unidade_tributavel_sigla")] public string TaxUnit { get; set; } = "UN";
    [JsonPropertyName("ncm_codigo")] public string Ncm { get; set; } = "";
    [JsonPropertyName("cest_codigo")] public string Cest { get; set; } = "";
    [JsonPropertyName("cfop_codigo")] public string Cfop { get; set; } = "";
    [JsonPropertyName("origem_mercadoria")] public string Origin { get; set; } = "0";
    [JsonPropertyName("icms_configuracao_id")] public string IcmsConfigurationId { get; set; } = "";
    [JsonPropertyName("icms_regime")] public string IcmsRegime { get; set; } = "";
    [JsonPropertyName("icms_cst")] public string IcmsCst { get; set; } = "";
    [JsonPropertyName("icms_csosn")] public string IcmsCsosn { get; set; } = "";
    [JsonPropertyName("icms_modalidade_bc")] public string IcmsBaseMode { get; set; } = "";
    [JsonPropertyName("icms_aliquota_saida")] public string IcmsRate { get; set; } = "0";
    [JsonPropertyName("icms_reducao_bc")] public string IcmsBaseReduction { get; set; } = "0";
    [JsonPropertyName("icms_modalidade_bc_st")] public string IcmsStBaseMode { get; set; } = "";
    [JsonPropertyName("icms_aliquota_st")] public string IcmsStRate { get; set; } = "0";
    [JsonPropertyName("icms_mva")] public string IcmsMva { get; set; } = "0";
    [JsonPropertyName("icms_reducao_bc_st")] public string IcmsStBaseReduction { get; set; } = "0";
    [JsonPropertyName("icms_aliquota_fcp")] public string FcpRate { get; set; } = "0";
    [JsonPropertyName("icms_aliquota_fcp_st")] public string FcpStRate { get; set; } = "0";
    [JsonPropertyName("pis_situacao_tributaria")] public string PisCst { get; set; } = "";
    /// <summary>
    /// Both rate-type fields start as "percentual"; no validation happens here, so any other value
    /// is kept as supplied.
    /// </summary>
    [JsonPropertyName("pis_tipo_aliquota")] public string PisRateType { get; set; } = "percentual";
    [JsonPropertyName("pis_aliquota")] public string PisRate { get; set; } = "0";
    [JsonPropertyName("cofins_situacao_tributaria")] public string CofinsCst { get; set; } = "";
    [JsonPropertyName("cofins_tipo_aliquota")] public string CofinsRateType { get; set; } = "percentual";
    [JsonPropertyName("cofins_aliquota")] public string CofinsRate { get; set; } = "0";
    [JsonPropertyName("ipi_cst")] public string IpiCst { get; set; } = "";
    [JsonPropertyName("ipi_codigo_enquadramento")] public string IpiLegalFramework { get; set; } = "";
    [JsonPropertyName("ipi_aliquota")] public string IpiRate { get; set; } = "0";
    [JsonPropertyName("codigo_beneficio_fiscal")] public string TaxBenefitCode { get; set; } = "";
    [JsonPropertyName("informacao_adicional_fisco")] public string AdditionalTaxInformation { get; set; } = "";
    [JsonPropertyName("regra_fiscal_id")] public string TaxRuleId { get; set; } = "";
    [JsonPropertyName("regra_codigo")] public string TaxRuleCode { get; set; } = "";
    [JsonPropertyName("regra_nome")] public string TaxRuleName { get; set; } = "";
    [JsonPropertyName("regra_crt")] public string TaxRuleCrt { get; set; } = "";
    /// <summary>
    /// The ibs/cbs fields follow the same pattern: the two codes default to empty, and every rate,
    /// reduction and effective rate defaults to "0".
    /// </summary>
    [JsonPropertyName("ibscbs_cst_codigo")] public string IbsCbsCst { get; set; } = "";
    [JsonPropertyName("ibscbs_cclasstrib_codigo")] public string IbsCbsTaxClass { get; set; } = "";
    [JsonPropertyName("ibs_aliquota_uf")] public string IbsStateRate { get; set; } = "0";
    [JsonPropertyName("ibs_aliquota_municipio")] public string IbsCityRate { get; set; } = "0";
    [JsonPropertyName("cbs_aliquota_federal")] public string CbsFederalRate { get; set; } = "0";
    [JsonPropertyName("ibs_reducao_aliquota_uf")] public string IbsStateRateReduction { get; set; } = "0";
    [JsonPropertyName("ibs_reducao_aliquota_municipio")] public string IbsCityRateReduction { get; set; } = "0";
    [JsonPropertyName("cbs_reducao_aliquota")] public string CbsRateReduction { get; set; } = "0";
    [JsonPropertyName("ibs_aliquota_efetiva_uf")] public string IbsStateEffectiveRate { get; set; } = "0";
    [JsonPropertyName("ibs_aliquota_efetiva_municipio")] public string IbsCityEffectiveRate { get; set; } = "0";
    [JsonPropertyName("cbs_aliquota_efetiva")] public string CbsEffectiveRate { get; set; } = "0";
}
