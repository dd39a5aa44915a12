/*
 * Runs NfseTransport.Parse against envelopes built locally, with no network, and returns how many
 * checks passed. Response gzips an XML document, base64-encodes it once or twice, and wraps it as
 * a one-item LoteDFe batch inside the httpStatus/body envelope from WrapHttpResponse, the same
 * shape Fetch hands to Parse.
 */
using System;
using System.IO;
using System.Text.Json;

internal static class NfseTests
{
    internal static int Run()
    {
        int tests = 0;
        // Every call uses fifteen zeros as the previous NSU, so a batch item must pad to a larger
        // value.
        const string nsu = "000000000000000";
        string key = new('1', 50);
        string xml = "<NFSe xmlns=\"http://www.sped.fazenda.gov.br/nfse\"><infNFSe Id=\"NFS" + key + "\"/></NFSe>";
        // The double-base64 pass decodes to base64 text rather than gzip magic bytes, so Parse
        // takes its second Inflate branch.
        foreach (bool doubleBase64 in new[] { false, true })
        {
            var value = JsonSerializer.SerializeToElement(NfseTransport.Parse(Response(xml, "1", "NFSE", doubleBase64), 1, nsu));
            if (value.GetProperty("status").GetInt32() != 138 || value.GetProperty("documents").GetArrayLength() != 1) throw new Exception("NFSE_PARSE_FAILED");
            tests++;
        }
        // A 404 with no documents and an empty batch yields status 137 rather than an error; a 429
        // yields 656 before the body is read, so an empty object suffices.
        NfseTransport.Parse(WrapHttpResponse(new { TipoAmbiente = "PRODUCAO", StatusProcessamento = "NENHUM_DOCUMENTO_LOCALIZADO", LoteDFe = Array.Empty<object>() }, 404), 1, nsu);
        tests++;
        NfseTransport.Parse(WrapHttpResponse(new { }, 429), 1, nsu);
        tests++;
        // NSU 0 pads to the same value as the previous NSU and is not strictly greater; the second
        // case carries a key of twos while ChaveAcesso stays ones; the third changes the root
        // namespace.
        Expect(Response(xml, "0", "NFSE", false), 1); Expect(Response(xml.Replace(key, new('2', 50)), "1", "NFSE", false), 1); Expect(Response(xml.Replace("http://www.sped.fazenda.gov.br/nfse", "http://wrong"), "1", "NFSE", false), 1);
        // Environment 2 expects HOMOLOGACAO but receives PRODUCAO; REJEICAO with an empty batch is
        // neither the no-documents case nor a found batch.
        Expect(Response(xml, "1", "UNKNOWN", false), 1); Expect(Response(xml, "1", "NFSE", false), 2); Expect(WrapHttpResponse(new { TipoAmbiente = "PRODUCAO", StatusProcessamento = "REJEICAO", LoteDFe = Array.Empty<object>() }), 1);
        Expect(Response("<!DOCTYPE x [<!ENTITY e SYSTEM 'file:///C:/Windows/win.ini'>]>" + xml, "1", "NFSE", false), 1); NfseTransport.Parse(Response("<evento xmlns=\"http://www.sped.fazenda.gov.br/nfse\"><infEvento><chNFSe>" + key + "</chNFSe></infEvento></evento>", "2", "EVENTO", false), 1, nsu); tests++;
        return tests;

        void Expect(string raw, int env = 1)
        {
            try { NfseTransport.Parse(raw, env, nsu); }
            catch { tests++; return; }
            throw new Exception("NFSE_EXPECTED_REJECTION");
        }

        string Response(string xml, string id = "1", string type = "NFSE", bool doubleBase64 = false)
        {
            string payload = CompressToBase64(xml);
            if (doubleBase64) payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload));
            return WrapHttpResponse(new { TipoAmbiente = "PRODUCAO", StatusProcessamento = "DOCUMENTOS_LOCALIZADOS", LoteDFe = new[] { new { NSU = id, TipoDocumento = type, ChaveAcesso = key, ArquivoXml = payload } } });
        }
    }

    internal static string CompressToBase64(string text)
    {
        using var output = new MemoryStream();
        // leaveOpen is true, so output can still be read after the gzip stream is disposed. Disposing
        // it writes the gzip trailer first.
        using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionMode.Compress, true))
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            gzip.Write(bytes);
        }
        return Convert.ToBase64String(output.ToArray());
    }

    internal static string WrapHttpResponse(object value, int http = 200) => JsonSerializer.Serialize(new { httpStatus = http, body = JsonSerializer.Serialize(value) });
}
