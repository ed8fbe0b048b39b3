/*
 * Builds, signs, stores and transmits NFC-e documents, and uses the same envelope builder for
 * NF-e, for a sale held in a SaleSnapshot. Validate, PrepareSignedXml and TransmitAsync all go
 * through BuildEnvelope. BuildEnvelope spreads the discount over the items, builds each item's
 * ICMS, PIS, COFINS and optional IBS/CBS groups through the Build* helpers, and sums those groups
 * into the totals. The signed XML is written under a "pendentes" folder before sending. Transmit
 * reads that file back, sends it, and moves the result to "processadas" or "rejeitadas", or leaves
 * the document pending in contingency. The FiscalDocument passed in is changed in place and also
 * returned, so callers share one mutable record throughout.
 */
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Servicos.NFCe;
using Evvinor.Business.DFe.Xml;
using Evvinor.Business.DFe.Xml.NFe;
using FenviBex.Models;
using FenviBex.Sync;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using DFeConfiguracao = Evvinor.Business.DFe.Servicos.Configuracao;
using DFeUFBrasil = Evvinor.Business.DFe.Servicos.UFBrasil;

namespace FenviBex.Fiscal;

/// <summary>
/// Stateless helper: every member is static and works only on its arguments. Each run writes its
/// XML to a new timestamped file, so repeated calls add files rather than replace them.
/// </summary>
public static class NfceEmissionService
{
    /// <summary>
    /// Dry run that only checks for errors. It runs the sale validator, prepares the XML folder,
    /// creates the library configuration and builds a full envelope, then discards every result, so
    /// only the exceptions matter. Because BuildEnvelope is called without
    /// allowDeferredTaxCorrection, the CSOSN/CFOP pairing checks in Detail apply here.
    /// </summary>
    public static void Validate(TerminalSettings settings, SaleSnapshot sale, FiscalDocument document)
    {
        FiscalSaleValidator.ValidateForEmission(sale, settings, "nfce");
        FiscalConfiguration.PrepareXmlFolder(settings);
        _ = FiscalConfiguration.Create(settings, "nfce");
        _ = BuildEnvelope(settings, sale, document, "nfce");
    }

    public static async Task<FiscalDocument> TransmitAsync(TerminalSettings settings, SaleSnapshot sale, FiscalDocument document, CancellationToken cancellationToken = default)
    {
        Validate(settings, sale, document);
        // Validation runs on the caller's thread so errors surface before any background work
        // starts. The blocking library call then runs on the thread pool. The token is checked
        // once when the work starts and is passed to Task.Run; it does not interrupt Executar.
        return await Task.Run(() => Transmit(settings, sale, document, cancellationToken), cancellationToken);
    }

    /// <summary>Gera, ANTES do envio, o XML auditável da NFC-e/NF-e (transmissão padrão ou contingência).</summary>
    public static FiscalDocument PrepareSignedXml(TerminalSettings settings, SaleSnapshot sale, FiscalDocument document)
    {
        // Validates first, so a document whose data would fail the checks never gets a signed file
        // on disk.
        Validate(settings, sale, document);
        return PrepareAndSaveSignedXml(settings, sale, document);
    }

    /// <summary>
    /// Gera o XML assinado apenas para correção posterior via DANFE. Este método não entra no fluxo normal de contingência online.
    /// </summary>
    public static FiscalDocument PrepareSignedXmlForDeferredCorrection(TerminalSettings settings, SaleSnapshot sale, FiscalDocument document)
    {
        // Only an NFC-e with emission type 9 and mode "contingencia" is accepted here. Full
        // validation is skipped, and the tax-code pairing checks are relaxed, so that an already
        // issued contingency document can still be signed and corrected later.
        if (document.DocumentType != "nfce" || document.EmissionType != 9 || document.EmissionMode != "contingencia")
        {
            throw new InvalidOperationException("Somente uma NFC-e em contingência pode gerar DANFE para correção posterior.");
        }
        FiscalConfiguration.PrepareXmlFolder(settings);
        _ = FiscalConfiguration.Create(settings, "nfce");
        return PrepareAndSaveSignedXml(settings, sale, document, allowDeferredTaxCorrection: true);
    }

    /// <summary>
    /// Builds the envelope and hands it to the library's Autorizacao only to read its signed XML;
    /// nothing is sent at this stage. The result is saved under "pendentes", and both SignedXmlPath
    /// and XmlPath point at that file until a transmission result replaces XmlPath.
    /// </summary>
    private static FiscalDocument PrepareAndSaveSignedXml(TerminalSettings settings, SaleSnapshot sale, FiscalDocument document, bool allowDeferredTaxCorrection = false)
    {
        var configuration = FiscalConfiguration.Create(settings, "nfce");
        configuration.TipoEmissao = (TipoEmissao)document.EmissionType;
        // TipoEmissao is set on the configuration before Autorizacao is built, so that signing
        // uses the same emission type that the envelope's Ide carries.
        var preview = new Autorizacao(BuildEnvelope(settings, sale, document, "nfce", allowDeferredTaxCorrection), configuration);
        var signedXml = preview.ConteudoXMLAssinado?.OuterXml ?? "";
        if (string.IsNullOrWhiteSpace(signedXml))
        {
            throw new InvalidOperationException("A DLL fiscal não disponibilizou o XML assinado antes da transmissão.");
        }
        // BatchId uses the same 15-digit padding as IdLote in BuildEnvelope. For example, number
        // 42 becomes "000000000000042".
        document.BatchId = document.Number.ToString("D15");
        document.SignedXmlPath = SaveXml(settings, document, "pendentes", signedXml, "assinado");
        document.XmlPath = document.SignedXmlPath;
        document.XmlHash = Hash(signedXml);
        var signedDocument = new XmlDocument();
        signedDocument.LoadXml(signedXml);
        // The access key is read from the Id attribute of the signed infNFe element. Only an Id
        // that starts with the "NFe" prefix is used; the three prefix characters are cut off. Any
        // other value leaves AccessKey unchanged.
        var accessKey = signedDocument.SelectSingleNode("//*[local-name()='infNFe']")?.Attributes?["Id"]?.Value ?? "";
        if (accessKey.StartsWith("NFe", StringComparison.Ordinal))
        {
            document.AccessKey = accessKey[3..];
        }
        return document;
    }

