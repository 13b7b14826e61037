namespace Link.Core.Feedback;

/// <summary>What the report is about; steps and frequency belong to problems only.</summary>
public enum FeedbackKind { Problem, Suggestion, Other }

/// <summary>How often a reported problem happens.</summary>
public enum FeedbackFrequency { Always, Sometimes, Once }

/// <summary>Why a transport could not deliver a report.</summary>
public enum FeedbackSendFailure { NotOpen, Unreachable, Oversized, BadAnswer, SourceNotSupported, Refused }

/// <summary>Where a feedback package is delivered; returns the service's reference, if any.</summary>
public interface IFeedbackTransport
{
    Task<string> SendAsync(FeedbackPackage package, CancellationToken ct);
}
