using System.Text;
using System.Text.Json;
using Xunit;

[Collection("stand-ins")]
public class ApprovedJobs(StandIns hosts)
{
    /// <summary>
    /// The two digits after the CNPJ in an access key are the model: 55 here, while the Nfce keys
    /// carry 65 and are refused for events.
    /// </summary>
    private static readonly string Invoice = StandIns.Key("352611" + StandIns.Company + "55001000000007100000007");

    private JsonElement Event(object intent) => Cli.Run(hosts.Ask("event", hosts.Lease(new { intent }))).Reply;

    [Fact]
    public void EventRegistersTheManifestation()
    {
        // Two different event types on one key must both be registered with status 135, each under
        // its own protocol.
        var first = Cli.Result(hosts.Ask("event", hosts.Lease(new { intent = new { document = StandIns.Company, environment = 1, key = Invoice, type = "210210" } })));
        var second = Cli.Result(hosts.Ask("event", hosts.Lease(new { intent = new { document = StandIns.Company, environment = 1, key = Invoice, type = "210240", justification = "Mercadoria nao foi recebida" } })));
        Assert.Equal((135, 135), (first.GetProperty("status").GetInt32(), second.GetProperty("status").GetInt32()));
        Assert.Matches("^[0-9]{15}$", first.GetProperty("protocol").GetString());
        Assert.NotEqual(first.GetProperty("protocol").GetString(), second.GetProperty("protocol").GetString());
    }

    [Fact]
    public void EventRefusesRepeatsNfceKeysAndOtherCompanies()
    {
        // This key is used by no other test, because the hosts process and its records live for
        // the whole collection and a repeat is rejected.
        var intent = new { document = StandIns.Company, environment = 1, key = StandIns.Key("352611" + StandIns.Company + "55001000000008100000008"), type = "210200" };
        Assert.True(Event(intent).GetProperty("ok").GetBoolean());
        Assert.Equal("EVENT_REJECTED", Event(intent).GetProperty("error").GetString());
        // Anonymous types support `with`, so each refusal changes one field of an intent that was
        // otherwise accepted.
        Assert.Equal("INVALID_EVENT_SCOPE", Event(intent with { key = hosts.Nfce[0] }).GetProperty("error").GetString());
        Assert.Equal("SERVER_SCOPE_MISMATCH", Event(intent with { document = "99999999000199" }).GetProperty("error").GetString());
    }

    private JsonElement State(object intent) => Cli.Run(hosts.Ask("state", hosts.Lease(new { intent }))).Reply;

