using Xunit;

[Collection("stand-ins")]
public class CollectJobs(StandIns hosts)
{
    /// <summary>
    /// NSU values are fifteen-digit strings, and this one starts collection from the beginning.
    /// </summary>
    private const string Zero = "000000000000000";

    /// <summary>
    /// The lease and the request are built from the same model, environment and nsu, so the
    /// approved scope matches the one requested.
    /// </summary>
    private System.Text.Json.JsonElement Collect(string model, string nsu) =>
        Cli.Result(hosts.Ask("collect", hosts.Lease(new { model, environment = 1, nsu }), new { model, uf = 35, environment = 1, nsu }));

    [Fact]
    public void CollectPagesThroughEachModel()
    {
        var nfe = Collect("NFE", Zero);
        // The fixture wrote two NFE files for Company, so paging from zero returns both documents
        // and advances the NSU to 2.
        Assert.Equal((138, "000000000000002"), (nfe.GetProperty("status").GetInt32(), nfe.GetProperty("nsu").GetString()));
        Assert.Equal(["resNFe_v1.01.xsd", "resNFe_v1.01.xsd"], nfe.GetProperty("documents").EnumerateArray().Select(d => d.GetProperty("schema").GetString()));
        // Resuming from the NSU returned by the first page gives a different status.
        Assert.Equal(137, Collect("NFE", "000000000000002").GetProperty("status").GetInt32());
        Assert.Equal("procCTe_v4.00.xsd", Collect("CTE", Zero).GetProperty("documents")[0].GetProperty("schema").GetString());
        var nfse = Collect("NFSE", Zero);
        Assert.Equal(138, nfse.GetProperty("status").GetInt32());
        Assert.Equal(["NFSE", "EVENTO"], nfse.GetProperty("documents").EnumerateArray().Select(d => d.GetProperty("kind").GetString()));
    }

    [Fact]
    public void CollectKeyRecoversTheFullInvoiceForABranch()
    {
        // The document is set on the lease here, so Lease's ??= Company default does not replace
        // it with Company.
        var lease = hosts.Lease(new { document = StandIns.Branch, model = "NFE", environment = 1, nsu = Zero, operation = "recover_key", accessKey = hosts.Recoverable });
        var result = Cli.Result(hosts.Ask("collect_key", lease, new { document = StandIns.Branch, model = "NFE", uf = 35, environment = 1, nsu = Zero, accessKey = hosts.Recoverable }));
        // Recovering by key returns the single matching invoice and leaves the NSU at zero.
        Assert.Equal((138, Zero), (result.GetProperty("status").GetInt32(), result.GetProperty("nsu").GetString()));
        Assert.Equal(hosts.Recoverable, result.GetProperty("documents").EnumerateArray().Single().GetProperty("key").GetString());
    }

    [Fact]
    public void CollectNeedsTheServersApprovalOfThatScope()
    {
        var fields = new { model = "NFE", uf = 35, environment = 1, nsu = Zero };
        var wrongToken = hosts.Ask("collect", hosts.Lease(new { model = "NFE", environment = 1, nsu = Zero }), fields);
        // The token is changed only in the request, after the lease was written with the real one.
        wrongToken["token"] = "wrongtoken000000";
        Assert.Equal("SERVER_AUTHORIZATION_FAILED", Cli.Error(wrongToken));
        // The lease approves NSU 1 while the request asks for zero, so only the scope differs.
        Assert.Equal("SERVER_SCOPE_MISMATCH", Cli.Error(hosts.Ask("collect", hosts.Lease(new { model = "NFE", environment = 1, nsu = "000000000000001" }), fields)));
    }
}
