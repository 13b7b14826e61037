using Link.Core.Health;
using Link.Core.Localization;

namespace Link.Core.Checks;

/// <summary>
/// Other XR apps that could affect the benchmark.
/// </summary>
public sealed class XrAppsCheck : CheckBase
{
    // Reflects this check's last run only. The fix does not rely on it and looks the page up again:
    // Link may have opened something else between the check and the fix.
    private volatile bool _linkPage;

    public XrAppsCheck() { }

    public override string Id      => "xr.apps";
    public override string Title   => L.T("check.xrApps.title");
    /// <summary>
    /// The label follows the latest run: it offers closing the page only when that run saw one,
    /// otherwise just a recheck.
    /// </summary>
    public override string FixLabel => _linkPage ? L.T("check.xrApps.fix") : L.T("check.recheck");

    public override Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken)
    {
        var page = context.LinkXrPage();
        _linkPage = page is not null;

        // A null client list is read as no other apps. Our own clients are excluded, and names are
        // deduplicated so several instances of one app appear once.
        var others = context.RuntimeClients()?
            .Where(c => !c.Ours)
            .Select(c => c.Name)
            .Distinct()
            .ToList() ?? [];

        // Both problems can apply together; each adds its own headline part and detail line so
        // neither hides the other.
        if (page is null && others.Count == 0)
            return Task.FromResult(CheckResult.Pass(L.T("check.xrApps.none")));

        var problems = new List<string>();
        var details  = new List<string>();

        if (page is not null)
        {
            problems.Add(L.F("check.xrApps.linkPage", page));
            details.Add(L.T("check.xrApps.linkPageDetail"));
        }

        if (others.Count > 0)
        {
            problems.Add(L.F("check.xrApps.others", string.Join(L.T("health.client.separator"), others)));
            details.Add(L.T("check.xrApps.othersDetail"));
        }

        return Task.FromResult(CheckResult.Warn(
            string.Join(L.T("check.xrApps.joiner"), problems),
            string.Join("\n", details)));
    }

    /// <summary>
    /// The page is looked up again here rather than trusting the flag, since it may have closed
    /// since the check ran.
    /// </summary>
    protected override Task DoFixAsync(CheckContext context, CancellationToken cancellationToken)
    {
        // If the page has gone, there is nothing left to do.
        if (context.LinkXrPage() is null) return Task.CompletedTask;
        return context.EndLinkXrAsync(cancellationToken);
    }
}
