/*
 * Fetches fiscal distribution documents using a certificate from the current user's store, with a
 * server-side lease gate before any fiscal call. Collect and CollectRecovery validate the request
 * fields and require exactly one matching certificate whose chain builds with online revocation
 * checks. They then acquire an owner object, prepare the private key, and require the server to
 * confirm the lease and echo the same scope. Collect hands off to Fetch, which routes NFSE to its
 * own transport and sends NFE or CTE through the distribution services. Parse checks the reply
 * envelope, the cursor and each compressed document, and returns a summary carrying the raw
 * response. CollectRecovery follows the same path but ends in RecoveryTransport.Fetch.
 */
using System.Xml.Linq;

internal static class ReadOnlyTransport
{
    internal static object Collect(System.Text.Json.JsonElement request)
    {
        // Ends the whole process with exit code 3 if the run is still going after 150 seconds. The
        // timer fires once because its period is infinite, and it is disposed when the method
        // returns, so it cannot fire after a normal exit.
        using var killTimer = new System.Threading.Timer(_ => System.Environment.Exit(3), null, System.TimeSpan.FromSeconds(150), System.Threading.Timeout.InfiniteTimeSpan);
        // A missing field makes GetProperty throw and a non-string value makes GetString throw. A
        // JSON null becomes an empty string, which then fails the pattern checks below.
        string Value(string field) => request.GetProperty(field).GetString() ?? "";
        string thumbprint = Value("thumbprint"), document = Value("document"), model = Value("model"), lease = Value("lease"), device = Value("device"), token = Value("token"), nsu = Value("nsu");
        var uf = request.GetProperty("uf").GetInt32(); var environment = request.GetProperty("environment").GetInt32();
        // NFSE scope is checked inline: the document must be 14 digits, the cursor 15 digits and
        // the environment 1 or 2. Other models go through Fiscal.Prepare, whose return value is
        // discarded here, so only a thrown exception has an effect.
        if (model == "NFSE") { if (!System.Text.RegularExpressions.Regex.IsMatch(document,"^[0-9]{14}$")||!System.Text.RegularExpressions.Regex.IsMatch(nsu,"^[0-9]{15}$")||!new[]{1,2}.Contains(environment)) throw new System.InvalidOperationException("INVALID_FISCAL_SCOPE"); } else Fiscal.Prepare(model, document, uf, environment, nsu);
        // The thumbprint may use either hex case, while lease and device must be 64 lowercase hex
        // characters. The token is 16 to 1024 alphanumerics and is later sent verbatim as the
        // Authorization header.
        if (!System.Text.RegularExpressions.Regex.IsMatch(thumbprint,"^[a-fA-F0-9]{40}$")||!System.Text.RegularExpressions.Regex.IsMatch(lease,"^[a-f0-9]{64}$")||!System.Text.RegularExpressions.Regex.IsMatch(device,"^[a-f0-9]{64}$")||!System.Text.RegularExpressions.Regex.IsMatch(token,"^[A-Za-z0-9]{16,1024}$")) throw new System.InvalidOperationException("INVALID_REQUEST");
        using var store=new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My,System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
        // OpenExistingOnly makes Open fail rather than create the store if it does not exist.
        store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
        // Passing false for validOnly also returns expired or untrusted certificates. Validity is
        // enforced later by the chain build and the date check in Fetch.
        var found=store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint,thumbprint,false);
        // Zero matches and duplicate matches are both rejected, so the certificate choice is never
        // ambiguous.
        if(found.Count!=1) throw new System.InvalidOperationException("CERTIFICATE_NOT_FOUND");
        using var certificate=found[0]; if(!Certificates.IsA3(certificate)||!Certificates.Matches(Certificates.Identity(certificate),document)) throw new System.InvalidOperationException("CERTIFICATE_IDENTITY_MISMATCH");
        System.Console.Error.WriteLine("FC_A3_STAGE:chain");
        // The chain must build with online revocation checking, and each revocation or issuer
        // download may take up to 15 seconds. This runs before the key is touched or the server is
        // contacted.
        using var chain=new System.Security.Cryptography.X509Certificates.X509Chain();chain.ChainPolicy.RevocationMode=System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;chain.ChainPolicy.UrlRetrievalTimeout=System.TimeSpan.FromSeconds(15);if(!chain.Build(certificate))throw new System.InvalidOperationException("CERTIFICATE_CHAIN_NOT_VALIDATED");
        System.Console.Error.WriteLine("FC_A3_STAGE:key");
        // The owner is disposed only when Collect returns, so it stays held through the server
        // authorization and the fiscal fetch.
        using var owner=InteractiveOwner.Acquire(certificate,request);
        System.Console.Error.WriteLine("FC_A3_STAGE:sign");
        // Runs after the owner is acquired and before any network request, so key preparation
        // happens before the lease is claimed.
        Unimake.Business.DFe.Security.ClsX509Certificate2Extension.PreparePrivateKeyForInteractivePin(certificate);
        System.Console.Error.WriteLine("FC_A3_STAGE:authorize");
        // Redirects are not followed, so a 3xx reply counts as a non-success status and fails
        // authorization. Cookies are neither stored nor sent.
        using var handler=new System.Net.Http.HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
        using var http=new System.Net.Http.HttpClient(handler){Timeout=System.TimeSpan.FromSeconds(25)};
        // The lowercased model forms a path segment; for example, NFE gives ".../nfe/started".
        using var start=new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,"https://www.ledger-portal.example/app/api/v1/a3/v1/"+model.ToLowerInvariant()+"/started");
        // The thumbprint is uppercased in the body, so the server sees one form whatever case the
        // caller used.
        start.Headers.Add("Authorization",token); start.Content=new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(new{document,device,lease,thumbprint=thumbprint.ToUpperInvariant()}),System.Text.Encoding.UTF8,"application/json");
        using var authorized=http.Send(start);if(!authorized.IsSuccessStatusCode)throw new System.InvalidOperationException("SERVER_AUTHORIZATION_FAILED");
        var packageText=authorized.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Replies over 8192 UTF-16 characters are rejected before JSON parsing. The check runs
        // only after the whole body has been read.
        if(packageText.Length>8192)throw new System.InvalidOperationException("SERVER_AUTHORIZATION_FAILED");
        // The server must report the state "started" for exactly this lease id. A missing property
        // throws from GetProperty instead of producing this error.
        using var package=System.Text.Json.JsonDocument.Parse(packageText);if(package.RootElement.GetProperty("state").GetString()!="started"||package.RootElement.GetProperty("id").GetString()!=lease)throw new System.InvalidOperationException("SERVER_AUTHORIZATION_FAILED");
        // The server's echo must match every locally validated scope value exactly, compared
        // ordinally, so the fiscal call cannot run under a scope the server did not approve.
        var copy=package.RootElement;if(copy.GetProperty("nsu").GetString()!=nsu||copy.GetProperty("document").GetString()!=document||copy.GetProperty("model").GetString()!=model||copy.GetProperty("environment").GetInt32()!=environment)throw new System.InvalidOperationException("SERVER_SCOPE_MISMATCH");
        System.Console.Error.WriteLine("FC_A3_STAGE:fiscal");
        return Fetch(certificate,model,document,uf,environment,nsu);
    }

    internal static object CollectRecovery(System.Text.Json.JsonElement request)
    {
        using var killTimer = new System.Threading.Timer(_ => System.Environment.Exit(3), null, System.TimeSpan.FromSeconds(150), System.Threading.Timeout.InfiniteTimeSpan);
        string Value(string field) => request.GetProperty(field).GetString() ?? "";
        string thumbprint = Value("thumbprint"), document = Value("document"), model = Value("model"), lease = Value("lease"), device = Value("device"), token = Value("token"), nsu = Value("nsu"), key = Value("accessKey");
        // The model check runs after every field, accessKey included, has been read. A missing
        // field therefore fails before an unsupported model is reported.
        if (model != "NFE") throw new System.InvalidOperationException("MODEL_NOT_SUPPORTED");
        var uf = request.GetProperty("uf").GetInt32(); var environment = request.GetProperty("environment").GetInt32();
        // Runs before the shared scope and credential checks, so a bad access key is rejected
        // before the certificate store is opened.
        RecoveryTransport.Prepare(document,uf,environment,key);
        if (model == "NFSE") { if (!System.Text.RegularExpressions.Regex.IsMatch(document,"^[0-9]{14}$")||!System.Text.RegularExpressions.Regex.IsMatch(nsu,"^[0-9]{15}$")||!new[]{1,2}.Contains(environment)) throw new System.InvalidOperationException("INVALID_FISCAL_SCOPE"); } else Fiscal.Prepare(model, document, uf, environment, nsu);
        if (!System.Text.RegularExpressions.Regex.IsMatch(thumbprint,"^[a-fA-F0-9]{40}$")||!System.Text.RegularExpressions.Regex.IsMatch(lease,"^[a-f0-9]{64}$")||!System.Text.RegularExpressions.Regex.IsMatch(device,"^[a-f0-9]{64}$")||!System.Text.RegularExpressions.Regex.IsMatch(token,"^[A-Za-z0-9]{16,1024}$")) throw new System.InvalidOperationException("INVALID_REQUEST");
        using var store=new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My,System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
        store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
        var found=store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint,thumbprint,false);
        if(found.Count!=1) throw new System.InvalidOperationException("CERTIFICATE_NOT_FOUND");
        using var certificate=found[0]; if(!Certificates.IsA3(certificate)||!Certificates.Matches(Certificates.Identity(certificate),document)) throw new System.InvalidOperationException("CERTIFICATE_IDENTITY_MISMATCH");
        System.Console.Error.WriteLine("FC_A3_STAGE:chain");
        using var chain=new System.Security.Cryptography.X509Certificates.X509Chain();chain.ChainPolicy.RevocationMode=System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;chain.ChainPolicy.UrlRetrievalTimeout=System.TimeSpan.FromSeconds(15);if(!chain.Build(certificate))throw new System.InvalidOperationException("CERTIFICATE_CHAIN_NOT_VALIDATED");
        System.Console.Error.WriteLine("FC_A3_STAGE:key");
        using var owner=InteractiveOwner.Acquire(certificate,request);
        System.Console.Error.WriteLine("FC_A3_STAGE:sign");
        Unimake.Business.DFe.Security.ClsX509Certificate2Extension.PreparePrivateKeyForInteractivePin(certificate);
        System.Console.Error.WriteLine("FC_A3_STAGE:authorize");
        using var handler=new System.Net.Http.HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
        using var http=new System.Net.Http.HttpClient(handler){Timeout=System.TimeSpan.FromSeconds(25)};
        // Unlike Collect, the endpoint path is fixed rather than built from the model.
        using var start=new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,"https://www.ledger-portal.example/app/api/v1/a3/v1/nfe/recovery/started");
        start.Headers.Add("Authorization",token); start.Content=new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(new{document,device,lease,thumbprint=thumbprint.ToUpperInvariant()}),System.Text.Encoding.UTF8,"application/json");
        using var authorized=http.Send(start);if(!authorized.IsSuccessStatusCode)throw new System.InvalidOperationException("SERVER_AUTHORIZATION_FAILED");
        var packageText=authorized.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if(packageText.Length>8192)throw new System.InvalidOperationException("SERVER_AUTHORIZATION_FAILED");
        using var package=System.Text.Json.JsonDocument.Parse(packageText);if(package.RootElement.GetProperty("state").GetString()!="started"||package.RootElement.GetProperty("id").GetString()!=lease)throw new System.InvalidOperationException("SERVER_AUTHORIZATION_FAILED");
        // Adds two echo checks to the ones Collect makes: the operation must be "recover_key" and
        // the access key must match the one sent.
        var copy=package.RootElement;if(copy.GetProperty("nsu").GetString()!=nsu||copy.GetProperty("document").GetString()!=document||copy.GetProperty("model").GetString()!=model||copy.GetProperty("environment").GetInt32()!=environment||copy.GetProperty("operation").GetString()!="recover_key"||copy.GetProperty("accessKey").GetString()!=key)throw new System.InvalidOperationException("SERVER_SCOPE_MISMATCH");
        System.Console.Error.WriteLine("FC_A3_STAGE:fiscal");
        return RecoveryTransport.Fetch(certificate,document,uf,environment,key,nsu);
    }

    internal static object Fetch(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,string model,string document,int uf,int environment,string nsu)
    {
        // The identity is checked again here because Fetch is internal and can be called without
        // going through Collect.
        if(!Certificates.Matches(Certificates.Identity(certificate),document))throw new System.InvalidOperationException("CERTIFICATE_IDENTITY_MISMATCH");
        // The validity window uses local time on both sides: NotBefore is inclusive and NotAfter
        // exclusive, so the exact expiry instant is already rejected.
        if(!certificate.HasPrivateKey||System.DateTime.Now<certificate.NotBefore||System.DateTime.Now>=certificate.NotAfter)throw new System.InvalidOperationException("CERTIFICATE_UNAVAILABLE");
        if(model=="NFSE")return NfseTransport.Fetch(certificate,document,environment,nsu);
        // For NFE and CTE the value Fiscal.Prepare returns becomes the request passed to the
        // distribution service.
        var request=Fiscal.Prepare(model,document,uf,environment,nsu);
        var config=new Unimake.Business.DFe.Servicos.Configuracao{CertificadoDigital=certificate,TimeOutWebServiceConnect=60000};
        string response;
        // Each service object is disposed right after its raw reply string is taken. Any model
        // other than NFE or CTE reaching this point is rejected.
        if(model=="NFE"){using var service=new Unimake.Business.DFe.Servicos.NFe.DistribuicaoDFe(request,config);service.Executar();response=service.RetornoWSString;}
        else if(model=="CTE"){using var service=new Unimake.Business.DFe.Servicos.CTe.DistribuicaoDFe(request,config);service.Executar();response=service.RetornoWSString;}
        else throw new System.InvalidOperationException("MODEL_NOT_SUPPORTED");
        return Parse(response,model,environment,nsu);
    }

    internal static object Parse(string response,string model,int environment,string previousNsu)
    {
        if(model!="NFE"&&model!="CTE")throw new System.InvalidOperationException("MODEL_NOT_SUPPORTED");
        // The whole reply is read with a 40 MiB limit (41,943,040), and the expected namespace is
        // chosen by the model.
        var xml=Fiscal.ReadXml(response,40L*1024*1024);var ns=System.Xml.Linq.XNamespace.Get(model=="NFE"?"http://www.portalfiscal.inf.br/nfe":"http://www.portalfiscal.inf.br/cte");var root=xml.Root;
        // Reads the text of exactly one direct child of root; zero or repeated elements are
        // invalid. It is only invoked after the root check below.
        string One(string name){var values=root.Elements(ns+name).ToArray();if(values.Length!=1)throw new System.InvalidOperationException("INVALID_RESPONSE");return values[0].Value;}
        if(root==null||root.Name!=ns+"retDistDFeInt")throw new System.InvalidOperationException("INVALID_RESPONSE");
        // The text must equal the environment's decimal string, so environment 1 needs exactly
        // "1"; surrounding whitespace fails.
        if(One("tpAmb")!=environment.ToString())throw new System.InvalidOperationException("ENVIRONMENT_MISMATCH");
        if(!int.TryParse(One("cStat"),out var status))throw new System.InvalidOperationException("INVALID_RESPONSE");
        if(!new[]{137,138,656}.Contains(status))throw new System.InvalidOperationException("FISCAL_SERVICE_REJECTED");
        // Status 656 carries no usable cursor, so both the next and max cursors stay at the
        // caller's value.
        var next=status==656?previousNsu:One("ultNSU");var max=status==656?previousNsu:One("maxNSU");
        // Both cursors are fixed-width 15-digit strings, so ordinal comparison equals numeric
        // order. For example, previous 000000000000100 passes with next 000000000000120 and max
        // 000000000000150, but fails with next 000000000000099.
        if(!System.Text.RegularExpressions.Regex.IsMatch(next,"^[0-9]{15}$")||!System.Text.RegularExpressions.Regex.IsMatch(max,"^[0-9]{15}$")||string.CompareOrdinal(next,previousNsu)<0||string.CompareOrdinal(next,max)>0)throw new System.InvalidOperationException("INVALID_NSU");
        // A batch holds at most 50 items. Status 138 needs at least one, while 137 and 656 must
        // carry none.
        var docs=root.Elements(ns+"loteDistDFeInt").Elements(ns+"docZip").ToArray();if(docs.Length>50||(status==138&&docs.Length==0)||(status!=138&&docs.Length>0))throw new System.InvalidOperationException("INVALID_BATCH");
        var result=new System.Collections.Generic.List<object>();var names=new System.Collections.Generic.HashSet<string>();long total=0;
        // Each item's NSU must be unique and lie in the range above previousNsu up to and
        // including next, and its schema must be a plain .xsd name. Inflated sizes add up against
        // a 32 MiB total (33,554,432 characters), each item is parsed under an 8 MiB limit, and
        // its root namespace must match the envelope's. Only the NSU and schema are kept per item.
        foreach(var element in docs){var itemNsu=(string)element.Attribute("NSU")??"";var schema=(string)element.Attribute("schema")??"";if(!System.Text.RegularExpressions.Regex.IsMatch(itemNsu,"^[0-9]{15}$")||!names.Add(itemNsu)||string.CompareOrdinal(itemNsu,previousNsu)<=0||string.CompareOrdinal(itemNsu,next)>0||!System.Text.RegularExpressions.Regex.IsMatch(schema,"^[A-Za-z0-9_.-]{1,100}\\.xsd$"))throw new System.InvalidOperationException("INVALID_DOCUMENT");var xmlText=Fiscal.Inflate(element.Value);total+=xmlText.Length;if(total>32L*1024*1024)throw new System.InvalidOperationException("BATCH_TOO_LARGE");if(Fiscal.ReadXml(xmlText,8L*1024*1024).Root?.Name.Namespace!=ns)throw new System.InvalidOperationException("DOCUMENT_NAMESPACE_MISMATCH");result.Add(new{nsu=itemNsu,schema});}
        // The raw response is returned as payload, so the document contents reach the caller only
        // through it.
        return new{status,nsu=next,maxNsu=max,documents=result,payload=response};
    }
}
