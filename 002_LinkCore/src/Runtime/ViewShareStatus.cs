namespace Link.Core.Runtime;

/// <summary>
/// One reading of the view share: its state, the phone's IP and the frame size.
/// </summary>
public sealed record ViewShareStatus(ViewShareState State, string PhoneIp, uint Width, uint Height);
