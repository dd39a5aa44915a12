/*
 * Builds a distribution query for one fiscal document by its 44-digit key and checks the reply.
 * Fetch checks the certificate, calls Prepare to produce the request XML, sends it through the
 * Unimake DistribuicaoDFe service, and hands the raw reply to Parse. Parse accepts a reply only
 * when its environment, status and batch shape agree, and when any embedded document carries the
 * requested key and recipient document.
 */
using System.Xml.Linq;

internal static class RecoveryTransport
{
    internal static string Prepare(string document, int uf, int environment, string key)
    {
        Fiscal.Prepare("NFE", document, uf, environment, "000000000000000");
        // The key must be exactly 44 digits, and its characters at offsets 20 and 21 must read
        // "55"; anything else is refused before any XML is built.
        if (!System.Text.RegularExpressions.Regex.IsMatch(key, "^[0-9]{44}$") || key.Substring(20, 2) != "55")
        {
            throw new InvalidOperationException("INVALID_ACCESS_KEY");
        }
        System.Xml.Linq.XNamespace ns = "http://www.portalfiscal.inf.br/nfe";
        // Elements are emitted in this fixed order under the portal namespace with formatting
        // disabled, so the result is a single-line string.
        return new System.Xml.Linq.XElement(ns + "distDFeInt",
            new System.Xml.Linq.XAttribute("versao", "1.01"),
            new System.Xml.Linq.XElement(ns + "tpAmb", environment),
            new System.Xml.Linq.XElement(ns + "cUFAutor", uf),
            new System.Xml.Linq.XElement(ns + "CNPJ", document),
            new System.Xml.Linq.XElement(ns + "consChNFe",
                new System.Xml.Linq.XElement(ns + "chNFe", key)))
            .ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
    }

    internal static object Parse(string response, string document, int environment, string key, string cursor)
    {
        // The cursor is not read from the response; it must already be 15 digits and is returned
        // unchanged as both nsu and maxNsu.
        if (!System.Text.RegularExpressions.Regex.IsMatch(cursor, "^[0-9]{15}$"))
        {
            throw new InvalidOperationException("INVALID_NSU");
        }
        var root = Fiscal.ReadXml(response, 41943040).Root;
        XNamespace ns = "http://www.portalfiscal.inf.br/nfe";
        if (root?.Name != ns + "retDistDFeInt")
        {
            throw new InvalidOperationException("INVALID_RESPONSE");
        }
        // Returns the text of a direct child of the root and throws when that child is absent or
        // repeated, so each field read through it is unambiguous.
        string One(string name)
        {
            var nodes = root.Elements(ns + name).ToArray();
            if (nodes.Length != 1)
            {
                throw new InvalidOperationException("INVALID_RESPONSE");
            }
            return nodes[0].Value;
        }
        if (One("tpAmb") != environment.ToString(System.Globalization.CultureInfo.InvariantCulture))
        {
            throw new InvalidOperationException("ENVIRONMENT_MISMATCH");
        }
        if (!int.TryParse(One("cStat"), out var status) || Array.IndexOf(new[] { 137, 138, 656 }, status) < 0)
        {
            throw new InvalidOperationException("FISCAL_SERVICE_REJECTED");
        }
        var batch = root.Elements(ns + "loteDistDFeInt").Elements(ns + "docZip").ToArray();
        // Status 138 must carry exactly one docZip, the other accepted statuses 137 and 656 must
        // carry none, and more than one is never accepted.
        if (batch.Length > 1 || (status == 138 && batch.Length != 1) || (status != 138 && batch.Length != 0))
        {
            throw new InvalidOperationException("INVALID_BATCH");
        }
        var documents = new System.Collections.Generic.List<object>();
        foreach (var zip in batch)
        {
            var schema = (string?)zip.Attribute("schema") ?? "";
            if (!System.Text.RegularExpressions.Regex.IsMatch(schema, "^procNFe_[A-Za-z0-9_.-]+\\.xsd$"))
            {
                throw new InvalidOperationException("FULL_XML_REQUIRED");
            }
            // The docZip text goes through Fiscal.Inflate, and the result is parsed with a smaller
            // limit than the one used for the whole reply.
            var doc = Fiscal.ReadXml(Fiscal.Inflate(zip.Value), 8388608);
            var info = doc.Root?.Element(ns + "NFe")?.Element(ns + "infNFe");
            var proc = doc.Root?.Element(ns + "protNFe")?.Element(ns + "infProt");
            // The unpacked document must be an nfeProc whose infNFe Id is "NFe" plus the requested
            // key, whose protocol repeats that key, and whose recipient CNPJ equals the requesting
            // document.
            if (doc.Root?.Name != ns + "nfeProc" || info?.Attribute("Id")?.Value != "NFe" + key || proc?.Element(ns + "chNFe")?.Value != key || info.Element(ns + "dest")?.Element(ns + "CNPJ")?.Value != document)
            {
                throw new InvalidOperationException("DOCUMENT_IDENTITY_MISMATCH");
            }
            documents.Add(new { key, schema });
        }
        return new { status, nsu = cursor, maxNsu = cursor, documents, raw = response };
    }

    internal static object Fetch(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string document, int uf, int environment, string key, string cursor)
    {
        // The certificate must match the document through Certificates.Matches, hold a private
        // key, and be inside its validity window by the local clock, with NotBefore inclusive and
        // NotAfter exclusive.
        if (!Certificates.Matches(Certificates.Identity(certificate), document) || !certificate.HasPrivateKey || DateTime.Now < certificate.NotBefore || DateTime.Now >= certificate.NotAfter)
        {
            throw new InvalidOperationException("CERTIFICATE_IDENTITY_MISMATCH");
        }
        var xml = Prepare(document, uf, environment, key);
        var config = new Unimake.Business.DFe.Servicos.Configuracao { CertificadoDigital = certificate, TimeOutWebServiceConnect = 60000 };
        using var service = new Unimake.Business.DFe.Servicos.NFe.DistribuicaoDFe(xml, config);
        // Executar performs the call, and its reply string is then checked by Parse against the
        // same document, environment, key and cursor.
        service.Executar();
        return Parse(service.RetornoWSString, document, environment, key, cursor);
    }
}
