// Stand-ins for the fiscal web services: the national NF-e/CT-e distribution (DistribuicaoDFe) and
// event reception (NFeRecepcaoEvento4), the national NFS-e ADN API and the SP NFC-e service. They
// serve the files documents/<NFE|CTE|NFSE|NFCE>/<CNPJ>/*.xml of the data folder, in file-name
// order, a document's NSU being its position, to a client certificate carrying that company.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

internal static class Services
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope", Nfe = "http://www.portalfiscal.inf.br/nfe";
    private static readonly ConcurrentDictionary<string, byte> Registered = new();
    private static int protocols;

    private static XDocument[] Files(string model, string cnpj)
    {
        var folder = Path.Combine(Authority.Data, "documents", model, cnpj);
        return cnpj.Length == 14 && cnpj.All(char.IsAsciiDigit) && Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml").Order(StringComparer.Ordinal).Select(f => XDocument.Load(f)).ToArray() : [];
    }

    private static string Gzip(XDocument document)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(System.Text.Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)));
        return Convert.ToBase64String(output.ToArray());
    }

    private static string Nsu(long position) => position.ToString("D15");

    private static string Text(this XElement element, string name) => element.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";

    private static async Task<XElement> Message(HttpContext context) => (await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, default)).Root!.Element(Soap + "Body")!.Elements().First();

    /// <summary>Answers inside the SOAP 1.2 result element: nfeResultMsg for nfeDadosMsg, else the operation's Result.</summary>
    private static Task Reply(HttpContext context, XElement message, XElement result)
    {
        var ns = message.Name.Namespace;
        var body = message.Name.LocalName.EndsWith("DadosMsg") ? new XElement(ns + "nfeResultMsg", result)
            : new XElement(ns + (message.Name.LocalName + "Response"), new XElement(ns + (message.Name.LocalName + "Result"), result));
        context.Response.ContentType = "application/soap+xml; charset=utf-8";
        return context.Response.WriteAsync(new XElement(Soap + "Envelope", new XElement(Soap + "Body", body)).ToString(SaveOptions.DisableFormatting));
    }

    private static async Task<X509Certificate2?> Client(HttpContext context) => await context.Connection.GetClientCertificateAsync();

    internal static async Task Distribution(HttpContext context)
    {
        var message = await Message(context);
        var request = message.Descendants().First(e => e.Name.LocalName == "distDFeInt");
        var ns = request.Name.Namespace;
        var cnpj = request.Text("CNPJ");
        if (!Authority.Holds(await Client(context), cnpj)) { context.Response.StatusCode = 403; return; }
        var held = Files(ns == Nfe ? "NFE" : "CTE", cnpj);
        var last = request.Text("ultNSU");
        var key = request.Text("chNFe");
        // distNSU gives the next 50 after ultNSU; consChNFe gives the one nfeProc with that key.
        var sent = key.Length > 0
            ? held.Select((d, i) => (d, i)).Where(x => x.d.Root!.Name.LocalName == "nfeProc" && x.d.Root.Text("chNFe") == key).Take(1).ToArray()
            : held.Select((d, i) => (d, i)).Skip(int.Parse(last == "" ? "0" : last)).Take(50).ToArray();
        var found = sent.Length > 0;
        var reply = new XElement(ns + "retDistDFeInt", new XAttribute("versao", request.Attribute("versao")!.Value),
            new XElement(ns + "tpAmb", request.Text("tpAmb")),
            new XElement(ns + "verAplic", "standin"),
            new XElement(ns + "cStat", found ? 138 : 137),
            new XElement(ns + "xMotivo", found ? "Documento localizado" : "Nenhum documento localizado"),
            new XElement(ns + "dhResp", DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz")),
            new XElement(ns + "ultNSU", found ? Nsu(sent[^1].i + 1) : key.Length > 0 ? Nsu(0) : last),
            new XElement(ns + "maxNSU", found ? Nsu(held.Length) : key.Length > 0 ? Nsu(0) : last));
        if (found)
            reply.Add(new XElement(ns + "loteDistDFeInt", sent.Select(x => new XElement(ns + "docZip",
                new XAttribute("NSU", Nsu(x.i + 1)),
                new XAttribute("schema", (x.d.Root!.Name.LocalName switch { "nfeProc" => "procNFe", "cteProc" => "procCTe", var name => name }) + "_v" + x.d.Root.Attribute("versao")?.Value + ".xsd"),
                Gzip(x.d)))));
        await Reply(context, message, reply);
    }

    internal static async Task Nfse(HttpContext context)
    {
        var cnpj = context.Request.Query["cnpjConsulta"].ToString();
        var segments = context.Request.Path.Value!.Split('/');
        if (segments.Length != 4 || segments[1] != "contribuintes" || segments[2] != "DFe" || !long.TryParse(segments[3], out var after)) { context.Response.StatusCode = 404; return; }
        if (!Authority.Holds(await Client(context), cnpj)) { context.Response.StatusCode = 403; return; }
        var items = Files("NFSE", cnpj).Select((d, i) => (d, i)).Skip((int)Math.Min(after, int.MaxValue)).Take(50).Select(x => new
        {
            NSU = x.i + 1,
            ChaveAcesso = x.d.Root!.Name.LocalName == "NFSe" ? x.d.Descendants().First(e => e.Name.LocalName == "infNFSe").Attribute("Id")!.Value[3..] : x.d.Root.Text("chNFSe"),
            TipoDocumento = x.d.Root.Name.LocalName == "NFSe" ? "NFSE" : "EVENTO",
            ArquivoXml = Gzip(x.d)
        }).ToArray();
        context.Response.StatusCode = items.Length > 0 ? 200 : 404;
        await context.Response.WriteAsJsonAsync(new
        {
            TipoAmbiente = context.Request.Host.Host == "adn.nfse.gov.br" ? "PRODUCAO" : "HOMOLOGACAO",
            StatusProcessamento = items.Length > 0 ? "DOCUMENTOS_LOCALIZADOS" : "NENHUM_DOCUMENTO_LOCALIZADO",
            LoteDFe = items
        }, new System.Text.Json.JsonSerializerOptions());
    }

    internal static async Task Events(HttpContext context)
    {
        var message = await Message(context);
        var batch = message.Descendants(Nfe + "envEvento").First();
        var tpAmb = batch.Text("tpAmb");
        var answers = new List<XElement>();
        foreach (var evento in batch.Elements(Nfe + "evento"))
        {
            var info = evento.Element(Nfe + "infEvento")!;
            string key = info.Text("chNFe"), type = info.Text("tpEvento"), sequence = info.Text("nSeqEvento");
            string status, reason, protocol = "";
            // Duplicates are kept in memory only, so a restart forgets them, and every accepted
            // event gets 135. The national service keeps registered events and can also answer
            // 136, registered without a link to an NF-e.
            if (!Authority.Holds(Signer(evento), info.Text("CNPJ"))) (status, reason) = ("297", "Rejeicao: Assinatura difere do padrao");
            else if (!Registered.TryAdd(key + type + sequence, 0)) (status, reason) = ("573", "Rejeicao: Duplicidade de evento");
            else (status, reason, protocol) = ("135", "Evento registrado e vinculado a NF-e", "1" + tpAmb + DateTime.UtcNow.ToString("yy") + Interlocked.Increment(ref protocols).ToString("D11"));
            var answer = new XElement(Nfe + "infEvento",
                new XElement(Nfe + "tpAmb", tpAmb), new XElement(Nfe + "verAplic", "standin"), new XElement(Nfe + "cOrgao", 91),
                new XElement(Nfe + "cStat", status), new XElement(Nfe + "xMotivo", reason), new XElement(Nfe + "chNFe", key),
                new XElement(Nfe + "tpEvento", type), new XElement(Nfe + "nSeqEvento", sequence));
            if (protocol.Length > 0) answer.Add(new XElement(Nfe + "nProt", protocol));
            answers.Add(new XElement(Nfe + "retEvento", new XAttribute("versao", "1.00"), answer));
        }
        await Reply(context, message, new XElement(Nfe + "retEnvEvento", new XAttribute("versao", "1.00"),
            new XElement(Nfe + "idLote", batch.Text("idLote")), new XElement(Nfe + "tpAmb", tpAmb), new XElement(Nfe + "verAplic", "standin"),
            new XElement(Nfe + "cOrgao", 91), new XElement(Nfe + "cStat", 128), new XElement(Nfe + "xMotivo", "Lote de Evento Processado"), answers));
    }

    /// <summary>The certificate in the event's XML signature, when the signature over its infEvento verifies.</summary>
    private static X509Certificate2? Signer(XElement evento)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(evento.ToString(SaveOptions.DisableFormatting));
        var signature = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        if (signature.Count != 1) return null;
        var signed = new SignedXml(document);
        signed.LoadXml((XmlElement)signature[0]!);
        var certificate = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates!.Cast<X509Certificate2>()).FirstOrDefault();
        var id = evento.Element(Nfe + "infEvento")!.Attribute("Id")?.Value;
        return certificate != null && signed.SignedInfo!.References.Count == 1 && ((Reference)signed.SignedInfo.References[0]!).Uri == "#" + id && signed.CheckSignature(certificate, true) ? certificate : null;
    }

    internal static async Task Nfce(HttpContext context)
    {
        var message = await Message(context);
        var request = message.Elements().First();
        var client = await Client(context);
        var brasilia = TimeSpan.FromHours(-3);
        var key = request.Text(request.Name.LocalName == "consSitNFe" ? "chNFe" : "chNFCe");
        // The listing serves the certificate's own company; a key names its company at offset 6.
        var cnpj = key.Length == 44 ? key[6..20] : Authority.Holder(client);
        if (!Authority.Holds(client, cnpj)) { context.Response.StatusCode = 403; return; }
        var held = Files("NFCE", cnpj);
        var document = held.FirstOrDefault(d => d.Root!.Text("chNFe") == key);
        XElement reply;
        switch (context.Request.Path.Value)
        {
            case "/ws/NFCeListagemChaves.asmx":
                var from = DateTime.Parse(request.Text("dataHoraInicial")); var to = DateTime.Parse(request.Text("dataHoraFinal"));
                var keys = held.Where(d => DateTimeOffset.Parse(d.Root!.Text("dhEmi")).ToOffset(brasilia).DateTime is var issued && issued >= from && issued <= to).Select(d => new XElement(Nfe + "chNFCe", d.Root!.Text("chNFe"))).ToArray();
                reply = new XElement(Nfe + "retNfceListagemChaves", new XAttribute("versao", "1.00"), new XElement(Nfe + "tpAmb", 1),
                    new XElement(Nfe + "cStat", keys.Length > 0 ? 100 : 137), new XElement(Nfe + "xMotivo", keys.Length > 0 ? "Consulta realizada" : "Nenhuma chave localizada"), keys);
                break;
            case "/ws/NFCeDownloadXML.asmx":
                reply = new XElement(Nfe + "retNfceDownloadXML", new XAttribute("versao", "1.00"), new XElement(Nfe + "tpAmb", 1),
                    new XElement(Nfe + "cStat", document != null ? 200 : 217), new XElement(Nfe + "xMotivo", document != null ? "Download disponibilizado" : "NFC-e nao consta na base de dados da SEFAZ"), document?.Root);
                break;
            case "/ws/NFeConsultaProtocolo4.asmx":
                reply = new XElement(Nfe + "retConsSitNFe", new XAttribute("versao", "4.00"), new XElement(Nfe + "tpAmb", 1),
                    new XElement(Nfe + "cStat", document != null ? 100 : 217), new XElement(Nfe + "xMotivo", document != null ? "Autorizado o uso da NF-e" : "NF-e nao consta na base de dados da SEFAZ"),
                    new XElement(Nfe + "cUF", 35), new XElement(Nfe + "chNFe", key), document?.Root!.Element(Nfe + "protNFe"));
                break;
            default: context.Response.StatusCode = 404; return;
        }
        await Reply(context, message, reply);
    }
}
