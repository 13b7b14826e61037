/*
 * Describes an official test app; IsBenchmark is true for the device-benchmark kind.
 */
namespace Link.Core.Benchmark;

/// <summary>An official test app.</summary>
public sealed record OfficialApp(string Id, string Name, TestAppKind Kind, string BundledDir,
    IReadOnlyList<string> InputNames = null)
{
    public bool IsBenchmark => Kind == TestAppKind.DeviceBenchmark;
}
