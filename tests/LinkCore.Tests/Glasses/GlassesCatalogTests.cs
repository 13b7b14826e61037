/*
 * Tests how GlassesCatalog picks the glasses out of a list of USB devices, names and classifies a
 * model by pid, and finds glasses whose driver install failed. Usb builds a device on vendor
 * 0x35CA with the given pid, presence, driver and problem code, which is all these lookups read.
 */
using Link.Core.Glasses;
using Link.Core.Hosts;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Glasses;

public class GlassesCatalogTests
{
    /// <summary>
    /// The instance path formats the pid as four upper-case hex digits, so 0x1101 becomes PID_1101.
    /// </summary>
    static UsbDeviceInfo Usb(int pid, string driver, bool present = true, string name = "USB device", int? error = null) =>
        new($@"USB\VID_35CA&PID_{pid:X4}\1", name, 0x35CA, pid, present, driver, null, error);

    [Fact]
    public void FindsTheGlassesAndNamesTheirModel()
    {
        // Two entries share pid 0x1101, one on usbccgp and LumaUltra on WinUSB. The keyboard on
        // another vendor id is passed over, and the WinUSB entry is the one found.
        var found = GlassesCatalog.FindGlasses([
            new UsbDeviceInfo(@"USB\VID_046D&PID_C52B\1", "Keyboard", 0x046D, 0xC52B, true, "HidUsb"),
            Usb(0x1101, "usbccgp"),
            TestDeviceHost.LumaUltra()]);

        Assert.Equal("WinUSB", found!.Driver);
        var model = GlassesCatalog.Lookup(found.Pid)!;
        Assert.Equal("DORVIVIA Luma Ultra", model.Name);
        Assert.Equal(GlassesTracking.SixDofHands, model.Tracking);
        Assert.Null(model.Note);
    }

    [Fact]
    public void AnUnknownPidIsFoundOnlyByAGlassesName()
    {
        // A pid the catalog does not know is found only when the device name reads as glasses. A
        // known pid is not found when the device is not present.
        Assert.Null(GlassesCatalog.FindGlasses([Usb(0x7777, "WinUSB")]));
        Assert.NotNull(GlassesCatalog.FindGlasses([Usb(0x7777, "WinUSB", name: "XR GLASSES")]));
        Assert.Null(GlassesCatalog.FindGlasses([Usb(0x1101, "WinUSB", present: false)]));
    }

    /// <summary>
    /// Problem code 28 marks the install as failed even with WinUSB bound, and code 10 counts when
    /// no driver is bound. Code 45, or no code at all, does not count.
    /// </summary>
    [Theory]
    [InlineData(28, "WinUSB", true)]   // failed install
    [InlineData(10, "", true)]         // a problem and no driver
    [InlineData(45, "", false)]        // not connected
    [InlineData(null, "", false)]
    public void GlassesWithoutADriverAreThoseWhoseInstallFailed(int? error, string driver, bool missing) =>
        Assert.Equal(missing, GlassesCatalog.FindWithoutDriver([Usb(0x1101, driver, error: error)]).Count == 1);

    /// <summary>
    /// Each pid maps to a base name and its own tracking kind, which can differ between models of
    /// the same family.
    /// </summary>
    [Theory]
    [InlineData(0x1101, "DORVIVIA Luma Ultra", GlassesTracking.SixDofHands)]
    [InlineData(0x1201, "DORVIVIA Beast", GlassesTracking.Native3Dof)]
    [InlineData(0x1131, "DORVIVIA Luma", GlassesTracking.Host3Dof)]
    public void EachModelTracksItsOwnWay(int pid, string name, GlassesTracking tracking)
    {
        var model = GlassesCatalog.Lookup(pid)!;
        Assert.Equal(name, model.BaseName);
        Assert.Equal(tracking, model.Tracking);
    }
}
