/*
 * Turns hardware-accelerated GPU scheduling off and reports on it in two separate ways. For the
 * switch, TurnOffAsync asks RuntimeSwitcher to relaunch this host with the single argument
 * TurnOffArg. In that relaunched process, IsInvocation recognizes the argument and Execute writes
 * the registry value and returns an exit code. IsSwitchedOff reads the same value back. The D3DKMT
 * probe runs at most once per process through a Lazy and names the first NVIDIA adapter whose caps
 * bit is set, or returns null.
 */
using System.Runtime.InteropServices;
using System.Security;
using Link.Core.Runtime;

namespace Link.Core.Health;

// Switches hardware-accelerated GPU scheduling off. The setting lives
// under HKLM, so an elevated invocation of this host sets the value once
// (HwSchMode = 1) and exits.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class HagsSwitch
{
	public const string TurnOffArg = "--turn-off-hags";

	private const string GraphicsDriversKey =
		  @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";

	private const uint KMTQAITYPE_ADAPTERREGISTRYINFO = 8;
	private const uint KMTQAITYPE_ADAPTERTYPE = 15;
	private const uint KMTQAITYPE_PHYSICALADAPTERDEVICEIDS = 31;
	private const uint KMTQAITYPE_WDDM_2_9_CAPS = 75;

	private const uint D3DKMT_ADAPTER_FLAG_SOFTWARE_DEVICE = 0x4;
	private const uint D3DKMT_ADAPTER_FLAG_INDIRECT_DISPLAY_DEVICE = 0x40;
	private const uint VendorIdNvidia = 0x10DE;
	private const string Nvidia = "NVIDIA";

	/// <summary>
	/// Only an exact, case-sensitive single argument matches, so any extra argument makes this
	/// false.
	/// </summary>
	public static bool IsInvocation(string[] args) =>
		args.Length == 1 && args[0] == TurnOffArg;

	// Returns the process exit code: 0 on success, 5 when access is
	// denied, 1 on any other failure.
	public static int Execute()
	{
		try
		{
			// A missing key is turned into an access-denied exception, so Execute returns 5 for it
			// rather than 1.
			using var key = Microsoft.Win32.Registry.LocalMachine
				.OpenSubKey(GraphicsDriversKey, writable: true)
				?? throw new UnauthorizedAccessException();
			key.SetValue("HwSchMode", 1, Microsoft.Win32.RegistryValueKind.DWord);
			return 0;
		}
		catch (Exception e) when (e is UnauthorizedAccessException or SecurityException) { return 5; }
		catch { return 1; }
	}

	// The registry value is the ground truth.
	public static bool IsSwitchedOff()
	{
		try
		{
			using var key = Microsoft.Win32.Registry.LocalMachine
				.OpenSubKey(GraphicsDriversKey);
			// Only a value that reads back as the int 1 counts. A missing key, a missing value,
			// another type or any other number, such as 0 or 2, all give false.
			return key?.GetValue("HwSchMode") is int v && v == 1;
		}
		catch { return false; }
	}

	// Asks the runtime switcher to run an elevated instance of this host
	// with the turn-off argument.
	public static Task<(bool Success, string Notice)> TurnOffAsync(CancellationToken ct) =>
		RuntimeSwitcher.RequestAsync([ TurnOffArg ], ct);

	// ---- adapter-level probe (D3DKMT, gdi32) ----
	// Enumerates every adapter, skips software and indirect-display ones,
	// keeps those with the NVIDIA vendor id whose WDDM 2.9 caps report
	// HAGS enabled, and names the first such adapter.

	// Cached for the life of the process.
	private static readonly Lazy<string?> s_nvidiaWithHagsOn =
		new(QueryNvidiaGpuWithHagsOn);

	public static string? NvidiaGpuWithHagsOn() => s_nvidiaWithHagsOn.Value;

	private static string? QueryNvidiaGpuWithHagsOn()
	{
		try
		{
			var enumerate = new D3DKMT_ENUMADAPTERS2();
			// The first call leaves pAdapters zero and is used only to learn the adapter count. An
			// error status or a zero count ends the probe with null.
			if (D3DKMTEnumAdapters2(ref enumerate) != 0
				|| enumerate.NumAdapters == 0)
				return null;

			var adapters = new D3DKMT_ADAPTERINFO[enumerate.NumAdapters];
			// The array is pinned so the garbage collector cannot move it while gdi32 fills it. It
			// is unpinned right after the second call because the results then live in the managed
			// array.
			var pinned = GCHandle.Alloc(adapters, GCHandleType.Pinned);
			try
			{
				enumerate.pAdapters = pinned.AddrOfPinnedObject();
				if (D3DKMTEnumAdapters2(ref enumerate) != 0)
					return null;
			}
			finally { pinned.Free(); }

			string? nvidia = null;
			for (int i = 0; i < (int)enumerate.NumAdapters; ++i)
			{
				var handle = adapters[i].hAdapter;
				try
				{
					if (nvidia is not null)
						continue;

					uint type = 0;
					// The mask is 0x4 | 0x40 = 0x44, so an adapter with either flag set is
					// skipped. A failed query also skips the adapter.
					if (Query(handle, KMTQAITYPE_ADAPTERTYPE, ref type) != 0
						|| (type & (D3DKMT_ADAPTER_FLAG_SOFTWARE_DEVICE
							| D3DKMT_ADAPTER_FLAG_INDIRECT_DISPLAY_DEVICE)) != 0)
						continue;

					var ids = new D3DKMT_QUERY_DEVICE_IDS();
					if (Query(handle,
						KMTQAITYPE_PHYSICALADAPTERDEVICEIDS,
						ref ids) != 0
						|| ids.VendorID != VendorIdNvidia)
						continue;

					uint caps = 0;
					// This tests bit 2 (value 4). For example, caps 0x5 gives (5 >> 2) & 1 = 1 and
					// the adapter is kept, while caps 0x3 gives 0 and it is skipped.
					if (Query(handle, KMTQAITYPE_WDDM_2_9_CAPS, ref caps) != 0
						|| ((caps >> 2) & 1u) == 0)
						continue;

					var reg = new D3DKMT_ADAPTERREGISTRYINFO();
					// The fixed "NVIDIA" name is used when the registry-info query fails or
					// returns a blank adapter string.
					nvidia = Query(handle,
							KMTQAITYPE_ADAPTERREGISTRYINFO, ref reg) == 0
						&& !string.IsNullOrWhiteSpace(reg.AdapterString)
						? reg.AdapterString : Nvidia;
				}
				finally
				{
					var close = new D3DKMT_CLOSEADAPTER { hAdapter = handle };
					D3DKMTCloseAdapter(ref close);
				}
			}
			return nvidia;
		}
		catch (Exception e)
			when (e is DllNotFoundException or EntryPointNotFoundException)
		{
			// Only a missing gdi32 or a missing export is turned into null. Any other exception
			// escapes from the probe.
			return null;
		}
	}

	/// <summary>
	/// Query copies data into an unmanaged buffer of T's marshalled size and passes that pointer
	/// and size to the driver. It copies the result back only when the status is 0, so on failure
	/// the caller's value is left unchanged. The buffer is freed in every case.
	/// </summary>
	private static int Query<T>(uint adapter, uint type, ref T data)
		where T : struct
	{
		int size = Marshal.SizeOf<T>();
		var pData = Marshal.AllocHGlobal(size);
		try
		{
			// The caller's value is copied in first, so input fields such as PhysicalAdapterIndex
			// (0 from new()) reach the driver.
			Marshal.StructureToPtr(data, pData, fDeleteOld: false);
			var query = new D3DKMT_QUERYADAPTERINFO
			{
				hAdapter = adapter,
				Type = type,
				pPrivateDriverData = pData,
				PrivateDriverDataSize = (uint)size
			};
			int status = D3DKMTQueryAdapterInfo(ref query);
			if (status == 0)
				data = Marshal.PtrToStructure<T>(pData);
			return status;
		}
		finally { Marshal.FreeHGlobal(pData); }
	}

	/// <summary>
	/// Field order and sizes must match the native layout, because Marshal.SizeOf and the pinned
	/// array rely on them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct D3DKMT_ADAPTERINFO
	{
		public uint hAdapter;
		public uint LuidLow;
		public int LuidHigh;
		public uint NumOfSources;
		public int bPrecisePresentRegionsPreferred;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct D3DKMT_ADAPTERREGISTRYINFO
	{
		/// <summary>
		/// Each field is an inline buffer of 260 UTF-16 characters, so the struct marshals as 4 ×
		/// 260 × 2 = 2080 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string AdapterString;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string BiosString;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string DacType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string ChipType;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct D3DKMT_CLOSEADAPTER
	{
		public uint hAdapter;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct D3DKMT_ENUMADAPTERS2
	{
		public uint NumAdapters;
		public IntPtr pAdapters;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct D3DKMT_QUERYADAPTERINFO
	{
		public uint hAdapter;
		public uint Type;
		public IntPtr pPrivateDriverData;
		public uint PrivateDriverDataSize;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct D3DKMT_QUERY_DEVICE_IDS
	{
		public uint PhysicalAdapterIndex;
		public uint VendorID;
		public uint DeviceID;
		public uint SubVendorID;
		public uint SubSystemID;
		public uint RevisionID;
		public uint BusType;
	}

	// gdi32.dll exports these.
	[DllImport("gdi32.dll")]
	private static extern int D3DKMTEnumAdapters2(ref D3DKMT_ENUMADAPTERS2 data);

	[DllImport("gdi32.dll")]
	private static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER data);

	[DllImport("gdi32.dll")]
	private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO data);
}
