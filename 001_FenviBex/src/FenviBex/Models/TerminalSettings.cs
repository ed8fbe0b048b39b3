/*
 * Holds the terminal's whole configuration as one serializable tree: connection and branch
 * identity, company data, fiscal numbering, receipt and label printing, the shared tables
 * database, the checkout scale, AutoFood sources and delivery integrations. Properties marked
 * JsonIgnore stay out of the serialized JSON, so after loading they keep their empty defaults.
 * Validate checks the top-level fields and runs the fiscal checks; the tables and scale sections
 * have their own Validate methods. Small helpers resolve derived choices: label mode, the NF-e and
 * quotation printers, and the printer for a production destination.
 */
using System.Text.Json.Serialization;

namespace FenviBex.Models;

/// <summary>Configuração do terminal, gravada em dados/terminal-settings.json (segredos ficam no cofre).</summary>
public sealed class TerminalSettings
{
    public string ApiUrl { get; set; } = "";
    [JsonIgnore] public string Token { get; set; } = "";
    /// <summary>
    /// Each construction generates a new 32-hex-digit id ("N" format, no hyphens); deserialization
    /// overwrites it when the JSON carries one.
    /// </summary>
    public string TerminalId { get; set; } = Guid.NewGuid().ToString("N");
    public string? TerminalName { get; set; } = "";
    public string TerminalNumber { get; set; } = "";
    public string BranchDocument { get; set; } = "";
    public long BranchId { get; set; }
    public string MatrixDocument { get; set; } = "";
    public bool Verified { get; set; }
    public CompanySettings Company { get; set; } = new();
    public FiscalSettings Fiscal { get; set; } = new();
    public ReceiptSettings Receipt { get; set; } = new();
    public TableControlSettings Tables { get; set; } = new();
    public EmailSettings Email { get; set; } = new();
    public CheckoutScaleConfig CheckoutScale { get; set; } = new();
    public AutoFoodSettings AutoFood { get; set; } = new();
    public CashOperationSettings CashOperations { get; set; } = new();
    public DeliverySoundSettings DeliverySounds { get; set; } = new();
    [JsonIgnore] public string CertificatePassword { get; set; } = "";
    [JsonIgnore] public string Csc { get; set; } = "";
    public string IfoodClientId { get; set; } = "";
    [JsonIgnore] public string IfoodClientSecret { get; set; } = "";
    public bool IfoodEnabled { get; set; }
    public bool IfoodAutoConfirm { get; set; }
    public int IfoodPriceRangeId { get; set; }
    public string NinetyNineAppId { get; set; } = "";
    public string NinetyNineShopId { get; set; } = "";
    [JsonIgnore] public string NinetyNineSecret { get; set; } = "";
    public string NinetyNineEnvironment { get; set; } = "";
    public bool NinetyNineEnabled { get; set; }
    public bool NinetyNineAutoConfirm { get; set; }
    public int NinetyNinePriceRangeId { get; set; }
    public bool DeliveryTabEnabled { get; set; }
    public bool DeliveryAppEnabled { get; set; }
    public bool DeliveryAppAutoConfirm { get; set; }
    public bool DeliveryWhatsAppNotify { get; set; }
    public bool WhatsAppTabEnabled { get; set; }
    public bool ZeDeliveryTabEnabled { get; set; }
    public bool ZeSupportEnabled { get; set; }
    public string ZeSupportContacts { get; set; } = "";
    public bool RetaguardaTabEnabled { get; set; }
    public bool MarketModeEnabled { get; set; }
    public bool ProductCatalogHidden { get; set; }
    public bool GroupIdenticalItems { get; set; }
    /// <summary>
    /// Must be 4 to 6, checked in Validate.
    /// </summary>
    public int ScaleProductCodeDigits { get; set; } = 5;
    /// <summary>"receipt" (layout de cupom), "spooler" (etiqueta desenhada) ou "" (modelo PPLA).</summary>
    public string LabelMode { get; set; } = "";
    public string LabelPrinterName { get; set; } = "";
    public string LabelTemplatePath { get; set; } = "";
    public int LabelWidthMm { get; set; } = 60;
    public int LabelHeightMm { get; set; } = 40;

    /// <summary>Identidade da conexão (API + filial): muda o perfil local e a chave dos segredos.</summary>
    [JsonIgnore]
    public string Scope => ApiUrl.Trim().TrimEnd('/').ToLowerInvariant() + "|" + NormalizeDocument(BranchDocument);

    /// <summary>
    /// Exact, case-sensitive comparisons, so "Receipt" or "SPOOLER" match neither.
    /// </summary>
    public bool UsesLabelReceiptLayout() => LabelMode == "receipt";
    public bool UsesLabelSpooler() => LabelMode == "spooler";