    /// <summary>
    /// Sends the XML that is already signed and on disk; it does not rebuild the envelope. If the
    /// file path is empty or the file is gone, PrepareSignedXml runs first to recreate it.
    /// </summary>
    private static FiscalDocument Transmit(TerminalSettings settings, SaleSnapshot sale, FiscalDocument document, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var configuration = FiscalConfiguration.Create(settings, "nfce");
        configuration.TipoEmissao = (TipoEmissao)document.EmissionType;
        if (string.IsNullOrWhiteSpace(document.SignedXmlPath) || !File.Exists(document.SignedXmlPath))
        {
            PrepareSignedXml(settings, sale, document);
        }
        // The file is read back rather than rebuilt, so the bytes that are sent match the file
        // whose hash was stored when it was prepared.
        var service = new Autorizacao(File.ReadAllText(document.SignedXmlPath), configuration);
        string signedXml;
        RetEnviNFe response;
        InfProt? protocol;
        try
        {
            // Routing through FiscalA3Bridge has to happen before Executar, so it is inside the
            // same try block, and a failure in either step takes the catch path.
            FiscalA3Bridge.Route(service);
            service.Executar();
        }
        catch
        {
            // On failure, any signed XML the library holds is saved only when the document has no
            // signed path yet. The original exception is then rethrown unchanged, and the
            // document's status fields are not touched.
            signedXml = service.ConteudoXMLAssinado?.OuterXml ?? "";
            if (!string.IsNullOrWhiteSpace(signedXml) && string.IsNullOrWhiteSpace(document.SignedXmlPath))
            {
                document.SignedXmlPath = SaveXml(settings, document, "pendentes", signedXml, "assinado");
            }
            throw;
        }
        // Success path. The error fields are filled first from the item protocol when one exists,
        // otherwise from the batch response, and are cleared again below if the document turns out
        // to be authorized.
        signedXml = service.ConteudoXMLAssinado?.OuterXml ?? "";
        response = service.Result;
        protocol = response.ProtNFe?.InfProt;
        // Example: a batch reply with no protNFe and a batch CStat of 108 stores "108". When a
        // protocol exists, its own CStat wins over the batch CStat.
        document.ErrorCode = (protocol?.CStat.ToString() ?? response.CStat.ToString());
        document.ErrorMessage = protocol?.XMotivo ?? response.XMotivo ?? "Retorno sem protocolo.";
        document.AccessKey = protocol?.ChNFe ?? document.AccessKey;
        document.Protocol = protocol?.NProt ?? "";
        // Protocol status 100 or 150 is treated as authorized. No other value reaches this branch;
        // any status that only the batch reply carries goes to the branches below.
        if (protocol?.CStat is 100 or 150)
        {
            document.Status = "autorizada";
            // The processed XML (nfeProc) is preferred when the library returns one, and the plain
            // signed XML is the fallback. The hash is recomputed over whichever text was actually
            // saved.
            var processedXml = service.NfeProcResult?.GerarXML().OuterXml ?? signedXml;
            document.XmlPath = SaveXml(settings, document, "processadas", processedXml, "autorizada");
            document.XmlHash = Hash(processedXml);
            document.AuthorizationAt = DateTimeOffset.Now;
            document.ProcessingStartedAt = null;
            document.ErrorCode = "";
            document.ErrorMessage = "";
            return document;
        }
        // A contingency document (type 9) whose status the classifier marks as "service
        // unavailable" is not rejected. It stays pending, with XmlPath pointing back at the signed
        // file so that a later retry resends the same content.
        if (document.EmissionType == 9 && FiscalTransmissionResultClassifier.IsSefazUnavailable(document.ErrorCode))
        {
            document.Status = "contingencia_pendente_envio";
            document.ProcessingStartedAt = null;
            document.XmlPath = document.SignedXmlPath;
            return document;
        }
        // Every other outcome is a rejection. Contingency and normal documents get different
        // status strings, and the signed XML is copied into "rejeitadas" with a new hash.
        document.Status = document.EmissionType == 9 ? "contingencia_rejeitada" : "rejeitada";
        document.ProcessingStartedAt = null;
        document.XmlPath = SaveXml(settings, document, "rejeitadas", signedXml, "rejeitada");
        document.XmlHash = Hash(signedXml);
        return document;
    }

