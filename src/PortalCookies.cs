/*
 * Keeps a portal session's cookies in a file per session id under local application data,
 * encrypted with Windows DPAPI. Save stores the unexpired cookies with a one-hour lifetime. Load
 * decrypts the file and rejects stale, oversized or other-provider data. It then rebuilds a
 * CookieContainer limited to the provider's hosts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

internal static class PortalCookies {
    private record Item(string Name, string Value, string Domain, string Path, bool Secure, bool HttpOnly, DateTime Expires);
    private record Stored(string Provider, DateTimeOffset Until, Item[] Items);
    private struct Blob { public int Size; public nint Data; }
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)] private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint data);
    /// <summary>
    /// The encrypt flag chooses the direction. Input is copied to unmanaged memory freed by
    /// FreeHGlobal, while DPAPI allocates the output, which must be released with LocalFree. Any
    /// API failure becomes PORTAL_SESSION_PROTECTION.
    /// </summary>
    private static byte[] Protect(byte[] data, bool encrypt) {
        Blob input = new() { Size = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
        Blob output = new();
        try { Marshal.Copy(data, 0, input.Data, data.Length); if (!(encrypt ? CryptProtectData(ref input, "Jaldarel A3 portal session", 0, 0, 0, 1, out output) : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output))) throw new InvalidOperationException("PORTAL_SESSION_PROTECTION"); byte[] result = new byte[output.Size]; Marshal.Copy(output.Data, result, 0, result.Length); return result; }
        finally { Marshal.FreeHGlobal(input.Data); if (output.Data != 0) LocalFree(output.Data); }
    }
    private static string PathFor(string session) {
        // Only 64 lowercase hex characters are accepted, so a session id cannot add separators or
        // leave the directory.
        if (!Regex.IsMatch(session, "^[a-f0-9]{64}$")) throw new InvalidOperationException("PORTAL_SESSION_SCOPE");
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaldarel", "a3-portal-sessions"); Directory.CreateDirectory(directory); return Path.Combine(directory, session + ".dpapi");
    }
    internal static CookieContainer Load(string session, string provider) {
        // A missing file yields an empty jar limited to 100 cookies, 50 per domain.
        var cookies = new CookieContainer(100, 50, CookieContainer.DefaultCookieLengthLimit); string file = PathFor(session); if (!System.IO.File.Exists(file)) return cookies;
        // The size is capped before decrypting.
        if (new FileInfo(file).Length > 131_072) throw new InvalidOperationException("PORTAL_SESSION_LIMIT");
        var stored = JsonSerializer.Deserialize<Stored>(Protect(System.IO.File.ReadAllBytes(file), false));
        if (stored is null || stored.Provider != provider || stored.Items.Length > 100 || stored.Until < DateTimeOffset.UtcNow) throw new InvalidOperationException("PORTAL_SESSION_EXPIRED");
        foreach (Item item in stored.Items) { string host = item.Domain.TrimStart('.'); if (!PortalTransport.Hosts[provider].Any(h => h == host || h.EndsWith("." + host, StringComparison.Ordinal)) || !host.EndsWith(".gov.br", StringComparison.Ordinal)) throw new InvalidOperationException("PORTAL_COOKIE_SCOPE"); cookies.Add(new Cookie(item.Name, item.Value, item.Path, item.Domain) { Secure = item.Secure, HttpOnly = item.HttpOnly, Expires = item.Expires }); }
        return cookies;
    }
    internal static void Save(string session, string provider, CookieContainer jar) {
        Item[] items = jar.GetAllCookies().Where(c => !c.Expired).Select(c => new Item(c.Name, c.Value, c.Domain, c.Path, c.Secure, c.HttpOnly, c.Expires)).ToArray();
        if (items.Length > 100) throw new InvalidOperationException("PORTAL_SESSION_LIMIT");
        // The session expires one hour from now, and the plaintext is capped at 64 KiB.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new Stored(provider, DateTimeOffset.UtcNow.AddHours(1), items));
        if (payload.Length > 65_536) throw new InvalidOperationException("PORTAL_SESSION_LIMIT");
        // The encrypted data goes to a uniquely named temporary file, which is then moved over the
        // target so the file is replaced whole.
        string file = PathFor(session), temporary = file + "." + Guid.NewGuid().ToString("N"); System.IO.File.WriteAllBytes(temporary, Protect(payload, true)); System.IO.File.Move(temporary, file, true);
    }
}
