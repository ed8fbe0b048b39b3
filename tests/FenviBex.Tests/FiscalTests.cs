using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using FenviBex.Data;
using FenviBex.Fiscal;
using FenviBex.Models;
using FenviBex.Sync;

namespace FenviBex.Tests;

/// <summary>The SEFAZ stand-in (stubs/Servers) with its own data; PDV_SEFAZ_URL points at it.</summary>
public sealed class SefazStandIn : StandInServers
{
    public SefazStandIn() : base("stub-data-fiscal")
    {
        // The fiscal services read this environment variable to find SEFAZ, so it must be set
        // before any test builds settings or emits.
        Environment.SetEnvironmentVariable("PDV_SEFAZ_URL", Url + "/sefaz");
        SetUp(true);
    }

    /// <summary>Makes the stand-in answer as a SEFAZ in operation or down (108).</summary>
    public void SetUp(bool up)
    {
        using var http = new HttpClient();
        http.PostAsync($"{Url}/sefaz/availability?up={up}", null).GetAwaiter().GetResult().EnsureSuccessStatusCode();
    }
}

/// <summary>
/// xUnit creates the SefazStandIn fixture once for this class and passes it to each test instance.
/// </summary>
public class FiscalTests(SefazStandIn sefaz) : IClassFixture<SefazStandIn>
{
    /// <summary>
    /// Series counter shared by all tests; it starts at 100 and NewSettings increments it before
    /// use, so the first series handed out is 101.
    /// </summary>
    private static int series = 100;
    /// <summary>
    /// Builds the self-signed certificate once per test run, writes it as a password-protected PFX
    /// and returns its path; SignatureVerifies reloads the same file.
    /// </summary>
    private static readonly Lazy<string> Certificate = new(() =>
    {
        using var key = RSA.Create(2048);
        // The subject joins the legal name and the CNPJ digits, and both match the company in
        // NewSettings.
        var request = new CertificateRequest("CN=EMPRESA TESTE LTDA:11222333000181", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day back to a year ahead, so the A1 validity check in
        // ServiceStatusFollowsSefaz passes on any run date.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var path = Path.Combine(TestEnvironment.Root, "certificado-teste.pfx");
        Directory.CreateDirectory(TestEnvironment.Root);
        // The password here must match CertificatePassword in NewSettings and the one
        // SignatureVerifies uses to load the file.
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, "senha-teste"));
        return path;
    });

    /// <summary>Settings of a Simples Nacional shop in SP with the test certificate; each test gets its own series.</summary>
    private static TerminalSettings NewSettings()
    {
        var settings = new TerminalSettings
        {
            BranchDocument = "11.222.333/0001-81", CertificatePassword = "senha-teste", Csc = "CSC-DE-TESTE-0001",
            Company = new CompanySettings
            {
                LegalName = "EMPRESA TESTE LTDA", TradeName = "Empresa Teste", StateRegistration = "111222333444", Crt = "1",
                Street = "Rua das Flores", Number = "10", District = "Centro", City = "São Paulo", CityCode = "3550308",
                Uf = "SP", Cep = "01001-000", Phone = "(11) 3333-4444"
            }
        };
        // Touching Certificate.Value creates the PFX on the first call only.
        settings.Fiscal.CertificatePath = Certificate.Value;
        settings.Fiscal.CscId = "1";
        settings.Fiscal.XmlFolder = Path.Combine(TestEnvironment.Root, "xml-fiscal");
        // Interlocked gives each call a distinct series even when called concurrently, and the
        // NFC-e and NF-e sequences share that value.
        var next = Interlocked.Increment(ref series);
        settings.Fiscal.GetDocument("nfce").Series = next;
        settings.Fiscal.GetDocument("nfe").Series = next;
        return settings;
    }

    /// <summary>
    /// Single-item fiscal data; the cfop parameter lets a test put in a CFOP the validator refuses,
    /// such as 5405.
    /// </summary>
    private static ProductFiscalData Fiscal(string cfop = "5102")
    {
        // IBS/CBS test rates required for the year of emission (2026: 0,1% / 0% / 0,9%; 2027-2028: 0,05% / 0,05%).
        var year2026 = DateTime.Now.Year == 2026;
        return new ProductFiscalData
        {
            InternalCode = "CAFE01", Ncm = "09012100", Cfop = cfop, Origin = "0", IcmsCsosn = "102", PisCst = "49", CofinsCst = "49",
            IbsCbsCst = "000", IbsCbsTaxClass = "000001", IbsStateRate = year2026 ? "0.10" : "0.05",
            IbsCityRate = year2026 ? "0" : "0.05", CbsFederalRate = "0.90"
        };
    }

    /// <summary>
    /// Sale of two units at 12.50, totalling 25.00, paid with 30.00 in cash, which leaves 5.00
    /// change; the customer is assigned even when null because NFC-e needs none.
    /// </summary>
    private static SaleSnapshot NewSale(string documentType = "nfce", CustomerData? customer = null, int series = 1, int number = 1) => new()
    {
        DocumentType = documentType, Series = series, SaleNumber = number, Date = DateTime.Now, Customer = customer!,
        Items = [new SaleSnapshotItem { ProductId = 1, Name = "Café torrado 500g", Quantity = 2, UnitPrice = 12.5m, Total = 25m, Fiscal = Fiscal() }],
        Payments = [new SalePayment(1, "Dinheiro", "01", 30m)], Subtotal = 25m, Total = 25m, CashReceived = 30m, Change = 5m
    };

    /// <summary>
    /// Every store opens the same root, so documents from different tests sit side by side and only
    /// the series keeps their numbers apart.
    /// </summary>
    private static PdvStore NewStore() => new(TestEnvironment.Root);

    /// <summary>What the PDV does for a fiscal sale: reserve the number, sign and keep the XML, transmit, store the result.</summary>
    private static async Task<FiscalDocument> EmitAsync(PdvStore store, TerminalSettings settings, SaleSnapshot sale, string mode = "normal", string reason = "")
    {
        // Reservation happens before signing, so the document already has its number and emission
        // time when the XML is built.
        var document = await store.ReserveFiscalDocumentAsync(sale.Id, settings.Fiscal.GetDocument(sale.DocumentType), mode);
        if (mode == "contingencia")
        {
            // Contingency reuses the emission time as its start time, and the reason given here is
            // stored on the document.
            document.ContingencyAt = document.EmissionTime;
            document.ContingencyReason = reason;
        }
        // The document type decides which emission service builds and signs the XML.
        if (sale.DocumentType == "nfe") NfeEmissionService.PrepareSignedXml(settings, sale, document);
        else NfceEmissionService.PrepareSignedXml(settings, sale, document);
        // The signed XML is saved before transmission, so a failed or skipped send still leaves a
        // transmittable document.
        await store.UpdateFiscalDocumentAsync(document);
        // A contingency document is returned untransmitted; it is sent later through
        // TransmitAsync.
        return mode == "contingencia" ? document : await TransmitAsync(store, settings, sale, document);
    }

    private static async Task<FiscalDocument> TransmitAsync(PdvStore store, TerminalSettings settings, SaleSnapshot sale, FiscalDocument document)
    {
        // The store must grant the transmission before sending; the assert makes a refused grant
        // fail the test.
        Assert.True(await store.TryBeginFiscalTransmissionAsync(document.Id));
        var result = sale.DocumentType == "nfe"
            ? await NfeEmissionService.TransmitAsync(settings, sale, document)
            : await NfceEmissionService.TransmitAsync(settings, sale, document);
        // Saves whatever the service returned, whether authorization, rejection or unavailability.
        await store.UpdateFiscalDocumentAsync(result);
        return result;
    }

    /// <summary>
    /// Checks two things: the first Signature's reference points at the Id attribute of the named
    /// element, and the signature verifies against the test certificate alone.
    /// </summary>
    private static bool SignatureVerifies(XmlDocument xml, string signedElement)
    {
        // Uses the first XML-DSig Signature element in the document.
        var signature = (XmlElement)xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!;
        var signed = new SignedXml(xml);
        signed.LoadXml(signature);
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(Certificate.Value, "senha-teste");
        var reference = (Reference)signed.SignedInfo!.References[0]!;
        // Passing true to CheckSignature checks only the signature value and skips certificate
        // chain validation, which a self-signed certificate would fail.
        return reference.Uri == "#" + ((XmlElement)xml.GetElementsByTagName(signedElement)[0]!).GetAttribute("Id")
            && signed.CheckSignature(certificate, true);
    }

    private static XmlDocument Load(string path)
    {
        // Whitespace is kept as it is, because reformatting the signed content would break the
        // signature check.
        var xml = new XmlDocument { PreserveWhitespace = true };
        xml.Load(path);
        return xml;
    }

    [Fact]
    public async Task NfceForASaleIsAuthorizedAndItsSignedNfeProcIsSaved()
    {
        var store = NewStore();
        var settings = NewSettings();
        var sequence = settings.Fiscal.GetDocument("nfce");
        // Takes the next number for the sequence and uses it as the sale number, then checks that
        // emission reserved that same number.
        async Task<FiscalDocument> SellAsync()
        {
            var sale = NewSale(series: sequence.Series, number: await store.NextDocumentNumberAsync(sequence));
            await store.SaveSaleAsync(sale);
            var emitted = await EmitAsync(store, settings, sale);
            Assert.Equal(sale.SaleNumber, emitted.Number);
            return emitted;
        }

        var document = await SellAsync();
        // Two sales in a row must receive consecutive numbers.
        Assert.Equal(document.Number + 1, (await SellAsync()).Number);

        Assert.Equal("autorizada", document.Status);
        Assert.Equal(15, document.Protocol.Length);
        var saved = await store.ReadFiscalDocumentAsync(document.Id);
        Assert.Equal(("autorizada", document.AccessKey), (saved!.Status, saved.AccessKey));
        Assert.Contains(Path.Combine("xml-fiscal", "processadas"), saved.XmlPath);
        var xml = Load(saved.XmlPath);
        Assert.Equal("nfeProc", xml.DocumentElement!.LocalName);
        Assert.Equal(document.Protocol, xml.GetElementsByTagName("nProt")[0]!.InnerText);
        Assert.StartsWith(sefaz.Url + "/sefaz/nfce/qrcode?p=" + document.AccessKey + "|2|2|1|", xml.GetElementsByTagName("qrCode")[0]!.InnerText);
        Assert.True(SignatureVerifies(xml, "infNFe"));
        var item = xml.GetElementsByTagName("det")[0]!;
        // The item value and the IBS/CBS taxable base must both equal the item total of 25.00.
        Assert.Equal(("25.00", "25.00"), (item["prod"]!["vProd"]!.InnerText, item["imposto"]!["IBSCBS"]!["gIBSCBS"]!["vBC"]!.InnerText));
    }

    [Fact]
    public async Task WithSefazDownTheSaleGetsAnOfflineContingencyTransmittedLater()
    {
        var store = NewStore();
        var settings = NewSettings();
        var sale = NewSale();
        sefaz.SetUp(false);
        try
        {
            var normal = await EmitAsync(store, settings, sale);
            // A normal emission while SEFAZ is down must end with an error code the classifier
            // reports as unavailability.
            Assert.True(FiscalTransmissionResultClassifier.IsSefazUnavailable(normal.ErrorCode));

            // The same sale gets a second document in contingency mode, which is signed and kept
            // without any transmission.
            var contingency = await EmitAsync(store, settings, sale, "contingencia", "SEFAZ indisponível na emissão normal.");
            var signed = Load(contingency.SignedXmlPath);
            Assert.Equal("9", signed.GetElementsByTagName("tpEmis")[0]!.InnerText);
            // The character at index 34 of the access key must match the emission type 9 in
            // tpEmis.
            Assert.Equal('9', contingency.AccessKey[34]);
            // Counts the separators after the first '=' in the QR code; the contingency form must
            // have seven, so eight fields.
            Assert.Equal(7, signed.GetElementsByTagName("qrCode")[0]!.InnerText.Split('=')[1].Split('|').Length - 1);
            // Sending while SEFAZ is still down leaves the document pending transmission instead
            // of failing it.
            Assert.Equal("contingencia_pendente_envio", (await TransmitAsync(store, settings, sale, contingency)).Status);

            sefaz.SetUp(true);
            var sent = await TransmitAsync(store, settings, sale, contingency);
            Assert.Equal(("autorizada", contingency.AccessKey), (sent.Status, sent.AccessKey));
        }
        finally { sefaz.SetUp(true); }
    }

    [Fact]
    public async Task AuthorizedNfceIsCancelledAndTheQueryThenSaysCancelled()
    {
        var settings = NewSettings();
        var document = await EmitAsync(NewStore(), settings, NewSale());

        // A justification as short as "curta" must be refused before anything is sent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => FiscalOperationService.CancelAsync(settings, document, "curta"));
        var cancel = await FiscalOperationService.CancelAsync(settings, document, "Cancelamento da venda solicitado pelo operador do PDV.");
        Assert.Equal(135, cancel.Code);
        Assert.True(cancel.Authorized);
        Assert.Contains("retEnvEvento", cancel.Xml);

        // A second cancellation of the same document is not authorized, and a query then reports
        // the document as already cancelled.
        var again = await FiscalOperationService.CancelAsync(settings, document, "Cancelamento da venda solicitado pelo operador do PDV.");
        Assert.False(again.Authorized);
        var query = await FiscalOperationService.QueryAsync(settings, document);
        Assert.True(FiscalCancellationPolicy.IsAlreadyCancelled(query.Code));
        Assert.False(query.Authorized);
    }

    [Fact]
    public async Task NumberAuthorizedBeforeUnderAnotherKeyIsRejectedWith539()
    {
        var settings = NewSettings();
        var first = await EmitAsync(NewStore(), settings, NewSale());

        // A terminal restored from an old backup signs the same series and number again, with another numeric code.
        var restored = new FiscalDocument
        {
            DocumentType = "nfce", Series = first.Series, Number = first.Number, NumericCode = first.NumericCode % 99999999 + 1,
            EmissionTime = DateTimeOffset.Now
        };
        // The sale is re-signed with the same series and number but a different numeric code; for
        // example, 12345678 becomes 12345679, and 99999999 wraps around to 1.
        NfceEmissionService.PrepareSignedXml(settings, NewSale(), restored);
        var second = await NfceEmissionService.TransmitAsync(settings, NewSale(), restored);

        Assert.Equal(first.Number, second.Number);
        Assert.NotEqual(first.AccessKey, second.AccessKey);
        Assert.Equal(("rejeitada", "539"), (second.Status, second.ErrorCode));
        // By the policy, a 539 rejection allows reissuing under the next number but does not allow
        // voiding the rejected one.
        Assert.True(FiscalCancellationPolicy.CanReissueNext(second.Status, second.ErrorCode));
        Assert.False(FiscalCancellationPolicy.CanVoidRejected(second.Status, second.ErrorCode));
        // Rejected XML is filed in its own folder, apart from processed documents.
        Assert.Contains(Path.Combine("xml-fiscal", "rejeitadas"), second.XmlPath);
    }

    [Fact]
    public async Task NfeForACnpjCustomerIsAuthorized()
    {
        var settings = NewSettings();
        var customer = new CustomerData
        {
            Type = "cnpj", Document = "11.444.777/0001-61", Name = "CLIENTE EMPRESA LTDA", IndIEDest = "9", Email = "compras@cliente.com.br",
            Street = "Av. Paulista", Number = "1000", District = "Bela Vista", City = "São Paulo", CityCode = "3550308", Uf = "SP",
            Cep = "01310-100", Phone = "11 98888-7777 / 11 3222-1111"
        };
        var sale = NewSale("nfe", customer);
        // An empty preflight list means nothing blocks this NF-e.
        Assert.Empty(FiscalEmissionPreflight.Check(settings, sale, "nfe"));

        var document = await EmitAsync(NewStore(), settings, sale);

        Assert.Equal("autorizada", document.Status);
        // Index 20 to 21 of the access key carries the document model, which is 55 for NF-e.
        Assert.Equal("55", document.AccessKey[20..22]);
        var xml = Load(document.XmlPath);
        Assert.Equal("11444777000161", xml.GetElementsByTagName("dest")[0]!["CNPJ"]!.InnerText);
        // Only the first phone is kept, digits only, taken from the two numbers joined by " / ".
        Assert.Equal("11988887777", xml.GetElementsByTagName("dest")[0]!["enderDest"]!["fone"]!.InnerText);
        // NF-e carries no infNFeSupl supplement, so its XML has no QR code block.
        Assert.Empty(xml.GetElementsByTagName("infNFeSupl"));
        Assert.True(SignatureVerifies(xml, "infNFe"));
    }

    [Fact]
    public async Task UnusedNumberIsVoidedAndAnAuthorizedOneIsNot()
    {
        var settings = NewSettings();
        var store = NewStore();
        // The number is reserved for a sale id with no document, so it is never signed or sent.
        var reserved = await store.ReserveFiscalDocumentAsync("venda-sem-nota", settings.Fiscal.GetDocument("nfce"), "normal");
        const string reason = "Numeração reservada para documento fiscal não autorizado.";

        var voided = await FiscalOperationService.VoidNumberAsync(settings, reserved, reason);
        Assert.Equal(102, voided.Code);
        Assert.True(voided.Authorized);
        // Voiding the same number again gives 563 and is still treated as authorized, with the
        // first protocol returned.
        var repeated = await FiscalOperationService.VoidNumberAsync(settings, reserved, reason);
        Assert.Equal(563, repeated.Code);
        Assert.Equal((true, voided.Protocol), (repeated.Authorized, repeated.Protocol));

        var authorized = await EmitAsync(store, settings, NewSale());
        // Trying to void an authorized number is refused, and the policy then asks for a query of
        // the document.
        var refused = await FiscalOperationService.VoidNumberAsync(settings, authorized, reason);
        Assert.True(FiscalCancellationPolicy.RequiresQueryAfterVoid(refused.Code));
        Assert.False(refused.Authorized);
    }

    [Fact]
    public async Task ServiceStatusFollowsSefaz()
    {
        var settings = NewSettings();
        // The certificate from NewSettings passes the A1 check, and the message states how long it
        // is valid.
        Assert.StartsWith("Certificado A1 válido até", FiscalConfiguration.ValidateA1(settings));
        var up = await FiscalStatusProbe.CheckAsync(settings, "nfce", CancellationToken.None);
        Assert.Equal((true, 107), (up.Available, up.Code));
        sefaz.SetUp(false);
        FiscalServiceStatus down;
        try { down = await FiscalStatusProbe.CheckAsync(settings, "nfe", CancellationToken.None); }
        finally { sefaz.SetUp(true); }
        Assert.Equal((false, 108), (down.Available, down.Code));
        // With no certificate the probe returns code 0 and a message about the A1 certificate,
        // without contacting SEFAZ.
        settings.Fiscal.CertificatePath = "";
        var refused = await FiscalStatusProbe.CheckAsync(settings, "nfce", CancellationToken.None);
        Assert.Equal((false, 0), (refused.Available, refused.Code));
        Assert.Contains("certificado A1", refused.Message);
    }

    [Fact]
    public void TransmissionResultsAreClassified()
    {
        Assert.Equal("autorizada", FiscalTransmissionResultClassifier.Classify(150, true));
        Assert.Equal("rejeitada", FiscalTransmissionResultClassifier.Classify(539, true));
        // The second argument decides the result: with false, even code 100 comes back as an
        // unknown return.
        Assert.Equal("retorno_desconhecido", FiscalTransmissionResultClassifier.Classify(100, false));
        // Surrounding spaces in the error code are ignored.
        Assert.True(FiscalTransmissionResultClassifier.IsSefazUnavailable(" 109 "));
        Assert.False(FiscalTransmissionResultClassifier.IsSefazUnavailable("110"));
    }

    [Fact]
    public void PreflightListsWhatBlocksAnEmission()
    {
        var settings = NewSettings();
        // Three problems are set up: an invalid branch CNPJ, no certificate, and a customer in
        // another state.
        settings.BranchDocument = "11222333000100";
        settings.Fiscal.CertificatePath = "";
        var customer = new CustomerData { Type = "cnpj", Document = "11444777000161", Name = "CLIENTE RJ", IndIEDest = "9", Street = "Rua", Number = "1", District = "Centro", City = "Rio de Janeiro", CityCode = "3304557", Uf = "RJ", Cep = "20010000" };

        var problems = FiscalEmissionPreflight.Check(settings, NewSale("nfe", customer), "nfe");

        Assert.Contains(problems, x => x.StartsWith("Emitente: CNPJ"));
        Assert.Contains(problems, x => x.StartsWith("Certificado: informe um certificado A1"));
        Assert.Contains(problems, x => x.Contains("NF-e interestadual"));
        // Describe counts the problems in its first sentence.
        Assert.StartsWith("A NF-e não foi emitida. Corrija 3 pendências", FiscalEmissionPreflight.Describe(problems, "nfe"));
        // An NF-e sale with no customer must ask for a customer with a CNPJ.
        Assert.Contains(FiscalEmissionPreflight.Check(NewSettings(), NewSale("nfe"), "nfe"), x => x.Contains("Vincule um cliente com CNPJ"));
    }

    [Fact]
    public void SaleAndItemRulesRefuseAnInvalidFiscalSale()
    {
        var settings = NewSettings();
        var wrongCfop = NewSale();
        // Swaps in an item with CFOP 5405; the validator refuses it and names 5102 in its message.
        wrongCfop.Items[0] = new SaleSnapshotItem { Name = "Refrigerante", Quantity = 1, UnitPrice = 25m, Total = 25m, Fiscal = Fiscal("5405") };
        var error = Assert.Throws<InvalidOperationException>(() => FiscalSaleValidator.ValidateForEmission(wrongCfop, settings, "nfce"));
        Assert.Contains("CFOP 5102", error.Message);
        var unpaid = NewSale();
        // A payment of 10.00 does not cover the 25.00 total, so the sale is refused.
        unpaid.Payments[0] = new SalePayment(1, "Dinheiro", "01", 10m);
        Assert.Throws<InvalidOperationException>(() => FiscalSaleValidator.ValidateForEmission(unpaid, settings, "nfce"));
        // An NF-e sale to a customer with a CPF is refused by the NF-e validator.
        Assert.Throws<InvalidOperationException>(() => NfeSaleValidator.Validate(settings, NewSale("nfe", new CustomerData { Type = "cpf", Document = "52998224725", Name = "Pessoa" })));
    }

    [Fact]
    public void NumberingNeverGoesBackAndChargesSplitToTheCent()
    {
        // Per these asserts, a known next of 41 overrides the configured 10, and null falls back
        // to the configured value.
        Assert.Equal(41, DocumentSequencePolicy.EffectiveNext(10, 41));
        Assert.Equal(10, DocumentSequencePolicy.EffectiveNext(10, null));
        // A requested number below the known next is refused, and so is a requested 0 when no next
        // is known.
        Assert.Throws<InvalidOperationException>(() => DocumentSequencePolicy.ValidateRequested(40, 41));
        Assert.Throws<InvalidOperationException>(() => DocumentSequencePolicy.ValidateRequested(0, null));

        var items = new List<SaleSnapshotItem>
        {
            new() { Total = 10m }, new() { Total = 10m, Cancelled = true }, new() { Total = 10m }, new() { Total = 10m }
        };
        var shares = ServiceChargeAllocator.Allocate(10m, items);
        // 10.00 is split over the three items that are not cancelled: 3.33 each, and the last
        // takes the leftover cent to make 3.34; the cancelled item gets 0.
        Assert.Equal([3.33m, 0m, 3.33m, 3.34m], shares);
        Assert.Throws<ArgumentOutOfRangeException>(() => ServiceChargeAllocator.Allocate(-1m, items));
    }
}