    public void Validate()
    {
        if (ApiUrl.Trim().Length > 0 && (!Uri.TryCreate(ApiUrl.Trim(), UriKind.Absolute, out var api) || api.Scheme is not ("http" or "https")))
            throw new InvalidOperationException("Informe um endereço de API válido (http:// ou https://).");
        if (ScaleProductCodeDigits is < 4 or > 6)
            throw new InvalidOperationException("O código do produto na etiqueta de balança deve ter de 4 a 6 dígitos.");
        // Checking stops at the first failing rule, which throws InvalidOperationException with a
        // message meant for the user.
        Fiscal.Validate();
    }

    /// <summary>
    /// Keeps only characters that char.IsDigit accepts and treats null as empty, so "12.345/6"
    /// becomes "123456". Scope uses this, so branch documents that differ only in punctuation give
    /// the same Scope.
    /// </summary>
    public static string NormalizeDocument(string value) => new((value ?? "").Where(char.IsDigit).ToArray());
}

/// <summary>
/// Company identity and address, all plain strings with no checks in this class.
/// </summary>
public sealed class CompanySettings
{
    public string LegalName { get; set; } = "";
    public string TradeName { get; set; } = "";
    public string StateRegistration { get; set; } = "";
    public string MunicipalRegistration { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Street { get; set; } = "";
    public string Number { get; set; } = "";
    public string Complement { get; set; } = "";
    public string District { get; set; } = "";
    public string City { get; set; } = "";
    public string CityCode { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Crt { get; set; } = "";
}

public sealed class FiscalSettings
{
    /// <summary>
    /// The built-in document kinds, as key, display name and model.
    /// </summary>
    private static readonly (string Key, string Name, string Model)[] Defaults =
    [
        ("nao_fiscal", "Venda não fiscal", "Não fiscal"),
        ("nfce", "NFC-e", "65"),
        ("nfe", "NF-e", "55")
    ];

    public List<DocumentSequence> Documents { get; set; } = [];
    /// <summary>
    /// The defaults match keys in Defaults, so they always resolve through GetDocument.
    /// </summary>
    public string SaleDocumentType { get; set; } = "nao_fiscal";
    public string DefaultFiscalDocument { get; set; } = "nfce";
    /// <summary>1 = produção; 2 = homologação.</summary>
    public int Environment { get; set; } = 2;
    public bool UsesA3 { get; set; }
    public string CertificatePath { get; set; } = "";
    public string CertificateThumbprint { get; set; } = "";
    public string CscId { get; set; } = "";
    /// <summary>
    /// 30 000 ms, or 30 seconds, by default.
    /// </summary>
    public int ResponseTimeoutMilliseconds { get; set; } = 30000;
    public string XmlFolder { get; set; } = "";
    public bool AllowContingency { get; set; }
    public bool CheckInternetBeforeEmission { get; set; }

    public DocumentSequence GetDocument(string key)
    {
        // Missing built-in sequences are added first, so the three default keys always resolve.
        // Any other key absent from Documents throws.
        EnsureDocumentSequences();
        // With duplicate keys, the first entry wins.
        return Documents.FirstOrDefault(document => document.Key == key)
            ?? throw new InvalidOperationException($"Documento '{key}' desconhecido.");
    }

    public void EnsureDocumentSequences()
    {
        // Existing entries are never changed. Missing ones are appended with series 0 for the
        // non-fiscal kind and 1 for NFC-e and NF-e; for example, a list holding only "nfe" gets
        // "nao_fiscal" and "nfce" added after it.
        foreach (var (key, name, model) in Defaults)
            if (Documents.All(document => document.Key != key))
                Documents.Add(new DocumentSequence { Key = key, Name = name, Model = model, Series = key == "nao_fiscal" ? 0 : 1 });
    }

    public void Validate()
    {
        // Only entries already present are checked; defaults are not added here, so an empty list
        // passes this loop.
        foreach (var document in Documents)
        {
            // Both ranges are inclusive: series 0–999 and next number 1–999 999 999.
            if (document.Series is < 0 or > 999)
                throw new InvalidOperationException($"A série de {document.Name} deve estar entre 0 e 999.");
            if (document.NextNumber is < 1 or > 999_999_999)
                throw new InvalidOperationException($"O próximo número de {document.Name} deve estar entre 1 e 999.999.999.");
        }
        if (Environment is not (1 or 2))
            throw new InvalidOperationException("Selecione o ambiente fiscal (produção ou homologação).");
    }
}

public sealed class DocumentSequence
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Model { get; set; } = "Não fiscal";
    public int Series { get; set; }
    /// <summary>
    /// Starts at 1, the lowest value FiscalSettings.Validate accepts.
    /// </summary>
    public int NextNumber { get; set; } = 1;
}

public sealed class ReceiptSettings
{
    public string PrinterName { get; set; } = "";
    /// <summary>Impressora A4 das NF-e e dos orçamentos; vazia = a do cupom.</summary>
    public string A4PrinterName { get; set; } = "";
    /// <summary>Orçamento: "a4" ou "80mm".</summary>
    public string QuotationLayout { get; set; } = "80mm";
    public string LogoDataUrl { get; set; } = "";
    public string Footer { get; set; } = "";
    public string PaperWidth { get; set; } = "80";
    public string PrintBehavior { get; set; } = "ask";
    public string FiscalPrintEngine { get; set; } = "";
    public string ExchangeCouponBehavior { get; set; } = "ask";
    public string NfceFixedNote { get; set; } = "";
    public string NfeFixedNote { get; set; } = "";

