namespace Link.Core.Health;

// One client as the runtime last observed it: its name, whether it is in
// the foreground, and whether the connection is the host's own.
public sealed record RuntimeClient(string Name, bool Foreground,
	bool Ours = false);
