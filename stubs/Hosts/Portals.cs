// Stand-in for the state portals: every other host answers any method and path with a page that
// names what it received, and keeps a cookie session; receita.pr.gov.br also runs the certificate
// challenge (inicializar, then finalizar with the signed hashes).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

internal static class Portals
{
    private static readonly ConcurrentDictionary<string, (X509Certificate2 Certificate, string Nonce, string Hash)> Challenges = new();

    internal static async Task Handle(HttpContext context)
    {
        var request = context.Request;
        var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
        var session = request.Cookies["session"];
        var goesOn = session != null;
        if (session == null)
        {
            session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            context.Response.Cookies.Append("session", session, new() { Secure = true, HttpOnly = true, Path = "/" });
        }
        if (request.Host.Host == "receita.pr.gov.br" && request.Method == "POST" && request.Path == "/certificado/inicializar/")
        {
            var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(form?["certificado"].ToString() ?? ""));
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var hash = Convert.ToHexString(SHA256.HashData([.. Convert.FromHexString(nonce), .. certificate.RawData])).ToLowerInvariant();
            Challenges[session] = (certificate, nonce, hash);
            var challenge = JsonSerializer.Serialize(new { algoritmoHash = "SHA256", formatoDadosEntrada = "Hexadecimal", formatoDadosSaida = "Hexadecimal", nonce, assinaturas = new[] { new { hashes = new[] { hash } } } });
            await context.Response.WriteAsJsonAsync(new { inicializadoJson = challenge });
            return;
        }
        if (request.Host.Host == "receita.pr.gov.br" && request.Method == "POST" && request.Path == "/certificado/finalizar/")
        {
            context.Response.StatusCode = Challenges.TryRemove(session, out var expected) && Signed(form?["assinatura"].ToString() ?? "", expected) ? 200 : 403;
            await context.Response.WriteAsync(context.Response.StatusCode == 200 ? "certificado aceito" : "assinatura recusada");
            return;
        }
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync($"<html><body><p>{request.Method} {WebUtility.HtmlEncode(request.Path + request.QueryString)}</p><p>fields: {WebUtility.HtmlEncode(string.Join(", ", form?.Keys ?? []))}</p><p>{(goesOn ? "session goes on" : "new session")}</p></body></html>");
    }

    /// <summary>Each returned signature must verify over the challenge's hash with its certificate.</summary>
    private static bool Signed(string answer, (X509Certificate2 Certificate, string Nonce, string Hash) expected)
    {
        try
        {
            using var json = JsonDocument.Parse(answer);
            using var key = expected.Certificate.GetRSAPublicKey()!;
            var signatures = json.RootElement.GetProperty("assinaturas").EnumerateArray().SelectMany(s => s.GetProperty("hashes").EnumerateArray()).Select(h => Convert.FromHexString(h.GetString()!)).ToArray();
            return json.RootElement.GetProperty("nonce").GetString() == expected.Nonce && signatures.Length == 1 && key.VerifyData(Convert.FromHexString(expected.Hash), signatures[0], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception error) when (error is JsonException or FormatException or KeyNotFoundException or InvalidOperationException) { return false; }
    }
}
