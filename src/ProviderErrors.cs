using System.Text.RegularExpressions;

/// <summary>
/// Maps any failure to the one code written on stdout, so no raw exception text leaves the process.
/// </summary>
internal static class ProviderErrors
{
    internal static string Code(Exception error) => error switch
    {
        InvalidOperationException known when Regex.IsMatch(known.Message, "^[A-Z0-9_]+$") => known.Message,
        HttpRequestException or TimeoutException or TaskCanceledException => "PROVIDER_UNAVAILABLE",
        _ => "PROVIDER_ERROR"
    };
}
