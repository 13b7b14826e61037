namespace Link.Core.Analytics;

/// <summary>Which PostHog instance an event goes to; domestic is the fallback.</summary>
public enum AnalyticsRegion { Domestic, Overseas }

/// <summary>PostHogClient's verdict on one batch: Ok advances, Retry keeps it, Drop discards it.</summary>
public enum SendOutcome { Ok, Retry, Drop }
