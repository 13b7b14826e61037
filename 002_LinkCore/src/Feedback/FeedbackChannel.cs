using System.Threading;

namespace Link.Core.Feedback;

public sealed record FeedbackOutcome(
    FeedbackPackage Package,
    bool Delivered,
    string? Reference,
    string? SendError)
{
    /// <summary>The transport's failure object when one was thrown.</summary>
    public System.Exception? Error { get; init; }
}

/// <summary>
///     Where a feedback report is sent. <see cref="SubmitAsync" /> never throws: a missing transport, or one that is not
///     open yet, comes back as not delivered rather than as an exception, and any other failure comes back with its
///     message and exception.
/// </summary>
public static class FeedbackChannel
{
    /// <summary>
    ///     The deployed transport, read at call time. Null when this binary has no transport.
    /// </summary>
    public static IFeedbackTransport? Transport { get; set; } = CmsFeedbackTransport.TryCreate(Cloud.CloudKeys.Shared, Cloud.RegionResolver.Shared);

    /// <summary>
    /// The transport is passed in rather than read from Transport, so callers choose
    /// FeedbackChannel.Transport or another one.
    /// </summary>
    public static async Task<FeedbackOutcome> SubmitAsync(
        FeedbackPackage package,
        IFeedbackTransport? transport,
        CancellationToken ct = default)
    {
        if (transport is null)
        {
            return new FeedbackOutcome(package, false, null, null);
        }

        try
        {
            var reference = await transport.SendAsync(package, ct).ConfigureAwait(false);
            // A blank reference becomes null; any other is trimmed.
            return new FeedbackOutcome(package, true, string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(), null);
        }
        catch (FeedbackSendException e) when (e.Failure == FeedbackSendFailure.NotOpen)
        {
            // Not open yet is reported like having no transport: not delivered, with no error
            // message.
            return new FeedbackOutcome(package, false, null, null);
        }
        catch (Exception e)
        {
            // This also catches OperationCanceledException, so cancellation returns not delivered
            // instead of throwing.
            return new FeedbackOutcome(package, false, null, e.Message)
            {
                Error = e
            };
        }
    }
}
