namespace Link.Core.Hosts;

/// <summary>One process: what a diagnostic shows and a single-instance decision is made on.</summary>
public sealed record ProcessInfo
{
    /// <summary>
    /// Threads defaults to -1 and ParentPid to null, so hosts that do not ask the OS for these can
    /// leave them out.
    /// </summary>
    public ProcessInfo(
        int Pid,
        string Name,
        DateTime? StartTime,
        int Threads = -1,
        int? ParentPid = default )
    {
        this.Pid = Pid;
        this.Name = Name;
        this.StartTime = StartTime;
        // -1 means not asked for, which tells it apart from a real count.
        this.Threads = Threads;
        this.ParentPid = ParentPid;
    }

    public int Pid { get; init; }
    public string Name { get; init; }

    public DateTime? StartTime { get; init; }

    /// <summary>This process's thread count, or -1 where the OS was not asked for it.</summary>
    public int Threads { get; init; }

    /// <summary>The parent process's pid where the OS was asked for it.</summary>
    public int? ParentPid { get; init; }

    /// <summary>
    /// Hand-written to match the constructor, so "var (pid, name, start, threads, parent) = info"
    /// still works; a new property must be added here too.
    /// </summary>
    public void Deconstruct( out int Pid, out string Name, out DateTime? StartTime, out int Threads, out int? ParentPid )
    {
        Pid = this.Pid;
        Name = this.Name;
        StartTime = this.StartTime;
        Threads = this.Threads;
        ParentPid = this.ParentPid;
    }
}
