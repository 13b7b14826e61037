namespace Link.Core.Checks;

public sealed record CheckResult(CheckStatus Status, string Summary, string? Detail = null)
{
    public static CheckResult Pass(string summary, string? detail = null) => new(CheckStatus.Pass, summary, detail);
    public static CheckResult Warn(string summary, string? detail = null) => new(CheckStatus.Warn, summary, detail);
    public static CheckResult Fail(string summary, string? detail = null) => new(CheckStatus.Fail, summary, detail);
    public static CheckResult Info(string summary, string? detail = null) => new(CheckStatus.Info, summary, detail);

    /// <summary>
    /// Only Fail blocks; Warn, Info and Pass never do.
    /// </summary>
    public bool Blocks => Status == CheckStatus.Fail;
}

public sealed class CheckContext
{
    public CheckContext(Hosts.IDeviceHost host, LinkSettings settings)
    {
        Host = host;
        Settings = settings;
    }

    public Hosts.IDeviceHost Host { get; }
    public LinkSettings Settings { get; }
    /// <summary>
    /// The snapshot is read lazily on first use and cached until InvalidateRuntime is called.
    /// </summary>
    public Link.Core.Runtime.RuntimeSnapshot Runtime =>
        _runtime ??= new Link.Core.Runtime.RuntimeRegistry(Host).Read();

    /// <summary>Drops the cached runtime snapshot so the next read takes a fresh one.</summary>
    public void InvalidateRuntime() => _runtime = null;
    private Link.Core.Runtime.RuntimeSnapshot? _runtime;
    /// <summary>
    /// The default returns null despite the non-nullable type, so callers must handle null when
    /// this is not set.
    /// </summary>
    public Func<IReadOnlyList<Link.Core.Health.RuntimeClient>> RuntimeClients { get; set; } = () => null!;
    public Func<string?> LinkXrPage { get; set; } = () => null;
    public Func<CancellationToken, Task> EndLinkXrAsync { get; set; } = static _ => Task.CompletedTask;

    /// <summary>Whether Hub has handed the glasses to the desktop mirror. Lending is off by default.</summary>
    public Func<bool> GlassesLent { get; set; } = () => false;

    /// <summary>Take the glasses back. Returns true if the trust service
    /// actually went away; false otherwise.</summary>
    public Func<CancellationToken, Task<bool>> TakeGlassesBackAsync { get; set; } = static _ => Task.FromResult(false);
}

public interface ICheck
{
    string Id { get; }
    string Title { get; }

    /// <summary>Whether the check is meant for end users.</summary>
    bool ForEndUsers => false;

    /// <summary>Run check. Must not throw</summary>
    Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken);

    Task<CheckResult> FixAsync(CheckContext context, CancellationToken cancellationToken);

    /// <summary>Label for the fix, or null if there's no actionable fix.</summary>
    string? FixLabel { get; }
}

/// <summary>Convenience base: a fix runs <see cref="DoFixAsync"/>, then runs the check again.</summary>
public abstract class CheckBase : ICheck
{
    public abstract string Id { get; }
    public abstract string Title { get; }
    public abstract Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken);
    public virtual string? FixLabel => null;
    public virtual bool ForEndUsers => false;

    /// <summary>
    /// The result is always a fresh run of the check, so a fix that did nothing reports the same
    /// state as before.
    /// </summary>
    public async Task<CheckResult> FixAsync(CheckContext context, CancellationToken cancellationToken)
    {
        await DoFixAsync(context, cancellationToken).ConfigureAwait(false);
        // The fix may have changed the runtime, so the cached snapshot is dropped before the check
        // runs again.
        context.InvalidateRuntime();
        return await RunAsync(context, cancellationToken).ConfigureAwait(false);
    }

    protected virtual Task DoFixAsync(CheckContext context, CancellationToken cancellationToken) => Task.CompletedTask;
}
