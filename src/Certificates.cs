/*
 * Finds personal certificates in the current user's store that carry a Brazilian taxpayer number,
 * and proves that a chosen one can sign. Inventory lists candidates using Identity and IsA3. Check
 * looks up one certificate by thumbprint and repeats those checks against a requested number. It
 * then tests the validity dates and builds a chain with online revocation. Last, it opens the
 * private key through OpenForPrompt and signs a random challenge. Failures are thrown as
 * InvalidOperationException whose message is a fixed code.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Formats.Asn1;
using System.Text;
using System.Text.RegularExpressions;

internal static class Certificates {
    public static bool IsA3(X509Certificate2 certificate) {
        // The certificate policies extension is a SEQUENCE of PolicyInformation, each starting
        // with its policy OID. Any policy under the prefix tested below counts. A missing
        // extension gives false, and malformed DER throws from AsnReader.
        var policy = certificate.Extensions.FirstOrDefault(e => e.Oid?.Value == "2.5.29.32");
        if (policy is null) return false;
        var reader = new AsnReader(policy.RawData, AsnEncodingRules.DER).ReadSequence();
        while (reader.HasData) if (reader.ReadSequence().ReadObjectIdentifier().StartsWith("2.16.76.1.2.3.", StringComparison.Ordinal)) return true;
        return false;
    }
    public static string Identity(X509Certificate2 certificate) {
        var extension = certificate.Extensions.FirstOrDefault(e => e.Oid?.Value == "2.5.29.17");
        if (extension is null) return "";
        // Only otherName entries (context tag 0) of the subject alternative names are read. Every
        // other GeneralName is skipped whole by ReadEncodedValue. HasSameClassAndValue ignores the
        // constructed bit.
        var sans = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
        var cpf = ""; var cnpj = "";
        while (sans.HasData) {
            if (!sans.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0))) { sans.ReadEncodedValue(); continue; }
            var other = sans.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
            string oid = other.ReadObjectIdentifier();
            var value = other.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
            var tag = value.PeekTag(); string text;
            // An OCTET STRING is decoded as ASCII. Three string types are read directly, and any
            // other tag drops the entry.
            if (tag.TagClass == TagClass.Universal && tag.TagValue == (int)UniversalTagNumber.OctetString) text = Encoding.ASCII.GetString(value.ReadOctetString());
            else if (tag.TagClass == TagClass.Universal && new[]{(int)UniversalTagNumber.UTF8String,(int)UniversalTagNumber.PrintableString,(int)UniversalTagNumber.IA5String}.Contains(tag.TagValue)) text = value.ReadCharacterString((UniversalTagNumber)tag.TagValue);
            else continue;
            // Both values must be all digits. The individual value keeps characters 8 to 18, so
            // "0000000012345678901" yields "12345678901". A CNPJ wins over a CPF, and a later
            // entry with the same OID overwrites an earlier one.
            if (oid == "2.16.76.1.3.3" && Regex.IsMatch(text, "^[0-9]{14}$")) cnpj = text;
            if (oid == "2.16.76.1.3.1" && Regex.IsMatch(text, "^[0-9]{19,}$")) cpf = text.Substring(8, 11);
        }
        return cnpj.Length > 0 ? cnpj : cpf;
    }
    /// <summary>
    /// A 14-digit request matches on the first eight digits only, so a certificate holding
    /// 12345678000195 matches a request for 12345678000276. An 11-digit request must be equal, and
    /// any other format never matches.
    /// </summary>
    public static bool Matches(string certificateDocument, string requested) => (Regex.IsMatch(requested, "^[0-9]{14}$") && Regex.IsMatch(certificateDocument, "^[0-9]{14}$") && certificateDocument[..8] == requested[..8])
        || (Regex.IsMatch(requested, "^[0-9]{11}$") && certificateDocument == requested);
    public static object Inventory() {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        var rows = new System.Collections.Generic.List<object>();
        // Each certificate is disposed once its row is built, and rows keep only copied values. A
        // certificate whose names fail to parse or hold no number is left out. A failure inside
        // IsA3 only reports false.
        foreach (X509Certificate2 certificate in store.Certificates) using (certificate) {
            string id; try { id = Identity(certificate); } catch { continue; }
            if (id.Length == 0) continue;
            bool a3; try { a3 = IsA3(certificate); } catch { a3 = false; }
            // NotBefore and NotAfter are local times, so they are compared with DateTime.Now.
            // expiresAt is converted to UTC. compatibility stays not_tested because only Check
            // uses the key.
            rows.Add(new {
                thumbprint = certificate.Thumbprint,
                subject = certificate.GetNameInfo(X509NameType.SimpleName, false),
                holderDocument = id,
                expiresAt = certificate.NotAfter.ToUniversalTime(),
                valid = DateTime.Now >= certificate.NotBefore && DateTime.Now < certificate.NotAfter,
                privateKey = certificate.HasPrivateKey,
                a3,
                compatibility = "not_tested",
                source = "windows_store"
            });
        }
        return rows;
    }
    private static RSA OpenForPrompt(X509Certificate2 cert, string? parentWindow) {
        RSA key = cert.GetRSAPrivateKey() ?? throw new InvalidOperationException("RSA_PROVIDER_UNAVAILABLE");
        // A missing, non-numeric or zero parentWindow returns the key unchanged, with no owner
        // window.
        if (!uint.TryParse(parentWindow, out uint hwnd) || hwnd == 0) return key;
        // In 32-bit processes the value is reinterpreted as a signed int, so 4294967295 becomes -1
        // rather than overflowing.
        IntPtr parent = IntPtr.Size == 8 ? new IntPtr(hwnd) : new IntPtr(unchecked((int)hwnd));
        // A CNG key takes the handle directly. A CSP key is reopened from the same container with
        // the handle set, and the original is disposed. PersistKeyInCsp keeps that disposal from
        // deleting the stored key. On failure the key is disposed before the exception is
        // rethrown.
        try {
            if (key is RSACng cng) cng.Key.ParentWindowHandle = parent;
            else if (key is RSACryptoServiceProvider provider) { var info = provider.CspKeyContainerInfo; var upgraded = new RSACryptoServiceProvider(new CspParameters(info.ProviderType, info.ProviderName, info.KeyContainerName) { KeyNumber = (int)info.KeyNumber, ParentWindowHandle = parent, Flags = CspProviderFlags.UseExistingKey | (info.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore : 0) }) { PersistKeyInCsp = true }; key.Dispose(); key = upgraded; }
            return key;
        } catch { key.Dispose(); throw; }
    }
    public static object Check(string thumbprint, string document, string? parentWindow = null) {
        // The thumbprint must be 40 hex characters, and the lookup must find exactly one
        // certificate.
        if (!Regex.IsMatch(thumbprint, "^[A-Fa-f0-9]{40}$")) throw new InvalidOperationException("INVALID_CERTIFICATE_ID");
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        if (matches.Count != 1) throw new InvalidOperationException("CERTIFICATE_NOT_FOUND");
        using var cert = matches[0];
        // Checks run in a fixed order, so a certificate failing several reports the first: policy,
        // identity, dates, key presence, then chain.
        if (!IsA3(cert)) throw new InvalidOperationException("A3_POLICY_NOT_IDENTIFIED");
        if (!Matches(Identity(cert), document)) throw new InvalidOperationException("CERTIFICATE_IDENTITY_MISMATCH");
        if (DateTime.Now < cert.NotBefore || DateTime.Now >= cert.NotAfter) throw new InvalidOperationException("CERTIFICATE_EXPIRED");
        if (!cert.HasPrivateKey) throw new InvalidOperationException("PRIVATE_KEY_UNAVAILABLE");
        Console.Error.WriteLine("FC_A3_STAGE:chain"); using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        // Chain statuses are OR-combined. A revocation outranks unknown revocation, which outranks
        // any other chain error.
        if (!chain.Build(cert)) {
            X509ChainStatusFlags status = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (a, b) => a | b.Status);
            if ((status & X509ChainStatusFlags.Revoked) != 0) throw new InvalidOperationException("CERTIFICATE_REVOKED");
            if ((status & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0) throw new InvalidOperationException("CERTIFICATE_REVOCATION_UNAVAILABLE");
            throw new InvalidOperationException("CERTIFICATE_CHAIN_NOT_VALIDATED");
        }
        Console.Error.WriteLine("FC_A3_STAGE:key");
        // The acquired owner lives until verification ends, and the key is disposed before it.
        using (InteractiveOwner.Acquire(cert, parentWindow)) {
            using RSA key = OpenForPrompt(cert, parentWindow);
            // Signing fresh random bytes and verifying them with the certificate's public key
            // shows that the private key belongs to this certificate.
            Console.Error.WriteLine("FC_A3_STAGE:sign"); byte[] challenge = RandomNumberGenerator.GetBytes(32);
            byte[] signature = key.SignData(challenge, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using RSA publicKey = cert.GetRSAPublicKey();
            if (!publicKey.VerifyData(challenge, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidOperationException("PRIVATE_KEY_TEST_FAILED");
            return new { valid = true, privateKey = true, compatibility = true };
        }
    }
}
