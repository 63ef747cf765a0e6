namespace BrivaTia.Direct;

/// <summary>
/// The newest release a check saw and the person has not installed, kept in the preferences as
/// JSON: its version and the manifest text as the server sent it, read again against the running
/// version on every use (so after an install it no longer counts as available).
/// </summary>
public sealed record StoredUpdate(string Version, string Manifest);

/// <summary>The notice already put up for a critical release: its version and when it was shown.</summary>
public sealed record UpdateAlert(string Version, DateTimeOffset Date);
