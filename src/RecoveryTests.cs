/// <summary>
/// Checks RecoveryTransport's request builder and response parser against hand-built replies and
/// returns the number of passed assertions. Local helpers build a distribution envelope, an nfeProc
/// for a given recipient and a compressed docZip wrapper. These are combined into one accepted
/// batch, six rejected variants and one accepted empty 656 reply.
/// </summary>
internal static class RecoveryTests
{
    internal static int Run()
    {
        var checks=0;
        // A failed check throws a plain Exception, which ExpectRejection does not catch, so the
        // run stops at the first failure.
        void Check(bool value){if(!value)throw new System.Exception("Recovery assertion");checks++;}
        // Only InvalidOperationException counts as a rejection; any other exception propagates,
        // and a call that returns normally is a failure.
        void ExpectRejection(System.Action action){try{action();}catch(System.InvalidOperationException){checks++;return;}throw new System.Exception("Expected recovery rejection");}
        // The key has "55" at positions 20–21; the last Prepare check replaces it with "65" to show
        // that Prepare rejects the other model code.
        var key=new string('1',20)+"55"+new string('1',22);var cnpj="12345678000190";var cursor="000000000000100";
        var request=RecoveryTransport.Prepare(cnpj,35,1,key);Check(request.Contains("consChNFe")&&!request.Contains("distNSU"));
        // The envelope always carries ultNSU 000000000000001 and maxNSU 000000000009999, both
        // differing from the cursor 000000000000100.
        static string BuildDistributionResponse(string content,int status=138)=>"<retDistDFeInt xmlns=\"http://www.portalfiscal.inf.br/nfe\"><tpAmb>1</tpAmb><cStat>"+status+"</cStat><ultNSU>000000000000001</ultNSU><maxNSU>000000000009999</maxNSU>"+content+"</retDistDFeInt>";
        string BuildNfeProc(string recipient)=>"<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe Id=\"NFe"+key+"\"><dest><CNPJ>"+recipient+"</CNPJ></dest></infNFe></NFe><protNFe><infProt><chNFe>"+key+"</chNFe></infProt></protNFe></nfeProc>";
        string WrapDocZip(string xml)=>"<loteDistDFeInt><docZip NSU=\"000000000000001\" schema=\"procNFe_v4.00.xsd\">"+NfseTests.CompressToBase64(xml)+"</docZip></loteDistDFeInt>";
        // Serializing to a JsonElement lets the test read properties of the anonymous result
        // object.
        var parsed=System.Text.Json.JsonSerializer.SerializeToElement(RecoveryTransport.Parse(BuildDistributionResponse(WrapDocZip(BuildNfeProc(cnpj))),cnpj,1,key,cursor));
        // Although the envelope says 000000000000001 and 000000000009999, the returned nsu and
        // maxNsu must both equal the cursor.
        Check(parsed.GetProperty("nsu").GetString()==cursor);Check(parsed.GetProperty("maxNsu").GetString()==cursor);Check(parsed.GetProperty("documents").GetArrayLength()==1);
        // The rejection cases vary one thing each: recipient, environment, empty 138 batch, status
        // 137 with an item, schema swap, and model code in the key.
        ExpectRejection(()=>RecoveryTransport.Parse(BuildDistributionResponse(WrapDocZip(BuildNfeProc("99999999000199"))),cnpj,1,key,cursor));
        ExpectRejection(()=>RecoveryTransport.Parse(BuildDistributionResponse(WrapDocZip(BuildNfeProc(cnpj))),cnpj,2,key,cursor));
        ExpectRejection(()=>RecoveryTransport.Parse(BuildDistributionResponse(""),cnpj,1,key,cursor));
        ExpectRejection(()=>RecoveryTransport.Parse(BuildDistributionResponse(WrapDocZip(BuildNfeProc(cnpj)),137),cnpj,1,key,cursor));
        ExpectRejection(()=>RecoveryTransport.Parse(BuildDistributionResponse(WrapDocZip(BuildNfeProc(cnpj))).Replace("procNFe_v4.00.xsd","resNFe_v1.01.xsd"),cnpj,1,key,cursor));
        ExpectRejection(()=>RecoveryTransport.Prepare(cnpj,35,1,key[..20]+"65"+key[22..]));
        var empty=System.Text.Json.JsonSerializer.SerializeToElement(RecoveryTransport.Parse(BuildDistributionResponse("",656),cnpj,1,key,cursor));
        Check(empty.GetProperty("nsu").GetString()==cursor);
        // With every assertion passing this returns 11: five Check calls and six rejections.
        return checks;
    }
}
