/*
 * Keeps a single process-wide OpenXR instance on the runtime named by a manifest. It loads the
 * runtime library directly and creates the instance on a thread-pool task. EnsureAsync starts or
 * joins that one task. Release either tears the instance down or, while the task runs, leaves a
 * flag that Connect honours when it finishes. Once connected, a timer calls Poll to drain runtime
 * events and fetch the adapter LUID. The instance handle, timer, flags and pause mutex change only
 * under _gate, and StateChanged reports each visible change.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Link.Core.Runtime;

/// <summary>One shared OpenXR instance on the active runtime, created on demand and handed back by
/// its owners through Release(). When the runtime supports the D3D11 extension, the instance also
/// reports the adapter LUID the runtime renders on.</summary>
[SupportedOSPlatform("windows")]
public sealed class RuntimeConnection
{
    /// <summary>
    /// The one shared connection; the private constructor stops other code from making a second.
    /// </summary>
    public static RuntimeConnection Instance { get; } = new();

    /// <summary>Set when Release() arrives while a connection attempt is still running.</summary>
    private bool _releaseRequested;

    /// <summary>
    /// Connecting covers the whole attempt on the thread-pool task; Failed keeps its message in
    /// Error until the next attempt or Release clears it through SetState.
    /// </summary>
    public enum ConnectionState { Idle, Connecting, Connected, Failed }

    public ConnectionState State { get; private set; }
    /// <summary>
    /// Text of the form "high,low" from Native.GetAdapterLuid; null until a timer tick finds one,
    /// and again after every Disconnect.
    /// </summary>
    public string? AdapterLuid { get; private set; }
    public string? Error { get; private set; }

    /// <summary>The user lent the glasses to another app. EnsureAsync does not connect while this
    /// is set.</summary>
    public bool Paused { get; private set; }

    /// <summary>
    /// Instance handle from xrCreateInstance; zero means no live instance, which Poll and
    /// Disconnect both check.
    /// </summary>
    private ulong _instance;
    /// <summary>
    /// The running attempt, shared by every EnsureAsync call until Connect clears it under the
    /// lock; while it is non-null, Release defers instead of tearing down.
    /// </summary>
    private Task<bool>? _connecting;
    /// <summary>
    /// Created by the first attempt that finds the library and kept afterwards, so later attempts
    /// reuse it even if manifestPath names another library.
    /// </summary>
    private Native? _native;
    private System.Threading.Timer? _poll;
    /// <summary>
    /// Exists only while Paused; it is created unowned, so the presence of the named object is the
    /// signal, and disposing it on resume drops this process's handle.
    /// </summary>
    private System.Threading.Mutex? _lent;   // a named mutex, so other processes can see that the
                                             // glasses are lent.
    private readonly object _gate = new();

    /// <summary>
    /// Raised on whichever thread makes the change (the SetPaused caller, the Connect task or the
    /// timer thread), and in most cases while _gate is held.
    /// </summary>
    public event Action? StateChanged;

    private RuntimeConnection() { }

    /// <summary>Marks the glasses as lent to another app, or takes them back.</summary>
    public void SetPaused(bool paused)
    {
        lock (_gate)
        {
            // Repeating the current value changes nothing and raises no event.
            if (Paused == paused)
            {
                return;
            }

            Paused = paused;
            if (paused)
            {
                _lent = new System.Threading.Mutex(initiallyOwned: false, RuntimeInfo.GlassesLentMutexName);
            }
            else
            {
                _lent?.Dispose();
                _lent = null;
            }
        }

        StateChanged?.Invoke();
    }

    /// <summary>Tries to take the connection. Returns true once it is Connected, and false when
    /// paused, when the attempt failed, or when it did not finish within the timeout.</summary>
    public async Task<bool> EnsureAsync(string? manifestPath, TimeSpan timeout)
    {
        Task<bool> attempt;
        lock (_gate)
        {
            // Connected is tested before Paused, so a live connection is still reported while
            // paused; pausing does not drop it.
            if (State == ConnectionState.Connected)
            {
                return true;
            }

            if (Paused)
            {
                return false;
            }

            // A new call cancels any Release made during the current attempt, since the caller
            // wants the connection again.
            _releaseRequested = false;
            // Only the first caller starts an attempt; later callers wait on the same task, and
            // the manifestPath they pass is ignored.
            _connecting ??= Task.Run(() => Connect(manifestPath));
            attempt = _connecting;
        }

        // The timeout only bounds this wait, and the attempt keeps running. Example: a 5 s timeout
        // against a 7 s attempt returns false here, then the attempt still reaches Connected and a
        // later call returns true.
        var timedOut = await Task.WhenAny(attempt, Task.Delay(timeout)).ConfigureAwait(false) != attempt;
        // Result cannot block here, because the attempt has already completed when it wins
        // WhenAny.
        return !timedOut && attempt.Result;
    }

    public void Release()
    {
        lock (_gate)
        {
            if (_connecting is not null)
            {
                // A connection attempt is in flight. Honour the release at its end.
                _releaseRequested = true;
                return;
            }
            // With nothing in flight, the instance, timer and LUID are dropped and the state goes
            // to Idle, raising StateChanged only if it was something else.
            Disconnect(ConnectionState.Idle, null);
        }
    }

    /// <summary>
    /// Runs on the thread-pool task. Loading and instance creation happen outside the lock, so a
    /// slow runtime does not hold up other calls; the outcome is applied afterwards under the lock.
    /// </summary>
    private bool Connect(string? manifestPath)
    {
        SetState(ConnectionState.Connecting, null);
        string? error = null;
        var instance = 0UL;
        try
        {
            // A missing manifest, a manifest without a library, or a library path that does not
            // exist all end as the same not-found error.
            var dll = OpenXrManifest.TryLoad(manifestPath)?.LibraryPath;
            if (dll is null || !File.Exists(dll))
            {
                error = "runtime DLL not found (" + manifestPath + ")";
            }
            else
            {
                _native ??= Native.Load(dll);
                var result = _native.CreateInstance(out instance);
                // Negative OpenXR results are failures; success codes are zero or positive.
                if (result < 0)
                {
                    error = $"xrCreateInstance {result}";
                }
            }
        }
        catch (Exception ex) { error = ex.Message; }

        lock (_gate)
        {
            // Cleared in both outcomes, so the next EnsureAsync starts a fresh attempt, for
            // example a retry after Failed.
            _connecting = null;
            if (error is not null)
            {
                SetState(ConnectionState.Failed, error);
                return false;
            }
            // Stored before the release check so that Disconnect finds and destroys the new
            // instance.
            _instance = instance;
            if (_releaseRequested)
            {
                _releaseRequested = false;
                // A Release arrived mid-attempt: the new instance is destroyed at once and the
                // waiting EnsureAsync calls get false.
                Disconnect(ConnectionState.Idle, null);
                return false;
            }
            // Watch for instance loss and pick up the adapter LUID once the runtime reports it.
            _poll = new System.Threading.Timer(
                _ => Poll(),
                null,
                TimeSpan.FromMilliseconds(200),
                TimeSpan.FromSeconds(2));

            // The timer's first Poll runs about 200 ms after it is armed, then every 2 s, and it
            // waits on _gate until this block exits.
            SetState(ConnectionState.Connected, null);
            return true;
        }
    }

    /// <summary>
    /// Timer callback on a thread-pool thread; holding _gate keeps it from overlapping Connect's
    /// final block, Release or another tick.
    /// </summary>
    private void Poll()
    {
        lock (_gate)
        {
            // A tick already queued when Disconnect ran finds no instance and does nothing.
            if (_native is null || _instance == 0)
            {
                return;
            }

            int result, type;
            // Drains every queued event on each tick; only the runtime's queue-empty result ends
            // the loop normally.
            while ((result = _native.PollEvent(_instance, out type)) != Native.XR_EVENT_UNAVAILABLE)
            {
                if (result < 0 || type == Native.XR_TYPE_EVENT_DATA_INSTANCE_LOSS_PENDING)
                {
                    // The runtime went away: drop our half-open connection instead of trusting it.
                    Disconnect(ConnectionState.Idle, null);
                    return;
                }
            }

            // Read the adapter LUID until the runtime reports one.
            if (AdapterLuid is null)
            {
                // Asked on each tick until a value comes back; a headless instance always yields
                // null, so the request repeats every 2 s for as long as the connection lasts.
                var luid = _native.GetAdapterLuid(_instance);
                if (luid is not null)
                {
                    AdapterLuid = luid;
                    StateChanged?.Invoke();
                }
            }
        }
    }

    /// <summary>
    /// Shared teardown for Release, a deferred release and instance loss, always called with _gate
    /// held. The timer goes first, and any tick already queued finds _instance zero.
    /// </summary>
    private void Disconnect(ConnectionState next, string? error)
    {
        _poll?.Dispose();
        _poll = null;
        AdapterLuid = null;
        if (_instance != 0)
        {
            // A failing destroy is ignored so that teardown still reaches the state change.
            try { _native?.DestroyInstance(_instance); } catch { }
            _instance = 0;
        }
        // Avoids a duplicate event when the state already matches, e.g. a Release while Idle.
        if (State != next)
        {
            SetState(next, error);
        }
    }

    /// <summary>
    /// Every state change passes through here, and it clears Error unless a new one is given.
    /// </summary>
    private void SetState(ConnectionState state, string? error)
    {
        State = state;
        Error = error;
        StateChanged?.Invoke();
    }

    /// <summary>The runtime's C API, reached through its own negotiation entry point rather than
    /// the OpenXR loader, so no API layer sits in between. The library is loaded once and kept for
    /// the app's lifetime.</summary>
    private sealed class Native
    {
        /// <summary>
        /// Non-error xrPollEvent result meaning the event queue is empty; it ends Poll's loop.
        /// </summary>
        public const int XR_EVENT_UNAVAILABLE = 4;
        public const int XR_TYPE_EVENT_DATA_INSTANCE_LOSS_PENDING = 17;
        private const int XR_TYPE_INSTANCE_CREATE_INFO = 3, XR_TYPE_EVENT_DATA_BUFFER = 16;
        private const int XR_LOADER_INTERFACE_STRUCT_LOADER_INFO = 1;
        private const int XR_LOADER_INTERFACE_STRUCT_RUNTIME_REQUEST = 3;
        // XrEventDataBuffer: type, next and 4000 bytes of payload.
        private const int EventBufferSize = 4016;

        private readonly GetInstanceProcAddrFn _gipa;
        private readonly CreateInstanceFn _create;
        private DestroyInstanceFn? _destroy;
        private PollEventFn? _poll;
        private const int XR_ERROR_EXTENSION_NOT_PRESENT = -9;
        private const int XR_TYPE_SYSTEM_GET_INFO = 4;
        private const int XR_FORM_FACTOR_HEAD_MOUNTED_DISPLAY = 1;
        private const int XR_TYPE_GRAPHICS_REQUIREMENTS_D3D11_KHR = 1000027002;

        /// <summary>The extension that lets the instance report its D3D11 adapter.</summary>
        private const string D3D11Extension = "XR_KHR_D3D11_enable";

        /// <summary>
        /// One unmanaged event buffer reused by every PollEvent call, so polls must not overlap;
        /// Poll's lock keeps them apart.
        /// </summary>
        private readonly nint _event = Marshal.AllocHGlobal(EventBufferSize);

        /// <summary>
        /// Packs a version in the OpenXR 64-bit form: major in the top 16 bits, minor in the next
        /// 16, patch in the low 32. MakeVersion(1, 0, 0) is 1 &lt;&lt; 48 = 281474976710656.
        /// </summary>
        private static ulong MakeVersion(ulong major, ulong minor, ulong patch)
            => (major << 48) | (minor << 32) | patch;

        /// <summary>
        /// Only xrCreateInstance is looked up here, with a zero instance handle; the other
        /// functions need a created instance.
        /// </summary>
        private Native(GetInstanceProcAddrFn gipa)
        {
            _gipa = gipa;
            _create = Get<CreateInstanceFn>(gipa, 0, "xrCreateInstance");
        }

        /// <summary>
        /// Negotiates with the runtime library directly. The loader-info struct states which
        /// interface and API versions this side accepts, and the runtime fills the request struct
        /// with its own versions and its xrGetInstanceProcAddr pointer.
        /// </summary>
        public static Native Load(string libraryPath)
        {
            var lib = NativeLibrary.Load(libraryPath);
            var negotiate = Marshal.GetDelegateForFunctionPointer<NegotiateFn>(
                NativeLibrary.GetExport(lib, "xrNegotiateLoaderRuntimeInterface"));
            var info = new NegotiateLoaderInfo
            {
                StructType = XR_LOADER_INTERFACE_STRUCT_LOADER_INFO,
                StructVersion = 1,
                StructSize = (nuint)Marshal.SizeOf<NegotiateLoaderInfo>(),
                MinInterfaceVersion = 1,
                MaxInterfaceVersion = 1,
                MinApiVersion = MakeVersion(1, 0, 0),
                MaxApiVersion = MakeVersion(1, 1023, 4095)
            };
            var request = new NegotiateRuntimeRequest
            {
                StructType = XR_LOADER_INTERFACE_STRUCT_RUNTIME_REQUEST,
                StructVersion = 1,
                StructSize = (nuint)Marshal.SizeOf<NegotiateRuntimeRequest>()
            };
            var result = negotiate(ref info, ref request);
            // A zero pointer counts as failure even with a success code, since nothing else can be
            // looked up without it. The exception reaches Connect's catch and becomes Error.
            if (result < 0 || request.GetInstanceProcAddr == 0)
            {
                throw new InvalidOperationException($"xrNegotiateLoaderRuntimeInterface {result}");
            }
            return new Native(Marshal.GetDelegateForFunctionPointer<GetInstanceProcAddrFn>(request.GetInstanceProcAddr));
        }

        /// <summary>
        /// Builds a one-element pointer array, the form the create info takes for its
        /// extension-name list.
        /// </summary>
        private static nint MakeList(nint item)
        {
            var array = Marshal.AllocHGlobal(nint.Size);
            Marshal.WriteIntPtr(array, item);
            return array;
        }

        public int CreateInstance(out ulong instance)
        {
            // Try with the D3D11 extension and fall back to a headless instance: runtimes without
            // the extension reject its name outright.
            var result = CreateInstance(out instance, d3d11: true);
            // Only the not-present error triggers the headless retry; any other failure is
            // returned unchanged.
            if (result == XR_ERROR_EXTENSION_NOT_PRESENT)
            {
                result = CreateInstance(out instance, d3d11: false);
            }
            return result;
        }

        /// <summary>The LUID of the adapter the runtime renders on, or null when this instance is
        /// headless or the runtime does not name one.</summary>
        public string? GetAdapterLuid(ulong instance)
        {
            // _d3d11 reflects the instance created last, so a headless fallback always answers
            // null.
            if (!_d3d11)
            {
                return null;
            }
            try
            {
                // Resolved on first use against the current instance and cached, so later
                // instances reuse the same delegates.
                _getSystem ??= Get<GetSystemFn>(_gipa, instance, "xrGetSystem");
                _getD3D11Requirements ??= Get<GetD3D11RequirementsFn>(_gipa, instance, "xrGetD3D11GraphicsRequirementsKHR");

                var info = new SystemGetInfo { Type = XR_TYPE_SYSTEM_GET_INFO, FormFactor = XR_FORM_FACTOR_HEAD_MOUNTED_DISPLAY };
                if (_getSystem(instance, ref info, out var system) < 0)
                {
                    return null;
                }

                // The LUID is returned high part first, so high 0 and low 0x1234 give "0,4660".
                var requirements = new GraphicsRequirementsD3D11 { Type = XR_TYPE_GRAPHICS_REQUIREMENTS_D3D11_KHR };
                if (_getD3D11Requirements(instance, system, ref requirements) < 0)
                {
                    return null;
                }
                // A zero LUID names no adapter.
                return requirements.AdapterLuidLow == 0 && requirements.AdapterLuidHigh == 0
                    ? null
                    : $"{requirements.AdapterLuidHigh},{requirements.AdapterLuidLow}";
            }
            catch
            {
                // Any failure, including a lookup that throws in Get, gives null instead of
                // breaking the timer tick.
                return null;
            }
        }

        /// <summary>
        /// Requests API 1.0.0; the extension list points at the static one-entry list only when
        /// d3d11 is true.
        /// </summary>
        private int CreateInstance(out ulong instance, bool d3d11)
        {
            var info = new InstanceCreateInfo
            {
                Type = XR_TYPE_INSTANCE_CREATE_INFO,
                ApplicationInfo = new ApplicationInfo
                {
                    ApplicationName = "DORVIVIA Liquid Hub",
                    ApplicationVersion = 1,
                    EngineName = "DORVIVIA Liquid Hub",
                    EngineVersion = 1,
                    ApiVersion = MakeVersion(1, 0, 0)
                },
                EnabledExtensionCount = d3d11 ? 1u : 0u,
                EnabledExtensionNames = d3d11 ? D3D11ExtensionList : 0
            };
            // On failure, _d3d11 and the cached functions keep the values the last successful
            // creation set.
            var result = _create(ref info, out instance);
            if (result < 0)
            {
                return result;
            }
            _d3d11 = d3d11;
            // Looked up from the first successful instance and reused for every later one.
            _destroy ??= Get<DestroyInstanceFn>(_gipa, instance, "xrDestroyInstance");
            _poll ??= Get<PollEventFn>(_gipa, instance, "xrPollEvent");
            return result;
        }

        /// <summary>
        /// Does nothing if no instance was ever created, because _destroy is then still null.
        /// </summary>
        public void DestroyInstance(ulong instance) => _destroy?.Invoke(instance);

        /// <summary>Only instance-loss events need reading: this instance drives no session, so there is
        /// nothing else for it to observe.</summary>
        public int PollEvent(ulong instance, out int type)
        {
            // Resets the header on each call: the type becomes the generic event buffer and the
            // next pointer at offset 8 is cleared; the runtime then overwrites the type with the
            // event it delivers.
            Marshal.WriteInt32(_event, XR_TYPE_EVENT_DATA_BUFFER);
            Marshal.WriteIntPtr(_event, 8, 0);
            // Poll only calls this with a non-zero instance, which means a successful
            // CreateInstance has already set _poll.
            var result = _poll!(instance, _event);
            type = Marshal.ReadInt32(_event);
            return result;
        }

        /// <summary>
        /// Resolves one function by name; a negative result or a null pointer throws with the name
        /// and the result code.
        /// </summary>
        private static T Get<T>(GetInstanceProcAddrFn gipa, ulong instance, string name) where T : Delegate
        {
            var result = gipa(instance, name, out var function);
            if (result < 0 || function == 0)
            {
                throw new InvalidOperationException($"xrGetInstanceProcAddr({name}) {result}");
            }
            return Marshal.GetDelegateForFunctionPointer<T>(function);
        }

        /// <summary>
        /// ANSI copies of the extension name and its list, allocated once and shared by every
        /// instance creation.
        /// </summary>
        private static readonly nint D3D11ExtensionName = Marshal.StringToHGlobalAnsi(D3D11Extension);
        private static readonly nint D3D11ExtensionList = MakeList(D3D11ExtensionName);

        private bool _d3d11;
        private GetSystemFn? _getSystem;
        private GetD3D11RequirementsFn? _getD3D11Requirements;

        /// <summary>
        /// Fields follow the C struct order, with both names held in fixed 128-character inline
        /// buffers.
        /// </summary>
        private struct ApplicationInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string ApplicationName;
            public uint ApplicationVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string EngineName;
            public uint EngineVersion;
            public ulong ApiVersion;
        }

        /// <summary>
        /// The LUID is split as in the Windows LUID type: unsigned low part, signed high part.
        /// </summary>
        private struct GraphicsRequirementsD3D11
        {
            public int Type;
            public nint Next;
            public uint AdapterLuidLow;
            public int AdapterLuidHigh;
            public int MinFeatureLevel;
        }

        /// <summary>
        /// No API layers are requested, so the layer count and the layer-name pointer stay zero.
        /// </summary>
        private struct InstanceCreateInfo
        {
            public int Type;
            public nint Next;
            public ulong CreateFlags;
            public ApplicationInfo ApplicationInfo;
            public uint EnabledApiLayerCount;
            public nint EnabledApiLayerNames;
            public uint EnabledExtensionCount;
            public nint EnabledExtensionNames;
        }

        private struct NegotiateLoaderInfo
        {
            public int StructType;
            public uint StructVersion;
            public nuint StructSize;
            public uint MinInterfaceVersion;
            public uint MaxInterfaceVersion;
            public ulong MinApiVersion;
            public ulong MaxApiVersion;
        }

        /// <summary>
        /// Filled in by the runtime during negotiation; only GetInstanceProcAddr is read
        /// afterwards.
        /// </summary>
        private struct NegotiateRuntimeRequest
        {
            public int StructType;
            public uint StructVersion;
            public nuint StructSize;
            public uint RuntimeInterfaceVersion;
            public ulong RuntimeApiVersion;
            public nint GetInstanceProcAddr;
        }

        private struct SystemGetInfo
        {
            public int Type;
            public nint Next;
            public int FormFactor;
        }

        /// <summary>
        /// Winapi means stdcall on 32-bit Windows and the platform default on 64-bit, matching how
        /// OpenXR functions are declared there.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int CreateInstanceFn(ref InstanceCreateInfo createInfo, out ulong instance);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int DestroyInstanceFn(ulong instance);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetD3D11RequirementsFn(ulong instance, ulong systemId, ref GraphicsRequirementsD3D11 requirements);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetInstanceProcAddrFn(
            ulong instance, [MarshalAs(UnmanagedType.LPStr)] string name, out nint function);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetSystemFn(ulong instance, ref SystemGetInfo getInfo, out ulong systemId);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int NegotiateFn(ref NegotiateLoaderInfo loaderInfo, ref NegotiateRuntimeRequest runtimeRequest);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int PollEventFn(ulong instance, nint eventData);
    }
}
