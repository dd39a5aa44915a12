// Stand-in for the company server that approves each request. Approvals come from lease files
// that the user, or a test, writes into the data folder as leases/<lease>.json: the token,
// document, device and thumbprint the lease was given for, and what it approves (model,
// environment, nsu, operation, accessKey; intent; provider and requests for the portals).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

internal static class Company
{
    internal const string Prefix = "/app/api/v1/a3/v1/";

    /// <summary>POST {nfe|cte|nfse|nfe/recovery|event|state|portal}/started.</summary>
    internal static async Task Started(HttpContext context, string kind)
    {
        using var body = await JsonDocument.ParseAsync(context.Request.Body);
        string Field(string name) => body.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        var lease = Field("lease");
        var file = Path.Combine(Authority.Data, "leases", lease + ".json");
        if (context.Request.Method != "POST" || !kind.EndsWith("/started", StringComparison.Ordinal) || !Regex.IsMatch(lease, "^[a-f0-9]{64}$") || !File.Exists(file)) { context.Response.StatusCode = 404; return; }
        using var given = JsonDocument.Parse(File.ReadAllText(file));
        var approved = given.RootElement;
        string Approved(string name) => approved.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
        if (context.Request.Headers.Authorization.ToString() != Approved("token")) { context.Response.StatusCode = 401; return; }
        if (Field("document") != Approved("document") || Field("device") != Approved("device") || !Field("thumbprint").Equals(Approved("thumbprint"), StringComparison.OrdinalIgnoreCase)) { context.Response.StatusCode = 403; return; }
        // The answer is the lease's approval, started under the request's id (the lease for collect).
        var answer = approved.EnumerateObject().Where(p => p.Name is not ("token" or "device" or "thumbprint" or "requests")).ToDictionary(p => p.Name, p => (object?)p.Value);
        answer["id"] = Field("id") is { Length: > 0 } id ? id : lease;
        answer["state"] = "started";
        if (kind == "portal/started")
        {
            var index = body.RootElement.GetProperty("index").GetInt32();
            var requests = approved.GetProperty("requests");
            if (index < 0 || index >= requests.GetArrayLength() || !Proven(Field, index)) { context.Response.StatusCode = 403; return; }
            answer["index"] = index;
            answer["request"] = requests[index];
        }
        await context.Response.WriteAsJsonAsync(answer);
    }

    /// <summary>The proof is the token's RSA SHA-256 signature over the portal contract lines.</summary>
    private static bool Proven(Func<string, string> field, int index)
    {
        try
        {
            using var certificate = X509Certificate2.CreateFromPem(field("certificate"));
            using var key = certificate.GetRSAPublicKey()!;
            var contract = string.Join("\n", "Jaldarel A3 fiscal access v1", field("provider"), field("document"), field("thumbprint"), field("device"), field("id"), index.ToString(), field("lease"));
            return certificate.Thumbprint == field("thumbprint") && key.VerifyData(Encoding.UTF8.GetBytes(contract), Convert.FromBase64String(field("proof")), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception error) when (error is CryptographicException or FormatException) { return false; }
    }
}
