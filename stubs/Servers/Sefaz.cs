// Stand-in for SEFAZ's NF-e/NFC-e web services (layout 4.00, SOAP 1.2), at /sefaz/nfe/<service> (model 55) and
// /sefaz/nfce/<service> (model 65): NFeStatusServico4, NFeAutorizacao4, NFeConsultaProtocolo4, NFeRecepcaoEvento4
// (cancellation 110111) and NFeInutilizacao4. Point the PDV at it with PDV_SEFAZ_URL=http://127.0.0.1:5090/sefaz.
// It verifies each XML signature against the certificate it carries, checks access keys and ids against the
// document's own fields, and remembers in <data>/sefaz.json what it authorized, cancelled and voided; answers come
// from that. POST /sefaz/availability?up=false makes it answer as a SEFAZ that is down (108), up=true brings it back.
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

public static class Sefaz
{
    private static readonly XNamespace Nfe = "http://www.portalfiscal.inf.br/nfe";
    private static readonly object Gate = new();

    public sealed class State
    {
        public bool Down { get; set; }
        public long Sequence { get; set; }
        public Dictionary<string, Note> Notes { get; set; } = [];
        public List<Voiding> Voidings { get; set; } = [];
    }

    /// <summary>An authorized document: its key, "CNPJ|mod|serie|nNF", protocol, and its cancellation if any.</summary>
    public sealed record Note(string Key, string Number, string Protocol, string ReceivedAt, string DigestValue, string CancelProtocol = "");

    /// <summary>A voided range: "CNPJ|mod|serie", first and last number, protocol.</summary>
    public sealed record Voiding(string Series, int First, int Last, string Protocol);

    public static void MapSefaz(this WebApplication app, string dataFolder)
    {
        var file = Path.Combine(dataFolder, "sefaz.json");
        app.MapPost("/sefaz/availability", (bool up) => Update(file, state => state.Down = !up));
        // The stub takes plain HTTP with no client certificate, whereas the real SEFAZ web
        // services require a TLS connection authenticated with the issuer's digital certificate.
        app.MapPost("/sefaz/{model}/{service}", async (string model, string service, HttpRequest request) =>
        {
            var soap = new XmlDocument { PreserveWhitespace = true };
            try { soap.LoadXml(await new StreamReader(request.Body).ReadToEndAsync()); }
            catch (XmlException error) { return Results.BadRequest("SOAP inválido: " + error.Message); }
            if (soap.SelectSingleNode("//*[local-name()='nfeDadosMsg']/*") is not XmlElement body || model is not ("nfe" or "nfce"))
                return Results.BadRequest("Pedido sem nfeDadosMsg ou modelo desconhecido.");
            // The message on its own, as it was signed (without the SOAP envelope's namespaces).
            var message = new XmlDocument { PreserveWhitespace = true };
            message.LoadXml(body.OuterXml);
            var mod = model == "nfe" ? "55" : "65";
            XElement? answer = null;
            Update(file, state => answer = service switch
            {
                "NFeStatusServico4" => Status(state, message.DocumentElement!),
                "NFeAutorizacao4" => Authorize(state, message.DocumentElement!, mod),
                "NFeConsultaProtocolo4" => Consult(state, message.DocumentElement!),
                "NFeRecepcaoEvento4" => Events(state, message.DocumentElement!),
                "NFeInutilizacao4" => Void(state, message.DocumentElement!, mod),
                _ => null
            });
            if (answer is null) return Results.NotFound("Serviço desconhecido: " + service);
            XNamespace soap12 = "http://www.w3.org/2003/05/soap-envelope";
            var envelope = new XElement(soap12 + "Envelope", new XAttribute(XNamespace.Xmlns + "soap12", soap12.NamespaceName),
                new XElement(soap12 + "Body",
                    new XElement((XNamespace)("http://www.portalfiscal.inf.br/nfe/wsdl/" + service) + "nfeResultMsg", answer)));
            return Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8");
        });
    }

