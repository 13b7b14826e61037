using Link.Core.Localization;

namespace Link.Core.Health;

// A named, parameterized condition. Its texts are localized under
// health.<Code>.short|.msg|.action, formatted with Args.
public sealed record HealthState(string Code, HealthLevel Level,
	HealthRepair Repair, DateTime Since,
	IReadOnlyList<string> Args)
{
	public string Short => L.T($"health.{Code}.short");

	public string Message =>
		Args.Count == 0
			? L.T($"health.{Code}.msg")
			: L.F($"health.{Code}.msg", [.. Args]);

	public string Action
	{
		get
		{
			string key = $"health.{Code}.action";
			string s = Args.Count == 0
				? L.T(key)
				: L.F(key, [.. Args]);
			// The localizer returns the key itself when no text exists, and that case becomes an
			// empty string.
			return s == key ? "" : s; // missing key ⇒ no suggested action
		}
	}

	/// <summary>
	/// This relies on HealthLevel values being ordered by severity.
	/// </summary>
	public bool IsProblem => Level >= HealthLevel.Warn;

	public bool SameAs(HealthState other) =>
		Code == other.Code && Level == other.Level && Args.SequenceEqual(other.Args);
}