    /// <summary>
    /// Example file name: series 1, number 42, normal emission, suffix "assinado" gives
    /// "nfce-1-000000042-normal-&lt;local time to milliseconds&gt;-assinado.xml". The name always
    /// starts with "nfce" because of the fixed literal, even when the document type is different.
    /// </summary>
    private static string SaveXml(TerminalSettings settings, FiscalDocument document, string statusFolder, string xml, string suffix)
    {
        var directory = Path.Combine(settings.Fiscal.XmlFolder, statusFolder);
        Directory.CreateDirectory(directory);
        var mode = document.EmissionType == 9 ? "contingencia" : "normal";
        var fileName = $"nfce-{document.Series}-{document.Number:D9}-{mode}-{DateTime.Now:yyyyMMddHHmmssfff}-{suffix}.xml";
        var path = Path.Combine(directory, fileName);
        File.WriteAllText(path, xml);
        return path;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters. Any change to
    /// whitespace in the XML changes the hash.
    /// </summary>
    private static string Hash(string xml) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml))).ToLowerInvariant();

    /// <summary>
    /// Maps the sale into the library's EnviNFe model with a single NF-e/NFC-e. Item totals are
    /// computed first, and the envelope totals are then summed from those built items, so the
    /// per-item rounding and the totals always agree. Only the payment, change, VOutro and VNF
    /// values come straight from the sale.
    /// </summary>
    internal static EnviNFe BuildEnvelope(TerminalSettings settings, SaleSnapshot sale, FiscalDocument document, string documentType, bool allowDeferredTaxCorrection = false)
    {
        var company = settings.Company;
        var environment = settings.Fiscal.Environment == 1 ? TipoAmbiente.Producao : TipoAmbiente.Homologacao;
        // Cancelled items are removed before any allocation. Every index used below, including the
        // one into serviceCharge, refers to this filtered list.
        var fiscalItems = sale.Items.Where(item => !item.Cancelled).ToList();
        var fiscalDiscount = fiscalItems.Sum(item => item.ItemDiscount);
        // totalDiscount is the sale-level discount left after taking out the per-item discounts.
        // discountBase is the subtotal net of those per-item discounts, and it is the denominator
        // for the proportional split.
        var totalDiscount = sale.Discount - fiscalDiscount;
        var discountBase = sale.Subtotal - fiscalDiscount;
        decimal allocated = 0;
        // The service charge and the surcharge are split together across the fiscal items. Each
        // item's share becomes its Prod.VOutro, and the envelope-level VOutro uses the unsplit
        // sale sum.
        var serviceCharge = ServiceChargeAllocator.Allocate(sale.ServiceChargeAmount + sale.SurchargeAmount, fiscalItems);
        var emissionYear = (document.EmissionTime ?? DateTimeOffset.Now).Year;
        // Proportional split where the last item takes the remainder, so the rounded shares add up
        // exactly to totalDiscount. Example: discount 10, net gross 60 and 40, base 100: the first
        // item gets 6.00 and the last gets 10 − 6 = 4.00. If discountBase is zero and there are
        // two or more items, the decimal division throws.
        var detail = fiscalItems.Select((item, index) =>
        {
            var gross = Round(item.Quantity * item.UnitPrice);
            var itemDiscount = index == fiscalItems.Count - 1
                ? Round(totalDiscount - allocated)
                : Round(totalDiscount * (gross - item.ItemDiscount) / discountBase);
            allocated += itemDiscount;
            return Detail(item, index + 1, gross, Round(item.ItemDiscount + itemDiscount), serviceCharge[index], environment, emissionYear, allowDeferredTaxCorrection);
        }).ToList();
        // These sums come from the already rounded double values on each Det, so the header totals
        // equal the sum of the item lines.
        var totalProducts = detail.Sum(item => item.Prod.VProd);
        var discount = detail.Sum(item => item.Prod.VDesc);
        var pis = detail.Sum(PisValue);
        var cofins = detail.Sum(CofinsValue);
        // The IBS/CBS totals group, and the VNFTot value further down, are only produced when at
        // least one item carries an IBS/CBS group. Otherwise both are left empty or zero.
        var majorIbsCbs = detail.Any(item => item.Imposto.IBSCBS?.GIBSCBS != null);
        var ibsCbsBase = detail.Sum(IbsCbsBase);
        var ibsState = detail.Sum(IbsStateValue);
        var ibsCity = detail.Sum(IbsCityValue);
        var cbs = detail.Sum(CbsValue);
        var ibsCbsTotal = majorIbsCbs ? new IBSCBSTot
        {
            VBCIBSCBS = ibsCbsBase,
            GIBS = new GIBSTot
            {
                GIBSUF = new GIBSUFTot { VDif = 0, VDevTrib = 0, VIBSUF = ibsState },
                GIBSMun = new GIBSMunTot { VDif = 0, VDevTrib = 0, VIBSMun = ibsCity },
                VIBS = Math.Round(ibsState + ibsCity, 2),
                VCredPres = 0,
                VCredPresCondSus = 0
            },
            GCBS = new GCBSTot
            {
                VDif = 0,
                VDevTrib = 0,
                VCBS = cbs,
                VCredPres = 0,
                VCredPresCondSus = 0
            }
        } : null;
        // isNfe switches the model, the print format, the recipient mapper and the fixed note
        // between NF-e and NFC-e. Everything else is shared.
        var isNfe = documentType == "nfe";
        var doc = new Ide
        {
            CUF = (DFeUFBrasil)UfCode(company.Uf),
            CNF = document.NumericCode.ToString("D8"),
            NatOp = string.IsNullOrWhiteSpace(sale.NatureOperation) ? "VENDA" : sale.NatureOperation,
            Mod = isNfe ? ModeloDFe.NFe : ModeloDFe.NFCe,
            Serie = document.Series,
            NNF = document.Number,
            DhEmi = document.EmissionTime ?? DateTimeOffset.Now,
            TpNF = TipoOperacao.Saida,
            IdDest = DestinoOperacao.OperacaoInterna,
            CMunFG = int.Parse(company.CityCode),
            TpImp = isNfe ? FormatoImpressaoDANFE.NormalRetrato : FormatoImpressaoDANFE.NFCe,
            TpEmis = (TipoEmissao)document.EmissionType,
            TpAmb = environment,
            FinNFe = FinalidadeNFe.Normal,
            IndFinal = SimNao.Sim,
            IndPres = IndicadorPresenca.OperacaoPresencial,
            ProcEmi = ProcessoEmissao.AplicativoContribuinte,
            VerProc = "PDVControl Plus 1.0"
        };
        // Emission type 9 also needs the contingency time and justification in Ide. The time falls
        // back first to the emission time and then to the current time.
        if (document.EmissionType == 9)
        {
            doc.DhCont = document.ContingencyAt ?? document.EmissionTime ?? DateTimeOffset.Now;
            doc.XJust = document.ContingencyReason;
        }
        // Synchronous processing (IndSinc) is requested, so Executar returns the protocol
        // directly. IdLote has the same value as the BatchId set in PrepareAndSaveSignedXml.
        var envelope = new EnviNFe
        {
            Versao = "4.00",
            IdLote = document.Number.ToString("D15"),
            IndSinc = SimNao.Sim,
            NFe =
            [
                new Evvinor.Business.DFe.Xml.NFe.NFe
                {
                    // The emitter CNPJ comes from the branch document, not from the company
                    // record, with only its digits kept. A blank street number becomes "S/N".
                    InfNFeField = new InfNFe
                    {
                        Versao = "4.00",
                        Ide = doc,
                        Emit = new Emit
                        {
                            CNPJ = Digits(settings.BranchDocument),
                            XNome = company.LegalName,
                            XFant = company.TradeName,
                            IE = company.StateRegistration,
                            CRT = CompanyCrt(company.Crt),
                            EnderEmit = new EnderEmit
                            {
                                XLgr = company.Street,
                                Nro = string.IsNullOrWhiteSpace(company.Number) ? "S/N" : company.Number,
                                XBairro = company.District,
                                CMun = int.Parse(company.CityCode),
                                XMun = company.City,
                                UF = (DFeUFBrasil)UfCode(company.Uf),
                                CEP = Digits(company.Cep),
                                Fone = Digits(company.Phone)
                            }
                        },
                        Dest = isNfe
                            ? NfeRecipientMapper.Map(sale.Customer, environment == TipoAmbiente.Homologacao)
                            : NfceRecipientMapper.Build(sale.Customer, environment == TipoAmbiente.Homologacao),
                        Det = detail,
                        Total = new Total
                        {
                            ICMSTot = new ICMSTot
                            {
                                VBC = detail.Sum(IcmsBase),
                                VICMS = detail.Sum(IcmsValue),
                                VICMSDeson = 0,
                                VFCP = detail.Sum(FcpValue),
                                VBCST = detail.Sum(IcmsStBase),
                                VST = detail.Sum(IcmsStValue),
                                VFCPST = detail.Sum(FcpStValue),
                                VFCPSTRet = 0,
                                VProd = totalProducts,
                                VFrete = 0,
                                VSeg = 0,
                                VDesc = discount,
                                VII = 0,
                                VIPI = 0,
                                VIPIDevol = 0,
                                VPIS = pis,
                                VCOFINS = cofins,
                                VOutro = (double)(sale.ServiceChargeAmount + sale.SurchargeAmount),
                                VNF = (double)sale.Total,
                                VTotTrib = 0
                            },
                            IBSCBSTot = ibsCbsTotal,
                            VNFTot = majorIbsCbs ? (double)sale.Total : 0
                        },
                        Transp = new Transp { ModFrete = ModalidadeFrete.SemOcorrenciaTransporte },
                        Pag = new Pag
                        {
                            DetPag = sale.Payments.Select(Payment).ToList(),
                            VTroco = (double)sale.Change
                        },
                        InfAdic = AdditionalInfo(isNfe ? settings.Receipt.NfeFixedNote : settings.Receipt.NfceFixedNote, sale.Note)
                    }
                }
            ]
        };
        return envelope;
    }

    /// <summary>
    /// Joins the normalized fixed note and sale note with " | ", skipping empty parts. Example: "a"
    /// and "  b   c " give "a | b c". Returns null when both are empty, so no InfAdic element is
    /// produced.
    /// </summary>
    internal static InfAdic? AdditionalInfo(string? fixedNote, string? saleNote)
    {
        var text = string.Join(" | ", new[] { Normalize(fixedNote), Normalize(saleNote) }.Where(value => value.Length > 0));
        if (text.Length == 0) return null;
        // Anything beyond 5000 characters is cut off, and any trailing whitespace left at the cut
        // is trimmed.
        if (text.Length > 5000) text = text[..5000].TrimEnd();
        return new InfAdic { InfCpl = text };
    }

    /// <summary>
    /// Turns every run of whitespace, including line breaks, into one space and trims the ends. A
    /// null value becomes an empty string.
    /// </summary>
    internal static string Normalize(string? value) => Regex.Replace(value ?? "", @"\s+", " ").Trim();

    /// <summary>
    /// Builds one item line after enforcing its required codes. A blank CFOP, a blank PIS or COFINS
    /// CST, or an origin outside 0–8 always throws. The CSOSN/CFOP pairings are only enforced when
    /// deferred correction is off.
    /// </summary>
    private static Det Detail(SaleSnapshotItem item, int number, decimal gross, decimal discount, decimal other, TipoAmbiente environment, int emissionYear, bool allowDeferredTaxCorrection)
    {
        var fiscal = item.EffectiveFiscal;
        var csosn = fiscal.IcmsCsosn.Trim();
        var cst = fiscal.IcmsCst.Trim();
        var cfop = Digits(fiscal.Cfop);
        if (string.IsNullOrWhiteSpace(cfop))
        {
            throw new InvalidOperationException($"Item {number} ({item.Name}) não possui CFOP.");
        }
        // CSOSN 102 must be paired with CFOP 5102, and CSOSN 500 with CFOP 5405. Both checks run
        // on the digits-only CFOP, so "5.102" passes.
        if (!allowDeferredTaxCorrection && csosn == "102" && cfop != "5102")
        {
            throw new InvalidOperationException($"Item {number} ({item.Name}) usa CSOSN 102 e deve utilizar CFOP 5102.");
        }
        if (!allowDeferredTaxCorrection && csosn == "500" && cfop != "5405")
        {
            throw new InvalidOperationException($"Item {number} ({item.Name}) usa CSOSN 500 e deve utilizar CFOP 5405.");
        }
        var pisCst = fiscal.PisCst.Trim();
        var cofinsCst = fiscal.CofinsCst.Trim();
        if (string.IsNullOrWhiteSpace(pisCst) || string.IsNullOrWhiteSpace(cofinsCst))
        {
            throw new InvalidOperationException($"Item {number} ({item.Name}) não possui CST de PIS/COFINS.");
        }
        // Only barcodes of 8, 12, 13 or 14 digits are kept. Any other length, including empty, is
        // written as "SEM GTIN" in both the commercial and the tax barcode fields.
        var ean = Digits(fiscal.Ean);
        if (ean.Length != 8 && ean.Length is not (12 or 13 or 14))
        {
            ean = "SEM GTIN";
        }
        var unit = fiscal.CommercialUnit.Trim();
        if (string.IsNullOrWhiteSpace(unit))
        {
            unit = "UN";
        }
        // The tax unit falls back to the commercial unit, which itself falls back to "UN".
        var taxUnit = string.IsNullOrWhiteSpace(fiscal.TaxUnit) ? unit : fiscal.TaxUnit.Trim();
        if (!int.TryParse(fiscal.Origin, out var originCode) || originCode < 0 || originCode > 8)
        {
            throw new InvalidOperationException($"Item {number} ({item.Name}) possui origem inválida.");
        }
        var origin = (OrigemMercadoria)originCode;
        // Every tax base is gross minus the combined item discount, rounded to cents. The service
        // charge share (other) is not included. It is only added into VItem.
        var taxBase = (double)Round(gross - discount);
        var icms = BuildIcms(fiscal, origin, csosn, cst, taxBase, number, item.Name);
        var pisRate = Rate(fiscal.PisRate);
        var cofinsRate = Rate(fiscal.CofinsRate);
        var pis = BuildPis(pisCst, fiscal.PisRateType, item.Quantity, taxBase, pisRate, number, item.Name);
        var cofins = BuildCofins(cofinsCst, fiscal.CofinsRateType, item.Quantity, taxBase, cofinsRate, number, item.Name);
        var ibsCbs = BuildIbsCbs(fiscal, taxBase, number, item.Name, emissionYear);
        // VItem is filled only when the item has IBS/CBS data. CEST is kept only when it has
        // exactly 7 digits. In homologation every product name is replaced by the fixed test text.
        return new Det
        {
            NItem = number,
            VItem = ibsCbs == null ? 0 : (double)Round(gross - discount + other),
            Prod = new Prod
            {
                CProd = fiscal.InternalCode,
                CEAN = ean,
                XProd = environment == TipoAmbiente.Homologacao ? "NOTA FISCAL EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL" : item.FiscalName,
                NCM = Digits(fiscal.Ncm),
                CEST = Digits(fiscal.Cest) is { Length: 7 } cest ? cest : "",
                CFOP = cfop,
                UCom = unit,
                QCom = item.Quantity,
                VUnCom = item.UnitPrice,
                VProd = (double)gross,
                VDesc = (double)discount,
                VOutro = (double)other,
                CEANTrib = ean,
                UTrib = taxUnit,
                QTrib = item.Quantity,
                VUnTrib = item.UnitPrice,
                IndTot = SimNao.Sim
            },
            Imposto = new Imposto
            {
                ICMS = icms,
                PIS = pis,
                COFINS = cofins,
                IBSCBS = ibsCbs
            }
        };
    }

    /// <summary>
    /// Returns null when both the CST and the classification are blank after keeping digits. If
    /// only one is filled, or either has the wrong length, it throws. After that it checks the
    /// configured rates and builds the state, city and federal groups on the item tax base.
    /// </summary>
    private static IBSCBS? BuildIbsCbs(ProductFiscalData data, double taxBase, int item, string name, int emissionYear)
    {
        var cst = Digits(data.IbsCbsCst);
        var classification = Digits(data.IbsCbsTaxClass);
        // The CST must have 3 digits and the cClassTrib 6 digits, counted after non-digits are
        // removed.
        if (cst == "" && classification == "") return null;
        if (cst.Length != 3 || classification.Length != 6)
        {
            throw new InvalidOperationException($"Item {item} ({name}) possui CST ou cClassTrib de IBS/CBS inválido.");
        }
        var stateRate = Rate(data.IbsStateRate);
        var cityRate = Rate(data.IbsCityRate);
        var federalRate = Rate(data.CbsFederalRate);
        // Rates are compared with a tolerance of 0.00005, so "0,1" and "0.1000" both pass as 0.10.
        bool Same(double value, double expected) => Math.Abs(value - expected) < 0.00005;
        // For the years listed in these checks, the configured nominal rates must equal the fixed
        // values in the messages, otherwise emission stops. Other years are not checked. The year
        // is the document's emission year, or the current year when none is set.
        if (emissionYear == 2026)
        {
            if (!Same(stateRate, 0.10) || !Same(cityRate, 0) || !Same(federalRate, 0.90))
                throw new InvalidOperationException($"Item {item} ({name}): ajuste o cadastro fiscal e sincronize novamente. Para 2026, informe IBS/UF 0,1000%, IBS Município 0,0000% e CBS 0,9000%.");
        }
        if (emissionYear is 2027 or 2028)
        {
            if (!Same(stateRate, 0.05) || !Same(cityRate, 0.05))
                throw new InvalidOperationException($"Item {item} ({name}): ajuste o cadastro fiscal e sincronize novamente. Para {emissionYear}, informe IBS/UF 0,0500% e IBS Município 0,0500%.");
        }
        var stateReduction = Rate(data.IbsStateRateReduction);
        var cityReduction = Rate(data.IbsCityRateReduction);
        var federalReduction = Rate(data.CbsRateReduction);
        // With no reduction, the nominal rate is used as is. With a reduction, the configured
        // effective rate must equal nominal × (1 − reduction/100), rounded to 4 places, and the
        // configured value is what gets used. Example: nominal 0.90 with a 60% reduction expects
        // 0.3600.
        double Effective(double nominal, double reduction, double configured, int index, string itemName, string tax)
        {
            if (reduction <= 0) return nominal;
            var expected = Math.Round(nominal * (1 - reduction / 100d), 4, MidpointRounding.AwayFromZero);
            if (Math.Abs(configured - expected) >= 0.00005)
                throw new InvalidOperationException($"Item {index} ({itemName}): a alíquota efetiva de {tax} está incorreta no cadastro fiscal. Esperado {expected:F4}% para redução de {reduction:F4}%. Ajuste o cadastro e sincronize novamente.");
            return configured;
        }
        var stateEffective = Effective(stateRate, stateReduction, Rate(data.IbsStateEffectiveRate), item, name, "IBS/UF");
        var cityEffective = Effective(cityRate, cityReduction, Rate(data.IbsCityEffectiveRate), item, name, "IBS Município");
        var federalEffective = Effective(federalRate, federalReduction, Rate(data.CbsEffectiveRate), item, name, "CBS");
        // Each value is rounded to cents on its own, and VIBS is the sum of the rounded state and
        // city values, not a rounding of the unrounded total.
        var stateValue = Tax(taxBase, stateEffective);
        var cityValue = Tax(taxBase, cityEffective);
        var federalValue = Tax(taxBase, federalEffective);
        // A GRed reduction group is only attached for a tax whose reduction is positive, and it
        // carries both the reduction and the effective rate applied.
        return new IBSCBS
        {
            CST = cst,
            CClassTrib = classification,
            GIBSCBS = new GIBSCBS
            {
                VBC = taxBase,
                GIBSUF = new GIBSUF
                {
                    PIBSUF = stateRate,
                    GRed = stateReduction > 0 ? new GRed { PRedAliq = stateReduction, PAliqEfet = stateEffective } : null,
                    VIBSUF = stateValue
                },
                GIBSMun = new GIBSMun
                {
                    PIBSMun = cityRate,
                    GRed = cityReduction > 0 ? new GRed { PRedAliq = cityReduction, PAliqEfet = cityEffective } : null,
                    VIBSMun = cityValue
                },
                VIBS = Math.Round(stateValue + cityValue, 2),
                GCBS = new GCBS
                {
                    PCBS = federalRate,
                    GRed = federalReduction > 0 ? new GRed { PRedAliq = federalReduction, PAliqEfet = federalEffective } : null,
                    VCBS = federalValue
                }
            }
        };
    }

    /// <summary>
    /// Builds the ICMS group for one item. Every candidate base and value is computed up front, and
    /// the switch then picks which ones to place in the chosen group. A CSOSN, when present, takes
    /// precedence over the CST.
    /// </summary>
    private static ICMS BuildIcms(ProductFiscalData data, OrigemMercadoria origin, string csosn, string cst, double grossBase, int item, string name)
    {
        var reduction = Rate(data.IcmsBaseReduction);
        var icmsRate = Rate(data.IcmsRate);
        // Example: base 100.00 with a 20% reduction gives 80.00; at 18% the ICMS is 14.40.
        var icmsBase = Math.Round(grossBase * (1 - reduction / 100d), 2);
        var icmsValue = Tax(icmsBase, icmsRate);
        var mva = Rate(data.IcmsMva);
        var stReduction = Rate(data.IcmsStBaseReduction);
        var stRate = Rate(data.IcmsStRate);
        // Example: base 100.00, MVA 40, no ST reduction gives an ST base of 140.00; at 18% the
        // ICMS ST is 25.20. A missing MVA makes the ST base equal the item base.
        var stBase = Math.Round(grossBase * (1 + mva / 100d) * (1 - stReduction / 100d), 2);
        var stValue = Tax(stBase, stRate);
        var fcpRate = Rate(data.FcpRate);
        var fcpStRate = Rate(data.FcpStRate);
        // Base modes that are missing or not numeric fall back to 3 for ICMS and 4 for ICMS ST.
        var icmsBaseMode = (ModalidadeBaseCalculoICMS)Mode(data.IcmsBaseMode, 3);
        var stBaseMode = (ModalidadeBaseCalculoICMSST)Mode(data.IcmsStBaseMode, 4);
        // Simples Nacional path. Codes 102, 103, 300 and 400 share the ICMSSN102 group with no
        // values, and 500 likewise carries no values. Any code not listed throws instead of
        // guessing a group.
        if (!string.IsNullOrWhiteSpace(csosn))
        {
            return csosn switch
            {
                "102" or "103" or "300" or "400" => new ICMS
                {
                    ICMSSN102 = new ICMSSN102 { Orig = origin, CSOSN = csosn }
                },
                "202" or "203" => new ICMS
                {
                    ICMSSN202 = new ICMSSN202
                    {
                        Orig = origin,
                        CSOSN = csosn,
                        ModBCST = stBaseMode,
                        PMVAST = mva,
                        PRedBCST = stReduction,
                        VBCST = stBase,
                        PICMSST = stRate,
                        VICMSST = stValue,
                        VBCFCPST = fcpStRate > 0 ? stBase : 0,
                        PFCPST = fcpStRate,
                        VFCPST = Tax(stBase, fcpStRate)
                    }
                },
                "500" => new ICMS
                {
                    ICMSSN500 = new ICMSSN500 { Orig = origin, CSOSN = csosn }
                },
                "900" => new ICMS
                {
                    ICMSSN900 = new ICMSSN900
                    {
                        Orig = origin,
                        CSOSN = csosn,
                        ModBC = icmsBaseMode,
                        VBC = icmsBase,
                        PRedBC = reduction,
                        PICMS = icmsRate,
                        VICMS = icmsValue,
                        ModBCST = stBaseMode,
                        PMVAST = mva,
                        PRedBCST = stReduction,
                        VBCST = stRate > 0 ? stBase : 0,
                        PICMSST = stRate,
                        VICMSST = stValue,
                        VBCFCPST = fcpStRate > 0 ? stBase : 0,
                        PFCPST = fcpStRate,
                        VFCPST = Tax(stBase, fcpStRate)
                    }
                },
                _ => throw new InvalidOperationException($"Item {item} ({name}) possui CSOSN {csosn} ainda sem dados suficientes para cálculo local.")
            };
        }
        // Reached only when the CSOSN is blank, so an item needs one of the two codes.
        if (string.IsNullOrWhiteSpace(cst))
        {
            throw new InvalidOperationException($"Item {item} ({name}) não possui CST ou CSOSN de ICMS.");
        }
        // Regular-regime path. 40, 41 and 50 share ICMS40, and 60 carries no values. In 51 no
        // deferral is applied, so the operation value equals the ICMS value. In 90 the ST fields
        // are set to null or 0 unless an ST rate is configured.
        return cst switch
        {
            "00" => new ICMS
            {
                ICMS00 = new ICMS00
                {
                    Orig = origin,
                    CST = cst,
                    ModBC = icmsBaseMode,
                    VBC = icmsBase,
                    PICMS = icmsRate,
                    VICMS = icmsValue,
                    PFCP = fcpRate,
                    VFCP = Tax(icmsBase, fcpRate)
                }
            },
            "20" => new ICMS
            {
                ICMS20 = new ICMS20
                {
                    Orig = origin,
                    CST = cst,
                    ModBC = icmsBaseMode,
                    PRedBC = reduction,
                    VBC = icmsBase,
                    PICMS = icmsRate,
                    VICMS = icmsValue,
                    VBCFCP = fcpRate > 0 ? icmsBase : 0,
                    PFCP = fcpRate,
                    VFCP = Tax(icmsBase, fcpRate)
                }
            },
            "40" or "41" or "50" => new ICMS { ICMS40 = new ICMS40 { Orig = origin, CST = cst } },
            "51" => new ICMS
            {
                ICMS51 = new ICMS51
                {
                    Orig = origin,
                    CST = cst,
                    ModBC = icmsBaseMode,
                    PRedBC = reduction,
                    VBC = icmsBase,
                    PICMS = icmsRate,
                    VICMSOp = icmsValue,
                    PDif = 0,
                    VICMSDif = 0,
                    VICMS = icmsValue,
                    VBCFCP = fcpRate > 0 ? icmsBase : 0,
                    PFCP = fcpRate,
                    VFCP = Tax(icmsBase, fcpRate)
                }
            },
            "60" => new ICMS { ICMS60 = new ICMS60 { Orig = origin, CST = cst } },
            "90" => new ICMS
            {
                ICMS90 = new ICMS90
                {
                    Orig = origin,
                    CST = cst,
                    ModBC = icmsBaseMode,
                    VBC = icmsBase,
                    PRedBC = reduction,
                    PICMS = icmsRate,
                    VICMS = icmsValue,
                    ModBCST = stRate > 0 ? stBaseMode : null,
                    PMVAST = stRate > 0 ? mva : null,
                    PRedBCST = stRate > 0 ? stReduction : null,
                    VBCST = stRate > 0 ? stBase : 0,
                    PICMSST = stRate,
                    VICMSST = stValue,
                    VBCFCPST = fcpStRate > 0 ? stBase : 0,
                    PFCPST = fcpStRate,
                    VFCPST = Tax(stBase, fcpStRate),
                    VBCFCP = fcpRate > 0 ? icmsBase : 0,
                    PFCP = fcpRate,
                    VFCP = Tax(icmsBase, fcpRate)
                }
            },
            _ => throw new InvalidOperationException($"Item {item} ({name}) possui CST de ICMS {cst} ainda sem dados suficientes para cálculo local.")
        };
    }

    /// <summary>
    /// The CST picks the PIS group: 01/02 rate on the base, 03 amount per unit of quantity, 04–09
    /// no values, 49/99 "other" with base and rate. Example for 03: quantity 2 at 0.50 gives 1.00.
    /// Any other CST throws.
    /// </summary>
    private static PIS BuildPis(string cst, string type, decimal quantity, double taxBase, double rate, int item, string name)
    {
        return cst switch
        {
            "01" or "02" => new PIS { PISAliq = new PISAliq { CST = cst, VBC = taxBase, PPIS = rate, VPIS = Tax(taxBase, rate) } },
            "03" => new PIS { PISQtde = new PISQtde { CST = cst, QBCProd = (double)quantity, VAliqProd = rate, VPIS = Math.Round((double)quantity * rate, 2) } },
            "04" or "05" or "06" or "07" or "08" or "09" => new PIS { PISNT = new PISNT { CST = cst } },
            "49" or "99" => new PIS { PISOutr = new PISOutr { CST = cst, VBC = taxBase, PPIS = rate, VPIS = Tax(taxBase, rate) } },
            _ => throw new InvalidOperationException($"Item {item} ({name}) possui CST de PIS inválido ({cst}).")
        };
    }

    /// <summary>
    /// Same CST mapping as BuildPis, applied to COFINS with its own rate.
    /// </summary>
    private static COFINS BuildCofins(string cst, string type, decimal quantity, double taxBase, double rate, int item, string name)
    {
        return cst switch
        {
            "01" or "02" => new COFINS { COFINSAliq = new COFINSAliq { CST = cst, VBC = taxBase, PCOFINS = rate, VCOFINS = Tax(taxBase, rate) } },
            "03" => new COFINS { COFINSQtde = new COFINSQtde { CST = cst, QBCProd = (double)quantity, VAliqProd = rate, VCOFINS = Math.Round((double)quantity * rate, 2) } },
            "04" or "05" or "06" or "07" or "08" or "09" => new COFINS { COFINSNT = new COFINSNT { CST = cst } },
            "49" or "99" => new COFINS { COFINSOutr = new COFINSOutr { CST = cst, VBC = taxBase, PCOFINS = rate, VCOFINS = Tax(taxBase, rate) } },
            _ => throw new InvalidOperationException($"Item {item} ({name}) possui CST de COFINS inválido ({cst}).")
        };
    }

    /// <summary>
    /// Parses the base-mode number, using the fallback when the text is not a whole number.
    /// </summary>
    private static int Mode(string value, int fallback) => int.TryParse(value, out var result) ? result : fallback;
    /// <summary>
    /// These accessors read each line's value from whichever group is filled, taking the first
    /// non-null in the listed order. Groups not listed, such as ICMSSN102 or ICMS60, add 0 to the
    /// totals.
    /// </summary>
    private static double IcmsBase(Det det) => det.Imposto.ICMS?.ICMS00?.VBC ?? det.Imposto.ICMS?.ICMS20?.VBC ?? det.Imposto.ICMS?.ICMS51?.VBC ?? det.Imposto.ICMS?.ICMS90?.VBC ?? det.Imposto.ICMS?.ICMSSN900?.VBC ?? 0;
    private static double IcmsValue(Det det) => det.Imposto.ICMS?.ICMS00?.VICMS ?? det.Imposto.ICMS?.ICMS20?.VICMS ?? det.Imposto.ICMS?.ICMS51?.VICMS ?? det.Imposto.ICMS?.ICMS90?.VICMS ?? det.Imposto.ICMS?.ICMSSN900?.VICMS ?? 0;
    private static double FcpValue(Det det) => det.Imposto.ICMS?.ICMS00?.VFCP ?? det.Imposto.ICMS?.ICMS20?.VFCP ?? det.Imposto.ICMS?.ICMS51?.VFCP ?? det.Imposto.ICMS?.ICMS90?.VFCP ?? 0;
    private static double IcmsStBase(Det det) => det.Imposto.ICMS?.ICMS90?.VBCST ?? det.Imposto.ICMS?.ICMSSN202?.VBCST ?? det.Imposto.ICMS?.ICMSSN900?.VBCST ?? 0;
    private static double IcmsStValue(Det det) => det.Imposto.ICMS?.ICMS90?.VICMSST ?? det.Imposto.ICMS?.ICMSSN202?.VICMSST ?? det.Imposto.ICMS?.ICMSSN900?.VICMSST ?? 0;
    private static double FcpStValue(Det det) => det.Imposto.ICMS?.ICMS90?.VFCPST ?? det.Imposto.ICMS?.ICMSSN202?.VFCPST ?? det.Imposto.ICMS?.ICMSSN900?.VFCPST ?? 0;
    /// <summary>
    /// Quantity-based and "other" groups count towards the PIS and COFINS totals. Non-taxed groups
    /// have no value and add 0.
    /// </summary>
    private static double PisValue(Det det) => det.Imposto.PIS?.PISAliq?.VPIS ?? det.Imposto.PIS?.PISQtde?.VPIS ?? det.Imposto.PIS?.PISOutr?.VPIS ?? 0;
    private static double CofinsValue(Det det) => det.Imposto.COFINS?.COFINSAliq?.VCOFINS ?? det.Imposto.COFINS?.COFINSQtde?.VCOFINS ?? det.Imposto.COFINS?.COFINSOutr?.VCOFINS ?? 0;
    private static double IbsCbsBase(Det det) => det.Imposto.IBSCBS?.GIBSCBS?.VBC ?? 0;
    private static double IbsStateValue(Det det) => det.Imposto.IBSCBS?.GIBSCBS?.GIBSUF?.VIBSUF ?? 0;
    private static double IbsCityValue(Det det) => det.Imposto.IBSCBS?.GIBSCBS?.GIBSMun?.VIBSMun ?? 0;
    private static double CbsValue(Det det) => det.Imposto.IBSCBS?.GIBSCBS?.GCBS?.VCBS ?? 0;

    /// <summary>
    /// Maps one sale payment to a payment detail. Every payment is recorded as paid on the spot.
    /// Card codes add a card group marked as not integrated.
    /// </summary>
    private static DetPag Payment(SalePayment payment)
    {
        // Pads the code to two digits, so "3" becomes "03" and is then treated as a card payment.
        var code = payment.FiscalCode.Trim().PadLeft(2, '0');
        var card = code is "03" or "04" or "17";
        // A code that does not parse or is not a defined MeioPagamento value falls back to Outros.
        var method = int.TryParse(code, out var value) && Enum.IsDefined(typeof(MeioPagamento), value) ? (MeioPagamento)value : MeioPagamento.Outros;
        string? description = null;
        // Outros needs a description: the payment name is used, replaced by "Outros" if shorter
        // than 2 characters and cut to 60 if longer.
        if (method == MeioPagamento.Outros)
        {
            description = payment.Name.Trim();
            if (description.Length < 2) description = "Outros";
            if (description.Length > 60) description = description[..60];
        }
        return new DetPag { IndPag = IndicadorPagamento.PagamentoVista, TPag = method, XPag = description, VPag = (double)payment.Amount, Card = card ? new Card { TpIntegra = TipoIntegracaoPagamento.PagamentoNaoIntegrado } : null };
    }

    /// <summary>
    /// Maps the tax regime code "1" to "4" to the library's CRT values. Surrounding spaces are
    /// ignored, and anything else throws.
    /// </summary>
    private static CRT CompanyCrt(string value) => value.Trim() switch
    {
        "1" => CRT.SimplesNacional,
        "2" => CRT.SimplesNacionalExcessoSublimite,
        "3" => CRT.RegimeNormal,
        "4" => CRT.SimplesNacionalMEI,
        _ => throw new InvalidOperationException("CRT inválido.")
    };

    /// <summary>
    /// Converts a state abbreviation, with case and spaces ignored, to its numeric state code, for
    /// example "SP" → 35. An unknown abbreviation throws rather than sending a wrong code.
    /// </summary>
    private static int UfCode(string uf) => uf.Trim().ToUpperInvariant() switch
    {
        "AC" => 12, "AL" => 27, "AP" => 16, "AM" => 13, "BA" => 29, "CE" => 23, "DF" => 53, "ES" => 32, "GO" => 52,
        "MA" => 21, "MT" => 51, "MS" => 50, "MG" => 31, "PA" => 15, "PB" => 25, "PR" => 41, "PE" => 26, "PI" => 22,
        "RJ" => 33, "RN" => 24, "RS" => 43, "RO" => 11, "RR" => 14, "SC" => 42, "SP" => 35, "SE" => 28, "TO" => 17,
        _ => throw new InvalidOperationException("UF inválida.")
    };

    /// <summary>
    /// Parses a rate from text that uses a comma or a point. Example: "12,5" → 12.5. A thousands
    /// separator makes parsing fail, so "1.234,5" gives 0, as do empty or invalid text.
    /// </summary>
    private static double Rate(string value) => double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result) ? result : 0;
    /// <summary>
    /// Percent of a base, rounded to cents with midpoint away from zero. Example: Tax(100, 12.5) =
    /// 12.50.
    /// </summary>
    private static double Tax(double taxBase, double rate) => Math.Round(taxBase * rate / 100d, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Keeps only the characters that char.IsDigit accepts, so punctuation in CNPJ, CEP, phone, NCM
    /// and CFOP is dropped.
    /// </summary>
    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());
    /// <summary>
    /// Rounds to cents with midpoint away from zero, so 2.345 becomes 2.35 rather than the
    /// banker's-rounding 2.34.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
