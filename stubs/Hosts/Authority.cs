// Stand-in certification authority: keeps its CA in the data folder, issues A3-shaped token
// certificates into the .NET CurrentUser store, server certificates for TLS, and its CRL.
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

internal static class Authority
{
    internal static string Data = "";
    internal static int CrlPort;
    private static readonly Lazy<X509Certificate2> Root = new(LoadOrCreate);
    private static readonly ConcurrentDictionary<string, X509Certificate2> Servers = new();
    internal static X509Certificate2 Ca => Root.Value;
    private static string Revoked => Path.Combine(Data, "revoked.txt");

    private static X509Certificate2 LoadOrCreate()
    {
        var file = Path.Combine(Data, "ca.pfx");
        if (File.Exists(file)) return X509CertificateLoader.LoadPkcs12FromFile(file, null, X509KeyStorageFlags.Exportable);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Stand-in AC A3 Teste, O=ICP-Brasil, C=BR", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // This self-signed root issues end-entity certificates directly. In ICP-Brasil the root
        // signs only intermediate authorities, and those issue the holders' certificates.
        using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllBytes(file, ca.Export(X509ContentType.Pkcs12));
        return X509CertificateLoader.LoadPkcs12FromFile(file, null, X509KeyStorageFlags.Exportable);
    }

    private static X509Certificate2 Create(string subject, RSA key, IEnumerable<X509Extension> extensions, out byte[] serial)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Ca, true, false));
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([$"http://127.0.0.1:{CrlPort}/ca.crl"]));
        foreach (var extension in extensions) request.CertificateExtensions.Add(extension);
        serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        using var issued = request.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
        return issued.CopyWithPrivateKey(key);
    }

    /// <summary>Issues a token certificate for a CNPJ or CPF into CurrentUser\My and trusts the CA.</summary>
    internal static string Issue(string document, bool a1, bool revoked)
    {
        if (document.Length != 14 && document.Length != 11 || !document.All(char.IsAsciiDigit)) throw new ArgumentException("DOCUMENT must have 14 (CNPJ) or 11 (CPF) digits");
        using var key = RSA.Create(2048);
        // ICP-Brasil keeps the holder's document in otherName entries of the subjectAltName: the CNPJ
        // alone, or the birth date, the CPF and 11 more digits.
        var names = new AsnWriter(AsnEncodingRules.DER);
        using (names.PushSequence())
        using (names.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
        {
            names.WriteObjectIdentifier(document.Length == 14 ? "2.16.76.1.3.3" : "2.16.76.1.3.1");
            using (names.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                names.WriteOctetString(Encoding.ASCII.GetBytes(document.Length == 14 ? document : "01011980" + document + "00000000000"));
        }
        var policies = new AsnWriter(AsnEncodingRules.DER);
        using (policies.PushSequence())
        using (policies.PushSequence())
            policies.WriteObjectIdentifier(a1 ? "2.16.76.1.2.1.1" : "2.16.76.1.2.3.1");
        using var issued = Create($"CN=TITULAR TESTE:{document}, OU=Stand-in {(a1 ? "A1" : "A3")}, O=ICP-Brasil, C=BR", key,
        [
            new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment, true),
            new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false),
            new X509Extension("2.5.29.32", policies.Encode(), false),
            new X509Extension("2.5.29.17", names.Encode(), false)
        ], out var serial);
        if (revoked) File.AppendAllText(Revoked, Convert.ToHexString(serial) + "\n");
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            root.Add(X509CertificateLoader.LoadCertificate(Ca.RawData));
        }
        using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        my.Open(OpenFlags.ReadWrite);
        // The key is generated in software, exportable and persisted in the user store. A real A3
        // certificate keeps its key on a smartcard or token, where it cannot be exported.
        my.Add(X509CertificateLoader.LoadPkcs12(issued.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet));
        return issued.Thumbprint;
    }

    internal static X509Certificate2 Server(string host) => Servers.GetOrAdd(host, name =>
    {
        var alternative = new SubjectAlternativeNameBuilder();
        alternative.AddDnsName(name);
        using var key = RSA.Create(2048);
        return Create("CN=" + name, key,
        [
            new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true),
            new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false),
            alternative.Build()
        ], out _);
    });

    /// <summary>The CA's revocation list, signed at each request and valid for a few seconds only,
    /// so a client's CRL cache never hides a serial revoked since.</summary>
    internal static byte[] Crl()
    {
        var builder = new CertificateRevocationListBuilder();
        var now = DateTimeOffset.UtcNow;
        if (File.Exists(Revoked))
            foreach (var serial in File.ReadAllLines(Revoked).Where(l => l.Length > 0)) builder.AddEntry(Convert.FromHexString(serial), now.AddMinutes(-1));
        return builder.Build(Ca, new BigInteger(now.ToUnixTimeMilliseconds()), now.AddSeconds(2), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, now.AddMinutes(-1));
    }

    /// <summary>The CNPJ in a certificate issued by this CA, or "" for any other certificate.</summary>
    internal static string Holder(X509Certificate2? certificate)
    {
        if (certificate is null) return "";
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        var names = certificate.Extensions["2.5.29.17"];
        if (names is null || !chain.Build(certificate)) return "";
        var reader = new AsnReader(names.RawData, AsnEncodingRules.DER).ReadSequence();
        while (reader.HasData)
        {
            if (!reader.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0))) { reader.ReadEncodedValue(); continue; }
            var other = reader.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
            var oid = other.ReadObjectIdentifier();
            var value = Encoding.ASCII.GetString(other.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadOctetString());
            if (oid == "2.16.76.1.3.3") return value;
        }
        return "";
    }

    internal static bool Holds(X509Certificate2? certificate, string cnpj) => Holder(certificate) is { Length: 14 } holder && cnpj.Length == 14 && holder[..8] == cnpj[..8];
}
