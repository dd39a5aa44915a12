/*
 * Reads a portal response whose root is either a JSON string or an object holding that string
 * under inicializadoJson, then parses the inner challenge. The challenge must declare SHA256 with
 * hexadecimal input and output. Each hex hash is decoded and passed to the caller's sign delegate,
 * and the result is re-encoded as lowercase hex. The output keeps the same assinaturas layout,
 * copying any nonce found at the top level or on an entry.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Signs the hashes of an already received SEFA-PR certificate challenge and
/// returns them in the JSON structure the portal expects.
/// </summary>
internal static class PortalPrChallenge
{
    internal static string Sign(string body, Func<byte[], byte[]> sign)
    {
        using var envelope = JsonDocument.Parse(body);
        var inicializado = envelope.RootElement.ValueKind == JsonValueKind.String
            ? envelope.RootElement.GetString()!
            : envelope.RootElement.GetProperty("inicializadoJson").GetString()!;
        // The limit counts UTF-16 characters of the inner string and is checked before the second
        // parse, so a challenge longer than 32768 characters is never parsed.
        if (inicializado.Length > 32 * 1024)
        {
            throw new InvalidOperationException("PR_CHALLENGE_SIZE");
        }

        using var challenge = JsonDocument.Parse(inicializado);
        var root = challenge.RootElement;
        if (root.GetProperty("algoritmoHash").GetString() != "SHA256" ||
            root.GetProperty("formatoDadosEntrada").GetString() != "Hexadecimal" ||
            root.GetProperty("formatoDadosSaida").GetString() != "Hexadecimal")
        {
            throw new InvalidOperationException("PR_CHALLENGE_CONTRACT");
        }

        var result = new Dictionary<string, object?>();
        // Clone detaches the nonce from the challenge document, which is disposed when the method
        // returns.
        if (root.TryGetProperty("nonce", out var nonce)) result["nonce"] = nonce.Clone();
        var signatures = new List<Dictionary<string, object?>>();
        var total = 0;
        foreach (var signature in root.GetProperty("assinaturas").EnumerateArray())
        {
            // The check runs at the start of each entry, so a third assinaturas entry throws
            // before any of its hashes are signed.
            if (signatures.Count >= 2) throw new InvalidOperationException("PR_CHALLENGE_LIMIT");
            var output = new Dictionary<string, object?>();
            if (signature.TryGetProperty("nonce", out var signatureNonce)) output["nonce"] = signatureNonce.Clone();
            var hashes = new List<string>();
            foreach (var item in signature.GetProperty("hashes").EnumerateArray())
            {
                var hex = item.GetString() ?? "";
                // The total runs across all entries, so at most two hashes can be signed overall.
                // For example, entries holding one hash and then two fail on the third. Each hex
                // must be non-empty, of even length and at most 8192 characters, which is 4096
                // bytes.
                if (++total > 2 || hex.Length == 0 || hex.Length > 8192 || hex.Length % 2 != 0 || !Regex.IsMatch(hex, "^[a-fA-F0-9]+$"))
                {
                    throw new InvalidOperationException("PR_CHALLENGE_LIMIT");
                }
                hashes.Add(Convert.ToHexString(sign(Convert.FromHexString(hex))).ToLowerInvariant());
            }
            output["hashes"] = hashes;
            signatures.Add(output);
        }
        // This catches an empty assinaturas array and also entries whose hashes arrays are all
        // empty.
        if (total == 0) throw new InvalidOperationException("PR_CHALLENGE_EMPTY");
        result["assinaturas"] = signatures;
        return JsonSerializer.Serialize(result);
    }
}
