using Xunit;

public class OfflineTests
{
    [Fact]
    public void SelfTestRunsEverySuite()
    {
        // An empty request line is sent together with the --self-test flag.
        var (exit, reply, _) = Cli.Run("", "--self-test");
        Assert.Equal(0, exit);
        // Every named suite must report a count above zero, so a suite that ran nothing fails the
        // test.
        foreach (var suite in new[] { "recovery", "events", "states", "portal" }) Assert.True(reply.GetProperty(suite).GetInt32() > 0, suite);
        Assert.Equal(0, reply.GetProperty("failures").GetInt32());
    }

    [Fact]
    public void PrepareBuildsTheDistributionRequest()
    {
        var (exit, reply, _) = Cli.Run(new { action = "prepare", model = "NFE", document = "12345678000195", uf = 35, environment = 1, nsu = "000000000000042" });
        Assert.Equal(0, exit);
        // The expected XML is compared character for character, so the order of elements and
        // attributes, the uf as cUFAutor and the nsu exactly as given all matter.
        Assert.Equal("<distDFeInt versao=\"1.01\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><tpAmb>1</tpAmb><cUFAutor>35</cUFAutor><CNPJ>12345678000195</CNPJ><distNSU><ultNSU>000000000000042</ultNSU></distNSU></distDFeInt>", reply.GetProperty("result").GetString());
        Assert.Contains("xmlns=\"http://www.portalfiscal.inf.br/cte\"", Cli.Run(new { action = "prepare", model = "CTE", document = "12345678000195", uf = 35, environment = 2, nsu = "000000000000000" }).Reply.GetProperty("result").GetString());
    }

    [Fact]
    public void RefusedRequestsGiveOneCodeAndExitOne()
    {
        // The with expressions below copy this valid scope and change one field at a time, so each
        // refusal comes from that field alone.
        var scope = new { action = "prepare", model = "NFE", document = "12345678000195", uf = 35, environment = 1, nsu = "000000000000000" };
        // Here the NSU has fourteen digits instead of fifteen.
        Assert.Equal("INVALID_FISCAL_SCOPE", Cli.Error(scope with { nsu = "00000000000000" }));
        Assert.Equal("INVALID_FISCAL_SCOPE", Cli.Error(scope with { uf = 99 }));
        // The NFSE model is accepted by collect but refused by prepare.
        Assert.Equal("INVALID_FISCAL_SCOPE", Cli.Error(scope with { model = "NFSE" }));
        Assert.Equal("INVALID_FISCAL_SCOPE", Cli.Error(scope with { environment = 3 }));
        Assert.Equal("COMMAND_NOT_ENABLED", Cli.Error(new { action = "sign" }));
        Assert.Equal("REQUEST_TOO_LARGE", Cli.Error(new { action = new string('x', 9000) }));
        // A request with no action falls through to the generic provider error.
        Assert.Equal("PROVIDER_ERROR", Cli.Error(new { model = "NFE" }));
        var (exit, reply, _) = Cli.Run("");
        Assert.Equal(1, exit);
        // An empty request still produces one JSON reply line, and the process exits with 1.
        Assert.Equal("{\"ok\":false,\"error\":\"PROVIDER_ERROR\"}", reply.GetRawText());
    }
}
