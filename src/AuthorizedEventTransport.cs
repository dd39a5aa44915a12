/*
 * Sends one NF-e recipient manifestation event after the company server approves it. Execute
 * checks the request's shape and finds exactly one certificate by thumbprint that is an A3 for the
 * requested document and passes an online chain build. It then holds the token through
 * InteractiveOwner and gets the server's approval. The server's intent, not the request, supplies
 * the key, type, environment and justification. Prepare builds the envEvento XML from that intent,
 * the library sends it signed with the certificate, and Parse accepts only a registration of that
 * same event. EventTests also calls Prepare and Parse directly with fixed inputs.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

/// <summary>
/// Sends the NF-e recipient's manifestation event that the company server approved, signed with
/// the token, and accepts only the service's registration of that same event.
/// </summary>
internal static class AuthorizedEventTransport
{
    /// <summary>
    /// Every element Prepare builds and Parse reads is in this namespace, so a reply whose root is
    /// in another namespace fails Parse's first check.
    /// </summary>
    private static readonly XNamespace Nfe = "http://www.portalfiscal.inf.br/nfe";
    /// <summary>
    /// These are the only event types Prepare accepts, each with the descEvento text it writes; any
    /// other code is refused with INVALID_EVENT_SCOPE.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions = new()
    {
        ["210200"] = "Confirmacao da Operacao",
        ["210210"] = "Ciencia da Operacao",
        ["210220"] = "Desconhecimento da Operacao",
        ["210240"] = "Operacao nao Realizada"
    };

    internal static object Execute(JsonElement request)
    {
        // Same hard deadline as the state requests: exit code 3 after 150 seconds, whatever stage runs.
        using var deadline = new Timer(_ => Environment.Exit(3), null, TimeSpan.FromSeconds(150), Timeout.InfiniteTimeSpan);
        // GetProperty throws on a missing field and GetString throws on a non-string value, so an
        // incomplete request fails here before the shape checks. A JSON null becomes "", which
        // every pattern below rejects.
        string S(string key) { return request.GetProperty(key).GetString() ?? ""; }
        var document = S("document"); var thumbprint = S("thumbprint"); var device = S("device"); var lease = S("lease"); var id = S("id"); var token = S("token");
        // The token is limited to 16 to 1024 letters and digits because it becomes the
        // Authorization header verbatim, so no space or line break can reach that header.
        if (!Regex.IsMatch(document, "^[0-9]{14}$") || !Regex.IsMatch(thumbprint, "^[A-Fa-f0-9]{40}$") || new[] { device, lease, id }.Any(x => !Regex.IsMatch(x, "^[a-f0-9]{64}$")) || !Regex.IsMatch(token, "^[A-Za-z0-9]{16,1024}$"))
        {
            throw new InvalidOperationException("INVALID_EVENT_REQUEST");
        }
        // OpenExistingOnly stops a missing store from being created. The search passes validOnly
        // false, so an expired certificate is still found here but fails the chain build below.
        // Zero matches and several matches both give CERTIFICATE_NOT_FOUND.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        if (matches.Count != 1) { throw new InvalidOperationException("CERTIFICATE_NOT_FOUND"); }
        using var certificate = matches[0];
        if (!Certificates.IsA3(certificate) || Certificates.Identity(certificate) != document)
        {
            throw new InvalidOperationException("CERTIFICATE_IDENTITY_MISMATCH");
        }
        // These stage markers go to stderr and show which step was running if a failure or the
        // 150-second exit ends the run.
        Console.Error.WriteLine("FC_A3_STAGE:chain");
        using var chain = new X509Chain();
        // With online revocation, an unreachable CRL or OCSP source leaves revocation unknown,
        // which Build treats as a failure by default. Each fetch waits at most 15 seconds.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
        if (!chain.Build(certificate)) { throw new InvalidOperationException("CERTIFICATE_CHAIN_NOT_VALIDATED"); }
        Console.Error.WriteLine("FC_A3_STAGE:key");
        // Held until Execute returns, so it covers the server call and the signed event.
        using var ownership = InteractiveOwner.Acquire(certificate, request);
        Console.Error.WriteLine("FC_A3_STAGE:sign");
        // This runs after Acquire, so it happens only while this run holds the token and after any
        // owner window has been set.
        Unimake.Business.DFe.Security.ClsX509Certificate2Extension.PreparePrivateKeyForInteractivePin(certificate);
        Console.Error.WriteLine("FC_A3_STAGE:authorize");
        // Redirects are not followed, so the token is sent only to this one URL. A 3xx answer is
        // not a success status and fails as SERVER_AUTHORIZATION_FAILED.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        using var authorized = new HttpRequestMessage(HttpMethod.Post, "https://www.jaldarel.example/app/api/v1/a3/v1/event/started");
        authorized.Headers.Add("Authorization", token);
        authorized.Content = new StringContent(JsonSerializer.Serialize(new { document, device, id, lease, thumbprint = thumbprint.ToUpperInvariant() }), System.Text.Encoding.UTF8, "application/json");
        // The body is not buffered at this point. StateTransport.Read reads it with a limit of
        // 16384.
        using var started = http.Send(authorized, HttpCompletionOption.ResponseHeadersRead);
        if (!started.IsSuccessStatusCode) { throw new InvalidOperationException("SERVER_AUTHORIZATION_FAILED"); }
        using var startedDocument = JsonDocument.Parse(StateTransport.Read(started, 16384));
        var authorizedState = startedDocument.RootElement;
        // The reply must echo this run's id and the state "started". GetProperty throws if either
        // field is missing.
        if (authorizedState.GetProperty("id").GetString() != id || authorizedState.GetProperty("state").GetString() != "started")
        {
            throw new InvalidOperationException("SERVER_AUTHORIZATION_FAILED");
        }
        var intent = authorizedState.GetProperty("intent");
        // The intent must name the same document that the certificate's identity was checked
        // against, so the event is only ever signed for the certificate holder's own CNPJ.
        if (intent.GetProperty("document").GetString() != document) { throw new InvalidOperationException("SERVER_SCOPE_MISMATCH"); }
        // Prepare checks every intent field again, so a malformed intent from the server is
        // refused before anything is signed.
        var xml = Prepare(intent, DateTimeOffset.UtcNow);
        var config = new Unimake.Business.DFe.Servicos.Configuracao { CertificadoDigital = certificate, TimeOutWebServiceConnect = 60000 };
        Console.Error.WriteLine("FC_A3_STAGE:fiscal");
        using var service = new Unimake.Business.DFe.Servicos.NFe.RecepcaoEvento(xml, config);
        service.Executar();
        // By this point Prepare has accepted the intent, so environment is a number and key and
        // type are strings. Parse compares the reply against these values.
        return Parse(service.RetornoWSString, intent.GetProperty("environment").GetInt32(), intent.GetProperty("key").GetString()!, intent.GetProperty("type").GetString()!);
    }

    /// <summary>
    /// Each field is read leniently: a missing or wrong-kind field gives "" or 0. The single check
    /// below then refuses all bad input with one code.
    /// </summary>
    internal static string Prepare(JsonElement intent, DateTimeOffset now)
    {
        string S(string name) { return intent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : ""; }
        var document = S("document"); var key = S("key"); var type = S("type"); var justification = S("justification");
        var environment = intent.TryGetProperty("environment", out var env) && env.ValueKind == JsonValueKind.Number && env.TryGetInt32(out var number) ? number : 0;
        // Only the recipient's four manifestation events for an NF-e (model 55) key are allowed, and
        // only the "operation not carried out" event takes a justification.
        var justified = type == "210240";
        // Characters 20 and 21 of the 44-digit key hold the model. In the test key
        // "3526111234567800019555…" they are "55". For 210240 the justification must be 15 to 255
        // characters long. For any other type, even an empty justification property is refused.
        if (!Regex.IsMatch(document, "^[0-9]{14}$") || (environment != 1 && environment != 2) || !Regex.IsMatch(key, "^[0-9]{44}$") || key.Substring(20, 2) != "55" || !Descriptions.ContainsKey(type)
            || (justified ? justification.Length < 15 || justification.Length > 255 : intent.TryGetProperty("justification", out _)))
        {
            throw new InvalidOperationException("INVALID_EVENT_SCOPE");
        }
        var detail = new XElement(Nfe + "detEvento", new XAttribute("versao", "1.00"), new XElement(Nfe + "descEvento", Descriptions[type]));
        if (justified) { detail.Add(new XElement(Nfe + "xJust", justification)); }
        // idLote is the UTC time to the millisecond, for example 2026-11-24T12:00:00.000Z gives
        // 261124120000000. The Id is "ID" plus type plus key plus "01", which is 54 characters,
        // and the "01" matches nSeqEvento 1. dhEvento is shown at -03:00, so 12:00Z becomes
        // 09:00:00-03:00.
        return new XElement(Nfe + "envEvento", new XAttribute("versao", "1.00"),
            new XElement(Nfe + "idLote", now.ToString("yyMMddHHmmssfff", CultureInfo.InvariantCulture)),
            new XElement(Nfe + "evento", new XAttribute("versao", "1.00"),
                new XElement(Nfe + "infEvento", new XAttribute("Id", "ID" + type + key + "01"),
                    new XElement(Nfe + "cOrgao", 91),
                    new XElement(Nfe + "tpAmb", environment),
                    new XElement(Nfe + "CNPJ", document),
                    new XElement(Nfe + "chNFe", key),
                    new XElement(Nfe + "dhEvento", now.ToOffset(TimeSpan.FromHours(-3)).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)),
                    new XElement(Nfe + "tpEvento", type),
                    new XElement(Nfe + "nSeqEvento", 1),
                    new XElement(Nfe + "verEvento", "1.00"),
                    detail)))
            .ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// The checks run in order: root name, batch tpAmb, batch cStat, exactly one infEvento for this
    /// key and type, then that event's cStat. The result carries the status as a number, nProt
    /// (null if absent) and the untouched reply text.
    /// </summary>
    internal static object Parse(string response, int environment, string key, string type)
    {
        // ReadXml prohibits DTDs and caps the reply at 4194304 characters. A DOCTYPE makes it
        // throw XmlException, not one of the codes below.
        var root = Fiscal.ReadXml(response, 4194304).Root;
        if (root?.Name != Nfe + "retEnvEvento") { throw new InvalidOperationException("INVALID_RESPONSE"); }
        // The batch environment must equal the one the event was prepared for, compared as
        // invariant text, for example "1".
        if (root.Element(Nfe + "tpAmb")?.Value != environment.ToString(CultureInfo.InvariantCulture)) { throw new InvalidOperationException("ENVIRONMENT_MISMATCH"); }
        if (root.Element(Nfe + "cStat")?.Value != "128") { throw new InvalidOperationException("FISCAL_SERVICE_REJECTED"); }
        var events = root.Elements(Nfe + "retEvento").Elements(Nfe + "infEvento").ToArray();
        // The batch must answer exactly this one event; a reply for another key or type is refused.
        if (events.Length != 1 || events[0].Element(Nfe + "chNFe")?.Value != key || events[0].Element(Nfe + "tpEvento")?.Value != type)
        {
            throw new InvalidOperationException("INVALID_RESPONSE");
        }
        var status = events[0].Element(Nfe + "cStat")?.Value;
        if (status != "135" && status != "136") { throw new InvalidOperationException("EVENT_REJECTED"); }
        // int.Parse cannot fail here, because status is one of the two literals checked just
        // above.
        return new { status = int.Parse(status, CultureInfo.InvariantCulture), protocol = events[0].Element(Nfe + "nProt")?.Value, raw = response };
    }
}
