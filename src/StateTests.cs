/// <summary>
/// Self-checks StateTransport with a fixed clock and a key built in place, returning how many
/// checks passed and throwing on the first one that fails.
/// </summary>
internal static class StateTests
{
    internal static int Run()
    {
        var checks = 0;
        var now = DateTimeOffset.Parse("2026-11-24T12:00:00Z");
        var document = "12345678000195";
        // The 43-character body starts with 35, carries the document at offsets 6 to 19 and 65 at
        // offsets 20 and 21, which is the shape ValidKey's pattern demands.
        var body = "352611" + document + "65001000000123112345678";
        var sum = 0; var weight = 2;
        for (var i = 42; i >= 0; i--)
        {
            sum += (body[i] - '0') * weight;
            weight = weight == 9 ? 2 : weight + 1;
        }
        // Same check-digit rule as ValidKey: when the remainder is 0 or 1 the difference is 11 or
        // 10, and the digit becomes 0.
        var rest = sum % 11; var digit = 11 - rest;
        var key = body + (digit > 9 ? 0 : digit).ToString();
        void Check(bool value)
        {
            checks++;
            // The exception message carries the ordinal of the failing check, so STATE_TEST_5
            // points to the fifth Check call.
            if (!value)
            {
                throw new Exception("STATE_TEST_" + checks);
            }
        }
        void ExpectThrow(Action action)
        {
            var failed = false;
            // Any exception type counts as the expected failure.
            try { action(); } catch { failed = true; }
            Check(failed);
        }
        Check(StateTransport.ValidKey(key, document));
        Check(!StateTransport.ValidKey(key, "99999999000199"));
        // Replacing the last digit with a different one must break the check digit while the rest
        // of the key stays well formed.
        Check(!StateTransport.ValidKey(key[..43] + (key[43] == '0' ? '1' : '0'), document));
        var list = StateTransport.Prepare(ToJsonElement(new { provider = "sp_nfce", document = document, environment = 1, type = "list", from = "2026-11-23T00:00", to = "2026-11-24T08:59" }), now);
        Check(list.Service == "NFCeListagemChaves");
        Check(StateTransport.Envelope(list).Contains("soap-envelope"));
        var download = StateTransport.Prepare(ToJsonElement(new { provider = "sp_nfce", document = document, environment = 1, type = "download", key = key }), now);
        Check(download.Service == "NFCeDownloadXML");
        Check(download.Xml.Contains(key));
        ExpectThrow(() => StateTransport.Prepare(ToJsonElement(new { provider = "sp_nfce", document = document, environment = 2, type = "download", key = key }), now));
        ExpectThrow(() => StateTransport.Prepare(ToJsonElement(new { provider = "arbitrary", document = document, environment = 1, type = "download", key = key }), now));
        ExpectThrow(() => StateTransport.Prepare(ToJsonElement(new { provider = "sp_nfce", document = document, environment = 1, type = "emitir", key = key }), now));
        // The clock is 12:00 UTC, which is 09:00 at the fixed three-hour-behind offset Prepare
        // uses, so an end of 10:01 lies in the future; the accepted list above ends at 08:59.
        ExpectThrow(() => StateTransport.Prepare(ToJsonElement(new { provider = "sp_nfce", document = document, environment = 1, type = "list", from = "2026-11-24T10:00", to = "2026-11-24T10:01" }), now));
        // A start in early 2025 lies more than 100 days before the clock.
        ExpectThrow(() => StateTransport.Prepare(ToJsonElement(new { provider = "sp_nfce", document = document, environment = 1, type = "list", from = "2025-01-01T00:00", to = "2026-11-24T08:00" }), now));
        ExpectThrow(() => StateTransport.Prepare(ToJsonElement(new { provider = "sp_nfce", document = document, environment = 1, type = "list", from = "2026-11-24T08:00", to = "2026-11-23T08:00" }), now));
        ExpectThrow(() => StateTransport.Prepare(ToJsonElement(new { provider = "sp_nfce", document = document, environment = 1, type = "list", from = "<xml/>", to = "2026-11-23T08:00" }), now));
        Check(StateTransport.Status("<retNfceDownloadXML xmlns=\"http://www.portalfiscal.inf.br/nfe\"><cStat>200</cStat></retNfceDownloadXML>", "retNfceDownloadXML") == "200");
        Check(StateTransport.Status("<retNfceDownloadXML xmlns=\"urn:wrong\"><cStat>200</cStat></retNfceDownloadXML>", "retNfceDownloadXML") == "");
        ExpectThrow(() => StateTransport.Status("<!DOCTYPE x [<!ENTITY e SYSTEM 'file:///C:/windows/win.ini'>]><x>&e;</x>", "retNfceDownloadXML"));
        return checks;
    }
    internal static System.Text.Json.JsonElement ToJsonElement(object o)
    {
        return System.Text.Json.JsonSerializer.SerializeToElement(o);
    }
}
