using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

/// <summary>
/// Keeps one run at a time on a token's key, and while held sets the caller's window as the owner
/// of the providers' PIN dialogs on Windows.
/// </summary>
internal static class InteractiveOwner
{
    private const int PP_CLIENT_HWND = 1;
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool CryptSetProvParam(nint provider, int parameter, ref nint data, int flags);

    internal static IDisposable Acquire(X509Certificate2 certificate, JsonElement request)
    {
        return Acquire(certificate, request.TryGetProperty("parentWindow", out var parent) && parent.ValueKind == JsonValueKind.String ? parent.GetString() : null);
    }

    internal static IDisposable Acquire(X509Certificate2 certificate, string? parentWindow)
    {
        var mutex = new Mutex(false, "FC_A3_" + certificate.Thumbprint);
        try
        {
            // Another run holding the same token is waited for, up to 60 seconds.
            if (!mutex.WaitOne(TimeSpan.FromSeconds(60))) { throw new InvalidOperationException("CERTIFICATE_BUSY"); }
        }
        catch (AbandonedMutexException) { }
        catch { mutex.Dispose(); throw; }
        // A missing, non-numeric or zero handle sets no owner window, as OpenForPrompt does.
        nint window = 0;
        if (OperatingSystem.IsWindows() && uint.TryParse(parentWindow, out uint hwnd) && hwnd != 0)
        {
            window = IntPtr.Size == 8 ? new IntPtr(hwnd) : new IntPtr(unchecked((int)hwnd));
            CryptSetProvParam(0, PP_CLIENT_HWND, ref window, 0);
        }
        return new Owner(mutex, window != 0);
    }

    private sealed class Owner(Mutex mutex, bool windowSet) : IDisposable
    {
        public void Dispose()
        {
            if (windowSet) { nint none = 0; CryptSetProvParam(0, PP_CLIENT_HWND, ref none, 0); }
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
