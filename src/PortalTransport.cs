/*
 * Runs one certificate-authenticated request against a state fiscal portal for a single
 * caller-supplied step. Execute validates the identifiers and loads the certificate by thumbprint.
 * It checks the certificate against the document, builds its chain with online revocation and
 * signs a text contract with its RSA key. That proof is posted to a start endpoint, whose reply
 * must echo the request scope and carries a portal request description. Prepare turns the
 * description into an HttpRequestMessage restricted by ValidateUrl and Hosts, while Fields
 * flattens nested JSON into form pairs and Read caps response sizes. Cookies persist per session
 * hash, and a PR certificate initialisation response has its challenge signed through
 * PortalPrChallenge.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Unimake.Business.DFe.Security;

internal static class PortalTransport
{
    /// <summary>
    /// Keys are the provider names that Execute and ValidateUrl accept. Each value lists the exact
    /// hosts a URL for that provider may target, so unlisted subdomains are rejected.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Hosts = new()
    {
        ["es"] = ["s1-internet.sefaz.es.gov.br", "acessocidadao.es.gov.br", "login.acessocidadao.es.gov.br", "certificado.acessocidadao.es.gov.br", "nfe.svrs.rs.gov.br", "dfe-portal.svrs.rs.gov.br"],
        ["rs"] = ["www.sefaz.rs.gov.br", "api2.sefaz.rs.gov.br", "nfe.svrs.rs.gov.br", "dfe-portal.svrs.rs.gov.br"],
        ["pr"] = ["www.dfeportal.fazenda.pr.gov.br", "receita.pr.gov.br", "www.receita.pr.gov.br"],
        ["svrs"] = ["nfe.svrs.rs.gov.br", "dfe-portal.svrs.rs.gov.br"],
        ["retained"] = ["nfe.svrs.rs.gov.br", "nfe.fazenda.sp.gov.br", "nfe.sefa.pr.gov.br", "nfe.sefaz.go.gov.br", "nfe.sefaz.ba.gov.br"]
    };

    internal static Uri ValidateUrl(string provider, string value)
    {
        // Control characters, space, DEL and backslash are refused before parsing. The URL must
        // then be https on port 443, which is also the implicit port for https, with no user info
        // or fragment, and its IdnHost must be in the provider's list. Query strings are allowed.
        if (!Hosts.TryGetValue(provider, out var hosts) || value.Length > 8192 || Regex.IsMatch(value, @"[\x00-\x20\x7f\\]") || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Port != 443 || uri.UserInfo != "" || uri.Fragment != "" || !hosts.Contains(uri.IdnHost))
        {
            throw new InvalidOperationException("PORTAL_URL_SCOPE");
        }

        return uri;
    }

    /// <summary>
    /// Flattens JSON into form pairs using bracket notation. For example {"a":{"b":[1,true]}}
    /// yields a[b][0]=1 and a[b][1]=1. Nulls are dropped, false becomes "0" and numbers keep their
    /// raw text. Being an iterator, it only throws once enumerated.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> Fields(JsonElement fields, string prefix = "")
    {
        if (fields.ValueKind == JsonValueKind.Object)
        {
            foreach (var item in fields.EnumerateObject())
            {
                foreach (var field in Fields(item.Value, prefix == "" ? item.Name : prefix + "[" + item.Name + "]"))
                {
                    yield return field;
                }
            }

            yield break;
        }

        if (fields.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in fields.EnumerateArray())
            {
                foreach (var field in Fields(item, prefix + "[" + index++ + "]"))
                {
                    yield return field;
                }
            }

            yield break;
        }

        if (fields.ValueKind == JsonValueKind.Null)
        {
            yield break;
        }

        if (fields.ValueKind == JsonValueKind.String || fields.ValueKind == JsonValueKind.Number || fields.ValueKind == JsonValueKind.True || fields.ValueKind == JsonValueKind.False)
        {
            // A bare scalar at the root has no name and is rejected, as is any flattened name over
            // 256 characters.
            if (prefix == "" || prefix.Length > 256)
            {
                throw new InvalidOperationException("PORTAL_FIELD_SCOPE");
            }
            yield return new(prefix, fields.ValueKind == JsonValueKind.String ? fields.GetString()! : fields.ValueKind == JsonValueKind.True ? "1" : fields.ValueKind == JsonValueKind.False ? "0" : fields.GetRawText());
            yield break;
        }
        // Undefined is the only kind left at this point.
        throw new InvalidOperationException("PORTAL_FIELD_SCOPE");
    }

    internal static HttpRequestMessage Prepare(string provider, JsonElement request)
    {
        var uri = ValidateUrl(provider, request.GetProperty("url").GetString() ?? "");
        var method = request.GetProperty("method").GetString();
        if (method != "GET" && method != "POST")
        {
            throw new InvalidOperationException("PORTAL_METHOD_SCOPE");
        }
        // This byte cap is used again by Read in Execute. PR allows up to 16 MiB, and other
        // providers up to 4 MiB.
        var limit = request.GetProperty("limit").GetInt32();
        if (limit < 1 || limit > (provider == "pr" ? 16777216 : 4194304))
        {
            throw new InvalidOperationException("PORTAL_RESPONSE_LIMIT");
        }
        var message = new HttpRequestMessage(new HttpMethod(method!), uri);
        // The fields property must be present even for GET, where it has to be JSON null.
        var fields = request.GetProperty("fields");
        if (method == "POST")
        {
            if (request.GetProperty("multipart").GetBoolean())
            {
                var form = new MultipartFormDataContent();
                foreach (var field in Fields(fields))
                {
                    // CR, LF, NUL and quote are refused because the name is written into each
                    // part's quoted Content-Disposition header.
                    if (Regex.IsMatch(field.Key, "[\r\n\0\"]"))
                    {
                        throw new InvalidOperationException("PORTAL_FIELD_SCOPE");
                    }
                    form.Add(new StringContent(field.Value), field.Key);
                }
                message.Content = form;
            }
            else if (fields.ValueKind == JsonValueKind.String)
            {
                // A string value is sent verbatim as an already-encoded form body.
                message.Content = new StringContent(fields.GetString()!, Encoding.UTF8, "application/x-www-form-urlencoded");
            }
            else
            {
                // FormUrlEncodedContent enumerates Fields here, so a field scope error surfaces
                // inside Prepare.
                message.Content = new FormUrlEncodedContent(Fields(fields));
            }
        }
        else if (fields.ValueKind != JsonValueKind.Null)
        {
            throw new InvalidOperationException("PORTAL_GET_BODY");
        }

        // Each entry is a "Name: value" string, and only the six names below are allowed. Origin
        // and Referer values must pass ValidateUrl for the same provider. Content-Type replaces
        // the body's type, while the other names go on the request headers.
        foreach (var header in request.GetProperty("headers").EnumerateArray())
        {
            var value = header.GetString() ?? "";
            if (value.Length > 8192 || Regex.IsMatch(value, "[\r\n\0]"))
            {
                throw new InvalidOperationException("PORTAL_HEADER_SCOPE");
            }
            var index = value.IndexOf(':');
            // An index of -1 means no colon, and 0 means an empty name; both are rejected.
            if (index < 1)
            {
                throw new InvalidOperationException("PORTAL_HEADER_SCOPE");
            }
            var name = value[..index];
            var item = value[(index + 1)..].Trim();
            if (!new[] { "origin", "referer", "requestverificationtoken", "x-requested-with", "content-type", "soapaction" }.Contains(name.ToLowerInvariant()))
            {
                throw new InvalidOperationException("PORTAL_HEADER_SCOPE");
            }
            if (name.Equals("origin", StringComparison.OrdinalIgnoreCase) || name.Equals("referer", StringComparison.OrdinalIgnoreCase))
            {
                ValidateUrl(provider, item);
            }
            if (name.Equals("content-type", StringComparison.OrdinalIgnoreCase))
            {
                // A Content-Type header needs a body to attach to, so it is refused for GET.
                if (message.Content is null)
                {
                    throw new InvalidOperationException("PORTAL_HEADER_SCOPE");
                }
                message.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(item);
            }
            else
            {
                message.Headers.Add(name, item);
            }
        }
        return message;
    }

    /// <summary>
    /// The declared Content-Length is checked first. Bytes are then counted while reading 8 KiB
    /// chunks, so an absent or understated length still stops the read. With a limit of 10000,
    /// reads of 8192 and 1808 bytes pass, and any further byte throws.
    /// </summary>
    private static byte[] Read(HttpResponseMessage response, int limit)
    {
        if (response.Content.Headers.ContentLength > limit)
        {
            throw new InvalidOperationException("PORTAL_RESPONSE_LIMIT");
        }
        using var stream = response.Content.ReadAsStream();
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = stream.Read(buffer)) > 0)
        {
            if (output.Length + count > limit)
            {
                throw new InvalidOperationException("PORTAL_RESPONSE_LIMIT");
            }
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    internal static object Execute(JsonElement input)
    {
        // The process exits with code 3 if Execute has not finished within 120 seconds. Disposing
        // the timer on return stops that callback.
        using var watchdog = new Timer(_ => Environment.Exit(3), null, TimeSpan.FromSeconds(120), Timeout.InfiniteTimeSpan);
        string S(string k) => input.GetProperty(k).GetString() ?? "";
        var document = S("document"); var thumbprint = S("thumbprint"); var device = S("device"); var id = S("id"); var lease = S("lease"); var token = S("token"); var provider = S("provider"); var index = input.GetProperty("index").GetInt32();
        // The document must be 14 digits and the thumbprint 40 hex characters. Device, id and
        // lease must be 64 lowercase hex characters, the token 16 to 1024 alphanumerics, and the
        // index 0 to 79.
        if (!Hosts.ContainsKey(provider) || index < 0 || index >= 80 || !Regex.IsMatch(document, "^[0-9]{14}$") || !Regex.IsMatch(thumbprint, "^[A-Fa-f0-9]{40}$") || new[] { device, id, lease }.Any(x => !Regex.IsMatch(x, "^[a-f0-9]{64}$")) || !Regex.IsMatch(token, "^[A-Za-z0-9]{16,1024}$"))
        {
            throw new InvalidOperationException("INVALID_PORTAL_REQUEST");
        }
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        // With validOnly set to false, expired or untrusted certificates are still found here, and
        // chain building below decides their validity.
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        // Both a missing certificate and duplicate matches are rejected.
        if (found.Count != 1)
        {
            throw new InvalidOperationException("CERTIFICATE_NOT_FOUND");
        }
        var certificate = found[0];
        try
        {
            if (!Certificates.IsA3(certificate) || Certificates.Identity(certificate) != document)
            {
                throw new InvalidOperationException("CERTIFICATE_IDENTITY_MISMATCH");
            }
            // Stage markers on standard error record how far a run got before a failure or
            // watchdog exit.
            Console.Error.WriteLine("FC_A3_STAGE:chain");
            using var chain = new X509Chain();
            // Revocation is checked online with a 15 second retrieval timeout, and any chain build
            // failure stops the run.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
            if (!chain.Build(certificate))
            {
                throw new InvalidOperationException("CERTIFICATE_CHAIN_NOT_VALIDATED");
            }
            Console.Error.WriteLine("FC_A3_STAGE:key");
            using var owner = InteractiveOwner.Acquire(certificate, input);
            Console.Error.WriteLine("FC_A3_STAGE:sign");
            ClsX509Certificate2Extension.PreparePrivateKeyForInteractivePin(certificate);
            Console.Error.WriteLine("FC_A3_STAGE:authorize");
            // The hash ties the cookie jar to device, document, upper-cased thumbprint and id. A
            // thumbprint differing only in case therefore reuses the same jar.
            var session = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(device + ":" + document + ":" + thumbprint.ToUpperInvariant() + ":" + id))).ToLowerInvariant();
            var container = PortalCookies.Load(session, provider);
            // Redirects and cookies are off here, so portal cookies never reach the start
            // endpoint.
            using var startHandler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            using var startClient = new HttpClient(startHandler) { Timeout = TimeSpan.FromSeconds(25) };
            // The signed text binds every scope value in a fixed line order. The index is
            // formatted with the invariant culture so the signed bytes do not depend on the
            // machine's locale.
            var contract = string.Join("\n",
                "Jaldarel A3 fiscal access v1",
                provider,
                document,
                thumbprint.ToUpperInvariant(),
                device,
                id,
                index.ToString(CultureInfo.InvariantCulture),
                lease);
            using var key = certificate.GetRSAPrivateKey() ?? throw new InvalidOperationException("CERTIFICATE_PRIVATE_KEY_UNAVAILABLE");
            var proof = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(contract), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // Skip(1) drops the leaf, which is sent separately. The remaining chain elements are
            // joined as PEM blocks.
            var intermediates = string.Join("\n", chain.ChainElements.Skip(1).Select(e => e.Certificate.ExportCertificatePem()));
            using var start = new HttpRequestMessage(HttpMethod.Post, "https://www.jaldarel.com.br/app/api/v1/a3/v1/portal/started");
            // The token is sent as the raw Authorization value, with no scheme prefix.
            start.Headers.Add("Authorization", token);
            start.Content = new StringContent(JsonSerializer.Serialize(new
            {
                document,
                thumbprint = thumbprint.ToUpperInvariant(),
                device,
                id,
                lease,
                index,
                provider,
                certificate = certificate.ExportCertificatePem(),
                chain = intermediates,
                proof
            }), Encoding.UTF8, "application/json");
            using var startResponse = startClient.Send(start, HttpCompletionOption.ResponseHeadersRead);
            if (!startResponse.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("SERVER_AUTHORIZATION_FAILED");
            }
            // The reply is capped at 512 KiB. It must echo the same id, index, document and
            // provider with state "started" before its request is used.
            using var envelope = JsonDocument.Parse(Read(startResponse, 512 * 1024));
            var root = envelope.RootElement;
            if (root.GetProperty("id").GetString() != id || root.GetProperty("index").GetInt32() != index || root.GetProperty("document").GetString() != document || root.GetProperty("provider").GetString() != provider || root.GetProperty("state").GetString() != "started")
            {
                throw new InvalidOperationException("SERVER_SCOPE_MISMATCH");
            }
            var payload = root.GetProperty("request");
            using var message = Prepare(provider, payload);
            // Only an exact POST to this URL takes the certificate-initialisation path.
            var prCertificate = provider == "pr" && message.RequestUri!.AbsoluteUri == "https://receita.pr.gov.br/certificado/inicializar/" && message.Method == HttpMethod.Post;
            if (prCertificate)
            {
                var fields = Fields(payload.GetProperty("fields")).ToArray();
                // Exactly one certificado field must hold the placeholder. The body is then
                // rebuilt as URL-encoded pairs in the original order, replacing that value with
                // the base64 DER certificate, whatever the multipart flag said.
                if (fields.Count(p => p.Key == "certificado" && p.Value == "__A3_PUBLIC_CERTIFICATE__") != 1)
                {
                    throw new InvalidOperationException("PR_CERTIFICATE_REQUEST");
                }
                message.Content?.Dispose();
                message.Content = new FormUrlEncodedContent(fields.Select(p => p.Key == "certificado" ? new KeyValuePair<string, string>(p.Key, Convert.ToBase64String(certificate.RawData)) : p));
            }
            // Redirects stay off so a Location header is returned to the caller rather than
            // followed. Cookies come from the loaded container, and the certificate is offered for
            // TLS client authentication.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true, CookieContainer = container, CheckCertificateRevocationList = true, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            handler.ClientCertificates.Add(certificate);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Jaldarel/1.0");
            Console.Error.WriteLine("FC_A3_STAGE:fiscal");
            using var response = client.Send(message, HttpCompletionOption.ResponseHeadersRead);
            // The same limit that Prepare already validated is reused here.
            var body = Read(response, payload.GetProperty("limit").GetInt32());
            // Cookies are saved only after the body is fully read, so a failed read leaves the
            // stored jar unchanged.
            PortalCookies.Save(session, provider, container);
            string? signature = null, signingCertificate = null;
            // The challenge is signed only when this PR path returns 200. Otherwise signature and
            // signingCertificate stay null.
            if (prCertificate && response.StatusCode == HttpStatusCode.OK)
            {
                using var keyForChallenge = certificate.GetRSAPrivateKey() ?? throw new InvalidOperationException("PR_PRIVATE_KEY_UNAVAILABLE");
                signature = PortalPrChallenge.Sign(
                    Encoding.UTF8.GetString(body),
                    data => keyForChallenge.SignData(
                        data,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1));
                signingCertificate = certificate.ExportCertificatePem();
            }
            // The body is returned as base64, the Location in its original form and Date in RFC
            // 1123 format.
            return new
            {
                result = new
                {
                    status = (int)response.StatusCode,
                    body = Convert.ToBase64String(body),
                    location = response.Headers.Location?.OriginalString,
                    date = response.Headers.Date?.ToString("R"),
                    contentType = response.Content.Headers.ContentType?.ToString(),
                    signature,
                    signingCertificate
                }
            };
        }
        finally
        {
            // This runs on every path, after the try block's using resources such as the chain,
            // keys and clients have been disposed.
            certificate.Dispose();
        }
    }
}
