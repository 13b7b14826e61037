/*
 * Runs the checks one at a time in list order, each on a pool thread, and gathers their results by
 * check Id. Cancellation propagates, while any other exception becomes a Fail result.
 */
namespace Link.Core.Checks;

/// <summary>Runs every check and reports each as it finishes.</summary>
public sealed class CheckRunner
{
    public CheckRunner(IReadOnlyList<ICheck> checks)
    {
        Checks = checks;
    }

    public IReadOnlyList<ICheck> Checks { get; }

    /// <param name="onResult">called once per check, as soon as its result is known.</param>
    public async Task<IReadOnlyDictionary<string, CheckResult>> RunAllAsync(
        CheckContext context,
        Action<ICheck, CheckResult>? onResult,
        CancellationToken cancellationToken)
    {
        // Drops the cached snapshot so the first check that reads the runtime takes a fresh one,
        // which later checks in this run then share.
        context.InvalidateRuntime();
        var results = new Dictionary<string, CheckResult>(this.Checks.Count);
        foreach (var check in this.Checks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CheckResult result;
            try { result = await Task.Run(() => check.RunAsync(context, cancellationToken), cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { result = CheckResult.Fail(Localization.L.T("check.error"), ex.Message); }
            // Two checks with the same Id keep only the later result.
            results[check.Id] = result;
            onResult?.Invoke(check, result);
        }
        return results;
    }

    /// <summary>
    /// Only Fail blocks, and an empty dictionary counts as clear.
    /// </summary>
    public static bool AllClear(IReadOnlyDictionary<string, CheckResult> results) =>
        results.Values.All(r => !r.Blocks);
}
