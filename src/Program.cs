/*
 * Handles one request per run. It reads a single stdin line, dispatches on action to a
 * certificate, fiscal or transport handler, and prints one JSON line with ok and result. On
 * failure it prints ok false with an error code and returns exit code 1. --self-test runs the
 * offline fixture suites instead.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;

internal static class Program {
    private static int Main(string[] args) {
        try {
            if (args.Length == 1 && args[0] == "--self-test") { SelfTest.Run(); Console.WriteLine(JsonSerializer.Serialize(new { recovery = RecoveryTests.Run(), events = EventTests.Run(), states = StateTests.Run(), portal = PortalTests.Run(), failures = 0 })); return 0; }
            string line = Console.ReadLine() ?? "";
            // Length is counted in characters before parsing. Missing or wrongly typed properties
            // throw and are reported like any other failure.
            if (line.Length > 8192) throw new InvalidOperationException("REQUEST_TOO_LARGE");
            using JsonDocument request = JsonDocument.Parse(line);
            JsonElement root = request.RootElement;
            string action = root.GetProperty("action").GetString() ?? "";
            object result = action switch {
                "inventory" => Certificates.Inventory(),
                "check" => Certificates.Check(root.GetProperty("thumbprint").GetString(), root.GetProperty("document").GetString(), root.TryGetProperty("parentWindow", out JsonElement parent) ? parent.GetString() : null),
                "prepare" => Fiscal.Prepare(root.GetProperty("model").GetString(), root.GetProperty("document").GetString(), root.GetProperty("uf").GetInt32(), root.GetProperty("environment").GetInt32(), root.GetProperty("nsu").GetString()),
                "collect" => ReadOnlyTransport.Collect(root),
                "collect_key" => ReadOnlyTransport.CollectRecovery(root),
                "event" => AuthorizedEventTransport.Execute(root),
                "state" => StateTransport.Execute(root),
                "portal" => PortalTransport.Execute(root),
                _ => throw new InvalidOperationException("COMMAND_NOT_ENABLED")
            };
            Console.WriteLine(JsonSerializer.Serialize(new { ok = true, result }));
            return 0;
        } catch (Exception ex) {
            if (args.Length == 1 && args[0] == "--self-test") Console.Error.WriteLine("Offline fixture failure: " + ex.Message);
            // Every exception, including a self-test failure, becomes a code through
            // ProviderErrors.Code in the same envelope. Self-test mode also writes the raw message
            // to stderr.
            string code = ProviderErrors.Code(ex);
            Console.WriteLine(JsonSerializer.Serialize(new { ok = false, error = code }));
            return 1;
        }
    }
}
