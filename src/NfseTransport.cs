/*
 * Downloads a batch of fiscal documents for a 14-digit document number from the NFS-e host using a
 * client certificate, then checks the response and reduces it to a result object. Fetch validates
 * the scope, reads at most 40 MiB of body and wraps status and body into a JSON envelope for
 * Parse. Parse returns status 138, 137 or 656 with the last and next NSU cursors, each accepted
 * document's NSU and kind, and the raw envelope, and throws on any other outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

internal static class NfseTransport
{
    internal static object Fetch(X509Certificate2 certificate, string document, int environment, string nsu)
    {
        // Certificates.Matches must accept the certificate's identity for document; the NSU must
        // already be in the 15-digit form Parse also requires.
        if (!Certificates.Matches(Certificates.Identity(certificate), document) || !Regex.IsMatch(document, "^[0-9]{14}$") || !Regex.IsMatch(nsu, "^[0-9]{15}$") || !new[] { 1, 2 }.Contains(environment)) throw new InvalidOperationException("INVALID_FISCAL_SCOPE");
        string host = environment == 1 ? "adn.nfse.gov.br" : "adn.producaorestrita.nfse.gov.br";
        // The NSU goes into the path as a plain integer, so 000000000000042 becomes 42.
        string url = "https://" + host + "/contribuintes/DFe/" + long.Parse(nsu, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture) + "?cnpjConsulta=" + document + "&lote=true";
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, CheckCertificateRevocationList = true };
        handler.ClientCertificates.Add(certificate);
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        using var response = client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        // The declared length is checked first, but the loop below enforces the same 40 MiB cap as
        // bytes arrive, covering a missing or wrong Content-Length.
        if (response.Content.Headers.ContentLength > 41943040) throw new InvalidOperationException("RESPONSE_TOO_LARGE");
        using var stream = response.Content.ReadAsStream();
        using var buffer = new MemoryStream();
        var chunk = new byte[8192]; int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            if (buffer.Length + read > 41943040) throw new InvalidOperationException("RESPONSE_TOO_LARGE");
            buffer.Write(chunk, 0, read);
        }
        // The decoder throws on invalid UTF-8 instead of substituting characters.
        string body = new System.Text.UTF8Encoding(false, true).GetString(buffer.ToArray());
        return Parse(JsonSerializer.Serialize(new { httpStatus = (int)response.StatusCode, body }), environment, nsu);
    }

    internal static object Parse(string envelope, int environment, string previous)
    {
        if (envelope.Length > 50331648 || !Regex.IsMatch(previous, "^[0-9]{15}$") || !new[] { 1, 2 }.Contains(environment)) throw new InvalidOperationException("INVALID_RESPONSE");
        using var outer = JsonDocument.Parse(envelope);
        int httpStatus = outer.RootElement.GetProperty("httpStatus").GetInt32();
        string body = outer.RootElement.GetProperty("body").GetString() ?? "";
        // A 429 returns status 656 with both cursors left at previous and the body never parsed.
        if (httpStatus == 429) return new { status = 656, ultNSU = previous, maxNSU = previous, documents = Array.Empty<object>(), rawResponse = envelope };
        if (httpStatus != 200 && httpStatus != 404) throw new InvalidOperationException("FISCAL_SERVICE_REJECTED");
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        string expected = environment == 1 ? "PRODUCAO" : "HOMOLOGACAO";
        if (root.GetProperty("TipoAmbiente").GetString() != expected) throw new InvalidOperationException("ENVIRONMENT_MISMATCH");
        string processing = root.GetProperty("StatusProcessamento").GetString();
        var batch = root.GetProperty("LoteDFe");
        if (batch.ValueKind != JsonValueKind.Array || batch.GetArrayLength() > 50) throw new InvalidOperationException("INVALID_BATCH");
        if (processing == "NENHUM_DOCUMENTO_LOCALIZADO" && batch.GetArrayLength() == 0) return new { status = 137, ultNSU = previous, maxNSU = previous, documents = Array.Empty<object>(), rawResponse = envelope };
        // A no-documents answer was already accepted for 200 and 404; anything else, including 404
        // with documents or a 200 rejection status, is refused.
        if (httpStatus != 200 || processing != "DOCUMENTOS_LOCALIZADOS" || batch.GetArrayLength() == 0) throw new InvalidOperationException("FISCAL_SERVICE_REJECTED");
        var result = new List<object>();
        string ultimo = previous;
        long buffered = 0;
        foreach (var item in batch.EnumerateArray())
        {
            string raw = item.GetProperty("NSU").ToString();
            if (!Regex.IsMatch(raw, "^[0-9]{1,15}$")) throw new InvalidOperationException("INVALID_NSU");
            string id = raw.PadLeft(15, '0');
            // Padding to 15 digits makes ordinal comparison match numeric order, so each NSU must
            // exceed both previous and the item before it: 42 after 000000000000041 passes, a
            // repeat of 41 fails.
            if (string.CompareOrdinal(id, ultimo) <= 0) throw new InvalidOperationException("INVALID_NSU");
            string kind = item.GetProperty("TipoDocumento").GetString();
            if (kind != "NFSE" && kind != "EVENTO") throw new InvalidOperationException("UNSUPPORTED_DOCUMENT");
            string encoded = item.GetProperty("ArquivoXml").GetString() ?? "";
            if (encoded.Length > 8388608) throw new InvalidOperationException("DOCUMENT_TOO_LARGE");
            byte[] bytes = Convert.FromBase64String(encoded);
            // Data starting with the gzip bytes 1f 8b is inflated from the original text;
            // otherwise the decoded bytes are read as UTF-8, the second base64 layer, and that
            // text is inflated.
            string xml = bytes.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b ? Fiscal.Inflate(encoded) : Fiscal.Inflate(new System.Text.UTF8Encoding(false, true).GetString(bytes));
            // The XML byte total is summed over the whole batch and capped at 32 MiB, on top of
            // the per-document limit passed to ReadXml.
            buffered += System.Text.Encoding.UTF8.GetByteCount(xml);
            if (buffered > 33554432) throw new InvalidOperationException("BATCH_TOO_LARGE");
            var document = Fiscal.ReadXml(xml, 8388608);
            string ns = document.Root?.Name.NamespaceName;
            string name = document.Root?.Name.LocalName;
            if (ns != "http://www.sped.fazenda.gov.br/nfse" || (kind == "NFSE" && name != "NFSe") || (kind != "NFSE" && name != "evento")) throw new InvalidOperationException("DOCUMENT_NAMESPACE_MISMATCH");
            string key = item.GetProperty("ChaveAcesso").GetString() ?? "";
            if (!Regex.IsMatch(key, "^[0-9]{50}$")) throw new InvalidOperationException("INVALID_DOCUMENT_KEY");
            // Only the first matching element in document order is compared: for NFSE the Id
            // attribute of infNFSe must be NFS plus the key, and for events the text of chNFSe
            // must equal the key.
            var carriedKey = kind == "NFSE" ? document.Descendants().FirstOrDefault(x => x.Name.LocalName == "infNFSe")?.Attribute("Id")?.Value : document.Descendants().FirstOrDefault(x => x.Name.LocalName == "chNFSe")?.Value;
            if (carriedKey != (kind == "NFSE" ? "NFS" + key : key)) throw new InvalidOperationException("DOCUMENT_KEY_MISMATCH");
            // Only NSU and kind are returned per item; the XML itself stays inside rawResponse.
            result.Add(new { nsu = id, kind });
            ultimo = id;
        }
        // The next cursor is the last accepted NSU plus one, so 000000000000042 gives
        // 000000000000043; 999999999999999 would give sixteen digits and is refused below.
        string max = (long.Parse(ultimo, System.Globalization.CultureInfo.InvariantCulture) + 1).ToString("D15", System.Globalization.CultureInfo.InvariantCulture);
        if (max.Length != 15) throw new InvalidOperationException("INVALID_NSU");
        return new { status = 138, ultNSU = ultimo, maxNSU = max, documents = result, rawResponse = envelope };
    }
}