    /// <summary>
    /// A blank or whitespace A4PrinterName falls back to the receipt printer.
    /// </summary>
    public string NfePrinter() => string.IsNullOrWhiteSpace(A4PrinterName) ? PrinterName : A4PrinterName;
    /// <summary>
    /// Only an exact "a4" layout goes through NfePrinter; with A4PrinterName blank it still ends at
    /// PrinterName. Any other value, including "A4", prints on PrinterName.
    /// </summary>
    public string QuotationPrinter() => QuotationPrintsA4() ? NfePrinter() : PrinterName;
    public bool QuotationPrintsA4() => QuotationLayout == "a4";
}

public sealed class TableControlSettings
{
    public bool Enabled { get; set; }
    public bool QuotationsEnabled { get; set; }
    /// <summary>"server" (este PDV hospeda o MariaDB) ou "client".</summary>
    public string Role { get; set; } = "server";
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 3306;
    public string Database { get; set; } = "pdv_mesas";
    [JsonIgnore] public string Password { get; set; } = "";
    /// <summary>
    /// A percentage: 10 means 10%, and Validate accepts 0 to 100 inclusive.
    /// </summary>
    public decimal ServiceChargePercentage { get; set; } = 10m;
    public bool SimpleMap { get; set; }
    public bool TabletAppEnabled { get; set; }
    public int TabletAppPort { get; set; } = 5088;
    /// <summary>Destino lógico de produção (cozinha, bar…) → impressora do Windows.</summary>
    public Dictionary<string, string> ProductionPrinters { get; set; } = [];

    /// <summary>
    /// Either tables or quotations alone is enough to require the shared database.
    /// </summary>
    [JsonIgnore] public bool UsesSharedDatabase => Enabled || QuotationsEnabled;
    /// <summary>
    /// The tablet app counts as active only while table control itself is enabled.
    /// </summary>
    [JsonIgnore] public bool TabletAppActive => TabletAppEnabled && Enabled;

    /// <summary>
    /// Returns "" for a null, empty or unmapped destination. The key is trimmed before lookup, and
    /// matching follows the dictionary's comparer, which is case-sensitive by default.
    /// </summary>
    public string ResolveProductionPrinter(string? logicalDestination) =>
        logicalDestination is { Length: > 0 } key && ProductionPrinters.TryGetValue(key.Trim(), out var printer) ? printer : "";

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host))
            throw new InvalidOperationException("Informe o servidor do banco das mesas.");
        if (Port is < 1 or > 65535)
            throw new InvalidOperationException("Informe uma porta válida para o banco das mesas.");
        // Only ASCII letters, digits and underscores are allowed: "pdv_mesas" passes and
        // "pdv-mesas" fails.
        if (string.IsNullOrWhiteSpace(Database) || !Database.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            throw new InvalidOperationException("Informe o nome do banco das mesas (letras, números e _).");
        if (ServiceChargePercentage is < 0 or > 100)
            throw new InvalidOperationException("A taxa de serviço deve estar entre 0 e 100%.");
        // The tablet port is checked only when the app is enabled, within 1024–65534 inclusive.
        if (TabletAppEnabled && TabletAppPort is < 1024 or > 65534)
            throw new InvalidOperationException("A porta do app de pedidos deve estar entre 1024 e 65534.");
    }
}

public sealed class CheckoutScaleConfig
{
    public bool Enabled { get; set; }
    public string PortName { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
    /// <summary>
    /// Zero is accepted; only negative positions fail in Validate.
    /// </summary>
    public int WeightStartPosition { get; set; } = 1;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(PortName))
            throw new InvalidOperationException("Informe a porta serial da balança.");
        // Only a positive rate is required; 9600 is the default.
        if (BaudRate <= 0)
            throw new InvalidOperationException("Informe a velocidade da porta da balança.");
        if (WeightStartPosition < 0)
            throw new InvalidOperationException("A posição inicial do peso não pode ser negativa.");
    }
}

public sealed class AutoFoodSettings
{
    public bool Enabled { get; set; }
    public List<AutoFoodScaleSettings> Scales { get; set; } = [];
    public List<AutoFoodImageDatabaseSettings> ImageDatabases { get; set; } = [];
}

public sealed class AutoFoodScaleSettings
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DatabasePath { get; set; } = "";
}

public sealed class AutoFoodImageDatabaseSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Database { get; set; } = "";
    public string User { get; set; } = "";
    [JsonIgnore] public string Password { get; set; } = "";

    /// <summary>
    /// Port and User play no part here; a blank Host or Database alone makes the source count as
    /// not configured.
    /// </summary>
    [JsonIgnore] public bool IsConfigured => !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(Database);
}
