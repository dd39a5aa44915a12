using Xunit;

[Collection("stand-ins")]
public class CertificateJobs(StandIns hosts)
{
    [Fact]
    public void InventoryListsTheTokensWithTheirDocument()
    {
        // Rows are keyed by thumbprint, so ToDictionary throws if two rows report the same
        // thumbprint, and indexing throws if an issued token is missing from the inventory.
        var rows = Cli.Result(new { action = "inventory" }).EnumerateArray().ToDictionary(r => r.GetProperty("thumbprint").GetString()!);
        var a3 = rows[hosts.A3];
        Assert.Equal(StandIns.Company, a3.GetProperty("holderDocument").GetString());
        Assert.True(a3.GetProperty("a3").GetBoolean() && a3.GetProperty("privateKey").GetBoolean() && a3.GetProperty("valid").GetBoolean());
        Assert.Equal("12345678901", rows[hosts.Cpf].GetProperty("holderDocument").GetString());
        // The token issued with --a1 must be listed but reported as not A3.
        Assert.False(rows[hosts.A1].GetProperty("a3").GetBoolean());
    }

    [Fact]
    public void CheckProvesTheKeyAfterTheOnlineChain()
    {
        // The second case shares its first eight digits with Company and is still accepted for the
        // token issued to Company, while the second refusal below differs only in the final digits
        // of a CPF holder and is refused.
        foreach (var (thumbprint, document) in new[] { (hosts.A3, StandIns.Company), (hosts.A3, "12345678000999"), (hosts.Cpf, "12345678901") })
        {
            var (exit, reply, stages) = Cli.Run(new { action = "check", thumbprint, document, parentWindow = "0" });
            Assert.Equal(0, exit);
            Assert.Equal("{\"valid\":true,\"privateKey\":true,\"compatibility\":true}", reply.GetProperty("result").GetRawText());
            // Stage markers arrive on stderr, one per line, and the order matters: the chain check
            // comes before the key check, and the signature comes last.
            Assert.Equal(["FC_A3_STAGE:chain", "FC_A3_STAGE:key", "FC_A3_STAGE:sign"], stages.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }
    }

    [Fact]
    public void CheckRefusesOtherHoldersPoliciesAndRevokedTokens()
    {
        Assert.Equal("CERTIFICATE_IDENTITY_MISMATCH", Cli.Error(new { action = "check", thumbprint = hosts.A3, document = "99999999000199" }));
        Assert.Equal("CERTIFICATE_IDENTITY_MISMATCH", Cli.Error(new { action = "check", thumbprint = hosts.Cpf, document = "12345678902" }));
        Assert.Equal("A3_POLICY_NOT_IDENTIFIED", Cli.Error(new { action = "check", thumbprint = hosts.A1, document = "11222333000181" }));
        Assert.Equal("CERTIFICATE_REVOKED", Cli.Error(new { action = "check", thumbprint = hosts.Revoked, document = "11222333000181" }));
        // A malformed id and a well-formed id that no token has give two different codes, so each
        // one is checked separately.
        Assert.Equal("INVALID_CERTIFICATE_ID", Cli.Error(new { action = "check", thumbprint = "not-a-thumbprint", document = StandIns.Company }));
        Assert.Equal("CERTIFICATE_NOT_FOUND", Cli.Error(new { action = "check", thumbprint = new string('0', 40), document = StandIns.Company }));
    }
}
