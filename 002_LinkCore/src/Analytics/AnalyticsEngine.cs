using System.Text.Json.Nodes;

namespace Link.Core.Analytics;

/// Постановка событий в очередь и их отправка в PostHog (spec/events.md §2, §6).
///
/// Событие ставится в очередь немедленно; из очереди его достаёт цикл отправки:
/// обычные — пачкой по полсотни не реже чем раз в минуту, значимые — по пять не позже
/// чем через пять секунд. Сбой отправки — повтор с нарастающей паузой, события не теряются
/// ([Queue] хранит их до доставки или до истечения срока).
public sealed class AnalyticsEngine : IDisposable
{
    /// Обычные события уходят, когда их накопилось полсотни или прошла минута.
    public static readonly TimeSpan NormalDelay = TimeSpan.FromSeconds(60);

    /// Значимые события уходят, когда их накопилось пять или прошли пять секунд.
    public static readonly TimeSpan UrgentDelay = TimeSpan.FromSeconds(5);

    /// Первый повтор после неудачной отправки — через полминуты.
    public static readonly TimeSpan RetryMin = TimeSpan.FromSeconds(30);

    /// Дальше паузы между попытками растут вдвое до этого предела.
    public static readonly TimeSpan RetryMax = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Batch-size thresholds for the due check: a region is due once this many events are waiting.
    /// </summary>
    public const int NormalCount = 50;
    public const int UrgentCount = 5;

    /// Больше событий за один запрос не отправляется.
    public const int MaxBatch = 100;

    /// Сколько последних событий хранится в памяти.
    public const int RecentKeep = 200;

    private readonly AnalyticsOptions _o;
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();

    private readonly LinkedList<RecentEvent> _recent = new();
    private readonly HashSet<AnalyticsRegion> _noKeyLogged = [];

    private Task? _loop;
    private AnalyticsRegion? _region;
    private DateTime _retryAt = DateTime.MinValue;
    private int _failures;
    private TaskCompletionSource? _flush;
    private long _errors;

    public AnalyticsEngine(AnalyticsOptions options) => _o = options;

    /// Пока истинно, все новые события считаются значимыми.
    public bool UrgentSession { get; set; }

    /// Регион, определённый перед первой отправкой; null — ещё не определён.
    public AnalyticsRegion? Region => _region;

    /// Адреса и ключи обоих регионов.
    public AnalyticsEndpoints Endpoints => _o.Endpoints;

    /// Сколько событий отброшено с прошлого вызова; ноль — ничего.
    public long TakeDropped() => _o.Queue.TakeDropped();

    /// Сбоев за сеанс (загрузка, постановка, отправка). Отправка события ([Track]) от этого числа
    /// не зависит: она лишь добавляет событие в очередь.
    public long Errors => Interlocked.Read(ref _errors);

    /// Последние события от новых к старым.
    public IReadOnlyList<RecentEvent> Recent()
    {
        lock (_gate) return _recent.ToList();
    }

    /// Загружает очередь с диска и запускает цикл отправки.
    public void Start()
    {
        try
        {
            // A failed load is counted and the loop starts anyway with whatever the queue holds.
            _o.Queue.Load();
        }
        catch (Exception e) { Fail("load", e); }
        _loop = Task.Run(LoopAsync);
        Wake();
    }

