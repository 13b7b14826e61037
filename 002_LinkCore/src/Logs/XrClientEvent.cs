namespace Link.Core.Logs;

/// One change in the glasses SDK's client list. `Failure` is only present when a native
/// session was refused, with the service's own complaints attached.
public sealed record XrClientEvent(XrClientChange Change, int? ClientId, string? AppName, int? Pid,
    int? ActiveSessions, DateTime ArrivedUtc, XrSessionFailure? Failure = null,
    XrGpuUnsupported? Gpu = null);
