using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Builds the national distribution request for NF-e and CT-e, and reads the compressed and XML
/// payloads that the fiscal services return.
/// </summary>
internal static class Fiscal
{
    // IBGE codes of the 27 states; the request's cUFAutor must be one of them.
    private static readonly int[] States = [11, 12, 13, 14, 15, 16, 17, 21, 22, 23, 24, 25, 26, 27, 28, 29, 31, 32, 33, 35, 41, 42, 43, 50, 51, 52, 53];

    internal static string Prepare(string? model, string? document, int uf, int environment, string? nsu)
    {
        // The whole scope is checked before anything is built, so no unchecked value reaches the XML.
        if ((model != "NFE" && model != "CTE") || !Regex.IsMatch(document ?? "", "^[0-9]{14}$") || !States.Contains(uf) || (environment != 1 && environment != 2) || !Regex.IsMatch(nsu ?? "", "^[0-9]{15}$"))
        {
            throw new InvalidOperationException("INVALID_FISCAL_SCOPE");
        }
        XNamespace ns = model == "NFE" ? "http://www.portalfiscal.inf.br/nfe" : "http://www.portalfiscal.inf.br/cte";
        return new XElement(ns + "distDFeInt",
            new XAttribute("versao", model == "NFE" ? "1.01" : "1.00"),
            new XElement(ns + "tpAmb", environment),
            new XElement(ns + "cUFAutor", uf),
            new XElement(ns + "CNPJ", document),
            new XElement(ns + "distNSU",
                new XElement(ns + "ultNSU", nsu)))
            .ToString(SaveOptions.DisableFormatting);
    }

    internal static string Inflate(string base64)
    {
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress);
        using var output = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = gzip.Read(chunk)) > 0)
        {
            // Each inflated document is capped at 8 MiB, however small its compressed form.
            if (output.Length + read > 8388608) { throw new InvalidOperationException("DOCUMENT_TOO_LARGE"); }
            output.Write(chunk, 0, read);
        }
        return new System.Text.UTF8Encoding(false, true).GetString(output.ToArray());
    }

    internal static XDocument ReadXml(string xml, long limit)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = limit };
        using var reader = XmlReader.Create(new StringReader(xml), settings);
        return XDocument.Load(reader);
    }
}