    private static IResult Update(string file, Action<State> change)
    {
        lock (Gate)
        {
            var state = File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(file)) ?? new() : new State();
            change(state);
            File.WriteAllText(file, JsonSerializer.Serialize(state));
            return Results.Ok(new { up = !state.Down });
        }
    }

    private static XElement Status(State state, XmlElement request)
    {
        var (code, reason) = state.Down ? Down : (107, "Serviço em Operação");
        return new XElement(Nfe + "retConsStatServ", new XAttribute("versao", "4.00"),
            E("tpAmb", Text(request, "tpAmb")), E("verAplic", "SEFAZ-STANDIN"), E("cStat", code), E("xMotivo", reason),
            E("cUF", Text(request, "cUF")), E("dhRecbto", Now()), E("tMed", 1));
    }

    private static XElement Authorize(State state, XmlElement request, string mod)
    {
        var root = new XElement(Nfe + "retEnviNFe", new XAttribute("versao", "4.00"),
            E("tpAmb", Text(request, "tpAmb")), E("verAplic", "SEFAZ-STANDIN"));
        if (state.Down)
            return Append(root, E("cStat", Down.Code), E("xMotivo", Down.Reason), E("cUF", Text(request, "cUF")), E("dhRecbto", Now()));
        var notes = Children(request, "NFe");
        // The indSinc field is never read, so any batch that does not hold exactly one note gets
        // 452. The real service gives 452 only when a synchronous answer was requested, and
        // otherwise accepts batches of up to 50 notes for asynchronous processing.
        if (notes.Count != 1)
            return Append(root, E("cStat", 452), E("xMotivo", "Rejeição: Solicitada resposta síncrona para Lote com mais de uma NF-e"),
                E("cUF", Text(request, "cUF")), E("dhRecbto", Now()));
        var note = notes[0];
        var info = Children(note, "infNFe").FirstOrDefault();
        var key = info?.GetAttribute("Id") is { Length: 47 } id && id.StartsWith("NFe") ? id[3..] : "";
        var (code, reason) = CheckNote(state, note, info, key, mod);
        var received = Now();
        var protocol = "";
        if (code == 100)
        {
            protocol = NewProtocol(state, mod, key);
            var digest = Text(note, "DigestValue");
            state.Notes[key] = new Note(key, NumberOf(key), protocol, received, digest);
        }
        var infProt = new XElement(Nfe + "infProt", E("tpAmb", Text(note, "tpAmb")), E("verAplic", "SEFAZ-STANDIN"), E("chNFe", key),
            E("dhRecbto", received), protocol.Length > 0 ? E("nProt", protocol) : null, E("digVal", Text(note, "DigestValue")),
            E("cStat", code), E("xMotivo", reason));
        return Append(root, E("cStat", 104), E("xMotivo", "Lote processado"), E("cUF", Text(request, "cUF")), E("dhRecbto", received),
            new XElement(Nfe + "protNFe", new XAttribute("versao", "4.00"), infProt));
    }

    private static (int Code, string Reason) CheckNote(State state, XmlElement note, XmlElement? info, string key, string mod)
    {
        // Only the checks below are made. The real service also validates the message against the
        // XML schema and applies many more business rules, such as the issuer's registration, the
        // dates and the tax totals.
        if (info is null || !SignatureValid(note, info))
            return (297, "Rejeição: Assinatura difere do calculado");
        if (key.Length != 44 || !key.All(char.IsAsciiLetterOrDigit))
            return (502, "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
        var issuer = Text(Child(info, "emit"), "CNPJ").PadLeft(14, '0');
        var expected = Text(info, "cUF") + DateTimeOffset.Parse(Text(info, "dhEmi"), CultureInfo.InvariantCulture).ToString("yyMM") + issuer +
            Text(info, "mod") + Pad(Text(info, "serie"), 3) + Pad(Text(info, "nNF"), 9) + Text(info, "tpEmis") + Pad(Text(info, "cNF"), 8);
        if (CheckDigit(key[..43]).ToString() != key[43..])
            return (253, "Rejeição: Digito Verificador da chave de acesso composta inválida");
        if (key != expected + Text(info, "cDV"))
            return (502, "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
        if (Text(info, "mod") != mod)
            return (mod == "55" ? 247 : 248, $"Rejeição: Modelo do documento difere do serviço ({mod})");
        if (mod == "65" && Children(note, "infNFeSupl").Count == 0)
            return (464, "Rejeição: QR-Code da NFC-e não informado");
        var items = info.SelectNodes("*[local-name()='det']/*[local-name()='prod']/*[local-name()='vProd']")!.Cast<XmlNode>().Sum(x => Money(x.InnerText));
        if (Math.Abs(items - Money(Text(Child(Child(info, "total"), "ICMSTot"), "vProd"))) > 0.001m)
            return (564, "Rejeição: Total do Produto / Serviço difere do somatório dos itens");
        if (state.Notes.TryGetValue(key, out var known))
            return (204, $"Rejeição: Duplicidade de NF-e [nProt:{known.Protocol}]");
        var number = NumberOf(key);
        if (state.Notes.Values.FirstOrDefault(x => x.Number == number) is { } other)
            return (539, $"Rejeição: Duplicidade de NF-e com diferença na Chave de Acesso [chNFe:{other.Key}]");
        if (VoidingOf(state, number) is not null)
            return (206, "Rejeição: NF-e já está inutilizada na Base de dados da SEFAZ");
        return (100, "Autorizado o uso da NF-e");
    }

    private static XElement Consult(State state, XmlElement request)
    {
        var key = Text(request, "chNFe");
        var root = new XElement(Nfe + "retConsSitNFe", new XAttribute("versao", "4.00"),
            E("tpAmb", Text(request, "tpAmb")), E("verAplic", "SEFAZ-STANDIN"));
        if (state.Down) return Append(root, E("cStat", Down.Code), E("xMotivo", Down.Reason), E("cUF", Prefix(key)), E("dhRecbto", Now()), E("chNFe", key));
        if (!state.Notes.TryGetValue(key, out var note))
            return Append(root, E("cStat", 217), E("xMotivo", "Rejeição: NF-e não consta na base de dados da SEFAZ"),
                E("cUF", Prefix(key)), E("dhRecbto", Now()), E("chNFe", key));
        var cancelled = note.CancelProtocol.Length > 0;
        return Append(root, E("cStat", cancelled ? 101 : 100), E("xMotivo", cancelled ? "Cancelamento de NF-e homologado" : "Autorizado o uso da NF-e"),
            E("cUF", Prefix(key)), E("dhRecbto", Now()), E("chNFe", key),
            new XElement(Nfe + "protNFe", new XAttribute("versao", "4.00"), new XElement(Nfe + "infProt",
                E("tpAmb", Text(request, "tpAmb")), E("verAplic", "SEFAZ-STANDIN"), E("chNFe", key), E("dhRecbto", note.ReceivedAt),
                E("nProt", note.Protocol), E("digVal", note.DigestValue), E("cStat", 100), E("xMotivo", "Autorizado o uso da NF-e"))));
    }

    private static XElement Events(State state, XmlElement request)
    {
        var root = new XElement(Nfe + "retEnvEvento", new XAttribute("versao", "1.00"), E("idLote", Text(request, "idLote")),
            E("tpAmb", Text(request, "tpAmb")), E("verAplic", "SEFAZ-STANDIN"), E("cOrgao", Text(request, "cOrgao")));
        if (state.Down) return Append(root, E("cStat", Down.Code), E("xMotivo", Down.Reason));
        Append(root, E("cStat", 128), E("xMotivo", "Lote de Evento Processado"));
        foreach (var evento in Children(request, "evento"))
        {
            var info = Child(evento, "infEvento");
            var key = Text(info, "chNFe");
            var (code, reason) = CheckEvent(state, evento, info, key);
            var protocol = code == 135 ? NewProtocol(state, key[20..22], key) : "";
            if (code == 135) state.Notes[key] = state.Notes[key] with { CancelProtocol = protocol };
            root.Add(new XElement(Nfe + "retEvento", new XAttribute("versao", "1.00"), new XElement(Nfe + "infEvento",
                E("tpAmb", Text(info, "tpAmb")), E("verAplic", "SEFAZ-STANDIN"), E("cOrgao", Text(info, "cOrgao")), E("cStat", code),
                E("xMotivo", reason), E("chNFe", key), E("tpEvento", Text(info, "tpEvento")), E("xEvento", "Cancelamento"),
                E("nSeqEvento", Text(info, "nSeqEvento")), E("dhRegEvento", Now()), protocol.Length > 0 ? E("nProt", protocol) : null)));
        }
        return root;
    }

    private static (int Code, string Reason) CheckEvent(State state, XmlElement evento, XmlElement? info, string key)
    {
        if (info is null || !SignatureValid(evento, info)) return (297, "Rejeição: Assinatura difere do calculado");
        if (info.GetAttribute("Id") != "ID" + Text(info, "tpEvento") + key + Pad(Text(info, "nSeqEvento"), 2))
            return (572, "Rejeição: Erro Atributo ID do evento não corresponde a concatenação dos campos (ID + tpEvento + chNFe + nSeqEvento)");
        // Only cancellation (110111) is accepted here. The real service also registers other event
        // types, such as the correction letter (110110).
        if (Text(info, "tpEvento") != "110111") return (491, "Rejeição: O tpEvento informado inválido");
        if (!state.Notes.TryGetValue(key, out var note)) return (494, "Rejeição: Chave de Acesso inexistente");
        if (key.Length != 44 || Text(info, "CNPJ").PadLeft(14, '0') != key[6..20]) return (574, "Rejeição: O autor do evento diverge do emissor da NF-e");
        if (note.CancelProtocol.Length > 0) return (573, "Rejeição: Duplicidade de evento");
        if (Text(Child(info, "detEvento"), "nProt") != note.Protocol) return (222, "Rejeição: Protocolo de Autorização de Uso difere do cadastrado");
        // No time limit is checked, so a note can be cancelled at any age. The real service
        // rejects cancellations requested after its deadline from authorization.
        if (Text(Child(info, "detEvento"), "xJust").Length < 15) return (255, "Rejeição: Justificativa do cancelamento com menos de 15 caracteres");
        return (135, "Evento registrado e vinculado a NF-e");
    }

    private static XElement Void(State state, XmlElement request, string mod)
    {
        var info = Child(request, "infInut");
        var (code, reason, protocol) = CheckVoid(state, request, info, mod);
        return new XElement(Nfe + "retInutNFe", new XAttribute("versao", "4.00"), new XElement(Nfe + "infInut",
            E("tpAmb", Text(info, "tpAmb")), E("verAplic", "SEFAZ-STANDIN"), E("cStat", code), E("xMotivo", reason), E("cUF", Text(info, "cUF")),
            E("ano", Text(info, "ano")), E("CNPJ", Text(info, "CNPJ")), E("mod", Text(info, "mod")), E("serie", Text(info, "serie")),
            E("nNFIni", Text(info, "nNFIni")), E("nNFFin", Text(info, "nNFFin")), E("dhRecbto", Now()),
            protocol.Length > 0 ? E("nProt", protocol) : null));
    }

    private static (int Code, string Reason, string Protocol) CheckVoid(State state, XmlElement request, XmlElement? info, string mod)
    {
        if (state.Down) return (Down.Code, Down.Reason, "");
        if (info is null || !SignatureValid(request, info)) return (297, "Rejeição: Assinatura difere do calculado", "");
        var cnpj = Text(info, "CNPJ").PadLeft(14, '0');
        int.TryParse(Text(info, "nNFIni"), out var first);
        int.TryParse(Text(info, "nNFFin"), out var last);
        var expected = "ID" + Text(info, "cUF") + Text(info, "ano") + cnpj + Text(info, "mod") + Pad(Text(info, "serie"), 3) +
            Pad(Text(info, "nNFIni"), 9) + Pad(Text(info, "nNFFin"), 9);
        if (info.GetAttribute("Id") != expected || Text(info, "mod") != mod)
            return (215, "Rejeição: Falha no schema XML (Id ou modelo da inutilização)", "");
        if (first < 1 || last < first) return (244, "Rejeição: Faixa de numeração inválida", "");
        var series = $"{cnpj}|{mod}|{int.Parse(Text(info, "serie"))}";
        if (state.Notes.Values.Any(x => x.Number.StartsWith(series + "|") && int.Parse(x.Number.Split('|')[3]) is var n && n >= first && n <= last))
            return (241, "Rejeição: Um número da faixa já foi utilizado", "");
        if (state.Voidings.FirstOrDefault(x => x.Series == series && x.First <= last && x.Last >= first) is { } previous)
            return (563, "Rejeição: Já existe pedido de Inutilização com a mesma faixa de inutilização", previous.Protocol);
        var protocol = NewProtocol(state, mod, "00" + Text(info, "cUF"));
        state.Voidings.Add(new Voiding(series, first, last, protocol));
        return (102, "Inutilização de número homologado", protocol);
    }

    private static readonly (int Code, string Reason) Down = (108, "Serviço Paralisado Momentaneamente (curto prazo)");

    /// <summary>Checks the enveloped signature under <paramref name="parent"/>: it must sign <paramref name="signed"/> by its Id, with the certificate it carries.</summary>
    private static bool SignatureValid(XmlElement parent, XmlElement signed)
    {
        var signature = Children(parent, "Signature").FirstOrDefault();
        var certificate = signature?.SelectSingleNode(".//*[local-name()='X509Certificate']")?.InnerText;
        if (signature is null || string.IsNullOrWhiteSpace(certificate)) return false;
        try
        {
            var xml = new SignedXml(parent.OwnerDocument);
            xml.LoadXml(signature);
            if (xml.SignedInfo?.References.Count != 1 || ((Reference)xml.SignedInfo.References[0]!).Uri != "#" + signed.GetAttribute("Id"))
                return false;
            using var x509 = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
            // The second argument is true, so only the signature value is verified against the
            // certificate the message carries. The real service also rejects certificates that are
            // expired, revoked or not issued under the ICP-Brasil chain.
            return xml.CheckSignature(x509, true);
        }
        catch (Exception error) when (error is System.Security.Cryptography.CryptographicException or FormatException)
        {
            return false;
        }
    }

    private static int CheckDigit(string key43)
    {
        var sum = 0;
        for (int i = key43.Length - 1, weight = 2; i >= 0; i--, weight = weight == 9 ? 2 : weight + 1)
            sum += (key43[i] - '0') * weight;
        var rest = sum % 11;
        return rest < 2 ? 0 : 11 - rest;
    }

    /// <summary>"CNPJ|mod|serie|nNF" of an access key.</summary>
    private static string NumberOf(string key) => $"{key[6..20]}|{key[20..22]}|{int.Parse(key[22..25])}|{int.Parse(key[25..34])}";

    private static Voiding? VoidingOf(State state, string number)
    {
        var parts = number.Split('|');
        var n = int.Parse(parts[3]);
        return state.Voidings.FirstOrDefault(x => x.Series == string.Join('|', parts[..3]) && x.First <= n && x.Last >= n);
    }

    /// <summary>15-digit protocol: kind (1 NF-e, 3 NFC-e), UF, year and a sequence.</summary>
    private static string NewProtocol(State state, string mod, string key) =>
        (mod == "65" ? "3" : "1") + Prefix(key) + DateTime.Now.ToString("yy") + (++state.Sequence).ToString("D10");

    private static string Prefix(string key) => key.Length >= 2 ? key[..2] : "00";
    private static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    private static string Pad(string value, int length) => value.PadLeft(length, '0');
    private static decimal Money(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : 0;
    private static XElement E(string name, object value) => new(Nfe + name, value);
    private static XElement Append(XElement root, params object?[] content) { root.Add(content); return root; }
    private static List<XmlElement> Children(XmlNode? node, string name) =>
        node?.ChildNodes.OfType<XmlElement>().Where(x => x.LocalName == name).ToList() ?? [];
    private static XmlElement? Child(XmlNode? node, string name) => Children(node, name).FirstOrDefault();
    private static string Text(XmlNode? node, string name) =>
        node?.SelectSingleNode($"descendant::*[local-name()='{name}']")?.InnerText.Trim() ?? "";
}
