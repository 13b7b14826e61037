/*
 * Immutable records holding GPU details, check results and one runtime session failure; nullable
 * fields allow values that may be absent.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Win32;

namespace Link.Core.Reports;

public sealed record GpuFact(string Name, string Driver, long? VramBytes);

public sealed record CheckFact(string Id, string Status, string Summary);

public sealed record RuntimeSessionFailure(long? EpochMs, int? Code, bool FirmwareWarning, bool WindowPath, bool CompositorInit, IReadOnlyList<string> Evidence);
