using System.Text.Json;

namespace Link.Core.Glasses;

/// <summary>Builds firmware-update reports for the DORVIVIA device-report API and picks the hosts they go to.</summary>
/// <remarks>
/// <para>
/// Reports are posted to <see cref="Path"/> on one of the report hosts. Each report
/// carries the device's product id and mode ("boot" for the boot PID, "app"
/// otherwise), the version it started from and the target versions.
/// </para>
/// <para>
/// Severity mapping: an apply that completed is <c>success</c>; one that fails or
/// is cancelled is <c>update_mcu_failed</c>, or <c>update_dp_failed</c> when the
/// display firmware was the part that failed.
/// </para>
/// </remarks>
public static class FirmwareReport
{
    public const string Path = "/api/v1/alog";

    /// <summary>The test report host.</summary>
    public const string TestHost = "cloud-test.dorvivia.dev";

    /// <summary>The main report host, used when the host list carries it.</summary>
    public const string MainHost = "cloud.dorvivia.dev";

    /// <summary>The product name sent with each report.</summary>
    public const string  ProductName = "DORVIVIA Luma Ultra XR Glasses";

    /// <summary>The report type for an entry's result; null when the result is not reported.</summary>
    public static string? TypeOf(FirmwareHistoryEntry e) => e.Result switch
    {
        "ok" or "unverified" or "replug-later" => "success",

        // A failure or cancel in the peripheral phase is a display failure,
        // in any other phase an MCU failure.
        "flash" or "cancelled" => e.Detail == "peripheral" ? "update_dp_failed" : "update_mcu_failed",
        "display" => "update_dp_failed",
        "mismatch" => "update_mcu_failed",
        _ => null,
    };

    public static FirmwareCloudClient.ReportItem? Build(
        FirmwareHistoryEntry e, string? fromDp, string liquidVersion)
    {
        // Results TypeOf maps to null (anything outside the known set) produce no report at all,
        // so callers must handle a null item.
        var type = TypeOf(e);
        if (type is null)
            return null;

        var info = new Dictionary<string, object?>
        {
            ["mode"] = FirmwarePackage.IsBootPid(e.Pid) ? "boot" : "app",
            ["productId"] = e.Pid,
            ["productName"] = ProductName,
            ["vendorId"] = GlassesCatalog.DorviviaVendorId,
            ["sn"] = "",
            ["psn"] = "",
            ["fwVersion"] = e.From ?? "",
            ["dpVersion"] = fromDp ?? "",
            ["downloadInfo"] = new Dictionary<string, object?>
            {
                ["verName"] = e.Target ?? "",
                ["dpVersion"] = e.TargetDp ?? "",
            },
            ["lastPid"] = e.Pid,
        };

        // null for a clean run.
        string? err = e.Result switch
        {
            "flash" => $"flash failed in the {e.Detail ?? "unknown"} phase",
            "cancelled" => $"cancelled in the {e.Detail ?? "unknown"} phase",
            "display" => $"display firmware reads {e.Detail ?? "?"} after the replug",
            "mismatch" => $"firmware reads {e.Detail ?? "?"} after the replug",
            _ => null,
        };
        // Only failure results carry lastError; a clean run leaves the key absent rather than
        // empty.
        if (err is not null) info["lastError"] = err;
        // For an ok result Detail holds the version read back after the update, reported as the
        // upgraded firmware version.
        if (e.Result == "ok" && e.Detail is not null)
            info["upgradedInfo"] = new Dictionary<string, object?> { ["fwVersion"] = e.Detail };

        // What client this is, and which build.
        info["client"] = "DORVIVIA Liquid";
        info["liquidVersion"] = liquidVersion;
        info["source"] = e.Source;
        info["result"] = e.Result;
        info["seconds"] = e.Seconds;
        // Stored time is normalised to UTC and formatted with the invariant culture, e.g. 2:05:09
        // PM UTC becomes 14:05:09Z, independent of the machine's locale.
        info["time"] = e.TimeUtc.ToUniversalTime()
            .ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        info["osType"] = "Windows";
        info["osVersion"] = Environment.OSVersion.Version.ToString();

        var body = new Dictionary<string, object?>
        {
            ["data"] = new Dictionary<string, object?>
            {
                ["info"] = info,
                ["type"] = type,
            },
        };
        var json = JsonSerializer.Serialize(body);
        // The item key combines product name and PID, e.g. "DORVIVIA Luma Ultra XR Glasses|<pid>",
        // so boot and app modes of one device keep separate keys.
        return new FirmwareCloudClient.ReportItem($"{ProductName}|{e.Pid}", json);
    }

    /// <summary>
    /// DORVIVIA_FW_REPORT=off|test|prod, else "test" when this exact EXE is a
    /// developer build, "prod" otherwise.
    /// </summary>
    public static string Mode(bool developerBuild)
    {
        // Only the exact words off, test or prod (any case, surrounding spaces ignored) override
        // the build default; any other value falls back as if unset.
        var v = Environment.GetEnvironmentVariable("DORVIVIA_FW_REPORT")
                    ?.Trim().ToLowerInvariant();
        if (v is "off" or "test" or "prod")
            return v;
        return developerBuild ? "test" : "prod";
    }

    /// <summary>
    /// Endpoints in priority order: the last good one from the list, then the
    /// main host, then whatever else the list offers. Only hosts the list
    /// carries are returned.
    /// </summary>
    public static IReadOnlyList<string> Hosts(string mode, string? lastListHost)
    {
        // Off yields an empty list so no report is sent; test always uses the test host alone.
        if (mode == "off")
            return [];
        if (mode == "test")
            return [TestHost];
        // In prod mode the order is: last good host, main host, then the rest of the client's
        // list; hosts not in that list (including a stale or null last host) are dropped and
        // duplicates collapse, so the main host appears once even when it was also the last good
        // one.
        return [.. new[] { lastListHost, MainHost }
            .Concat(FirmwareCloudClient.Hosts)
            .Where(h => h is not null && FirmwareCloudClient.Hosts.Contains(h))
            .Distinct()];
    }
}
