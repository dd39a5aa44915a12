/*
 * Builds one shared test environment under a temporary HOME. It picks three loopback ports, issues
 * four tokens (A3, CPF, A1 and revoked) with the stubs/Hosts tool, and starts that tool's serve
 * mode. It then writes the XML documents that the collect tests page through. The constructor also
 * fills Cli.Environment, so every later program launch sees the temporary HOME, the stub proxy and
 * the stub library path. Lease and Ask write the approval files and build the matching requests,
 * and Dispose stops the server and deletes HOME.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One stubs/Hosts process for all tests, with tokens issued and documents written into a
/// temporary HOME, so the user's own certificate store is never touched.
/// </summary>
public sealed class StandIns : IDisposable
{
    internal const string Company = "12345678000195", Branch = "12345678000276", Token = "abcdefghijklmnop1234";
    /// <summary>
    /// These are fixed 64-character device and request ids that every lease and request reuse.
    /// </summary>
    internal static readonly string Device = new('b', 64), Id = new('c', 64);
    internal readonly string Home = Directory.CreateTempSubdirectory("a3-tests-").FullName;
    internal readonly string A3, Cpf, A1, Revoked;
    /// <summary>
    /// The body is 6 + 14 + 23 = 43 digits, exactly what Key weighs.
    /// </summary>
    internal readonly string Recoverable = Key("352611" + Branch + "55001000000042100000042");
    internal readonly string[] Nfce;
    private readonly System.Diagnostics.Process serve;
    private string Data => Path.Combine(Home, "hosts");

    /// <summary>Appends the modulo-11 check digit to the first 43 digits of an access key.</summary>
    internal static string Key(string body)
    {
        int sum = 0, weight = 2;
        // Weights run 2 to 9 starting from the rightmost of the 43 digits and then wrap back to 2.
        for (var i = 42; i >= 0; i--) { sum += (body[i] - '0') * weight; weight = weight == 9 ? 2 : weight + 1; }
        // A remainder of 0 or 1 would give 11 or 10, so the digit becomes 0. A remainder of 4
        // gives 7, which is appended as a single character.
        return body + (11 - sum % 11 > 9 ? 0 : 11 - sum % 11);
    }

    /// <summary>
    /// Port 0 lets the system choose a free loopback port, and the listener is stopped right away
    /// so the stub can bind that port.
    /// </summary>
    private static int FreePort() { var listener = new TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start(); var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }

    public StandIns()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        string crl = FreePort().ToString(), tls = FreePort().ToString(), proxy = FreePort().ToString(), hosts = Cli.Dll("stubs/Hosts/Hosts");
        // Removing every other proxy variable leaves HTTPS_PROXY, set below to the stub proxy, as
        // the only proxy the program sees.
        foreach (var name in new[] { "http_proxy", "https_proxy", "all_proxy", "no_proxy", "HTTP_PROXY", "ALL_PROXY", "NO_PROXY" }) Cli.Environment[name] = null;
        Cli.Environment["HOME"] = Home;
        Cli.Environment["HTTPS_PROXY"] = "http://127.0.0.1:" + proxy;
        Cli.Environment["LD_LIBRARY_PATH"] = Path.Combine(Cli.Root, "stubs", "Windows");
        // The issue command prints the new token's thumbprint, which Start trims.
        string Issue(params string[] args) => Cli.Start(hosts, null, ["issue", .. args, "--data", Data, "--crl-port", crl]).Out;
        (A3, Cpf, A1, Revoked) = (Issue(Company), Issue("12345678901"), Issue("11222333000181", "--a1"), Issue("11222333000181", "--revoked"));
        serve = Cli.Launch(hosts, "serve", "--data", Data, "--crl-port", crl, "--tls-port", tls, "--proxy-port", proxy);
        // Reading one line blocks until the server prints its first output, so the tests start
        // only after that.
        serve.StandardOutput.ReadLine();
        const string nfe = "http://www.portalfiscal.inf.br/nfe", nfse = "http://www.sped.fazenda.gov.br/nfse";
        string nfseKey = new('1', 50);
        Nfce = [Key("352611" + Company + "65001000000005100000005"), Key("352611" + Company + "65001000000004100000004")];
        var brasilia = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(-3));
        Document("NFE", Company, "1", $"<resNFe xmlns=\"{nfe}\" versao=\"1.01\"><chNFe>1</chNFe></resNFe>");
        Document("NFE", Company, "2", $"<resNFe xmlns=\"{nfe}\" versao=\"1.01\"><chNFe>2</chNFe></resNFe>");
        Document("NFE", Branch, "1", $"<nfeProc xmlns=\"{nfe}\" versao=\"4.00\"><NFe><infNFe Id=\"NFe{Recoverable}\"><dest><CNPJ>{Branch}</CNPJ></dest></infNFe></NFe><protNFe><infProt><chNFe>{Recoverable}</chNFe></infProt></protNFe></nfeProc>");
        Document("CTE", Company, "1", "<cteProc xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"4.00\"><CTe/></cteProc>");
        Document("NFSE", Company, "1", $"<NFSe xmlns=\"{nfse}\"><infNFSe Id=\"NFS{nfseKey}\"/></NFSe>");
        Document("NFSE", Company, "2", $"<evento xmlns=\"{nfse}\"><infEvento><chNFSe>{nfseKey}</chNFSe></infEvento></evento>");
        // The two NFCE notes are dated five and four days before now, with a -03:00 offset, and
        // carry protocol numbers ending in 0 and 1.
        for (var i = 0; i < 2; i++)
            Document("NFCE", Company, i.ToString(), $"<nfeProc xmlns=\"{nfe}\" versao=\"4.00\"><NFe><infNFe Id=\"NFe{Nfce[i]}\"><ide><mod>65</mod><dhEmi>{brasilia.AddDays(i - 5):yyyy-MM-dd'T'HH:mm:sszzz}</dhEmi></ide></infNFe></NFe><protNFe versao=\"4.00\"><infProt><chNFe>{Nfce[i]}</chNFe><cStat>100</cStat><nProt>13526000000000{i}</nProt></infProt></protNFe></nfeProc>");
    }

    private void Document(string model, string cnpj, string name, string xml)
    {
        // Files are stored under documents/<model>/<cnpj>/<name>.xml in the hosts' data folder.
        var folder = Directory.CreateDirectory(Path.Combine(Data, "documents", model, cnpj)).FullName;
        File.WriteAllText(Path.Combine(folder, name + ".xml"), xml);
    }

    /// <summary>Writes a lease the company server approves for the A3 token, and returns its id.</summary>
    internal string Lease(object approval)
    {
        // The lease id is 32 random bytes written as 64 lowercase hex characters.
        var lease = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var node = JsonSerializer.SerializeToNode(approval)!.AsObject();
        node["token"] = Token; node["device"] = Device; node["thumbprint"] = A3; node["document"] ??= Company;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Data, "leases")).FullName, lease + ".json"), node.ToJsonString());
        return lease;
    }

    /// <summary>A request under that lease, as the company's caller sends it.</summary>
    internal JsonObject Ask(string action, string lease, object? fields = null)
    {
        var request = new JsonObject { ["action"] = action, ["document"] = Company, ["thumbprint"] = A3, ["lease"] = lease, ["device"] = Device, ["token"] = Token, ["id"] = Id };
        // Fields given by the caller overwrite the defaults with the same name, and each value is
        // deep-cloned because a JsonNode can belong to only one parent.
        if (fields != null) foreach (var (name, value) in JsonSerializer.SerializeToNode(fields)!.AsObject()) request[name] = value?.DeepClone();
        return request;
    }

    public void Dispose()
    {
        // Kill(true) also ends any child processes of the server before HOME is deleted.
        serve.Kill(true);
        serve.WaitForExit();
        Directory.Delete(Home, true);
    }
}

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns>;
