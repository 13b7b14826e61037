namespace Link.Core.Hosts;

/// <summary>One USB device: its instance id, name, vendor and product ids, presence, driver, and
/// where known its revision and error code.</summary>
public sealed record UsbDeviceInfo(
    string InstanceId,
    string Name,
    int Vid,
    int Pid,
    bool Present,
    string Driver,
    int? Revision = null,
    int? ErrorCode = null );