    /// <summary>
    /// The fixture dates Nfce[i] at i - 5 days from its own Brasilia time, so Nfce[0] is 5 days
    /// back and Nfce[1] 4 days back.
    /// </summary>
    private static readonly DateTimeOffset Brasilia = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(-3));

    [Fact]
    public void StateListsTheKeysOfAPeriod()
    {
        // A window of one hour either side of day -5 holds Nfce[0] only; the seconds between this
        // clock and the fixture's stay well inside it.
        var day = Brasilia.AddDays(-5);
        // The inner "result" is a JSON string, so it is parsed a second time.
        var result = JsonDocument.Parse(State(new { provider = "sp_nfce", document = StandIns.Company, environment = 1, type = "list", from = day.AddHours(-1).ToString("yyyy-MM-dd'T'HH:mm"), to = day.AddHours(1).ToString("yyyy-MM-dd'T'HH:mm") }).GetProperty("result").GetProperty("result").GetString()!).RootElement;
        Assert.Equal("list", result.GetProperty("type").GetString());
        Assert.Contains("<chNFCe>" + hosts.Nfce[0] + "</chNFCe>", result.GetProperty("raw").GetString());
        Assert.DoesNotContain(hosts.Nfce[1], result.GetProperty("raw").GetString());
    }

    [Fact]
    public void StateDownloadsTheInvoiceAndItsProtocol()
    {
        JsonElement Download(string key) => JsonDocument.Parse(State(new { provider = "sp_nfce", document = StandIns.Company, environment = 1, type = "download", key }).GetProperty("result").GetProperty("result").GetString()!).RootElement;
        var held = Download(hosts.Nfce[1]);
        Assert.Contains("<cStat>200</cStat>", held.GetProperty("raw").GetString());
        // The fixture writes nProt 13526000000000 followed by i, so 135260000000001 belongs to
        // Nfce[1].
        Assert.Contains("<nProt>135260000000001</nProt>", held.GetProperty("keysRaw").GetString());
        // No document is written under number 9, so the download gives cStat 217 and no keysRaw.
        var missing = Download(StandIns.Key("352611" + StandIns.Company + "65001000000009100000009"));
        Assert.Contains("<cStat>217</cStat>", missing.GetProperty("raw").GetString());
        Assert.Equal(JsonValueKind.Null, missing.GetProperty("keysRaw").ValueKind);
    }

    [Fact]
    public void StateRefusesOldPeriodsAndOtherCompaniesKeys()
    {
        // A window that ends 90 days back is refused as a whole.
        var old = new { provider = "sp_nfce", document = StandIns.Company, environment = 1, type = "list", from = Brasilia.AddDays(-101).ToString("yyyy-MM-dd'T'HH:mm"), to = Brasilia.AddDays(-90).ToString("yyyy-MM-dd'T'HH:mm") };
        Assert.Equal("INVALID_STATE_PERIOD", State(old).GetProperty("error").GetString());
        Assert.Equal("INVALID_STATE_OPERATION", State(new { provider = "sp_nfce", document = StandIns.Company, environment = 1, type = "download", key = StandIns.Key("35261199999999000191650010000000011000000001") }).GetProperty("error").GetString());
    }

    /// <summary>
    /// A null fields gives a GET; any fields give a POST.
    /// </summary>
    private static object Exchange(string url, object? fields) => new { url, method = fields is null ? "GET" : "POST", fields, multipart = false, headers = Array.Empty<string>(), limit = 65536 };

    private JsonElement Portal(string lease, string provider, int index, string id) => Cli.Run(hosts.Ask("portal", lease, new { provider, index, id })).Reply;

    /// <summary>
    /// The portal returns the reply body base64-encoded.
    /// </summary>
    private static string Body(JsonElement reply) => Encoding.UTF8.GetString(Convert.FromBase64String(reply.GetProperty("result").GetProperty("result").GetProperty("body").GetString()!));

    [Fact]
    public void PortalExchangesShareTheSavedSession()
    {
        var lease = hosts.Lease(new { provider = "rs", requests = new[] { Exchange("https://www.sefaz.rs.gov.br/consulta", null), Exchange("https://www.sefaz.rs.gov.br/consulta", new { chave = "1", pagina = "2" }) } });
        // Both calls use the same 64-character id, which carries the session. Other tests use
        // other letters so their sessions stay apart.
        var first = Portal(lease, "rs", 0, new string('d', 64));
        Assert.Equal(200, first.GetProperty("result").GetProperty("result").GetProperty("status").GetInt32());
        Assert.Contains("GET /consulta", Body(first));
        Assert.Contains("new session", Body(first));
        var second = Body(Portal(lease, "rs", 1, new string('d', 64)));
        Assert.Contains("fields: chave, pagina", second);
        Assert.Contains("session goes on", second);
    }

    [Fact]
    public void PortalAnswersThePrCertificateChallenge()
    {
        const string start = "https://receita.pr.gov.br/certificado/inicializar/", finish = "https://receita.pr.gov.br/certificado/finalizar/";
        // The first lease only starts the exchange; its reply holds the signature and a PEM
        // signing certificate.
        var lease = hosts.Lease(new { provider = "pr", requests = new[] { Exchange(start, new { certificado = "__A3_PUBLIC_CERTIFICATE__" }) } });
        var challenge = Portal(lease, "pr", 0, new string('e', 64)).GetProperty("result").GetProperty("result");
        Assert.StartsWith("-----BEGIN CERTIFICATE-----", challenge.GetProperty("signingCertificate").GetString());
        // The second lease repeats the start as index 0 and posts the signature to finish as index
        // 1, under the same id.
        lease = hosts.Lease(new { provider = "pr", requests = new[] { Exchange(start, null), Exchange(finish, new { assinatura = challenge.GetProperty("signature").GetString() }) } });
        Assert.Equal(200, Portal(lease, "pr", 1, new string('e', 64)).GetProperty("result").GetProperty("result").GetProperty("status").GetInt32());
    }

    [Fact]
    public void PortalRefusesUrlsOutsideTheProviderAndWrongTokens()
    {
        // The host belongs to the pr provider, so it is outside the rs lease.
        var lease = hosts.Lease(new { provider = "rs", requests = new[] { Exchange("https://www.receita.pr.gov.br/", null) } });
        Assert.Equal("PORTAL_URL_SCOPE", Portal(lease, "rs", 0, new string('f', 64)).GetProperty("error").GetString());
        var wrongToken = hosts.Ask("portal", lease, new { provider = "rs", index = 0, token = "wrongtoken000000" });
        Assert.Equal("SERVER_AUTHORIZATION_FAILED", Cli.Error(wrongToken));
    }
}
