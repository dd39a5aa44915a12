/*
 * Runs fixed checks against PortalTransport and PortalPrChallenge and returns how many passed,
 * throwing on the first failure. It covers URL validation per state code, flattening JSON into
 * form field names, request preparation with header filtering, and signing a challenge with a
 * local RSA key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class PortalTests
{
    internal static int Run()
    {
        // Both passed assertions and expected rejections add to checks, which becomes the return
        // value.
        int checks = 0; void Expect(bool value) { if (!value) throw new Exception("Portal fixture " + checks); checks++; }
        // Each of these is expected to throw for rs: plain http, a host with extra labels after
        // the portal name, an unrelated host, an IP literal, user info, an explicit port, a
        // fragment and an embedded CR LF.
        string[] bad = {
            "http://www.sefaz.rs.gov.br/", "https://www.sefaz.rs.gov.br.evil.test/", "https://evil.test/", "https://127.0.0.1/", "https://user@www.sefaz.rs.gov.br/", "https://www.sefaz.rs.gov.br:8443/", "https://www.sefaz.rs.gov.br/#x", "https://www.sefaz.rs.gov.br/\r\nX: y"
        };
        foreach (string url in bad) ExpectRejected(() => { PortalTransport.ValidateUrl("rs", url); });
        Expect(PortalTransport.ValidateUrl("pr", "https://receita.pr.gov.br/certificado/index").Host == "receita.pr.gov.br");

        using var fields = JsonDocument.Parse("{\"columns\":[{\"data\":\"key\",\"search\":{\"value\":\"\",\"regex\":\"false\"}}]}");
        // Nested objects and arrays become bracketed keys, as in columns[0][search][regex], and
        // string values are kept as text.
        var flattened = PortalTransport.Fields(fields.RootElement, "").ToDictionary(p => p.Key, p => p.Value);
        Expect(flattened["columns[0][search][regex]"] == "false"); Expect(flattened["columns[0][data]"] == "key");
        using var valid = JsonDocument.Parse("{\"url\":\"https://www.sefaz.rs.gov.br/query\",\"method\":\"POST\",\"fields\":{\"id\":\"1\"},\"multipart\":false,\"headers\":[\"Origin: https://www.sefaz.rs.gov.br\"],\"limit\":100}");
        using var prepared = PortalTransport.Prepare("rs", valid.RootElement);
        // A non-multipart POST with one field yields the url-encoded body id=1, and an Origin
        // header on the same host is accepted.
        Expect(prepared.Content.ReadAsStringAsync().Result == "id=1");
        // Each header is expected to make Prepare throw: credentials, cookies, a foreign Referer
        // and a value carrying CR LF.
        foreach (string header in new[] { "Authorization: secret", "Cookie: x=1", "Referer: https://evil.test/", "X-Requested-With: x\r\nInjected: y" })
        {
            using var document = JsonSerializer.SerializeToDocument(new { url = "https://www.sefaz.rs.gov.br/", method = "GET", fields = (string)null, multipart = false, headers = new[] { header }, limit = 100 });
            ExpectRejected(() => PortalTransport.Prepare("rs", document.RootElement));
        }

        using var signingKey = RSA.Create(2048);
        // The challenge is built in the shape PortalPrChallenge.Sign reads: inicializadoJson holding
        // algoritmoHash, formatoDadosEntrada, formatoDadosSaida, nonce and assinaturas.
        static string BuildSignRequest(string algorithm, string[] hashes) => JsonSerializer.Serialize(new { inicializadoJson = JsonSerializer.Serialize(new { algoritmoHash = algorithm, formatoDadosEntrada = "Hexadecimal", formatoDadosSaida = "Hexadecimal", nonce = "fixed", assinaturas = new[] { new { hashes } } }) });
        byte[] SignWithKey(byte[] data) => signingKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var signed = JsonDocument.Parse(PortalPrChallenge.Sign(BuildSignRequest("SHA256", new[] { "010203" }), SignWithKey));
        Expect(signed.RootElement.GetProperty("nonce").GetString() == "fixed");
        byte[] signature = Convert.FromHexString(signed.RootElement.GetProperty("assinaturas")[0].GetProperty("hashes")[0].GetString()!);
        // Verifying over bytes 01 02 03 shows that Sign hex-decodes each hash before signing and
        // hex-encodes the signature it returns.
        Expect(signingKey.VerifyData(new byte[] { 1, 2, 3 }, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // SHA1 is refused before any signing happens; the signer succeeds, so only that refusal
        // counts as a rejection.
        ExpectRejected(() => PortalPrChallenge.Sign(BuildSignRequest("SHA1", new[] { "01" }), _ => [1]));
        // Three hashes, an empty list and the odd-length hex 0 are each expected to throw.
        ExpectRejected(() => PortalPrChallenge.Sign(BuildSignRequest("SHA256", new[] { "01", "02", "03" }), _ => [1]));
        ExpectRejected(() => PortalPrChallenge.Sign(BuildSignRequest("SHA256", Array.Empty<string>()), _ => [1]));
        ExpectRejected(() => PortalPrChallenge.Sign(BuildSignRequest("SHA256", new[] { "0" }), _ => [1]));
        return checks;
        // Any exception counts as a rejection and adds to checks; a call that completes fails the
        // whole run.
        void ExpectRejected(Action action) { try { action(); } catch { checks++; return; } throw new Exception("Portal fixture accepted unsafe input"); }
    }
}
