/*
 * Plain data records carry a user's feedback form, the environment and glasses it came from,
 * attachment details and the result of packing it all into a local zip. FeedbackPackage can also
 * carry the original form and context through init-only properties, so a sender gets everything in
 * one object. FeedbackSendException tags a send failure with a category and an optional numeric
 * code.
 */
using System.Collections.Generic;

namespace Link.Core.Feedback
{
    /// <summary>用户填写的反馈。</summary>
    public sealed record FeedbackReport(
        FeedbackKind Kind,
        string Summary,
        string Description,
        string? Steps = null,
        FeedbackFrequency? Frequency = null,
        string? Email = null,
        IReadOnlyList<string>? Attachments = null);

    /// <summary>环境上下文。</summary>
    public sealed record FeedbackContext(
        string AppVersion,
        string Language,
        string RuntimeVersion,
        string Os,
        FeedbackGlasses Glasses);

    /// <summary>眼镜的标识。</summary>
    public sealed record FeedbackGlasses(
        string Pid,
        string Model,
        string Firmware);

    /// <summary>反馈附件。</summary>
    public sealed record FeedbackAttachment(
        string Path,
        string Name,
        long Bytes,
        bool Exists);

    /// <summary>本地打包的结果。</summary>
    public sealed record FeedbackPackage(
        string Id,
        string ZipPath,
        long ZipBytes,
        bool DiagnosticsIncluded,
        string? DiagnosticsError,
        IReadOnlyList<string> SkippedAttachments)
    {
        /// <summary>传入发送的原始表单。</summary>
        public FeedbackReport? Report { get; init; }

        /// <summary>
        /// Like Report, this is set only in an object initializer and stays null when the
        /// initializer leaves it out.
        /// </summary>
        public FeedbackContext? Context { get; init; }
    }

    /// <summary>发送失败的分类。</summary>
    public sealed class FeedbackSendException : System.Exception
    {
        /// <summary>
        /// The message and inner exception go to the base Exception, and the category and code are
        /// kept for callers to branch on.
        /// </summary>
        public FeedbackSendException(
            FeedbackSendFailure failure,
            string message,
            int? code = null,
            System.Exception? inner = null) : base(message, inner)
        {
            Failure = failure;
            Code = code;
        }

        public FeedbackSendFailure Failure { get; }

        /// <summary>
        /// This is null unless the thrower supplied a code.
        /// </summary>
        public int? Code { get; }
    }
}
