using System.Runtime.InteropServices;

namespace Link.Core.Hosts;

// Reports the system's suspend and automatic-resume transitions to the
// host through a powrprof callback subscription; the subscription is
// released on Dispose. PBT_APMRESUMEAUTOMATIC is the resume that happened
// with no user presence.
public sealed class SuspendResume : IDisposable
{
    /// <summary>
    /// Only the callback form of subscription is used, so the parameters struct must carry a
    /// function pointer rather than a window handle.
    /// </summary>
    private const uint DeviceNotifyCallback = 2;
    private const uint PbtApmSuspend = 4;
    private const uint PbtApmResumeAutomatic = 18;

    /// <summary>
    /// The delegate is held in a field so the garbage collector cannot reclaim it while native code
    /// still holds its function pointer; dropping this field would leave a dangling callback.
    /// </summary>
    private readonly Callback _callback;
    private IntPtr _handle;

    public SuspendResume(Action<bool> onChange)
    {
        _callback = (_, type, _) =>
        {
            // onChange receives true on suspend and false on automatic resume; every other power
            // event is ignored.
            if (type == PbtApmSuspend)
                onChange(true);
            else if (type == PbtApmResumeAutomatic)
                onChange(false);
            return 0;
        };

        var parameters = new SubscribeParameters
        {
            Callback = Marshal.GetFunctionPointerForDelegate(_callback)
        };
        // A nonzero return is a failure code, and the handle is then cleared so Dispose does not
        // unregister anything.
        if (PowerRegisterSuspendResumeNotification(DeviceNotifyCallback,
                ref parameters, out _handle) != 0)
            // A host that cannot subscribe simply gets no notifications.
            _handle = IntPtr.Zero;
    }

    // DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS: the callback and its context.
    private struct SubscribeParameters
    {
        public IntPtr Callback;
        public IntPtr Context;
    }

    // PDEVICE_NOTIFY_CALLBACK_ROUTINE = DWORD(WINAPI)(PVOID, DWORD, LPVOID)
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint Callback(IntPtr context, uint type, IntPtr setting);

    [DllImport("powrprof.dll", EntryPoint = "PowerRegisterSuspendResumeNotification")]
    private static extern uint PowerRegisterSuspendResumeNotification(
        uint flags, ref SubscribeParameters recipient, out IntPtr handle);

    [DllImport("powrprof.dll", EntryPoint = "PowerUnregisterSuspendResumeNotification")]
    private static extern uint PowerUnregisterSuspendResumeNotification(IntPtr handle);

    public void Dispose()
    {
        // Clearing the handle after unregistering makes a second Dispose a no-op.
        if (_handle != IntPtr.Zero)
            PowerUnregisterSuspendResumeNotification(_handle);
        _handle = IntPtr.Zero;
    }
}
