namespace Link.Core.Logs;

/// One change in the glasses SDK's client list. `Failure` is only present when a native
/// session was refused, with the service's own complaints attached.
public sealed record XrClientEvent(XrClientChange Change, int? ClientId, string? AppName, int? Pid,
    int? ActiveSessions, DateTime ArrivedUtc, XrSessionFailure? Failure = null,
    XrGpuUnsupported? Gpu = null);

/// What the service's Vulkan device needed and didn't have: the GPU named on the launch line
/// and the extension it lacked, when the log gave them before "Failed to create Vulkan device".
public sealed record XrGpuUnsupported(string? GpuName, string? MissingExtension);
