/*
 * Checks that the service log's folder can be created. If the log file exists, it must open for
 * reading; if not, the folder must accept a new file. Any exception along the way becomes a
 * warning with the folder and the error message, not a failure.
 */
using Link.Core.Localization;

namespace Link.Core.Checks;

/// <summary>The service log file: does it exist, can it be opened, how big is it.</summary>
public sealed class LogWritableCheck : CheckBase
{
    public override string Id    => "log.writable";
    public override string Title => L.T("check.log.title");

    public override Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken)
    {
        var path = LinkPaths.ServiceLog;
        var dir  = Path.GetDirectoryName(path)!;

        try
        {
            Directory.CreateDirectory(dir);

            if (File.Exists(path))
            {
                // Sharing ReadWrite and Delete lets the open succeed while another process holds
                // the log for writing. The size is whole KiB, so a 1500-byte log shows 1.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                  FileShare.ReadWrite | FileShare.Delete);
                return Task.FromResult(CheckResult.Pass(L.F("check.log.size", stream.Length / 1024), path));
            }

            // No log file yet: probe that the folder is writable.
            var probe = Path.Combine(dir, ".link-probe");
            // Writing and deleting a throwaway file is the writability test; either step throwing
            // lands in the warning below.
            File.WriteAllText(probe, "");
            File.Delete(probe);

            return Task.FromResult(CheckResult.Pass(L.T("check.log.empty"), dir));
        }
        catch (Exception ex)
        {
            return Task.FromResult(CheckResult.Warn(L.T("check.log.inaccessible"), $"{dir}\n{ex.Message}"));
        }
    }
}
