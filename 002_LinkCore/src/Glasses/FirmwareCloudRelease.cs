/*
 * Holds one firmware release as an immutable positional record: version text, latest and
 * forced-update flags, an optional release time and note, and download details for app, Dp and Osd
 * images.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace Link.Core.Glasses
{
    /// <summary>
    /// Checksum is the only parameter with a default, so it can be left out; every other value must
    /// be passed by position or by name.
    /// </summary>
    public sealed record FirmwareCloudRelease(
     string Version,
   string DisplayVersion,
  bool IsLatest,
     bool ForceUpdate,
    DateTime? ReleasedUtc,
     string? Note,
  string? AppUrl,
string? DpUrl,
             string? DpVersion,
            string? DpCrc,
   string? OsdUrl,
                    string? OsdVersion,
  string? Checksum = null);
}
