/// <summary>
/// Runs a single operation against the state NFC-e web services on behalf of one company document.
/// Execute validates the request, finds the certificate in the user store, builds its chain, and
/// asks a remote server to confirm the job as started. The operation to run is taken from that
/// server's reply, not from the caller. Prepare turns that intent into an Operation, Envelope wraps
/// it in SOAP 1.2, Post sends it, and Read caps the reply size. Status reads cStat so that a
/// successful download is followed by a protocol query for the same key.
/// </summary>
internal static class StateTransport
{
    /// <summary>
    /// Service names both the endpoint path and the SOAP message namespace, Method completes the
    /// SOAP action, and Xml is the body placed inside nfeDadosMsg.
    /// </summary>
    internal record Operation(string Service, string Method, string Xml);
    internal static bool ValidKey(string key, string document)
    {
        // The pattern fixes 44 digits starting with 35 and with 65 at offsets 20 and 21, and the
        // 14 characters from offset 6 must equal the document.
        if (!System.Text.RegularExpressions.Regex.IsMatch(key, "^35[0-9]{18}65[0-9]{22}$") || key.Substring(6, 14) != document)
        {
            return false;
        }
        var sum = 0; var weight = 2;
        // Weights run 2, 3 and so on up to 9, then wrap back to 2, starting at the digit just
        // before the check digit and moving left, so the check digit itself is never summed.
        for (var i = 42; i >= 0; i--)
        {
            sum += (key[i] - '0') * weight;
            weight = weight == 9 ? 2 : weight + 1;
        }
        var rest = sum % 11; var digit = 11 - rest;
        // A remainder of 0 or 1 gives 11 or 10, which map to 0; a remainder of 4 gives 7.
        return key[43] - '0' == (digit > 9 ? 0 : digit);
    }

    internal static Operation Prepare(System.Text.Json.JsonElement intent, DateTimeOffset now)
    {
        // A missing property or a non-string value makes GetProperty or GetString throw, while a
        // JSON null reads as an empty string.
        string S(string name) { return intent.GetProperty(name).GetString() ?? ""; }
        var document = S("document");
        if (S("provider") != "sp_nfce" || intent.GetProperty("environment").GetInt32() != 1 || !System.Text.RegularExpressions.Regex.IsMatch(document, "^[0-9]{14}$"))
        {
            throw new InvalidOperationException("INVALID_STATE_SCOPE");
        }
        if (S("type") == "list")
        {
            var from = S("from"); var to = S("to");
            // Both ends must match the minute-precision pattern exactly, and start may not be
            // after stop; an equal start and stop is allowed.
            if (!DateTime.TryParseExact(from, "yyyy-MM-dd'T'HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var start) || !DateTime.TryParseExact(to, "yyyy-MM-dd'T'HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var stop) || start > stop)
            {
                throw new InvalidOperationException("INVALID_STATE_PERIOD");
            }
            // Now is shifted to a fixed three-hour-behind offset and only its clock time is kept,
            // so it compares directly with the parsed times; with now at 12:00 UTC the latest
            // allowed stop is 09:00.
            var brasilia = now.ToOffset(TimeSpan.FromHours(-3)).DateTime;
            if (start < brasilia.AddDays(-100) || stop > brasilia)
            {
                throw new InvalidOperationException("INVALID_STATE_PERIOD");
            }
            return new Operation("NFCeListagemChaves", "nfceListagemChaves", "<nfceListagemChaves xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><tpAmb>1</tpAmb><dataHoraInicial>" + from + "</dataHoraInicial><dataHoraFinal>" + to + "</dataHoraFinal></nfceListagemChaves>");
        }
        // A download key must pass ValidKey for this document; an unknown type and a bad key both
        // fall through to the final throw.
        if (S("type") == "download" && ValidKey(S("key"), document))
        {
            return new Operation("NFCeDownloadXML", "nfceDownloadXML", "<nfceDownloadXML xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><tpAmb>1</tpAmb><chNFCe>" + S("key") + "</chNFCe></nfceDownloadXML>");
        }
        throw new InvalidOperationException("INVALID_STATE_OPERATION");
    }

