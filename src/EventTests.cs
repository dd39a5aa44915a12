/// <summary>
/// Self-checks for the manifestation event rules; returns how many checks passed and throws
/// EVENT_TEST_n at the first failure.
/// </summary>
internal static class EventTests
{
    /// <summary>
    /// Check counts before it tests, so EVENT_TEST_n names the nth check, with ExpectThrow calls
    /// included. A full pass returns 9.
    /// </summary>
    internal static int Run()
    {
        var checks = 0;
        void Check(bool value) { checks++; if (!value) { throw new Exception("EVENT_TEST_" + checks); } }
        // Any exception counts as the expected failure, not only InvalidOperationException.
        void ExpectThrow(Action action) { var failed = false; try { action(); } catch { failed = true; } Check(failed); }
        // This is 12:00 UTC, which the check below expects to see as 09:00:00-03:00 in dhEvento.
        var now = DateTimeOffset.Parse("2026-11-24T12:00:00Z");
        var key = "35261112345678000195550010000001231123456780";
        System.Text.Json.JsonElement Intent(string type, int environment = 1, string? justification = null, string? otherKey = null) => StateTests.ToJsonElement(justification is null ? new { document = "12345678000195", environment, key = otherKey ?? key, type } : new { document = "12345678000195", environment, key = otherKey ?? key, type, justification });
        var xml = AuthorizedEventTransport.Prepare(Intent("210210"), now);
        Check(xml.Contains("Id=\"ID210210" + key + "01\"") && xml.Contains("<chNFe>" + key + "</chNFe>") && xml.Contains("<tpEvento>210210</tpEvento>") && xml.Contains("<dhEvento>2026-11-24T09:00:00-03:00</dhEvento>"));
        // The operation-not-carried-out type with no justification must be refused.
        ExpectThrow(() => AuthorizedEventTransport.Prepare(Intent("210240"), now));
        // Replacing the model digits 20 and 21 with "65" must fail the NF-e model check.
        ExpectThrow(() => AuthorizedEventTransport.Prepare(Intent("210210", otherKey: key[..20] + "65" + key[22..]), now));
        // 110111 is not one of the four allowed types.
        ExpectThrow(() => AuthorizedEventTransport.Prepare(Intent("110111"), now));
        // Environment 3 is outside the allowed 1 and 2.
        ExpectThrow(() => AuthorizedEventTransport.Prepare(Intent("210210", 3), now));
        string Reply(string batch = "128", string eventKey = "") => "<retEnvEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\"><tpAmb>1</tpAmb><cStat>" + batch + "</cStat><retEvento><infEvento><tpAmb>1</tpAmb><cStat>135</cStat><chNFe>" + (eventKey == "" ? key : eventKey) + "</chNFe><tpEvento>210210</tpEvento><nProt>135260000000001</nProt></infEvento></retEvento></retEnvEvento>";
        var parsed = System.Text.Json.JsonSerializer.SerializeToElement(AuthorizedEventTransport.Parse(Reply(), 1, key, "210210"));
        Check(parsed.GetProperty("status").GetInt32() == 135 && parsed.GetProperty("protocol").GetString() == "135260000000001");
        // Changing only the key's last digit must fail the key match in Parse.
        ExpectThrow(() => AuthorizedEventTransport.Parse(Reply(eventKey: key[..43] + "1"), 1, key, "210210"));
        // A batch status of 215 instead of 128 must be rejected before any event is read.
        ExpectThrow(() => AuthorizedEventTransport.Parse(Reply("215"), 1, key, "210210"));
        // An entity declaration must stop the parse before anything is read.
        ExpectThrow(() => AuthorizedEventTransport.Parse("<!DOCTYPE x [<!ENTITY e SYSTEM 'file:///etc/passwd'>]>" + Reply(), 1, key, "210210"));
        return checks;
    }
}
