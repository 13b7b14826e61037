namespace Link.Core.Health;
/// <summary>
/// Automatic one-button repair policy. It owns only process memory: no disk writes, one action at a
/// time, and two total attempts per connected episode. A healthy state durable for 30 seconds clears
/// that episode.
/// </summary>
public sealed class RuntimeRecoveryPolicy {
  /// <summary>
  /// Guards every field below; Observe, TryBegin, Complete and Waiting may run on different
  /// threads.
  /// </summary>
  private readonly object _gate = new();
  private int _attempts;
  private bool _active;
  private DateTime _next = DateTime.MinValue;
  private DateTime? _healthySince;
  /// <summary>True once both automatic attempts have been spent in the current episode.</summary>
  public bool Exhausted { get { lock (_gate) return _attempts >= 2; } }
  /// <summary>See-and-fix codes that map to a UI remediation. <c>not-recording</c> is deliberately
  /// excluded: it fires whenever no app process exists (which includes every launch), so treating
  /// it as recoverable would run the pair and window repair against normal idle states. Cable
  /// codes are excluded: they require a human plugging something in.</summary>
  public static bool Recoverable(string code) => code is "service-crashed" or "service-duplicate"
    or "not-attached" or "browser-holds" or "runtime-stuck" or "session-failed" or "status-read-failed";
  /// <summary>Feeds the current health code. A disconnect resets the attempt budget; a healthy state
  /// held for 30 seconds with no repair in flight restores it.</summary>
  public void Observe(string code, DateTime now, bool connected) {
    lock (_gate) {
      // Unplugging ends the episode, so the next connect starts with a full budget of two
      // attempts.
      if (!connected) { _attempts = 0; _healthySince = null; return; }
      var healthy = code is "ready" or "in-xr" or "app-in-xr" or "integrated-port" or "no-discrete-port"
        or "firmware-old" or "hags-on" or "windows-10";
      if (healthy) {
        // Keeps the first healthy timestamp; any unhealthy code in between resets it to null, so
        // the 30 seconds must be continuous.
        _healthySince ??= now;
        // An in-flight repair blocks the reset, so a healthy code reported mid-repair cannot
        // refill the budget.
        if (!_active && now - _healthySince >= TimeSpan.FromSeconds(30)) _attempts = 0;
      } else _healthySince = null;
    }
  }
  /// <summary>Starts a repair attempt when the glasses are connected, nothing blocks it, no attempt is
  /// in flight, the code is recoverable, the budget is not spent and the retry gate has opened.</summary>
  public bool TryBegin(string code, DateTime now, bool connected, bool blocked) {
    lock (_gate) {
      // Attempts are counted here, not on Complete, so a repair that never completes still uses up
      // budget.
      if (!connected || blocked || _active || !Recoverable(code) || _attempts >= 2 || now < _next) return false;
      _attempts++; _active = true; return true;
    }
  }
  /// <summary>Close the in-flight attempt and open the retry gate.</summary>
  public void Complete(DateTime now) { lock (_gate) { _active = false; _next = now.AddSeconds(10); } }
  /// <summary>True while a repair is outstanding, queued, or eligible to start. The supervisor waits in
  /// this state instead of clearing the repair queue mid-repair.</summary>
  public bool Waiting(string code, DateTime now, bool connected, bool blocked) {
    // Once the budget is spent, this stays true only until the retry gate opens after the last
    // Complete.
    lock (_gate) return !blocked && connected && (_active || (Recoverable(code) && (_attempts < 2 || now < _next)));
  }
}