    internal static string Envelope(Operation operation)
    {
        return "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body><nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/" + operation.Service + "\">" + operation.Xml + "</nfeDadosMsg></soap12:Body></soap12:Envelope>";
    }
    internal static string Read(System.Net.Http.HttpResponseMessage response, int limit)
    {
        // ContentLength is null when the length is not declared, and the comparison is then false,
        // so in that case the streamed check below is what enforces the limit.
        if (response.Content.Headers.ContentLength > limit)
        {
            throw new InvalidOperationException("STATE_RESPONSE_TOO_LARGE");
        }
        using var stream = response.Content.ReadAsStream();
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = stream.Read(chunk)) > 0)
        {
            // The total is checked before each write, so the buffer never grows past the limit
            // even when the server sends more than it declared.
            if (buffer.Length + read > limit) { throw new InvalidOperationException("STATE_RESPONSE_TOO_LARGE"); }
            buffer.Write(chunk, 0, read);
        }
        return new System.Text.UTF8Encoding(false, true).GetString(buffer.ToArray());
    }
    static string Post(System.Net.Http.HttpClient http, Operation op)
    {
        using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "https://nfce.fazenda.sp.gov.br/ws/" + op.Service + ".asmx");
        request.Content = new System.Net.Http.StringContent(Envelope(op), System.Text.Encoding.UTF8);
        // The SOAP 1.2 action travels as the action parameter of the content type, built from the
        // service namespace and the method name.
        request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/soap+xml; charset=utf-8; action=\"http://www.portalfiscal.inf.br/nfe/wsdl/" + op.Service + "/" + op.Method + "\"");
        using var response = http.Send(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
        // Any status other than 200, including other 2xx codes, is treated as an unavailable
        // service.
        if (response.StatusCode != System.Net.HttpStatusCode.OK) { throw new InvalidOperationException("STATE_SERVICE_UNAVAILABLE"); }
        return Read(response, 4194304);
    }
    internal static string Status(string xml, string local)
    {
        // Fiscal.ReadXml prohibits DTDs and sets no resolver, so entity declarations cause a parse
        // error instead of being expanded.
        var document = Fiscal.ReadXml(xml, 4194304);
        System.Xml.Linq.XNamespace ns = "http://www.portalfiscal.inf.br/nfe";
        var matches = document.Descendants(ns + local).ToArray();
        // The element may sit at any depth; no match or more than one returns an empty string, as
        // does a missing cStat, so callers compare against a code rather than handle null.
        if (matches.Length != 1)
        {
            return "";
        }
        return matches[0].Element(ns + "cStat")?.Value ?? "";
    }

    internal static object Execute(System.Text.Json.JsonElement request)
    {
        // If the method has not returned within 150 seconds the process exits with code 3;
        // disposing the timer when the method ends stops it from firing.
        using var deadline = new System.Threading.Timer(_ => Environment.Exit(3), null, TimeSpan.FromSeconds(150), System.Threading.Timeout.InfiniteTimeSpan);
        string S(string key) { return request.GetProperty(key).GetString() ?? ""; }
        var document = S("document"); var thumbprint = S("thumbprint"); var device = S("device"); var lease = S("lease"); var id = S("id"); var token = S("token");
        if (!System.Text.RegularExpressions.Regex.IsMatch(document, "^[0-9]{14}$") || !System.Text.RegularExpressions.Regex.IsMatch(thumbprint, "^[A-Fa-f0-9]{40}$") || !System.Text.RegularExpressions.Regex.IsMatch(device, "^[a-f0-9]{64}$") || !System.Text.RegularExpressions.Regex.IsMatch(lease, "^[a-f0-9]{64}$") || !System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-f0-9]{64}$") || !System.Text.RegularExpressions.Regex.IsMatch(token, "^[A-Za-z0-9]{16,1024}$"))
        {
            throw new InvalidOperationException("INVALID_STATE_REQUEST");
        }
        using var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
        store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
        var matches = store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, thumbprint, false);
        if (matches.Count != 1)
        {
            throw new InvalidOperationException("CERTIFICATE_NOT_FOUND");
        }
        using var certificate = matches[0];
        // Here the identity must equal the document exactly, and the certificate must also satisfy
        // Certificates.IsA3.
        if (!Certificates.IsA3(certificate) || Certificates.Identity(certificate) != document)
        {
            throw new InvalidOperationException("CERTIFICATE_IDENTITY_MISMATCH");
        }
        Console.Error.WriteLine("FC_A3_STAGE:chain");
        using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
        // Revocation is checked online, with up to 15 seconds allowed for fetching revocation
        // data, and any chain problem fails the build.
        chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
        if (!chain.Build(certificate))
        {
            throw new InvalidOperationException("CERTIFICATE_CHAIN_NOT_VALIDATED");
        }
        Console.Error.WriteLine("FC_A3_STAGE:key");
        using var ownership = InteractiveOwner.Acquire(certificate, request);
        Console.Error.WriteLine("FC_A3_STAGE:sign");
        Unimake.Business.DFe.Security.ClsX509Certificate2Extension.PreparePrivateKeyForInteractivePin(certificate);
        Console.Error.WriteLine("FC_A3_STAGE:authorize");
        using var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        using var http = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        using var authorized = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "https://www.jaldarel.example/app/api/v1/a3/v1/state/started");
        authorized.Headers.Add("Authorization", token);
        authorized.Content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(new { document, device, id, lease, thumbprint = thumbprint.ToUpperInvariant(), provider = "sp_nfce" }), System.Text.Encoding.UTF8, "application/json");
        using var started = http.Send(authorized, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
        if (!started.IsSuccessStatusCode) { throw new InvalidOperationException("SERVER_AUTHORIZATION_FAILED"); }
        using var startedDocument = System.Text.Json.JsonDocument.Parse(Read(started, 16384));
        var authorizedState = startedDocument.RootElement;
        // The server must echo this job id and report it as started, and Read caps its reply at
        // 16384 bytes.
        if (authorizedState.GetProperty("id").GetString() != id || authorizedState.GetProperty("state").GetString() != "started")
        {
            throw new InvalidOperationException("SERVER_AUTHORIZATION_FAILED");
        }
        var intent = authorizedState.GetProperty("intent");
        // The operation comes from the server's intent, but that intent must name the same
        // document the certificate was checked against before Prepare validates the rest.
        if (intent.GetProperty("document").GetString() != document) { throw new InvalidOperationException("SERVER_SCOPE_MISMATCH"); }
        var operation = Prepare(intent, DateTimeOffset.UtcNow);
        // This second client presents the certificate for TLS client authentication and checks the
        // fiscal server's certificate for revocation.
        using var fiscalHandler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, CheckCertificateRevocationList = true };
        fiscalHandler.ClientCertificates.Add(certificate);
        using var fiscal = new System.Net.Http.HttpClient(fiscalHandler) { Timeout = TimeSpan.FromSeconds(30) };
        Console.Error.WriteLine("FC_A3_STAGE:fiscal");
        var raw = Post(fiscal, operation);
        string? keysRaw = null;
        // Only a download whose reply status is 200 triggers the follow-up protocol query, and the
        // key it uses was already checked by ValidKey inside Prepare.
        if (operation.Service == "NFCeDownloadXML" && Status(raw, "retNfceDownloadXML") == "200")
        {
            var key = intent.GetProperty("key").GetString()!;
            keysRaw = Post(fiscal, new Operation("NFeConsultaProtocolo4", "nfeConsultaNF", "<consSitNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><tpAmb>1</tpAmb><xServ>CONSULTAR</xServ><chNFe>" + key + "</chNFe></consSitNFe>"));
        }
        // The raw replies are returned unparsed inside a JSON string, with keysRaw null when no
        // follow-up query ran.
        return new { result = System.Text.Json.JsonSerializer.Serialize(new { provider = "sp_nfce", type = intent.GetProperty("type").GetString(), raw, keysRaw }) };
    }
}