    /// <summary>
    /// Ставит событие в очередь и будит отправку. События, которых нет в каталоге
    /// (spec/events.md §3), не отправляются: возвращается <c>false</c>, запись остаётся в логе
    /// и только в логе. Выключенная галка тоже даёт <c>false</c>.
    /// </summary>
    /// <param name="at">
    /// Момент, записанный в <c>timestamp</c>. Не задан — берётся <see cref="AnalyticsOptions.Clock"/>.
    /// </param>
    /// <param name="setOnce">
    /// Необязательные свойства PostHog-блока <c>$set_once</c> (spec/events.md §2.4).
    /// Обычный <c>$set</c>, если не передан, берётся из <see cref="AnalyticsOptions.PendingSet"/>.
    /// </param>
    /// <param name="sessionId">
    /// Сеанс события; null — из <see cref="AnalyticsOptions.SessionId"/>.
    /// </param>
    /// <param name="problem">
    /// Событие о неисправности (spec/events.md §9.3): такое попадает в группу значимых.
    /// </param>
    /// <param name="uuid">
    /// Заранее заданный идентификатор: строка, которая разбирается как GUID, ставится
    /// как идентификатор вместо генерации.
    /// </param>
    public bool Track(
        string name,
        JsonObject? props = null,
        JsonObject? @set = null,
        JsonObject? setOnce = null,
        DateTime? at = null,
        string? sessionId = null,
        bool problem = false,
        string? uuid = null)
    {
        try
        {
            if (!_o.Enabled()) return false;

            var dropped = new List<string>();
            var filtered = _o.Catalog.Filter(name, props, dropped);
            if (filtered is null)
            {
                _o.Log($"not in the event catalog, not sent: {name}");
                return false;
            }
            if (dropped.Count > 0 && _o.Verbose)
                _o.Log($"{name}: properties not in the catalog dropped: {string.Join(", ", dropped)}");

            // common_properties (spec/events.md §2.2), параметры события и сеанс.
            JsonObject properties = _o.CommonProperties();
            foreach (var (key, value) in filtered)
                properties[key] = value?.DeepClone();

            var currentSession = sessionId ?? _o.SessionId();
            if (currentSession is not null) properties["$session_id"] = currentSession;

            var pendingSet = @set ?? _o.PendingSet();
            if (pendingSet is { Count: > 0 }) properties["$set"] = pendingSet.DeepClone();
            if (setOnce is { Count: > 0 }) properties["$set_once"] = setOnce.DeepClone();

            var spec = _o.Catalog.Find(name);
            var time = (at ?? _o.Clock()).ToUniversalTime();
            // Заданный идентификатор берётся, только если строка разбирается как GUID.
            AnalyticsEvent e;
            // A supplied uuid is used only when it is non-empty, at most 64 characters and parses
            // as a GUID. It is then normalized to the hyphenated "D" form, and otherwise a
            // time-based UUIDv7 is generated.
            if (uuid is { Length: { } len }
                && len > 0
                && len <= 64
                && Guid.TryParse(uuid, out var pinned))
            {
                e = new AnalyticsEvent(
                    pinned.ToString("D"),
                    name,
                    time,
                    properties,
                    spec.Urgent || problem || UrgentSession) { Region = _region };
            }
            else
            {
                e = new AnalyticsEvent(
                    Uuid7.NewString(new DateTimeOffset(time)),
                    name,
                    time,
                    properties,
                    spec.Urgent || problem || UrgentSession) { Region = _region };
            }
            // When the queue refuses the event, it is neither remembered nor logged as tracked.
            if (!_o.Queue.Enqueue(e)) return false;

            Remember(e);
            _o.Log($"track {name} {filtered.ToJsonString()}");
            Wake();
            return true;
        }
        catch (Exception ex)
        {
            Fail($"track {name}", ex);
            return false;
        }
    }

    /// <summary>
    /// Снятие галки (spec/events.md §2.1): очередь и список последних событий очищаются.
    /// Включение будит отправку.
    /// </summary>
    public void OnEnabledChanged()
    {
        try
        {
            if (_o.Enabled())
            {
                Wake();
                return;
            }

            // Opting out deletes queued events instead of keeping them for later sending.
            if (_o.Queue.Count > 0)
                _o.Log($"reports off: {_o.Queue.Count} queued events deleted");
            _o.Queue.Clear();
            lock (_gate) _recent.Clear();
        }
        catch (Exception e) { Fail("enabled", e); }
    }

    /// Ждёт отправки всех событий очереди, но не дольше <paramref name="timeout"/>.
    /// Неотправленное остаётся в очереди.
    public async Task FlushAsync(TimeSpan timeout)
    {
        TaskCompletionSource flush;
        // Concurrent flush callers share one completion source. RunContinuationsAsynchronously
        // keeps their continuations off the send loop thread that completes it.
        lock (_gate) flush = _flush ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
        Wake();
        await Task.WhenAny(flush.Task, Task.Delay(timeout)).ConfigureAwait(false);
    }

    private void Wake()
    {
        // Release can race with Dispose or reach the semaphore's maximum; either way a wake is
        // redundant, so both exceptions are ignored.
        try { _wake.Release(); }
        catch (ObjectDisposedException) { }
        catch (SemaphoreFullException) { }
    }

