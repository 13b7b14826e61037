namespace Link.Core.Updates;

/// <summary>What <see cref="ComponentUpdates.Decide"/> says to do for one component.</summary>
public enum ComponentVerdict { None, Download, NeedsOther }
