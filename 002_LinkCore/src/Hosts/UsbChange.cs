namespace Link.Core.Hosts;

/// <summary>One arrival or one removal of a USB device, with its time in UTC.</summary>
public sealed record UsbChange( int Vid, int Pid, bool Arrived, DateTime Utc );