    private async Task LoopAsync()
    {
        var stop = _stop.Token;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var wait = NextWait();
                // A zero wait skips the semaphore and pumps at once. A flush in progress, or a
                // region not yet resolved, yields zero here.
                if (wait != TimeSpan.Zero) await _wake.WaitAsync(wait, stop).ConfigureAwait(false);
                while (_wake.CurrentCount > 0) _wake.Wait(0);
                await PumpAsync(stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                Fail("send loop", e);
                try { await Task.Delay(RetryMin, stop).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    private bool Flushing
    {
        get { lock (_gate) return _flush is not null; }
    }

    private void CompleteFlush()
    {
        TaskCompletionSource? flush;
        lock (_gate) { flush = _flush; _flush = null; }
        flush?.TrySetResult();
    }

    /// Пока регион не определён, ждать нечего: его определяет отправка.
    private TimeSpan NextWait()
    {
        if (Flushing) return TimeSpan.Zero;
        if (!_o.Enabled() || _o.Queue.Count == 0) return Timeout.InfiniteTimeSpan;
        // Sending is what resolves the region, so with events queued and no region known the loop
        // pumps straight away.
        if (_region is null) return TimeSpan.Zero;

        var now = _o.Clock();
        DateTime? due = null;
        foreach (var region in new[] { AnalyticsRegion.Domestic, AnalyticsRegion.Overseas })
        {
            var (_, key) = _o.Endpoints.For(region);
            // A region without a key never counts toward the wait. Its events stay in the queue
            // and are not sent elsewhere.
            if (key is null) continue;
            if (Due(region, now))
            {
                due = now;
                break;
            }
            var urgent = _o.Queue.Oldest(e => e.Region == region && e.Urgent);
            var normal = _o.Queue.Oldest(e => e.Region == region);
            // Adding a delay to a null oldest timestamp gives null, which the next loop skips.
            DateTime?[] candidates =
            [
                urgent + UrgentDelay, normal + NormalDelay
            ];
            foreach (var candidate in candidates)
            {
                if (candidate is null) continue;
                var value = candidate.Value;
                if (due is null || value < due.Value) due = value;
            }
        }

        if (due is null) return Timeout.InfiniteTimeSpan;
        // While backing off, nothing is sent before _retryAt even if events are due earlier.
        if (_retryAt > due.Value) due = _retryAt;
        var wait = due.Value - now;
        // The 50 ms margin puts the wake slightly past the due moment, so Due's ">=" comparison
        // already holds when the pump runs.
        return wait <= TimeSpan.Zero ? TimeSpan.Zero : wait + TimeSpan.FromMilliseconds(50);
    }

    private bool Due(AnalyticsRegion r, DateTime now)
    {
        // Значимые уходят почти сразу, обычные — реже (spec/events.md §6).
        var urgent = _o.Queue.Peek(UrgentCount, e => e.Region == r && e.Urgent);
        // A region is due when UrgentCount urgent events are waiting, or when its oldest urgent
        // event is at least UrgentDelay old. The same test applies to all of the region's events
        // with NormalCount and NormalDelay.
        if (urgent.Count >= UrgentCount || (urgent.Count > 0 && now - urgent[0].TimestampUtc >= UrgentDelay))
            return true;

        var normal = _o.Queue.Peek(NormalCount, e => e.Region == r);
        return normal.Count >= NormalCount || (normal.Count > 0 && now - normal[0].TimestampUtc >= NormalDelay);
    }

    private async Task PumpAsync(CancellationToken stop)
    {
        if (!_o.Enabled())
        {
            CompleteFlush();
            return;
        }
        _o.Queue.Expire();
        if (_o.Queue.Count == 0)
        {
            CompleteFlush();
            return;
        }

        if (_region is null)
        {
            var (region, reason) = await _o.Region.ResolveAsync(stop).ConfigureAwait(false);
            _region = region;
            _o.Log($"region {(region == AnalyticsRegion.Domestic ? "domestic" : "overseas")} ({reason}), instance {_o.Endpoints.For(region).host}");
        }
        // Events queued before the region was known carry a null Region, so they are stamped here
        // before the per-region filters run.
        _o.Queue.StampRegion(_region.Value);

        // The flush state is captured once, so a flush requested during this pass is completed on
        // a later pass and not by this one.
        var flushing = Flushing;

        // Регионы независимы: пачка одного региона не ждёт отправки другого.
        foreach (var region in new[] { AnalyticsRegion.Domestic, AnalyticsRegion.Overseas })
        {
            var (endpoint, key) = _o.Endpoints.For(region);
            if (key is null)
            {
                if (_o.Queue.Any(e => e.Region == region) && _noKeyLogged.Add(region))
                    _o.Log($"no PostHog key for the {(region == AnalyticsRegion.Domestic ? "domestic" : "overseas")} instance yet: its events stay queued here (up to 7 days), never sent to the other instance");
                continue;
            }

            // This loop drains one region in batches of at most MaxBatch, stopping when a send
            // fails, when the backoff window is still open, or when the region is no longer due. A
            // flush ignores the due thresholds but still respects _retryAt.
            while (_o.Clock() >= _retryAt && (flushing || Due(region, _o.Clock())))
            {
                var batch = _o.Queue.Peek(MaxBatch, e => e.Region == region);
                if (batch.Count == 0) break;

                var (outcome, detail) = await _o.Client.SendAsync(endpoint, key, _o.DistinctId(), batch, _o.Clock(), stop).ConfigureAwait(false);
                var sent = batch.Select(e => e.Uuid).ToList();

                if (outcome == SendOutcome.Ok)
                {
                    _o.Queue.Remove(sent);
                    _failures = 0;
                    _retryAt = DateTime.MinValue;
                    MarkRecent(sent, "sent");
                    _o.Log($"sent {batch.Count} to {endpoint} ({detail})");
                }
                else if (outcome == SendOutcome.Drop)
                {
                    _o.Queue.Remove(sent);
                    _o.Queue.CountDropped(batch.Count);
                    MarkRecent(sent, "rejected");
                    _o.Log($"{endpoint} rejected {batch.Count} events, dropped: {detail}");
                }
                else
                {
                    _failures++;
                    // Backoff doubles from RetryMin per consecutive failure and is capped at
                    // RetryMax: 30 s, 60 s, 120 s, and so on until the 30-minute cap. The shift
                    // exponent is clamped at 10 so the tick value cannot overflow; 30 s << 10 is
                    // already far above the cap.
                    var retryAfter = TimeSpan.FromTicks(Math.Min(RetryMax.Ticks, RetryMin.Ticks << Math.Min(_failures - 1, 10)));
                    _retryAt = _o.Clock() + retryAfter;
                    _o.Log($"send to {endpoint} failed ({detail}), retry in {retryAfter.TotalSeconds:0} s");
                    break;
                }

                // A short batch means the region's queue held fewer than MaxBatch matching events,
                // so there is nothing left to send in another round.
                if (batch.Count < MaxBatch) break;
            }
        }

        // Completing the flush here does not mean the queue is empty: failures and missing keys
        // leave events behind, and the caller's timeout covers that case.
        if (flushing) CompleteFlush();
    }

    private void Remember(AnalyticsEvent e)
    {
        lock (_gate)
        {
            // The newest event goes first and the list is trimmed to RecentKeep from the oldest
            // end.
            _recent.AddFirst(new RecentEvent(e.Uuid, e.Event, e.TimestampUtc, e.Properties.ToJsonString()));
            while (_recent.Count > RecentKeep) _recent.RemoveLast();
        }
    }

    private void MarkRecent(IReadOnlyCollection<string> uuids, string status)
    {
        var set = uuids.ToHashSet(StringComparer.Ordinal);
        lock (_gate)
        {
            foreach (var r in _recent)
                if (set.Contains(r.Uuid)) r.Status = status;
        }
    }

    private void Fail(string what, Exception e)
    {
        Interlocked.Increment(ref _errors);
        // Logging failures are swallowed so that error reporting can never throw out of a catch
        // block.
        try { _o.Log($"{what} failed: {e.GetType().Name}: {e.Message}"); }
        catch { }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waiting for the loop is capped at one second so Dispose cannot hang on an in-flight
        // send.
        try { _loop?.Wait(TimeSpan.FromSeconds(1)); } catch { }
        _stop.Dispose();
        _wake.Dispose();
    }

    /// Запись о недавнем событии для показа; статус меняется по итогу отправки.
    public sealed record RecentEvent(string Uuid, string Event, DateTime TimestampUtc, string Properties)
    {
        public string Status { get; set; } = "queued";
    }
}
