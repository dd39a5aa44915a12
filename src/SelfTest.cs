/// <summary>
/// Offline checks of the distribution request and reply, after the NFS-e suite; returns how many
/// checks passed and throws at the first failure.
/// </summary>
internal static class SelfTest
{
    internal static int Run()
    {
        var checks = NfseTests.Run();
        void Check(bool value) { if (!value) { throw new Exception("SELF_TEST_" + checks); } checks++; }
        void ExpectThrow(Action action) { try { action(); } catch (InvalidOperationException) { checks++; return; } throw new Exception("SELF_TEST_" + checks); }
        const string cnpj = "12345678000195", zero = "000000000000000", first = "000000000000001";
        Check(Fiscal.Prepare("NFE", cnpj, 35, 1, zero) == "<distDFeInt versao=\"1.01\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><tpAmb>1</tpAmb><cUFAutor>35</cUFAutor><CNPJ>" + cnpj + "</CNPJ><distNSU><ultNSU>" + zero + "</ultNSU></distNSU></distDFeInt>");
        Check(Fiscal.Prepare("CTE", cnpj, 35, 2, zero).StartsWith("<distDFeInt versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/cte\"><tpAmb>2</tpAmb>"));
        ExpectThrow(() => Fiscal.Prepare("NFSE", cnpj, 35, 1, zero));
        // One resNFe at NSU 1, with ultNSU 1 and maxNSU 5.
        string Reply(string environment) => "<retDistDFeInt xmlns=\"http://www.portalfiscal.inf.br/nfe\"><tpAmb>" + environment + "</tpAmb><cStat>138</cStat><ultNSU>" + first + "</ultNSU><maxNSU>000000000000005</maxNSU><loteDistDFeInt><docZip NSU=\"" + first + "\" schema=\"resNFe_v1.01.xsd\">" + NfseTests.CompressToBase64("<resNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"/>") + "</docZip></loteDistDFeInt></retDistDFeInt>";
        var parsed = System.Text.Json.JsonSerializer.SerializeToElement(ReadOnlyTransport.Parse(Reply("1"), "NFE", 1, zero));
        Check(parsed.GetProperty("nsu").GetString() == first && parsed.GetProperty("maxNsu").GetString() == "000000000000005" && parsed.GetProperty("documents").GetArrayLength() == 1);
        // A cursor that would go back from NSU 3 to 1, and a reply for the other environment.
        ExpectThrow(() => ReadOnlyTransport.Parse(Reply("1"), "NFE", 1, "000000000000003"));
        ExpectThrow(() => ReadOnlyTransport.Parse(Reply("2"), "NFE", 1, zero));
        return checks;
    }
}
