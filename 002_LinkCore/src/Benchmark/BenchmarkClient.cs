using System.Net.Sockets;

namespace Link.Core.Benchmark;

/// <summary>
/// Tiny line-protocol client for the device-side <c>audio-benchmark</c>. Open-close per
/// command; never binds. The device-side server handles both <c>START</c>/<c>STOP</c>
/// and <c>STATUS</c> on the same port — we do not need a persistent connection.
///
/// <para>Why short reply timeouts: <c>STATUS</c> is the polling tick (2/sec) and must
/// return immediately; if the device didn't accept the connection we want to know
/// fast so the UI flips to "off" instead of freezing. <c>START</c>/<c>STOP</c> block
/// for many seconds, so they get a long timeout.</para>
///
/// <para>Survives the device not listening: every method returns null / false on
/// connection failure rather than throwing.</para>
/// </summary>
public sealed class BenchmarkClient
{
    public static readonly TimeSpan LongReplyTimeout = TimeSpan.FromSeconds(190);
    public static readonly TimeSpan ShortReplyTimeout = TimeSpan.FromSeconds(5);

    public BenchmarkClient(int port) {
        Port = port;
    }

    public int Port { get; }

    /// <summary>
    /// Open a TCP connection, write <paramref name="command"/> + "\n", read one reply
    /// line, return it. Returns null on timeout / refused / cancelled — callers
    /// should treat this as "device not listening right now" and degrade to offline.
    /// </summary>
    public async Task<string?> SendAsync(
        string command, TimeSpan replyTimeout, CancellationToken cancellationToken
    ) {
        // The linked source cancels on either the caller's token or the reply timeout, so one
        // token bounds connect, write and read together.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(replyTimeout);
        var ct = cts.Token;

        using var tcp = new TcpClient();
        try {
            // Always connects to loopback; a refused or timed-out connect lands in the catch and
            // yields null.
            await tcp.ConnectAsync(System.Net.IPAddress.Loopback, Port, ct).ConfigureAwait(false);
            await using var stream = tcp.GetStream();
            using var reader = new StreamReader(stream);
            await using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            // AutoFlush sends the command at once, so the server sees the newline-terminated line
            // before we start waiting for the reply.
            await writer.WriteLineAsync(command.AsMemory(), ct).ConfigureAwait(false);
            var reply = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // A closed connection with no reply line returns an empty string, not null, so callers
            // can tell "answered nothing" from "not reachable".
            return reply ?? "";
        }
        catch {
            // Timeout, connection refused, cancellation —
            // all surface as "device not listening / not answering".
            return null;
        }
    }

    /// <summary>
    /// True if a quick TCP connect to the port succeeds. Used to paint the header dot
    /// without risking the longer operation timeout. Bounded to ~500ms total.
    /// </summary>
    public async Task<bool> IsListeningAsync(CancellationToken cancellationToken) {
        try {
            using var tcp = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Fixed 500 ms cap, independent of the reply timeouts, so the listening check stays
            // quick even when the caller's token never fires.
            cts.CancelAfter(TimeSpan.FromMilliseconds(500));
            await tcp.ConnectAsync(System.Net.IPAddress.Loopback, Port, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch {
            // Any failure, including the caller's own cancellation, reads as not listening.
            return false;
        }
    }
}
